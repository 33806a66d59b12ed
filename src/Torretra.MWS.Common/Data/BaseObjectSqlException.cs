/*
 * Reports a failed table load, with the class, object id, table and SQL kept in properties and the
 * SqlException as the inner exception.
 */
using System;
using System.Data.SqlClient;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// Loading a table of a base object failed.
	/// </summary>
	public class BaseObjectSqlException : Exception
	{
		private readonly string m_ClassName;
		private readonly string m_ID;
		private readonly string m_TableName;
		private readonly string m_Sql;

		/// <summary>
		/// The message holds the inner error's text, then the SQL on the next line; inner is read
		/// here, so it must not be null.
		/// </summary>
		public BaseObjectSqlException(string className, string id, string tableName, string sql, SqlException inner)
			: base(string.Format("Class {0}, object {1}, table {2}: {3}\n{4}", className, id, tableName, inner.Message, sql), inner)
		{
			m_ClassName = className;
			m_ID = id;
			m_TableName = tableName;
			m_Sql = sql;
		}

		public string ClassName
		{
			get { return m_ClassName; }
		}

		public string ID
		{
			get { return m_ID; }
		}

		public string TableName
		{
			get { return m_TableName; }
		}

		public string Sql
		{
			get { return m_Sql; }
		}
	}
}
