using System;
using System.Data;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// The identity rows of a base object: its key columns.
	/// </summary>
	public class Ident : DataTable
	{
		public Ident()
		{
		}

		public Ident(DataRow id) : base("Ident")
		{
			foreach (DataColumn c in id.Table.Columns)
			{
				Columns.Add(c.ColumnName, c.DataType);
			}
			ImportRow(id);
		}

		/// <summary>The first key value of the first row.</summary>
		public int ID
		{
			get { return Convert.ToInt32(Rows[0][0]); }
		}
	}
}
