using System;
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
		public virtual DataSet GetDataSet(object[] param)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}

		public virtual DataSet GetDataSet(SqlParameter[] param)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}

		public virtual DataSet GetDataSet(DataRow row)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}

		protected abstract SqlConnection Connection { get; }
		#endregion
	}
}
