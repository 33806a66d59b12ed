using System.Collections.Generic;
using System.Data.SqlClient;

namespace Torretra.Helpers.Collections
{
	/// <summary>
	/// A list of SQL commands.
	/// </summary>
	public class SqlCommandCollection : List<SqlCommand>
	{
	}
}
