using System.Data.SqlClient;

namespace Torretra.Helpers.Data.Interfaces
{
	/// <summary>
	/// A named source of data.
	/// </summary>
	public interface IDataService
	{
		object GetData(object[] param);
		object GetData(SqlParameter[] param);
	}
}
