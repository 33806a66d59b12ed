using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// A data service whose data are DataSets read over its connection.
	/// </summary>
	public abstract class AbstractDataSetService : AbstractDataService
	{
		public enum OperationLockMode
		{
			ShortTime = 0
		}

		private OperationLockMode m_OperationLock;

		protected AbstractDataSetService(string name)
			: base(name)
		{
		}

		public OperationLockMode OperationLock
		{
			get { return m_OperationLock; }
			protected set { m_OperationLock = value; }
		}

		#region Data
		public override object GetData(object[] param)
		{
			return GetDataSet(param);
		}

		public override object GetData(SqlParameter[] param)
		{
			return GetDataSet(param);
		}

		public abstract DataSet GetDataSet(object[] param);

		public abstract DataSet GetDataSet(SqlParameter[] param);

		public abstract DataSet GetDataSet(DataRow row);

		protected abstract SqlConnection Connection { get; }
		#endregion

		#region Parameters
		/// <summary>
		/// The values given to the parameters in the order of their names.
		/// </summary>
		protected static SqlParameter[] Bind(IList<string> names, object[] values)
		{
			List<SqlParameter> list = new List<SqlParameter>();
			for (int i = 0; i < names.Count && i < values.Length; i++)
				list.Add(new SqlParameter(names[i], values[i]));
			return list.ToArray();
		}

		/// <summary>
		/// The row's columns given to the parameters of the same name (without '@').
		/// </summary>
		protected static SqlParameter[] Bind(IList<string> names, DataRow row)
		{
			List<SqlParameter> list = new List<SqlParameter>();
			foreach (string name in names)
			{
				if (row.Table.Columns.Contains(name.Substring(1)))
					list.Add(new SqlParameter(name, row[name.Substring(1)]));
			}
			return list.ToArray();
		}
		#endregion
	}
}
