/*
 * Fetches new integer IDs from the database through two stored procedures, either one ID or a
 * block requested by count. Both commands are built once in the constructor and reused. On each
 * call the command is locked, attached to the global connection of the DataManager singleton,
 * executed, and its output parameter read, and the connection is then reset. Either method returns
 * 0 when the manager is not connected or when anything in the call throws.
 */
using System.Data;
using System.Data.SqlClient;

namespace Torretra.MWS.Server.Data
{
	public class NewIDHelper
	{
        #region Data members
        /// <summary>
        /// Resolved on every access, so the helper always uses the singleton's current connection
        /// state.
        /// </summary>
        private DataManager m_DataManager { get { return DataManager.GetInstance(); } }
        private SqlCommand m_UniqueID;
        private SqlCommand m_UniqueIDMultiple;
        #endregion

        #region Constructor and destructor
		internal NewIDHelper()
		{
			// initialize command to get unique ID
			m_UniqueID = new SqlCommand("usp_getUniqueID");
			m_UniqueID.CommandType = CommandType.StoredProcedure;			
			m_UniqueID.Parameters.Add("@newID", SqlDbType.Int);
			// The procedure returns the ID through this output parameter rather than a result set.
			m_UniqueID.Parameters["@newID"].Direction = ParameterDirection.Output;

			m_UniqueIDMultiple = new SqlCommand("usp_GetUniqueIdMultiple");
			m_UniqueIDMultiple.CommandType = CommandType.StoredProcedure;			
			m_UniqueIDMultiple.Parameters.Add("@NumberAllocatedID", SqlDbType.Int);
			// Count of IDs requested; set on each call before execution.
			m_UniqueIDMultiple.Parameters["@NumberAllocatedID"].Direction = ParameterDirection.Input;
			m_UniqueIDMultiple.Parameters.Add("@FirstID", SqlDbType.Int);
			m_UniqueIDMultiple.Parameters["@FirstID"].Direction = ParameterDirection.Output;
		}
        #endregion

        #region Function for getting a new (unique) ID
		public int GetUniqueID()	// Check for connectivity + error handling		
		{
			int newID = 0; 

			if (!m_DataManager.IsConnected) { return 0; }

			try
			{
				// The lock serializes use of the shared command, whose Connection and parameter
				// values would otherwise be overwritten by concurrent callers.
				lock (m_UniqueID)
				{
					m_UniqueID.Connection = m_DataManager.SQLConGlobal;

					try
					{
						// exec the stored procedure and retrieve the new unique ID
						m_UniqueID.ExecuteNonQuery();
						newID = (int)m_UniqueID.Parameters["@newID"].Value;
					}
					finally
					{
						m_DataManager.ResetConnection(m_UniqueID.Connection);
					}
				}
			}
			catch
			{
			}
			// Still 0 if the call threw, because the empty catch swallows every exception.
			return newID;
		}

		public int GetUniqueIDMultiple(int Count)	// Check for connectivity + error handling		
		{
			int newID = 0; 

			if (!m_DataManager.IsConnected) { return 0; }

			try
			{
				lock (m_UniqueIDMultiple)
				{
					// Example: Count 10 asks the procedure for ten IDs, and the method returns
					// whatever it places in @FirstID.
					m_UniqueIDMultiple.Parameters["@NumberAllocatedID"].Value = Count;
					m_UniqueIDMultiple.Connection = m_DataManager.SQLConGlobal;

					try
					{
						// exec the stored procedure and retrieve the new unique ID
						m_UniqueIDMultiple.ExecuteNonQuery();
						newID = (int)m_UniqueIDMultiple.Parameters["@FirstID"].Value;
					}
					finally
					{
						m_DataManager.ResetConnection(m_UniqueIDMultiple.Connection);
					}
				}
			}
			catch
			{
			}
			return newID;
		}
        #endregion
	}
}
