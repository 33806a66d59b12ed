using System;
using System.Data;
using System.Data.SqlClient;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// A DataTable that remembers the SQL it was filled from and can fill itself again.
	/// </summary>
	public class VDataTable : DataTable
	{
		private string m_Sql;
		private Exception m_LastException;
		private DateTime m_LastRefreshTime = DateTime.MinValue;

		public VDataTable()
		{
		}

		#region State
		public Exception LastException
		{
			get { return m_LastException; }
		}

		public DateTime LastRefreshTime
		{
			get { return m_LastRefreshTime; }
		}

		/// <summary>
		/// True while the last load from the database failed: the timer tries again.
		/// </summary>
		public bool NeedTimedRequery
		{
			get { return m_LastException != null; }
		}
		#endregion

		#region Filling
		public bool FillTable(string tableName, string sql, SqlConnection connection)
		{
			TableName = tableName;
			m_Sql = sql;
			return Fill(this, connection);
		}

		public bool RequeryTable(SqlConnection connection)
		{
			return Fill(this, connection);
		}

		/// <summary>
		/// Updates the rows in place by key: changed values, new rows, removed rows.
		/// </summary>
		public bool Resync(SqlConnection connection)
		{
			if (PrimaryKey.Length == 0)
				return RequeryTable(connection);
			DataTable fresh = Clone();
			if (!Fill(fresh, connection))
				return false;
			foreach (DataRow row in Select())
			{
				if (fresh.Rows.Find(Array.ConvertAll(PrimaryKey, c => row[c])) == null)
					Rows.Remove(row);
			}
			Merge(fresh);
			return true;
		}

		private bool Fill(DataTable table, SqlConnection connection)
		{
			try
			{
				table.Clear();
				using (SqlDataAdapter adapter = new SqlDataAdapter(m_Sql, connection))
				{
					adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
					adapter.Fill(table);
				}
				m_LastRefreshTime = DateTime.Now;
				m_LastException = null;
				return true;
			}
			catch (Exception ex)
			{
				m_LastException = ex;
				return false;
			}
		}
		#endregion

		public DataTable MakePartialCopy(string filter)
		{
			DataTable copy = Clone();
			foreach (DataRow row in Select(filter))
				copy.ImportRow(row);
			return copy;
		}
	}
}
