// Stand-in for the MWS application server (the host of the data layer): an attribute of a class view.
using System.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;

namespace Torretra.MWS.Server.Core
{
	/// <summary>
	/// An attribute with settable members, strings "" when unset
	/// (named ClassAttribute: "Attribute" would clash with System.Attribute in callers).
	/// </summary>
	public class ClassAttribute : IAttribute
	{
		public string Name { get; set; } = "";
		public bool IsKey { get; set; }
		public bool IsName { get; set; }
		public bool IsTableField { get; set; }
		public bool IsIdentity { get; set; }
		public bool SupportsHistory { get; set; }
		public SqlDbType SqlDbType { get; set; }
		public int Size { get; set; }
		public string SqlServerDefault { get; set; } = "";
		public string MirroredExpression { get; set; } = "";
		public string TypeName { get; set; } = "";
		public IReference Reference { get; set; }
		public bool CheckReference { get; set; }
		public KeyType KeyType { get; set; }
	}
}
