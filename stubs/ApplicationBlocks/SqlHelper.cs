// Replacement for Microsoft's Data Access Application Block (SqlHelper): only the members the data layer calls,
// written from its calls and doing the work on System.Data.SqlClient. Four members are the data layer's own forms:
// ConnectionTimeout, UpdateDataset(..., acceptChanges), FillDataset(connection, command | sql, dataSet, tableNames, dataRow)
// and a public AssignParameterValues(command, dataRow).
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Microsoft.ApplicationBlocks.Data
{
	public sealed class SqlHelper
	{
		private SqlHelper()
		{
		}

		/// <summary>Command timeout in seconds for every command SqlHelper runs; 0 leaves SqlClient's default.</summary>
		public static int ConnectionTimeout { get; set; }

		#region private utility methods

		private static SqlCommand PrepareCommand(SqlConnection connection, SqlTransaction transaction, CommandType commandType, string commandText, SqlParameter[] commandParameters)
		{
			SqlCommand command = new SqlCommand(commandText, connection, transaction);
			command.CommandType = commandType;
			if (ConnectionTimeout > 0)
			{
				command.CommandTimeout = ConnectionTimeout;
			}
			if (commandParameters != null)
			{
				foreach (SqlParameter p in commandParameters)
				{
					if (p == null) continue;
					if ((p.Direction == ParameterDirection.InputOutput || p.Direction == ParameterDirection.Input) && p.Value == null)
					{
						p.Value = DBNull.Value;
					}
					command.Parameters.Add(p);
				}
			}
			return command;
		}

		private static bool OpenIfClosed(SqlConnection connection)
		{
			if (connection.State == ConnectionState.Open) return false;
			connection.Open();
			return true;
		}

		private static DataSet Fill(SqlCommand command, DataSet dataSet, string[] tableNames)
		{
			using (SqlDataAdapter adapter = new SqlDataAdapter(command))
			{
				if (tableNames != null)
				{
					for (int i = 0; i < tableNames.Length; i++)
					{
						adapter.TableMappings.Add(i == 0 ? "Table" : "Table" + i, tableNames[i]);
					}
				}
				adapter.Fill(dataSet);
			}
			return dataSet;
		}

		private static DataSet FillAndRelease(SqlCommand command)
		{
			DataSet dataSet = Fill(command, new DataSet(), null);
			command.Parameters.Clear();
			return dataSet;
		}

		#endregion

		#region ExecuteDataset

		public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText)
		{
			return ExecuteDataset(connection, commandType, commandText, (SqlParameter[])null);
		}

		/// <summary>
		/// SqlHelper throws ArgumentNullException for a null connection; this stub has no such
		/// check, so a null connection fails with NullReferenceException in OpenIfClosed.
		/// </summary>
		public static DataSet ExecuteDataset(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			bool opened = OpenIfClosed(connection);
			try
			{
				return FillAndRelease(PrepareCommand(connection, null, commandType, commandText, commandParameters));
			}
			finally
			{
				if (opened) connection.Close();
			}
		}

		/// <summary>
		/// SqlHelper throws ArgumentException when the transaction's connection is null (committed
		/// or rolled back). This stub, like ExecuteScalar with a transaction, passes it on
		/// unchecked.
		/// </summary>
		public static DataSet ExecuteDataset(SqlTransaction transaction, CommandType commandType, string commandText)
		{
			return FillAndRelease(PrepareCommand(transaction.Connection, transaction, commandType, commandText, null));
		}

		#endregion

		#region ExecuteScalar

		public static object ExecuteScalar(SqlConnection connection, CommandType commandType, string commandText)
		{
			bool opened = OpenIfClosed(connection);
			try
			{
				return PrepareCommand(connection, null, commandType, commandText, null).ExecuteScalar();
			}
			finally
			{
				if (opened) connection.Close();
			}
		}

		public static object ExecuteScalar(SqlTransaction transaction, CommandType commandType, string commandText)
		{
			return PrepareCommand(transaction.Connection, transaction, commandType, commandText, null).ExecuteScalar();
		}

		#endregion

		#region ExecuteReader

		public static SqlDataReader ExecuteReader(SqlConnection connection, CommandType commandType, string commandText)
		{
			return ExecuteReader(connection, commandType, commandText, (SqlParameter[])null);
		}

		/// <summary>A connection opened here is closed with the reader.</summary>
		public static SqlDataReader ExecuteReader(SqlConnection connection, CommandType commandType, string commandText, params SqlParameter[] commandParameters)
		{
			bool opened = OpenIfClosed(connection);
			try
			{
				SqlCommand command = PrepareCommand(connection, null, commandType, commandText, commandParameters);
				SqlDataReader reader = opened ? command.ExecuteReader(CommandBehavior.CloseConnection) : command.ExecuteReader();
				command.Parameters.Clear();
				return reader;
			}
			catch
			{
				if (opened) connection.Close();
				throw;
			}
		}

		#endregion

		#region FillDataset

		/// <summary>Runs the command text with its @Column parameters taken from dataRow (may be null).</summary>
		public static void FillDataset(SqlConnection connection, string commandText, DataSet dataSet, string[] tableNames, DataRow dataRow)
		{
			SqlCommand command = new SqlCommand(commandText);
			if (dataRow != null)
			{
				foreach (Match m in Regex.Matches(commandText, @"@(\w+)"))
				{
					if (!command.Parameters.Contains(m.Value) && dataRow.Table.Columns.Contains(m.Groups[1].Value))
					{
						command.Parameters.AddWithValue(m.Value, DBNull.Value);
					}
				}
			}
			FillDataset(connection, command, dataSet, tableNames, dataRow);
		}

		/// <summary>Binds the command's parameters from dataRow (may be null), runs it on connection and fills the named tables.</summary>
		public static void FillDataset(SqlConnection connection, SqlCommand command, DataSet dataSet, string[] tableNames, DataRow dataRow)
		{
			if (dataRow != null)
			{
				AssignParameterValues(command, dataRow);
			}
			command.Connection = connection;
			if (ConnectionTimeout > 0)
			{
				command.CommandTimeout = ConnectionTimeout;
			}
			bool opened = OpenIfClosed(connection);
			try
			{
				Fill(command, dataSet, tableNames);
			}
			finally
			{
				if (opened) connection.Close();
			}
		}

		#endregion

		#region UpdateDataset

		public static void UpdateDataset(SqlCommand insertCommand, SqlCommand deleteCommand, SqlCommand updateCommand, DataSet dataSet, string tableName)
		{
			UpdateDataset(insertCommand, deleteCommand, updateCommand, dataSet, tableName, true);
		}

		/// <summary>With acceptChanges false the rows keep their states (the caller accepts them itself).</summary>
		public static void UpdateDataset(SqlCommand insertCommand, SqlCommand deleteCommand, SqlCommand updateCommand, DataSet dataSet, string tableName, bool acceptChanges)
		{
			using (SqlDataAdapter adapter = new SqlDataAdapter())
			{
				adapter.UpdateCommand = updateCommand;
				adapter.InsertCommand = insertCommand;
				adapter.DeleteCommand = deleteCommand;
				adapter.AcceptChangesDuringUpdate = acceptChanges;
				adapter.Update(dataSet, tableName);
				if (acceptChanges)
				{
					dataSet.AcceptChanges();
				}
			}
		}

		#endregion

		#region AssignParameterValues

		/// <summary>Fills each @Column parameter of the command from the row's column of that name.</summary>
		public static void AssignParameterValues(SqlCommand command, DataRow dataRow)
		{
			foreach (SqlParameter p in command.Parameters)
			{
				string column = p.ParameterName.TrimStart('@');
				if (dataRow.Table.Columns.Contains(column))
				{
					p.Value = dataRow.RowState == DataRowState.Deleted ? dataRow[column, DataRowVersion.Original] : dataRow[column];
				}
			}
		}

		#endregion
	}
}
