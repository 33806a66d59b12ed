using System;
using System.Data;
using System.Data.SqlClient;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// A data service that runs the stored procedure it is named after.
	/// </summary>
	public abstract class AbstractProcedureDataService : AbstractDataSetService
	{
		protected AbstractProcedureDataService(string spName)
			: base(spName)
		{
		}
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
