/*
 * One column of a class view; CommandSet and the history controller choose the columns for their
 * SQL by its IsTableField, IsKey, IsIdentity, IsName and SupportsHistory flags.
 */
using System.Data;

namespace Torretra.MWS.Common.RelationalModel.Interfaces
{
	/// <summary>
	/// An attribute (column) of a class view.
	/// </summary>
	public interface IAttribute
	{
		string Name { get; }
		bool IsKey { get; }
		bool IsName { get; }
		bool IsTableField { get; }
		bool IsIdentity { get; }
		bool SupportsHistory { get; }
		SqlDbType SqlDbType { get; }
		int Size { get; }
		string SqlServerDefault { get; }
		string MirroredExpression { get; }
		string TypeName { get; }
		IReference Reference { get; }
		bool CheckReference { get; }
		KeyType KeyType { get; }
	}
}
