/*
 * Opens SQL Server connections with a fallback to a reserve connection string, closes them, and
 * recognizes deadlock errors anywhere in an exception's inner chain.
 */
using System;
using System.Data.SqlClient;
using Torretra.Core.Logger;

namespace Torretra.Helpers.Data
{
	/// <summary>
	/// Opens, releases and inspects SQL Server connections.
	/// </summary>
	public static class ConnectionHelper
	{
		private const int DeadlockNumber = 1205;
		public const int MaxDeadLockRepeat = 5;
		private static readonly ILogger log = CLoggerManager.GetLogger();

		#region Connections
		public static SqlConnection CreateAndOpenConnection(string connectionString, string reserveConnectionString)
		{
			try
			{
				return Open(connectionString);
			}
			catch (Exception ex)
			{
				// A failure of the primary string is logged. With no reserve string it is rethrown
				// unchanged; otherwise the reserve is tried, and its failure goes to the caller.
				log.LogError(typeof(ConnectionHelper), "Cannot open the connection: " + ex.Message);
				if (string.IsNullOrEmpty(reserveConnectionString))
					throw;
				log.LogMsg(typeof(ConnectionHelper), "Trying the reserve connection");
				return Open(reserveConnectionString);
			}
		}

		private static SqlConnection Open(string connectionString)
		{
			SqlConnection connection = new SqlConnection(connectionString);
			try
			{
				connection.Open();
			}
			catch
			{
				// Disposes the unopened connection before rethrowing, so a failed attempt holds no
				// resources.
				connection.Dispose();
				throw;
			}
			return connection;
		}

		public static void ResetConnection(SqlConnection connection)
		{
			if (connection != null)
				connection.Close();
		}
		#endregion

		#region Deadlocks
		public static bool IsDeadlock(SqlException ex)
		{
			return ex != null && ex.Number == DeadlockNumber;
		}

		public static bool IsDeadlock(Exception ex)
		{
			// Walks the InnerException chain, so a deadlock wrapped in other exceptions still
			// counts.
			for (Exception e = ex; e != null; e = e.InnerException)
			{
				if (IsDeadlock(e as SqlException))
					return true;
			}
			return false;
		}
		#endregion
	}
}
