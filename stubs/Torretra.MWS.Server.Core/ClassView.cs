// Stand-in for the MWS application server (the host of the data layer): a class view of its model.
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// A class view with settable members: strings "" and arrays empty when unset.
	/// SearchWeakRelatedClasses returns WeakRelatedClasses (the classes that refer to this one).
	/// </summary>
	public class ClassView : IClassView
	{
		#region Names
		public string Name { get; set; } = "";
		public string TableName { get; set; } = "";
		public string TableAlias { get; set; } = "";
		public string HistoryTableName { get; set; } = "";
		public string ConnectionName { get; set; } = "";
		public string SqlViewName { get; set; } = "";
		public string SqlAdditionalData { get; set; } = "";
		public string Filter { get; set; } = "";
		public string RelatedFilter { get; set; } = "";
		#endregion

		#region Attributes and flags
		public string[] AvailableAttributes { get; set; } = new string[0];
		public AttributeCollection Attributes { get; } = new AttributeCollection();
		public bool SupportsHistory { get; set; }
		public bool IsDatabaseTable { get; set; }
		public bool IsAbstract { get; set; }
		public bool CheckReferences { get; set; }
		#endregion

		#region Relations
		public RelationType RelationType { get; set; }
		public RelationDeleteAction RelationDeleteAction { get; set; }
		public RelationAttribute[] RelationAttributes { get; set; } = new RelationAttribute[0];
		public IClassView[] RelatedClasses { get; set; } = new IClassView[0];
		public IClassView[] WeakRelatedClasses { get; set; } = new IClassView[0];

		public IClassView[] SearchWeakRelatedClasses(bool flag)
		{
			return WeakRelatedClasses;
		}
		#endregion

		IAttributeCollection IClassView.Attributes
		{
			get { return Attributes; }
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
