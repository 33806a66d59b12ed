using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Torretra.Core.Logger;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// Runs plain SQL, scripts and table queries on a connection.
	/// </summary>
	public static class QueryHelper
	{
		private static readonly ILogger log = CLoggerManager.GetLogger();

		#region Simple SQL
		public static void ExecuteSimpleSQL(SqlConnection connection, string sql)
		{
			bool wasClosed = connection.State == ConnectionState.Closed;
			if (wasClosed)
				connection.Open();
			try
			{
				using (SqlCommand command = new SqlCommand(sql, connection))
					command.ExecuteNonQuery();
			}
			finally
			{
				if (wasClosed)
					connection.Close();
			}
		}

		public static void ExecuteSimpleSQL(SqlTransaction transaction, string sql)
		{
			using (SqlCommand command = new SqlCommand(sql, transaction.Connection, transaction))
				command.ExecuteNonQuery();
		}
		#endregion

		#region Tables
		/// <summary>
		/// Fills a new table of the type from the SQL, then releases the connection.
		/// </summary>
		public static VDataTable GetDataTable(SqlConnection connection, string tableName, string sql, Type dataTableType)
		{
			VDataTable table;
			if (!GetDataTable(connection, tableName, sql, dataTableType, out table))
				throw table.LastException;
			return table;
		}

		public static bool GetDataTable(SqlConnection connection, string tableName, string sql, Type dataTableType, out VDataTable vTable)
		{
			vTable = (VDataTable)Activator.CreateInstance(dataTableType);
			try
			{
				return vTable.FillTable(tableName, sql, connection);
			}
			finally
			{
				ConnectionHelper.ResetConnection(connection);
			}
		}
		#endregion

		#region Batches
		/// <summary>
		/// Runs each GO-separated batch of the script, then releases the connection; a failing batch is logged and the next one runs.
		/// The two flags are accepted for the callers and not read.
		/// </summary>
		public static void ExecuteSQLBatch(SqlConnection connection, string script, bool flag1, bool flag2)
		{
			if (connection.State == ConnectionState.Closed)
				connection.Open();
			try
			{
				RunBatches(connection, script);
			}
			finally
			{
				ConnectionHelper.ResetConnection(connection);
			}
		}

		/// <summary>
		/// Runs every *.sql file of the folder in name order, then releases the connection; the flag is accepted for the caller and not read.
		/// </summary>
		public static void ExecuteSQLBatchsFromFolder(SqlConnection connection, string path, bool flag)
		{
			if (connection.State == ConnectionState.Closed)
				connection.Open();
			try
			{
				string[] files = Directory.GetFiles(path, "*.sql");
				Array.Sort(files, StringComparer.OrdinalIgnoreCase);
				foreach (string file in files)
				{
					log.LogMsg(typeof(QueryHelper), "Executing " + file);
					RunBatches(connection, File.ReadAllText(file));
				}
			}
			finally
			{
				ConnectionHelper.ResetConnection(connection);
			}
		}

		private static void RunBatches(SqlConnection connection, string script)
		{
			foreach (string batch in SQLBatchSplitter.SQLQueue(script))
			{
				try
				{
					using (SqlCommand command = new SqlCommand(batch, connection))
						command.ExecuteNonQuery();
				}
				catch (SqlException ex)
				{
					log.LogError(typeof(QueryHelper), "Batch failed: " + ex.Message + "\n" + batch);
				}
			}
		}
		#endregion
	}
}
