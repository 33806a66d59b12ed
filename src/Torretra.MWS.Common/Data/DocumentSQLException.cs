using System;
using System.Data.SqlClient;

namespace Torretra.MWS.Common.Data
{
	/// <summary>
	/// SQL Server answered a document query with messages.
	/// </summary>
	public class DocumentSQLException : Exception
	{
		public DocumentSQLException(SqlException ex)
			: base(ex.Message, ex)
		{
		}

		/// <summary>
		/// True when SQL Server reported a real error (class above 10), not only informational messages.
		/// </summary>
		public bool HasError
		{
			get
			{
				foreach (SqlError error in ((SqlException)InnerException).Errors)
				{
					if (error.Class > 10)
						return true;
				}
				return false;
			}
		}
	}
}
