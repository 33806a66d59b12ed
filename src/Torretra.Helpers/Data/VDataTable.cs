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
		private static readonly TimeSpan TimedRequeryInterval = TimeSpan.FromMinutes(5);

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
		/// True when the table was filled more than the requery interval ago.
		/// </summary>
		public bool NeedTimedRequery
		{
			get { return m_LastRefreshTime != DateTime.MinValue && DateTime.Now - m_LastRefreshTime > TimedRequeryInterval; }
		}
		#endregion

		#region Filling
		public bool FillTable(string tableName, string sql, SqlConnection connection)
		{
			TableName = tableName;
			m_Sql = sql;
			return Fill(connection);
		}

		public bool RequeryTable(SqlConnection connection)
		{
			try
			{
				Rows.Clear();
			}
			catch (Exception ex)
			{
				m_LastException = ex;
				return false;
			}
			return Fill(connection);
		}

		public bool Resync(SqlConnection connection)
		{
			return RequeryTable(connection);
		}

		private bool Fill(SqlConnection connection)
		{
			try
			{
				using (SqlDataAdapter adapter = new SqlDataAdapter(m_Sql, connection))
				{
					adapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;
					adapter.Fill(this);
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
