using System;
using System.Data;
using System.Data.SqlClient;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// A data service that runs the SQL batches its subclass supplies.
	/// </summary>
	public abstract class AbstractSqlDataService : AbstractDataSetService
	{
		protected AbstractSqlDataService(string name)
			: base(name)
		{
		}

		protected abstract string[] SqlBatches { get; }
		#region Data
		public override DataSet GetDataSet(object[] param)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}

		public override DataSet GetDataSet(SqlParameter[] param)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}

		public override DataSet GetDataSet(DataRow row)
		{
			throw new NotImplementedException("Data services, stored procedures, unique ids, safe mode (J7-J10)");
		}
		#endregion
	}
}
