/*
 * A class view of the model. ViewBuilder selects its AvailableAttributes from SqlViewName or
 * TableName with Filter on ConnectionName; the history controller writes to HistoryTableName;
 * CommandSet selects related rows by matching RelationAttributes.
 */
namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// A view of a class of the model: its table, attributes and related classes.
	/// </summary>
	public interface IClassView
	{
		string Name { get; }
		string TableName { get; }
		string TableAlias { get; }
		string HistoryTableName { get; }
		string ConnectionName { get; }
		string SqlViewName { get; }
		string SqlAdditionalData { get; }
		string Filter { get; }
		string RelatedFilter { get; }
		string[] AvailableAttributes { get; }
		IAttributeCollection Attributes { get; }
		bool SupportsHistory { get; }
		bool IsDatabaseTable { get; }
		bool IsAbstract { get; }
		bool CheckReferences { get; }
		RelationType RelationType { get; }
		RelationDeleteAction RelationDeleteAction { get; }
		RelationAttribute[] RelationAttributes { get; }
		IClassView[] RelatedClasses { get; }
		IClassView[] SearchWeakRelatedClasses(bool flag);
	}
}
