/*
 * Runs the stored procedure named by Name. Object values or a row are first bound to the
 * procedure's parameter names, which are read from the catalog on every such call; the bound
 * parameters then run through SqlHelper. Each database call takes Connection and closes it
 * afterwards, so the object and row overloads use Connection twice.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// A data service that runs the stored procedure it is named after.
	/// </summary>
	public abstract class AbstractProcedureDataService : AbstractDataSetService
	{
		private const string ParametersSql = "SELECT name FROM syscolumns WHERE id = OBJECT_ID(@name) ORDER BY colid";

		protected AbstractProcedureDataService(string spName)
			: base(spName)
		{
		}

		#region Data
		public override DataSet GetDataSet(object[] param)
		{
			// Values bind by position; any extra values or names are dropped.
			return GetDataSet(Bind(ParameterNames(), param));
		}

		public override DataSet GetDataSet(SqlParameter[] param)
		{
			SqlConnection conn = Connection;
			try
			{
				return SqlHelper.ExecuteDataset(conn, CommandType.StoredProcedure, Name, param);
			}
			finally
			{
				ConnectionHelper.ResetConnection(conn);
			}
		}

		public override DataSet GetDataSet(DataRow row)
		{
			return GetDataSet(Bind(ParameterNames(), row));
		}
		#endregion

		/// <summary>
		/// The procedure's parameters in their order, read from the catalog.
		/// </summary>
		private List<string> ParameterNames()
		{
			List<string> names = new List<string>();
			SqlConnection conn = Connection;
			try
			{
				foreach (DataRow row in SqlHelper.ExecuteDataset(conn, CommandType.Text, ParametersSql, new SqlParameter("@name", Name)).Tables[0].Rows)
					names.Add((string)row[0]);
			}
			finally
			{
				ConnectionHelper.ResetConnection(conn);
			}
			return names;
		}
	}
}
