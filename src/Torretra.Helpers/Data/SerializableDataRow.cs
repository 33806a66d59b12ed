using System.Data;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// Makes a DataRow that can travel on its own: a copy in a table of its own.
	/// </summary>
	public static class SerializableDataRow
	{
		public static DataRow MakeSerializable(DataRow row)
		{
			DataTable table = row.Table.Clone();
			table.ImportRow(row);
			return table.Rows[0];
		}
	}
}
