/*
 * Saves row changes through insert, update and delete commands that SqlCommandBuilder derives from
 * a select, all inside one transaction on a connection the caller owns. Save opens the connection
 * only when it is not open and closes it only in that case. After each row's statement,
 * OnRowUpdated can reread that row by primary key and copy the database's values back into it.
 * Rows are accepted only after the commit succeeds.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// Saves a table's or rows' changes to one database table in one transaction, with commands
	/// generated from its select, rereading inserted or updated rows when asked to.
	/// Each Update opens what it needs, so an Update after Dispose (a retry) works.
	/// </summary>
	public class SQLSimpleAdapter : IDisposable
	{
		private readonly string m_TableName;
		private readonly string m_Select;
		private readonly bool m_ResyncInsert;
		private readonly bool m_ResyncUpdate;
		private readonly SqlConnection m_Connection;
		private DataColumn[] m_Keys;
		private bool m_UsePessimisticSchema;

		public SQLSimpleAdapter(string tableName, string sql, bool resyncInsert, bool resyncUpdate, SqlConnection connection, bool useSourceSqlForSaving)
		{
			m_TableName = tableName;
			// Without useSourceSqlForSaving, or with empty SQL, the commands are built from
			// "select * from " plus the table name.
			m_Select = useSourceSqlForSaving && !string.IsNullOrEmpty(sql) ? sql : "select * from " + tableName;
			m_ResyncInsert = resyncInsert;
			m_ResyncUpdate = resyncUpdate;
			m_Connection = connection;
		}

		/// <summary>
		/// True: an update or delete also compares every original value, so a row changed by someone else is not overwritten.
		/// </summary>
		public bool UsePessimisticSchema
		{
			get { return m_UsePessimisticSchema; }
			set { m_UsePessimisticSchema = value; }
		}

		#region Update
		public int Update(DataRow[] rows)
		{
			return Save(null, rows);
		}

		public int Update(DataTable table)
		{
			return Save(table, null);
		}

		private int Save(DataTable table, DataRow[] rows)
		{
			// Any state other than Open, such as Broken, also counts as closed here.
			bool wasClosed = m_Connection.State != ConnectionState.Open;
			if (wasClosed)
				m_Connection.Open();
			try
			{
				using (SqlTransaction transaction = m_Connection.BeginTransaction())
				using (SqlDataAdapter adapter = new SqlDataAdapter(new SqlCommand(m_Select, m_Connection, transaction)))
				using (SqlCommandBuilder builder = new SqlCommandBuilder(adapter))
				{
					// OverwriteChanges matches rows by key only; the other option adds every
					// searchable original value to the WHERE clause.
					builder.ConflictOption = m_UsePessimisticSchema ? ConflictOption.CompareAllSearchableValues : ConflictOption.OverwriteChanges;
					adapter.InsertCommand = builder.GetInsertCommand();
					adapter.UpdateCommand = builder.GetUpdateCommand();
					adapter.DeleteCommand = builder.GetDeleteCommand();
					// Rows keep their pending state during Update, so a failure before Commit
					// leaves them unaccepted for a retry.
					adapter.AcceptChangesDuringUpdate = false;
					// The primary key is read once with FillSchema and kept in m_Keys for later
					// saves.
					if ((m_ResyncInsert || m_ResyncUpdate) && m_Keys == null)
						m_Keys = adapter.FillSchema(new DataTable(), SchemaType.Source).PrimaryKey;
					// Only an auto-increment column of the primary key gets the identity readback.
					DataColumn identityKey = m_ResyncInsert ? Array.Find(m_Keys, k => k.AutoIncrement) : null;
					if (identityKey != null)
					{
						// the new identity read in the insert's own scope, not the session's last one (a trigger's)
						adapter.InsertCommand = adapter.InsertCommand.Clone();
						adapter.InsertCommand.CommandText += "; select SCOPE_IDENTITY() as [" + identityKey.ColumnName + "]";
						// The row returned by SCOPE_IDENTITY is written into the row, so
						// OnRowUpdated finds the new key.
						adapter.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
					}
					adapter.RowUpdated += OnRowUpdated;
					int count = rows != null ? adapter.Update(rows) : adapter.Update(table);
					transaction.Commit();
					// Acceptance follows Commit; if Commit throws, the rows stay changed.
					if (rows == null)
						table.AcceptChanges();
					else
						foreach (DataRow row in rows)
							row.AcceptChanges();
					return count;
				}
			}
			finally
			{
				if (wasClosed)
					m_Connection.Close();
			}
		}
		#endregion

		#region Resync
		private void OnRowUpdated(object sender, SqlRowUpdatedEventArgs e)
		{
			bool insert = e.StatementType == StatementType.Insert;
			// Deletes, failed rows, an update while update resync is off, and a table without a
			// primary key are skipped.
			if (!(insert ? m_ResyncInsert : e.StatementType == StatementType.Update && m_ResyncUpdate) || e.Status != UpdateStatus.Continue || m_Keys.Length == 0)
				return;
			SqlCommand command = new SqlCommand(null, e.Command.Connection, e.Command.Transaction);
			string where = string.Empty;
			// With keys Id and Code the filter is "[Id] = @k0 and [Code] = @k1", values taken from
			// the row's current version.
			for (int i = 0; i < m_Keys.Length; i++)
			{
				where += (i > 0 ? " and [" : "[") + m_Keys[i].ColumnName + "] = @k" + i;
				command.Parameters.AddWithValue("@k" + i, e.Row[m_Keys[i].ColumnName]);
			}
			command.CommandText = "select * from " + m_TableName + " where " + where;
			DataTable fresh = new DataTable();
			using (SqlDataAdapter reader = new SqlDataAdapter(command))
				reader.Fill(fresh);
			// When the row is not found, it keeps the values it was saved with.
			if (fresh.Rows.Count == 0)
				return;
			foreach (DataColumn column in fresh.Columns)
			{
				DataColumn target = e.Row.Table.Columns[column.ColumnName];
				if (target == null)
					continue;
				// Read-only columns, such as identities, are opened briefly so the fresh value can
				// be written, then set back.
				bool readOnly = target.ReadOnly;
				target.ReadOnly = false;
				e.Row[target] = fresh.Rows[0][column];
				target.ReadOnly = readOnly;
			}
		}
		#endregion

		/// <summary>
		/// Nothing is released: the connection belongs to the caller and Save opens what it needs.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
