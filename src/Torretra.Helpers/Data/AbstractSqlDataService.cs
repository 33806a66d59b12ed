/*
 * Runs the SQL batches a subclass supplies on its connection and gathers their result sets into
 * one DataSet. The object[] and DataRow overloads derive parameter names from the batch text, bind
 * values or row columns to them through the base Bind, then call the SqlParameter[] overload,
 * which executes and resets the connection even on failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Microsoft.ApplicationBlocks.Data;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// A data service that runs the SQL batches its subclass supplies; their result sets make one DataSet.
	/// Values are given to the batches' @parameters in the order the batches first name them; the variables the batches
	/// declare are not parameters.
	/// </summary>
	public abstract class AbstractSqlDataService : AbstractDataSetService
	{
		private static readonly Regex parameter = new Regex(@"(?<![@\w])@\w+", RegexOptions.Compiled);
		private static readonly Regex declaration = new Regex(@"\bDECLARE\b[^;\r\n]*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static readonly Regex declared = new Regex(@"(?:\bDECLARE|,)\s*(@\w+)\s+(?:AS\s+)?[A-Z]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		protected AbstractSqlDataService(string name)
			: base(name)
		{
		}

		protected abstract string[] SqlBatches { get; }

		#region Data
		public override DataSet GetDataSet(object[] param)
		{
			return GetDataSet(Bind(ParameterNames(), param));
		}

		public override DataSet GetDataSet(SqlParameter[] param)
		{
			DataSet ds = new DataSet();
			SqlConnection conn = Connection;
			try
			{
				foreach (string batch in SqlBatches)
				{
					DataSet part = SqlHelper.ExecuteDataset(conn, CommandType.Text, batch, param);
					while (part.Tables.Count > 0)
					{
						DataTable table = part.Tables[0];
						part.Tables.Remove(table);
						// Names run Table, Table1, Table2 across all batches; a table leaves part
						// first because it can belong to only one DataSet.
						table.TableName = ds.Tables.Count == 0 ? "Table" : "Table" + ds.Tables.Count;
						ds.Tables.Add(table);
					}
				}
			}
			finally
			{
				ConnectionHelper.ResetConnection(conn);
			}
			return ds;
		}

		public override DataSet GetDataSet(DataRow row)
		{
			return GetDataSet(Bind(ParameterNames(), row));
		}
		#endregion

		private List<string> ParameterNames()
		{
			// For "where a = @Id or b = @id" plus "DECLARE @x int; select @x = @Name" the names
			// are @Id, @Name: case-insensitive duplicates and declared variables drop out.
			string sql = string.Join("\n", SqlBatches);
			HashSet<string> variables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (Match d in declaration.Matches(sql))
			{
				foreach (Match v in declared.Matches(d.Value))
					variables.Add(v.Groups[1].Value);
			}
			List<string> names = new List<string>();
			foreach (Match m in parameter.Matches(sql))
			{
				if (!names.Exists(n => string.Equals(n, m.Value, StringComparison.OrdinalIgnoreCase)) && !variables.Contains(m.Value))
					names.Add(m.Value);
			}
			return names;
		}
	}
}
