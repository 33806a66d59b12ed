/*
 * Buffers log entries for p_Log in a static in-memory table and writes them to the database in
 * batches. ProtocolDataSet builds the table schema and insert command on first use. WriteToCach
 * appends rows and flushes first when the buffer holds MAXROWCOUNT rows. FlushCache inserts the
 * buffered rows through the global connection or a caller's transaction, then empties the buffer.
 * Methods marked Synchronized lock on the Protocol type.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;

using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.MWS.Common.Data;

using Torretra.Helpers.Data;

using Microsoft.ApplicationBlocks.Data;
using Microsoft.ApplicationBlocks.ExceptionManagement;

namespace Torretra.MWS.Server.Data
{
	/// <summary>
	/// Summary description for Protocol.
	/// </summary>
	public class Protocol
	{
		/// <summary>
		/// When a write finds this many buffered rows, the buffer is flushed before the new row is
		/// added.
		/// </summary>
		private static int MAXROWCOUNT = 1000;

		private static DataSet ds = null;

		private static DataRow dtRow = null;
		private static String LogTable = "";
		
		private static SqlCommand updateCommand;
		private static SqlCommand deleteCommand;
		private static SqlCommand insertCommand;

		// Внутренний метод создания DataSet.
		// Формирует DataSet, формирует все необходимы комманды.
		[MethodImpl(MethodImplOptions.Synchronized)]
		static private DataSet ProtocolDataSet(SqlTransaction tran)
		{

			// The "top 0" select returns the columns with no rows, giving an empty table shaped
			// like p_Log. A caller's transaction is used without closing its connection, while the
			// global connection is closed afterwards.
			if (ds == null) 
			{
				// Устанавливаем соединение.
				DataManager dm = DataManager.GetInstance();
				
				// Создание пустого DataSet и заполнение его схемы.
				if (tran != null)
				{
					ds = SqlHelper.ExecuteDataset(tran, CommandType.Text, 
						@"SELECT top 0 [ObjectID], [ClassName], [Name], [Note], [Type], [DateTimeCreated] FROM [dbo].[p_Log]");
				}
				else
				{
					SqlConnection con = dm.SQLConGlobal;
					try
					{
						ds = SqlHelper.ExecuteDataset(con, CommandType.Text, 
							@"SELECT top 0 [ObjectID], [ClassName], [Name], [Note], [Type], [DateTimeCreated] FROM [dbo].[p_Log]");
					}
					finally
					{
						con.Close();
						con.Dispose();
					}
				}
		
				LogTable = ds.Tables[0].TableName;

				// Buffered rows are only ever added, and a deleted added row leaves the table, so
				// these commands never run.
				updateCommand = new SqlCommand("/**/");

				deleteCommand = new SqlCommand("/**/");

				insertCommand = new SqlCommand(@"INSERT INTO [p_Log]([ObjectID], [ClassName], [Name], [Note], [Type], [DateTimeCreated]) VALUES(@ObjectID, @ClassName, @Name, @Note, @Type, @DateTimeCreated)");
				// Each parameter is bound to its source column, so UpdateDataset fills it from the
				// row being inserted.
				insertCommand.Parameters.Add("@ObjectID", SqlDbType.Int, 1, "ObjectID");
				insertCommand.Parameters.Add("@ClassName", SqlDbType.VarChar, 50, "ClassName");
				insertCommand.Parameters.Add("@Name", SqlDbType.VarChar, 100, "Name");
				insertCommand.Parameters.Add("@Note", SqlDbType.VarChar, 255, "Note");
				insertCommand.Parameters.Add("@Type", SqlDbType.Int, 1, "Type");
				insertCommand.Parameters.Add("@DateTimeCreated", SqlDbType.DateTime, 1, "DateTimeCreated");
				ds.Tables[0].PrimaryKey = new DataColumn[]{ds.Tables[0].Columns["LogID"]};
			}

			return ds;
		}

		static public int WriteToCach(int objectID, string className, string objectName, TypeAction tAction)
		{
			return WriteToCach(objectID, className, objectName, tAction, null);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		static public int WriteToCach(int objectID, string className, string objectName, TypeAction tAction, SqlTransaction tran)
		{
			DataSet ds = ProtocolDataSet(tran);
			
			DataTable dtTable = ds.Tables[0];
			try
			{
				// If the flush fails, its exception is published inside FlushCache and the rows
				// stay. The second check then skips the new entry: with 1000 rows buffered, the
				// call returns 1000 and the entry is lost.
				int rowCount = dtTable.Rows.Count;
				if(rowCount >= Protocol.MAXROWCOUNT)
					FlushCache(tran);
				if(dtTable.Rows.Count < Protocol.MAXROWCOUNT)
				{
					dtRow = dtTable.NewRow();

					dtRow["ObjectID"] = objectID;
					dtRow["ClassName"] = className;
					dtRow["Name"] = objectName;
					dtRow["Note"] = "";
					dtRow["Type"] = tAction;
					dtRow["DateTimeCreated"] = DateTime.Now;

					dtTable.Rows.Add(dtRow);
				}
		
			}
			catch(Exception ex)
			{
				ExceptionManager.Publish(ex);
			}

			return dtTable.Rows.Count;
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		static public bool RollbackPreviousWrite()
		{
			if (ds != null)
			{
				DataTable dataTable = ds.Tables[0]; 
				int rowCount = dataTable.Rows.Count;
				if (rowCount > 0)
				{
					// Buffered rows are still in the Added state, so Delete removes the last one
					// outright and it is never inserted.
					dataTable.Rows[dataTable.Rows.Count-1].Delete();
					return true;
				}
				else
					return false;
			}
			else
				return false;
		}

		/// <summary>
		/// The name comes from the first attribute flagged IsName, and the ID is used when there is
		/// none. The name stays empty when that attribute is not a column of ObjectID. The write
		/// always runs without a transaction.
		/// </summary>
		static public int WriteToCach(BaseObject obj, TypeAction tAction)
		{
			Ident ident = obj.ObjectID;
			int objectID = ident.ID;

			string className = obj.ClassView.Name;
			string objectName = "";

			string nameAttribute = null;
			// search for name attribute
			foreach (IAttribute attr in obj.ClassView.Attributes)
			{
				if (attr.IsName)
				{
					nameAttribute = attr.Name;
					break;
				}
			}

			if (nameAttribute == null)
			{
				objectName = obj.ObjectID.ID.ToString();
			}
			else if (obj.ObjectID.Columns.Contains(nameAttribute))
			{
				objectName = obj.ObjectID.Rows[obj.Position][nameAttribute].ToString();
			}

			return WriteToCach(objectID, className, objectName, tAction);
		}

		static public void FlushCache()
		{
			FlushCache(null);
		}

		// Сохраняет изменения в базе данных.
		[MethodImpl(MethodImplOptions.Synchronized)]
		static public void FlushCache(SqlTransaction tran)
		{
			// Does nothing before the dataset exists or while the buffer is empty.
			if (ds != null && ds.Tables[LogTable].Rows.Count > 0)
			{
				SqlConnection con = null;
				bool shouldClose = true;
				try
				{
					if (tran == null)
					{
						con = DataManager.GetInstance().SQLConGlobal;
					}
					else
					{
						con = tran.Connection;
						// A caller's connection belongs to the caller and is left open, while the
						// global connection is closed here.
						shouldClose = false;
					}

					insertCommand.Connection = con;
					deleteCommand.Connection = con;
					updateCommand.Connection = con;

					if (tran != null)
					{
						insertCommand.Transaction = tran;
						deleteCommand.Transaction = tran;
						updateCommand.Transaction = tran;
					}

					SqlHelper.UpdateDataset(insertCommand, deleteCommand, updateCommand, ds, LogTable);
					// Reached only when the inserts succeed. After a failure, the rows stay
					// buffered for the next flush.
					ds.Tables[LogTable].Rows.Clear();

					ds.Tables[LogTable].AcceptChanges();
				}
				catch(Exception ex)
				{
					ExceptionManager.Publish(ex);
				}
				finally
				{
					// The shared static commands are detached so that they keep no reference to
					// this connection or transaction.
					insertCommand.Transaction = null;
					deleteCommand.Transaction = null;
					updateCommand.Transaction = null;

					insertCommand.Connection = null;
					deleteCommand.Connection = null;
					updateCommand.Connection = null;

					if (shouldClose && con != null)
					{
						con.Close();
						con.Dispose();
					}
				}
			}
		}

		// Сохраняет кэш логирования в базе данных.
		static public void WriteToLog(BaseObject obj, bool IsUsedTransaction)
		{
			// Both arguments are ignored, and the buffer is flushed without a transaction.
			FlushCache();
		}

		static public void TruncateLog(DateTime dtLast)
		{
			// Deletes only stored entries older than dtLast. Entries still buffered in memory are
			// not affected.
			ExecuteOnLog(@"DELETE FROM [dbo].[p_Log] WHERE [DateTimeCreated] < @DateTimeCreated", new SqlParameter("@DateTimeCreated", dtLast));
		}

		static public void ClearLog()
		{
			ExecuteOnLog(@"DELETE FROM [dbo].[p_Log]");
		}

		static private void ExecuteOnLog(string sql, params SqlParameter[] parameters)
		{
			SqlConnection con = DataManager.GetInstance().SQLConGlobal;
			try
			{
				SqlCommand cmd = new SqlCommand(sql, con);
				cmd.Parameters.AddRange(parameters);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				con.Close();
				con.Dispose();
			}
		}
	}
}
