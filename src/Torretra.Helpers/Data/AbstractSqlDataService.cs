using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Microsoft.ApplicationBlocks.Data;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// A data service that runs the SQL batches its subclass supplies; their result sets make one DataSet.
	/// Values are given to the batches' @parameters in the order the batches first name them.
	/// </summary>
	public abstract class AbstractSqlDataService : AbstractDataSetService
	{
		private static readonly Regex parameter = new Regex(@"(?<![@\w])@\w+", RegexOptions.Compiled);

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
			List<string> names = new List<string>();
			foreach (Match m in parameter.Matches(string.Join("\n", SqlBatches)))
			{
				if (!names.Contains(m.Value))
					names.Add(m.Value);
			}
			return names;
		}
	}
}
