using System;
using System.Data;
using System.Data.SqlClient;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// Saves the changes of a table's rows with commands generated from its select,
	/// rereading inserted or updated rows when asked to.
	/// </summary>
	public class SQLSimpleAdapter : IDisposable
	{
		private readonly string m_TableName;
		private readonly bool m_ResyncInsert;
		private readonly bool m_ResyncUpdate;
		private readonly SqlDataAdapter m_Adapter;
		private readonly SqlCommandBuilder m_Builder;
		private DataColumn[] m_Keys;
		private bool m_UsePessimisticSchema;

		public SQLSimpleAdapter(string tableName, string sql, bool resyncInsert, bool resyncUpdate, SqlConnection connection, bool useSourceSqlForSaving)
		{
			m_TableName = tableName;
			m_ResyncInsert = resyncInsert;
			m_ResyncUpdate = resyncUpdate;
			string select = useSourceSqlForSaving && !string.IsNullOrEmpty(sql) ? sql : "select * from " + tableName;
			m_Adapter = new SqlDataAdapter(select, connection);
			m_Builder = new SqlCommandBuilder(m_Adapter);
			m_Adapter.RowUpdated += new SqlRowUpdatedEventHandler(OnRowUpdated);
		}

		public bool UsePessimisticSchema
		{
			get { return m_UsePessimisticSchema; }
			set { m_UsePessimisticSchema = value; }
		}

		#region Update
		public int Update(DataRow[] rows)
		{
			Prepare();
			return m_Adapter.Update(rows);
		}

		public int Update(DataTable table)
		{
			Prepare();
			return m_Adapter.Update(table);
		}

		private void Prepare()
		{
			m_Builder.ConflictOption = m_UsePessimisticSchema ? ConflictOption.CompareAllSearchableValues : ConflictOption.OverwriteChanges;
			m_Adapter.InsertCommand = m_Builder.GetInsertCommand();
			m_Adapter.UpdateCommand = m_Builder.GetUpdateCommand();
			m_Adapter.DeleteCommand = m_Builder.GetDeleteCommand();
			if ((m_ResyncInsert || m_ResyncUpdate) && m_Keys == null)
			{
				DataTable schema = new DataTable();
				m_Adapter.FillSchema(schema, SchemaType.Source);
				m_Keys = schema.PrimaryKey;
			}
		}
		#endregion

		#region Resync
		private void OnRowUpdated(object sender, SqlRowUpdatedEventArgs e)
		{
			bool resync = (e.StatementType == StatementType.Insert && m_ResyncInsert) || (e.StatementType == StatementType.Update && m_ResyncUpdate);
			if (!resync || e.Status != UpdateStatus.Continue || m_Keys == null || m_Keys.Length == 0)
				return;
			SqlCommand command = new SqlCommand();
			command.Connection = e.Command.Connection;
			command.Transaction = e.Command.Transaction;
			string where = string.Empty;
			for (int i = 0; i < m_Keys.Length; i++)
			{
				DataColumn key = m_Keys[i];
				object value = key.AutoIncrement && e.StatementType == StatementType.Insert
					? new SqlCommand("select @@IDENTITY", command.Connection, command.Transaction).ExecuteScalar()
					: e.Row[key.ColumnName];
				where += (i > 0 ? " and " : string.Empty) + "[" + key.ColumnName + "] = @k" + i;
				command.Parameters.AddWithValue("@k" + i, value);
			}
			command.CommandText = "select * from " + m_TableName + " where " + where;
			DataTable fresh = new DataTable();
			using (SqlDataAdapter reader = new SqlDataAdapter(command))
				reader.Fill(fresh);
			if (fresh.Rows.Count == 0)
				return;
			foreach (DataColumn column in fresh.Columns)
			{
				DataColumn target = e.Row.Table.Columns[column.ColumnName];
				if (target == null)
					continue;
				bool readOnly = target.ReadOnly;
				target.ReadOnly = false;
				e.Row[target] = fresh.Rows[0][column];
				target.ReadOnly = readOnly;
			}
		}
		#endregion

		public void Dispose()
		{
			m_Builder.Dispose();
			m_Adapter.Dispose();
		}
	}
}
