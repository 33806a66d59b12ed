/*
 * Contract for a class view's data source that clients page through: filter and sort are set as
 * strings, GetData returns count rows starting at from, and DataChanged reports changes.
 */
using System.Data;

namespace Torretra.MWS.Common.Interfaces
{
	/// <summary>
	/// Paged, sorted and filtered data of a class view.
	/// </summary>
	public interface IClassDataProvider
	{
		event DataChangedHandler DataChanged;

		string ClassName { get; }
		string ViewName { get; }
		string RowFilter { get; set; }
		string[] SortFields { get; }
		bool[] SortDirections { get; }
		string SortString { get; }
		string SortReverseOrder { get; }
		string Sort { get; set; }
		int Count { get; }
		bool SupportsPaging { get; }

		void ReverseSortDirections();
		DataTable GetCachedTable();
		DataTable GetData(int from, int count);
		DataTable Find(object[] keys);
		string[] GetDistinctColumnVals(string columnName);
	}
}
