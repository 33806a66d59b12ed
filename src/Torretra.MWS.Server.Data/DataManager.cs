/*
 * Central server-side data access: it owns the global SQL connection provider and one provider per
 * named connection, caches shared VDataTable instances in one DataSet that a 30-second timer
 * requeries, and runs scalar queries, table fills, adapter updates and stored procedures. Connect
 * must follow Initialize, because Connect reads the app server when it checks safe mode, after
 * preloading SQL scripts and regenerating a constants function. Object-level work goes through
 * cached command sets: LoadBaseObject fills a class's tables, CheckBaseObject runs index,
 * uniqueness and reference checks, and UpdateBaseObject writes all tables in one transaction with
 * history and deadlock retries. Connections are taken per call from providers and most are handed
 * back through ResetConnection.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using Microsoft.ApplicationBlocks.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using Torretra.Helpers.Collections;
using Torretra.Helpers.Data;
using Torretra.Helpers.Data.Interfaces;
using Torretra.Helpers.Reflection;
using Torretra.MWS.Common;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using ConnectionHelper = Torretra.Helpers.Data.ConnectionHelper;
using InfoManager = Torretra.Core.Information.SystemInfo;
using Microsoft.ApplicationBlocks.ExceptionManagement;
using Torretra.Core.Configuration;
using Torretra.Core.Services;
using Torretra.MWS.Common.Data.History;

namespace Torretra.MWS.Server.Data
{
    /// <summary>
    /// Base DataProvider class with connection to SQL server and 
    /// base methods for requesting data/updating
    /// </summary>
    public class DataManager : MarshalByRefObject,
						       ITableFactory,
                               Torretra.MWS.Common.Interfaces.IDataManager,
                               Torretra.MWS.Common.Interfaces.IAppServerObject
    {
        /// <summary>
        /// SQL Server reports error number 1205 to the session chosen as a deadlock victim; the
        /// retry loops in this class ask ConnectionHelper for the deadlock test and its repeat
        /// limit.
        /// </summary>
        public const int ErrorDeadLockNumber = 1205;
        public const int MaxDeadLockRepeat = 5;
        /// <summary>
        /// Period of the refresh timer started in the constructor: every 30 000 ms the global
        /// tables are scanned for timed or expired requeries.
        /// </summary>
        private const int TimerInterval_ms = 30000;
        /// <summary>
        /// Relative folder, combined with the application base directory in PreLoadData, that holds
        /// the SQL scripts run at connect time.
        /// </summary>
        private static readonly string SQL_DIR = Path.Combine("Config", "SQL");

        private string m_ServerName;
		private string m_DatabaseName;
		/// <summary>
		/// Connection string actually in use by the global provider, captured in Connect from
		/// CurrentConnectionString.
		/// </summary>
		private string m_ConnectionString;
        private string m_ReservConnectionString;

		public static readonly Torretra.Core.Logger.ILogger log = Torretra.Core.Logger.CLoggerManager.GetLogger();

		/// <summary>
		/// Named DataSets handed out by GetGlobalDataSet, keyed by lower-cased name so lookups
		/// ignore case.
		/// </summary>
		private DataSetsCollection m_DataSetCol;
		/// <summary>
		/// Holds every shared global table; locking this object serialises table creation and the
		/// timer's snapshot of the table list.
		/// </summary>
		private DataSet m_DataSet;
        
        private bool m_Connected;
        private bool m_SafeMode;
        /// <summary>
        /// Guards m_SafeMode for the SafeMode getter and for the whole body of SetSafeMode.
        /// </summary>
        private object m_SafeModeSyncObj = new object();
        private Timer m_Timer;
        
        /// <summary>
        /// Set by each constructor call, so GetInstance returns the most recently constructed
        /// manager, or null before any exists.
        /// </summary>
        private static DataManager m_DataManager=null;
        private NewIDHelper m_NewIDHelper;
        private ViewBuilder m_ViewBuilder;
        private StringParserService m_StringParserService;
        /// <summary>
        /// Assigned in Connect; until then SQLConGlobal, and every method that falls back to the
        /// global connection, has no provider to ask.
        /// </summary>
        private AbstractConnectionProvider globalConnectionProvider;
        /// <summary>
        /// Row and builder cached by GetViewBuilderForHistory; the builder is reused only while the
        /// very same row instance is passed again.
        /// </summary>
        private DataRow m_currentRow;
        private ViewBuilderForHistory m_lastHistoryBuilder;
        private SqlCommandCollection m_Commands = new SqlCommandCollection();
        /// <summary>
        /// One provider per connection name, created on first request by GetSQLConnectionByName;
        /// keys are stored exactly as passed, so names differing in case or padding get separate
        /// providers.
        /// </summary>
        private System.Collections.Concurrent.ConcurrentDictionary<string, AbstractConnectionProvider> namedConnectionProviders = new System.Collections.Concurrent.ConcurrentDictionary<string, AbstractConnectionProvider>();
        /// <summary>
        /// Names of global tables flagged by MarkAsExpired; the flag is consumed by the timer, by
        /// RequeryGlobalDataTable or by a reload through the table-returning GetGlobalDataTable.
        /// </summary>
        private ArrayList expiredTables = ArrayList.Synchronized(new ArrayList());

        internal static DataManager GetInstance()			
		{
			return m_DataManager;
		}

		public DataManager()
		{
			// The singleton field points at this instance before Connect has run, so internal
			// callers of GetInstance can receive a manager that is not yet connected.
			m_DataManager=this;

			m_ServerName=string.Empty;
			m_DatabaseName=string.Empty;

			m_DataSet=new DataSet();
			m_DataSet.Tables.CollectionChanging+=new CollectionChangeEventHandler(Collection_Changing);
			m_DataSetCol=new DataSetsCollection();
            // Due time 0 makes the first tick fire at once on a thread-pool thread; before any
            // global table is loaded the refresh finds nothing to do. Timer callbacks are not
            // serialised, so a refresh slower than the period can run alongside the next tick.
            m_Timer = new Timer(new TimerCallback(OnTimer), null, 0, TimerInterval_ms);
            m_NewIDHelper = new NewIDHelper();
            this.m_ViewBuilder = new ViewBuilder();
		}

        #region SafeMode
        /// <summary>
        /// Reflects the last value read by RefreshSafeMode; UpdateClassViewDataTable and
        /// UpdateBaseObject throw while it is true.
        /// </summary>
        public bool SafeMode
        {
            get {
                lock (m_SafeModeSyncObj) {
                    return m_SafeMode;
                }
            }
        }
        /// <summary>
        /// Returns the loaded table's last refresh time converted to UTC, or DateTime.MinValue when
        /// the table has never been loaded into the global set; MinValue is returned as is, without
        /// conversion.
        /// </summary>
        public DateTime LastQueryGlobalDataTable(string TableName)
        {
            if (m_DataSet.Tables.Contains(TableName))
            {
                return ((VDataTable)m_DataSet.Tables[TableName]).LastRefreshTime.ToUniversalTime();
            }
            else
            {
                return DateTime.MinValue;
            }
        }
        /// <summary>
        /// Changes the database-wide safe mode flag and reads it back. Nothing happens unless the
        /// app server reports HOSInstalled. A null session is always allowed; otherwise the session
        /// must be the very instance the session manager holds for that user and must have
        /// HaveAccess on the checked right, so a stale or different session object is ignored
        /// without any error.
        /// </summary>
        public void SetSafeMode(bool safeMode, IUserSession session)
        {
            lock (m_SafeModeSyncObj) {
                if (appServer.HOSInstalled) {
                    bool setmode = false;
                    if (session == null)
                        setmode = true;
                    else {
                        IUserSession usersess = appServer.SessionManager.GetUserSession(session.UserID);
                        if (object.ReferenceEquals(usersess, session)) {
                            UserRightState rs = session.GetRightState("8024");
                            if (rs == UserRightState.HaveAccess) {
                                setmode = true;
                            }
                        }
                    }
                    if(setmode){
                        // The stored procedure goes through ExecuteSP and the cached
                        // procedure-based data service; RefreshSafeMode then reads the flag from
                        // the database instead of trusting the requested value.
                        ExecuteSP("sp_SetSafeMode", new SqlParameter[] { new SqlParameter("SafeMode", safeMode) });
                        RefreshSafeMode();
                    }
                }
            }
        }
        #endregion
        public IFolderTreeBuilder FolderTreeBuilderInstance { get { return FolderTreeBuilder.Instance; } }
        /// <summary>
        /// Services are cached by the factory per assembly, type and service name, so repeated
        /// calls with the same three strings return the same object; the result is cast to
        /// AbstractDataService, so a cached object of another type makes the cast throw.
        /// </summary>
        public IDataService GetDataService(string assemblyName, string typeName, string serviceName)
        {
            return (AbstractDataService)dataServiceFactory.GetNetObjectCashed(assemblyName, typeName, serviceName);
        }

        #region Scalar values

        /// <summary>
        /// Reads one value from the global table globaldata_ex: the row whose SysName equals
        /// fieldName, with single quotes doubled for the filter, then the column named Val_
        /// followed by that row's SQLType, so SQLType 3 selects column Val_3. Returns null only
        /// when the table cannot be loaded; a name with no matching row makes the [0] index throw.
        /// </summary>
        public object GlobalDataFieldValue(string fieldName)
        {
            VDataTable table = GetGlobalDataTable("globaldata_ex");
            if (table != null)
            {
                DataRow row = table.Select("SysName='" + (fieldName ?? string.Empty).Replace("'", "''") + "'")[0];
                int sqlType = (int)row["SQLType"];
                return row["Val_" + sqlType];
            }
            return null;
        }

        /// <summary>
        /// Runs the text on a global connection and returns the first column of the first row; the
        /// connection goes back through ResetConnection even when the query throws.
        /// </summary>
        public object GetScalarValue(string sql)
        {
            object res = null;
            SqlConnection conn = SQLConGlobal;
            try
            {
                res = SqlHelper.ExecuteScalar(conn, CommandType.Text, sql);
            }
            finally
            {
                ResetConnection(conn);
            }
            return res;
        }

        /// <summary>
        /// Same as GetScalarValue but on the connection for a model connection name; null, empty,
        /// (default) or (model) fall back to the global connection.
        /// </summary>
        public object GetScalarValueForConnection(string sql, string connectionName)
        {
            object res = null;
            SqlConnection conn = GetSQLConnectionByName(connectionName);
            try
            {
                res = SqlHelper.ExecuteScalar(conn, CommandType.Text, sql);
            }
            finally
            {
                ResetConnection(conn);
            }
            return res;
        }

        /// <summary>
        /// Runs each statement on its own fetch of the named connection and returns the results by
        /// position. A null entry yields null at that index; a null or empty array returns null,
        /// not an empty array.
        /// </summary>
        public object[] GetScalarValuesForConnection(string[] sql, string connectionName)
        {
            object[] res = null;
            if (sql != null && sql.Length > 0)
            {
                res = new object[sql.Length];
                for (int i = 0; i < sql.Length; i++)
                {
                    if (sql[i] != null)
                    {
                        SqlConnection conn = GetSQLConnectionByName(connectionName);
                        try
                        {
                            res[i] = SqlHelper.ExecuteScalar(conn, CommandType.Text, sql[i]);
                        }
                        finally
                        {
                            ResetConnection(conn);
                        }
                    }
                    else
                    {
                        res[i] = null;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Chooses the connection through the model: the connection name of the first class mapped
        /// to the table, or the global connection when no class is mapped.
        /// </summary>
        public object GetScalarValueForTable(string sql, string table)
        {
            object res = null;
            SqlConnection conn = GetSQLConnectionByTable(table);
            try
            {
                res = SqlHelper.ExecuteScalar(conn, CommandType.Text, sql);
            }
            finally
            {
                ResetConnection(conn);
            }
            return res;
        }

        /// <summary>
        /// Runs the query inside a Serializable transaction. On a SqlException the error is wrapped
        /// in DocumentSQLException; the transaction is rolled back only when the wrapper reports
        /// HasError, otherwise committed, and the wrapper is thrown either way. Other failures roll
        /// back, are logged and rethrown. The connection is closed in finally rather than passed to
        /// ResetConnection.
        /// </summary>
        public object GetProtectedScalarValue(string sql)
        {
            SqlConnection conn = null;
            SqlTransaction tran = null;
            object res = null;
            try
            {
                conn = SQLConGlobal;
                tran = conn.BeginTransaction(IsolationLevel.Serializable);
                res = SqlHelper.ExecuteScalar(tran, CommandType.Text, sql);
                tran.Commit();
            }
            catch (SqlException ex)
            {
                DocumentSQLException docEx = new DocumentSQLException(ex);
                if (tran != null && docEx.HasError)
                    tran.Rollback();
                else if (tran != null)
                    tran.Commit();
                throw docEx;
            }
            catch (Exception e)
            {
                if (tran != null)
                    tran.Rollback();
                Log.LogException(this, e, true);
                throw;
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
            return res;
        }

        /// <summary>
        /// Returns the value at zero-based row row_num and column column as a SqlTypes value from
        /// GetSqlValue, or null when column is not below FieldCount or the result has too few rows.
        /// For row_num 2 the reader reads the first row and then two more, landing on the third.
        /// </summary>
        public object GetScalarValue(string sql, int row_num, int column)
        {
            object res;
            bool found = false;
            SqlConnection conn = SQLConGlobal;
            try
            {
                using (SqlDataReader reader = SqlHelper.ExecuteReader(conn, CommandType.Text, sql))
                {
                    found = reader.FieldCount > column;
                    if (found)
                    {
                        if (!reader.Read())
                            found = false;
                        for (int i = 0; i < row_num && found; i++)
                        {
                            if (!reader.Read())
                                found = false;
                        }
                    }
                    if (found)
                        res = reader.GetSqlValue(column);
                    else
                        res = null;
                    reader.Close();
                }
            }
            finally
            {
                ResetConnection(conn);
            }
            return res;
        }

        #endregion // Scalar values

        public NewIDHelper NewIDHelper
        {
            get { return m_NewIDHelper; }
        }

        /// <summary>
        /// Explicit interface view of the same ViewBuilder instance returned by the public
        /// ViewBuilder property.
        /// </summary>
        IClientDataProvider IDataManager.ViewBuilder
        {
            get { return m_ViewBuilder; }
        }

        Torretra.Core.Logger.ILogger IDataManager.Log
        {
            get { return log; }
        }

        public static Torretra.Core.Logger.ILogger Log
        {
            get { return log; }
        }

        #region Constants
        #endregion

		#region Properties

		public string ServerName
		{
			get {return m_ServerName;}
			set {m_ServerName=value;}
		}
		
		public string DatabaseName
		{
			get {return m_DatabaseName;}
			set{m_DatabaseName=value;}
		}
        /// <summary>
        /// Set true only at the end of a successful Connect and false when Connect throws; no other
        /// code changes it.
        /// </summary>
        public bool IsConnected {
            get {
                return m_Connected;
            }
        }

        #endregion

        #region Special fields values
        #endregion


        #region Connect

        /// <summary>
        /// Assigns the global provider first, so it stays assigned even when a later step fails. A
        /// positive integer ConnectionTimeout setting is applied to SqlHelper for all later calls;
        /// any other value leaves the timeout as it was. One connection is opened to read the
        /// database and server names and returned at once. PreLoadData and RefreshSafeMode follow;
        /// the latter reads appServer, so Initialize must already have run. Any exception marks the
        /// manager disconnected, is logged and rethrown.
        /// </summary>
        public void Connect(string ConnectionString)
		{
            GlobalConnectionProvider con = new GlobalConnectionProvider(ConnectionString);
            globalConnectionProvider = con;
            try
			{
                object temp = Torretra.Core.Configuration.ConfigTree.AppSetting("ConnectionTimeout");
                int seconds;

                if (temp != null && int.TryParse(temp.ToString(), out seconds) && seconds > 0) {
                    SqlHelper.ConnectionTimeout = seconds;
                }
                SqlConnection conn = con.Connection;
                try {
                    m_ConnectionString = con.CurrentConnectionString;
                    DatabaseName = conn.Database;
                    ServerName = conn.DataSource;
                } finally {
                    ResetConnection(conn);
                }
				
				PreLoadData();
				RefreshSafeMode();
				m_Connected=true;
				
				log.LogMsg(this,"Torretra.MWS.Server.Data.DataManager.Connected = TRUE");
			}
			catch(Exception e)
			{
				m_Connected=false;
				
				log.LogError(this,"Torretra.MWS.Server.Data.DataManager.Connected = FALSE");
				log.LogException(this,e,false);
				throw;
			}
		}

        /// <summary>
        /// Delegates with a null connection string; how a null string is handled is decided inside
        /// GlobalConnectionProvider.
        /// </summary>
        public void Connect()
        {
            this.Connect(null);
        }

        #endregion // Connect


        #region Simple SQL

        /// <summary>
        /// Calls a stored procedure on a new connection built from the given string, not on any
        /// provider. Names and values are paired by index, so parameterValues needs at least as
        /// many entries as parameterNames; a null or empty name array sends no parameters. The
        /// connection is disposed when the using block ends.
        /// </summary>
        public DataSet ExecuteDataset(string connectionString, string spName, object[] parameterNames, object[] parameterValues)
        {
            SqlParameter[] parameters = null;

            if (parameterNames != null && parameterNames.Length > 0)
            {
                parameters = new SqlParameter[parameterNames.Length];
                for (int i = 0; i < parameterNames.Length; i++)
                {
                    parameters[i] = new SqlParameter(parameterNames[i].ToString(), parameterValues[i]);
                }
            }

            using (SqlConnection c = new SqlConnection(connectionString)) {
                return SqlHelper.ExecuteDataset(c, CommandType.StoredProcedure, spName, parameters);
            }
        }

        /// <summary>
        /// Takes a global connection and returns it through ResetConnection afterwards, whether or
        /// not the statement succeeds.
        /// </summary>
        public void ExecuteSimpleSQL(string sql)
        {
            SqlConnection conn = SQLConGlobal;
            try {
                QueryHelper.ExecuteSimpleSQL(conn, sql);
            }
            finally {
                ResetConnection(conn);
            }
        }

        /// <summary>
        /// The caller owns the connection here and the transaction in the next overload; neither is
        /// reset or closed by this class.
        /// </summary>
        public void ExecuteSimpleSQL(SqlConnection con, string sql)
        {
            QueryHelper.ExecuteSimpleSQL(con, sql);
        }

        public void ExecuteSimpleSQL(SqlTransaction tran, string sql)
        {
            QueryHelper.ExecuteSimpleSQL(tran, sql);
        }
        #endregion // Simple SQL



        #region Connection reservation

        #region Base

        /// <summary>
        /// Each read asks the global provider for a connection; methods in this class give it back
        /// through ResetConnection or close it when they are done.
        /// </summary>
        public SqlConnection SQLConGlobal
        {
            get
            {
                return this.SQLCon(true);
            }
        }
        
        /// <summary>
        /// Names that are null, empty, (default) or (model), compared after trimming and
        /// lower-casing, map to the global connection. Any other name gets a
        /// NamedConnectionProvider on first use; if two threads race, TryAdd keeps one provider and
        /// the indexer then reads that one.
        /// </summary>
        public SqlConnection GetSQLConnectionByName(string name)
        {
            SqlConnection conn;
            if (name != null && name.Length > 0 && name.Trim().ToLower() != "(default)" && name.Trim().ToLower() != "(model)")
            {
                if (!namedConnectionProviders.ContainsKey(name)) {
                    namedConnectionProviders.TryAdd(name, new NamedConnectionProvider(name));
                }
                conn = namedConnectionProviders[name].Connection;
            }
            else
            {
                conn = this.SQLConGlobal;
            }
            return conn;
        }

        /// <summary>
        /// The model comes from AppServer, so this needs Initialize. When several classes share one
        /// table only the first class's ConnectionName counts; no class, or a null name, leads to
        /// the global connection.
        /// </summary>
        public SqlConnection GetSQLConnectionByTable(string table)
        {
            string connectionName = null;
            IModel model = AppServer.GetCurrentModel();
            string[] classNames = model.GetClassNamesForTable(table);
            if (classNames != null && classNames.Length > 0)
            {
                IClassView class_view = model.GetClass(classNames[0]);
                if (class_view != null)
                    connectionName = class_view.ConnectionName;
            }
            return this.GetSQLConnectionByName(connectionName);
        }

        /// <summary>
        /// Only the global provider is served; passing false returns null.
        /// </summary>
        internal SqlConnection SQLCon(bool isGlobalConnection)
        {
            if (isGlobalConnection)
            {
                return globalConnectionProvider.Connection;
            }
            else
            {
                return null;
            }
        }
        
        public string ReservConnectionString
        {
            set
            {
                m_ReservConnectionString = value;
            }
        }

        /// <summary>
        /// Both overloads defer the deadlock test to ConnectionHelper.
        /// </summary>
        public static bool IsDeadlock(SqlException sEx)
        {
            return Torretra.Helpers.Data.ConnectionHelper.IsDeadlock(sEx);
        }

        public static bool IsDeadlock(Exception Ex)
        {
            return Torretra.Helpers.Data.ConnectionHelper.IsDeadlock(Ex);
        }

        #endregion // Base

        
        #endregion // Connection reservation




		#region DataSet Manipulation

		public DataSet MainDataSet
		{
			get
			{
				return m_DataSet;
			}
		}

		/// <summary>
		/// Returns the cached DataSet for the key, creating and registering an empty one on first
		/// request. Keys are lower-cased, so Reports and reports share one set. Any exception, such
		/// as from a null key, is logged and turns into a null result.
		/// </summary>
		public DataSet GetGlobalDataSet(string key)
		{
			try
			{
                key = key.ToLower();
                if (m_DataSetCol.Contains(key)) return m_DataSetCol[key];
				DataSet ds=new DataSet();
                if( m_DataSetCol != null ) 
                    m_DataSetCol.Add(key,ds);
                log.LogMsg(this,"Torretra.MWS.Server.Data.DataManager.GetGlobalDataSet() " + key );
                return ds;
			}	
			catch
			{
				log.LogError(this,"Torretra.MWS.Server.Data.DataManager.GetGlobalDataSet() " + key );
				return null;
			}
		}

        
        /// <summary>
        /// Boolean form of the global-table lookup using the default PortionedVDataTable type.
        /// </summary>
        public bool GetGlobalDataTable(string TableName,string SQL, out VDataTable vTable)
        {
            return this.GetGlobalDataTable(TableName, SQL,this.VDataTableType(), out vTable); 
        }

        /// <summary>
        /// Returns an already loaded table without locking; otherwise takes the m_DataSet lock and
        /// checks again, so two threads asking for the same new table load it only once. A failed
        /// load throws the table's LastException, which is caught and logged, and the method
        /// returns false. Unlike the overload that returns the table, this path does not clear an
        /// expired mark.
        /// </summary>
        public bool GetGlobalDataTable(string TableName, string SQL, Type dataTableType, out VDataTable vTable)
        {
            vTable = null;
                try {
                    if (m_DataSet.Tables.Contains(TableName)) {
                        vTable = (VDataTable)m_DataSet.Tables[TableName];
                        return true;
                    }
                    lock (this.m_DataSet) {
                        if (!m_DataSet.Tables.Contains(TableName)) {
                            if (!this.GetDataTable(TableName, SQL, dataTableType, out vTable)) {
                                throw vTable.LastException;
                            }
                            m_DataSet.Tables.Add(vTable);
                            log.LogMsg(this, "Torretra.MWS.Server.Data.DataManager.GetGlobalDataTable() - " + TableName);
                            log.LogDebug(this, string.Format("Torretra.MWS.Server.Data.DataManager.GetGlobalDataTable(TableName,SQL,dataTableType,out vTable).\n\t\t\t Table Name:{0} &SQL:{1}", TableName, SQL));
                            return true;
                        } else {
                            vTable = (VDataTable)m_DataSet.Tables[TableName];
                            return true;
                        }
                    }
                } catch (Exception e) {
                    log.LogError(this, "ERROR in Torretra.MWS.Server.Data.DataManager.GetGlobalDataTable() - " + TableName);
                    log.LogError(this, e.Message);
                    log.LogException(this, e, true);
                    return false;
                }
        }

        /// <summary>
        /// The object-typed interface forms forward to the public overloads of the same name.
        /// </summary>
        object IDataManager.GetGlobalDataTable(string TableName, string SQL, Type dataTableType) {
            return this.GetGlobalDataTable(TableName, SQL, dataTableType);
        }
        object IDataManager.GetGlobalDataTable(string TableName, string SQL) {
            return this.GetGlobalDataTable(TableName, SQL);
        }
        object IDataManager.GetGlobalDataTable(string TableName) {
            return this.GetGlobalDataTable(TableName);
        }

        /// <summary>
        /// Same double-checked load as the boolean form, but failures are logged and give null, and
        /// a freshly added table is removed from the expired list.
        /// </summary>
        public VDataTable GetGlobalDataTable(string TableName, string SQL, Type dataTableType)
        {

                try {
                    if (m_DataSet.Tables.Contains(TableName)) {
                        return (VDataTable)m_DataSet.Tables[TableName];
                    }
                    lock (m_DataSet) {
                        if (!m_DataSet.Tables.Contains(TableName)) {
                            VDataTable vTable = this.GetDataTable(TableName, SQL, dataTableType);
                            m_DataSet.Tables.Add(vTable);
                            this.RemoveFromExpired(TableName);
                            log.LogMsg(this, "Torretra.MWS.Server.Data.DataManager.GetGlobalDataTable() - " + TableName);
                            log.LogDebug(this, string.Format("Torretra.MWS.Server.Data.DataManager.GetGlobalDataTable(TableName,SQL,dataTableType); TableName={0}; SQL={1}\n\t\t\t", TableName, SQL));
                            return vTable;
                        } else {
                            return (VDataTable)m_DataSet.Tables[TableName];
                        }
                    }
                } catch (Exception e) {
                    log.LogError(this, "ERROR in Torretra.MWS.Server.Data.DataManager.GetGlobalDataTable() - " + TableName);
                    log.LogError(this, e.Message);
                    log.LogException(this, e, true);
                    return null;
                }
        }

        public VDataTable GetGlobalDataTable(string TableName, string SQL)
        {
            return GetGlobalDataTable(TableName, SQL, this.VDataTableType());
        }

        /// <summary>
        /// The default query reads the whole table with the NOLOCK table hint, so the cached copy
        /// can include rows from uncommitted transactions.
        /// </summary>
        public VDataTable GetGlobalDataTable(string TableName)
        {
            return GetGlobalDataTable(TableName, "SELECT * FROM " + TableName + " (nolock)");
        }

        public bool FillDataTable(DataTable table, string SQL)
        {
            return FillDataTable(table, SQL, null);
        }

        /// <summary>
        /// Wraps the SQL in a new command and adds the given parameters in order; a null array adds
        /// none.
        /// </summary>
        public bool FillDataTable(DataTable table, string SQL, SqlParameter[] parameters)
        {
            SqlCommand cmd = new SqlCommand(SQL);
            if (parameters != null)
                for (int i = 0; i < parameters.Length; i++)
                    cmd.Parameters.Add(parameters[i]);
            return FillDataTable(table, cmd);
        }

        /// <summary>
        /// Binds the command to the connection chosen by the table's name only for the fill, then
        /// resets that connection and clears Connection so the command holds no connection
        /// afterwards. Errors are logged and reported as false rather than thrown.
        /// </summary>
        public bool FillDataTable(DataTable table, SqlCommand command)
        {
            SqlDataAdapter da = new SqlDataAdapter(command);
            try {
                command.Connection = this.GetSQLConnectionByTable(table.TableName);
                da.Fill(table);
                return true;
            } catch (Exception e) {
                log.LogException(this, e, false);
                return false;
            } finally {
                ConnectionHelper.ResetConnection(command.Connection);
                command.Connection = null;
            }
        }
        /// <summary>
        /// Chooses the connection by table name and resets it after the fill whatever the outcome.
        /// </summary>
        public bool FillDataTable(VDataTable vtable, string SQL)
        {
            log.LogDebug(this, "Torretra.MWS.Server.Data.DataManager.FillDataTable(VDataTable, string SQL)" + vtable.TableName);
            bool res = false;
            SqlConnection con = GetSQLConnectionByTable(vtable.TableName);
            try{
                res = FillDataTable(vtable, SQL, con);
            }
            finally{
                ResetConnection(con);
            }
            return res;
        }

        /// <summary>
        /// Reloads the table from scratch: the primary key is cleared before the columns so no key
        /// constraint still refers to them, then columns and rows are cleared and FillTable
        /// rebuilds both. A false from FillTable is turned into its LastException, logged together
        /// with the SQL, and false is returned.
        /// </summary>
        public bool FillDataTable(VDataTable vtable, string SQL, SqlConnection con)
		{
			try
			{
				log.LogDebug(this,"Torretra.MWS.Server.Data.DataManager.FillDataTable(VDataTable,string SQL,SqlConnection)"+vtable.TableName);
                vtable.PrimaryKey = null;
                vtable.Columns.Clear();
                vtable.Rows.Clear();
                if (!vtable.FillTable(vtable.TableName,SQL,con))
                {
                    throw vtable.LastException;
                }
                
                return true;
			}
			catch(Exception e)
			{
                log.LogException(this, e,false);
                log.LogError(this, string.Format("TableName={0} SQL={1}\n",vtable.TableName,SQL));
                return false;
			}
		}

        /// <summary>
        /// A table not yet loaded counts as success and nothing is queried. Otherwise the expired
        /// mark is cleared before the requery, so the timer does not requery the same table again
        /// for that flag.
        /// </summary>
        public bool RequeryGlobalDataTable(string TableName)
        {
            if(!m_DataSet.Tables.Contains(TableName))
                return true;
            VDataTable vTable = (VDataTable)m_DataSet.Tables[TableName];
            bool OK = false;

            SqlConnection con = GetSQLConnectionByTable(TableName);
            try
            {
                log.LogMsg(this, "Torretra.MWS.Server.Data.DataManager.RequeryGlobalDataTable: " + TableName);
                RemoveFromExpired(TableName);
                OK = vTable.RequeryTable(con);
            }
            finally
            {
                ResetConnection(con);
            }

            return OK;
        }

        /// <summary>
        /// Marks table as expired.
        /// </summary>
        public void MarkAsExpired(string TableName) {
            // Adds each name at most once; the flag stays until the timer, RequeryGlobalDataTable
            // or a reload through GetGlobalDataTable consumes it.
            if (!expiredTables.Contains(TableName)) {
                expiredTables.Add(TableName);
            }
        }
        
        /// <summary>
        /// Called before every requery, so a flagged table is reloaded once per flag.
        /// </summary>
        internal void RemoveFromExpired(string TableName) {
            if (expiredTables.Contains(TableName)) {
                expiredTables.Remove(TableName);
            }
        }

        /// <summary>
        /// Like RequeryGlobalDataTable but calls Resync and leaves any expired mark in place, so a
        /// flagged table is still requeried on the next timer pass.
        /// </summary>
        public bool RecyncGlobalDataTable(string TableName)
        {
            if(!m_DataSet.Tables.Contains(TableName))
                return true;
            VDataTable vTable = (VDataTable)m_DataSet.Tables[TableName];
            bool OK = false;

            SqlConnection con = GetSQLConnectionByTable(TableName);
            try
            {
                log.LogMsg(this, "Torretra.MWS.Server.Data.DataManager.RecyncGlobalDataTable: " + TableName);
                OK = vTable.Resync(con);
            }
            finally
            {
                ResetConnection(con);
            }

            return OK;
        }

        public VDataTable GetDataTable(string TableName) {
            return GetDataTable(TableName, null);
        }

        public VDataTable GetDataTable(string TableName, string SQL)
        {
            return GetDataTable(TableName, SQL, this.VDataTableType());
        }

        public VDataTable GetDataTable(string TableName, string SQL, Type dataTableType)
        {
            return GetDataTable(TableName, SQL, dataTableType, null);
        }
        /// <summary>
        /// Loads a new table that is not cached. Logging is skipped for VDataTableForDataExchange;
        /// a null SQL reads the whole table and a null type falls back to PortionedVDataTable. An
        /// explicit connection name takes precedence over the table-to-class lookup. Errors are
        /// logged and rethrown, unlike the global-table methods that swallow them.
        /// </summary>
        public VDataTable GetDataTable(string TableName, string SQL, Type dataTableType, string connectionName)
        {
            string text = string.Format(" get table [{0}] for connection [{1}]", TableName, connectionName);
            if (dataTableType != null && dataTableType == typeof(VDataTableForDataExchange)) text = null;
            
            try
            {
                if (text != null)
                {
                    log.LogMsg(this, "Start to" + text);
                }
                if (SQL == null)
                {
                    SQL = "SELECT * FROM " + TableName;
                }
                SqlConnection conn = null;
    
                if (connectionName == null) {
                    conn = GetSQLConnectionByTable(TableName);
                } else {
                    conn = GetSQLConnectionByName(connectionName);
                }
               
                if(dataTableType==null)
                  dataTableType = VDataTableType();

                VDataTable tableres = QueryHelper.GetDataTable(conn, TableName,SQL, dataTableType);
                
                if (text != null)
                {
                    log.LogMsg(this, "End to" + text);
                }
                return tableres;
            }
            catch (Exception e)
            {

                if (text != null)
                {
                    log.LogError(this, "ERROR during" + text);
                    log.LogError(this, e.Message);
                }
                log.LogException(this, e, true);
                throw;
            }
        }
        object IDataManager.GetDataTable(string TableName, string SQL, Type dataTableType, string connectionName) {
            return GetDataTable(TableName, SQL, dataTableType, connectionName);
        }
        object IDataManager.GetDataTable(string TableName, string SQL, Type dataTableType) {
            return GetDataTable(TableName, SQL, dataTableType);
        }
        object IDataManager.GetDataTable(string TableName, string SQL) {
            return GetDataTable(TableName, SQL);
        }
        object IDataManager.GetDataTable(string TableName) {
            return GetDataTable(TableName);
        }

        /// <summary>
        /// Boolean form: failures reach the caller through the return value and vTable from
        /// QueryHelper instead of an exception, and the connection is always chosen by table name.
        /// </summary>
        public bool GetDataTable(string TableName, string SQL, Type dataTableType, out VDataTable vTable)
        {
            SqlConnection con = GetSQLConnectionByTable(TableName);
            return Torretra.Helpers.Data.QueryHelper.GetDataTable(con, TableName, SQL, dataTableType, out vTable);
        }

        /// <summary>
        /// Default table type for every overload that does not pass one.
        /// </summary>
        private Type VDataTableType() {
            return typeof(PortionedVDataTable);
        }
        
        public bool GetDataTable(string TableName, string SQL, out VDataTable vTable)
        {
            return GetDataTable(TableName, SQL, VDataTableType(), out vTable);
        }
        #endregion
        #region << Read data >>
        public SqlCommandCollection CommandsCollection
        {
            get
            {
                return m_Commands;
            }
        }
        
        /// <summary>
        /// Saves only rows in Added, Deleted or ModifiedCurrent state, using commands that
        /// SqlCommandBuilder derives from a SELECT * of the target table; the builder can only
        /// produce update and delete commands when that table has a primary or unique key.
        /// </summary>
        public bool SimpleUpdateDataTable(DataTable table)
        {
            return SimpleUpdateDataTable(table, table.TableName);
        }

        public bool SimpleUpdateDataTable(DataTable table, DataRow[] RowsToUpdate)
        {
            return SimpleUpdateDataTable(table, RowsToUpdate, table.TableName);
        }

        public bool SimpleUpdateDataTable(DataTable table, string TableName)
        {
            int updatecount = 0;
            bool OK = false;
            // Collected before the retry loop, so every attempt sends the same set of rows.
            DataRow[] RowsToUpdate = table.Select(string.Empty, string.Empty, DataViewRowState.Added | DataViewRowState.Deleted | DataViewRowState.ModifiedCurrent);
            SqlConnection conn = GetSQLConnectionByTable(TableName);
            SqlDataAdapter da = new SqlDataAdapter("Select * from "+TableName, conn);
            
            // Deadlock retry: the counter starts at 0 and is compared before it is raised, so with
            // ConnectionHelper.MaxDeadLockRepeat equal to N the update can be retried N+1 times.
            // Other SQL errors and all other exceptions are logged and end the loop with false.
            for ( ; ; )
            {
            
                try
                {
                    SqlCommandBuilder cmd = new SqlCommandBuilder(da);

                    da.InsertCommand=cmd.GetInsertCommand();
                    da.DeleteCommand=cmd.GetDeleteCommand();
                    da.UpdateCommand=cmd.GetUpdateCommand();
                    
                    da.Update(RowsToUpdate);
                    
                    OK = true;
                    break;
                }
                catch(SqlException sEx)
                {

                    if(ConnectionHelper.IsDeadlock(sEx) && (updatecount <= ConnectionHelper.MaxDeadLockRepeat))
                    {
                        updatecount++;
                        continue;
                    }
                    else log.LogException(this, sEx, false);
                    break;
                }
                catch(Exception e)
                {
                    log.LogException(this, e, false);
                    break;
                }
                finally
                {
                  // Runs after every attempt, including one that continues into a retry.
                  ConnectionHelper.ResetConnection(conn);
                }
            }
            da.Dispose();
            return OK;
        }

        /// <summary>
        /// Same retry scheme as the overload above, but sends exactly the rows the caller passes;
        /// the table argument itself is not read.
        /// </summary>
        public bool SimpleUpdateDataTable(DataTable table, DataRow[] RowsToUpdate, string TableName)
        {
            int updatecount=0;
            bool OK=false;
            SqlConnection conn = GetSQLConnectionByTable(TableName);
            SqlDataAdapter da = new SqlDataAdapter("Select * from " + TableName, conn);
            while(true)
            {
                try
                {
                    SqlCommandBuilder cmd = new SqlCommandBuilder(da);

                    da.InsertCommand = cmd.GetInsertCommand();
                    da.DeleteCommand = cmd.GetDeleteCommand();
                    da.UpdateCommand = cmd.GetUpdateCommand();
                    da.Update(RowsToUpdate);
                    OK = true;
                    break;
                }
                catch (SqlException sEx)
                {

                    if (ConnectionHelper.IsDeadlock(sEx) && updatecount <= ConnectionHelper.MaxDeadLockRepeat)
                    {
                        updatecount++;
                        continue;
                    }
                    else 
                        log.LogException(this, sEx, false);
                    break;
                }
                catch (Exception e)
                {
                    log.LogException(this, e, false);
                    break;
                }
                finally
                {
                    ConnectionHelper.ResetConnection(conn);
                }
            }
            da.Dispose();
            return OK;
        }
        #endregion // << Read data >>

        #region << update data >>

        /// <summary>
        /// The short overloads fill in the defaults: no resync after insert or update,
        /// UsePessimisticSchema false and UseSourceSQLForSaving true, with a null SQL passed on to
        /// SQLSimpleAdapter.
        /// </summary>
        public bool UpdateDataTableEx(DataRow[] RowsToUpdate, string TableName)
        {

            return UpdateDataTableEx(null, RowsToUpdate, TableName, null, false,false, false, true);
        }

        public bool UpdateDataTableEx(DataTable table, string TableName)
        {
           return UpdateDataTableEx(table, null, TableName, null, false, false, false, true);
        }

        public bool UpdateDataTableEx(DataTable table)
        {
            return UpdateDataTableEx(table, null, table.TableName, null, false, false, false, true);
        }

        public bool UpdateDataTableEx(DataTable table, DataRow[] RowsToUpdate)
        {
            return UpdateDataTableEx(table, RowsToUpdate, table.TableName, null, false, false, false, true);
        }

        public bool UpdateDataTableEx(DataTable table, DataRow[] RowsToUpdate, string TableName)
        {
            return UpdateDataTableEx(table, RowsToUpdate, TableName, null, false, false, false, true);
        }

        public bool UpdateDataTableEx(DataTable table, DataRow[] RowsToUpdate, string TableName, string SQL)
        {
             return UpdateDataTableEx(table, RowsToUpdate, TableName, SQL, false, false, false, true);
        }

        public bool UpdateDataTableEx(DataTable table, DataRow[] RowsToUpdate, string TableName, string SQL, bool ResyncInsert, bool ResyncUpdate)
        {
            return UpdateDataTableEx(table, RowsToUpdate, TableName, SQL, ResyncInsert, ResyncUpdate, false, true);
        }

        /// <summary>
        /// Builds a SQLSimpleAdapter over the table and optional SQL and applies either the given
        /// rows or, when RowsToUpdate is null, the whole table. Deadlocks use the same counter rule
        /// as SimpleUpdateDataTable; every other failure is logged and gives false. The connection
        /// is reset and the adapter disposed after each attempt.
        /// </summary>
        public bool UpdateDataTableEx(DataTable table, DataRow[] RowsToUpdate, string TableName, string SQL, bool ResyncInsert, bool ResyncUpdate, bool UsePessimisticSchema, bool UseSourceSQLForSaving)
        {
            int updatecount = 0;
            bool OK = false;
            SqlConnection conn = GetSQLConnectionByTable(TableName);
            SQLSimpleAdapter da = new SQLSimpleAdapter(TableName, SQL, ResyncInsert, ResyncUpdate, conn, UseSourceSQLForSaving);
            da.UsePessimisticSchema = UsePessimisticSchema;

            while (true)
            {
                try
                {
                    if (RowsToUpdate != null)
                    {
                        da.Update(RowsToUpdate);
                    }
                    else
                    {
                        da.Update(table);
                    }
                    OK = true;
                    break;
                }
                catch (SqlException sEx)
                {
                    //if error is Deadlock, another executing attempt should be performed; if new deadlock exception occured too 
                    //than we try DeadLockRepeat condition executions
                    if (ConnectionHelper.IsDeadlock(sEx) && updatecount <= ConnectionHelper.MaxDeadLockRepeat)
                    {
                        updatecount++;
                        continue;
                    }
                    else log.LogException(this, sEx, false);
                    break;
                }
                catch (Exception Ex)
                {
                    log.LogException(this, Ex, false);
                    break;
                }
                finally
                {
                    ConnectionHelper.ResetConnection(conn);
                    da.Dispose();
                }
            }
            return OK;
        }
        #endregion // << Update data >>
        
        #region  Procedures able to request data

        /// <summary>
        /// Looks up a cached ProcedureBasedDataService named after the procedure and returns its
        /// data only when that is a DataSet; otherwise, or when no service exists, the result is
        /// null.
        /// </summary>
        public DataSet ExecuteSP(string spName, SqlParameter[] parameters)
        {
            IDataService svc = GetDataService("Torretra.MWS.Server.Data",
                                              "Torretra.MWS.Server.Data.ProcedureBasedDataService",
                                              spName);
            if (svc == null)
                return null;
            object obj = svc.GetData(parameters);
            return obj as DataSet;
        }

        #endregion // tabular Procedures able to request data

        #region Refresh

        /// <summary>
        /// Timer callback, run on a thread-pool thread every TimerInterval_ms.
        /// </summary>
        private void OnTimer(object state)
        {
            RefreshGlobalTables();
        }

        /// <summary>
        /// Copies the table list under the m_DataSet lock so tables added meanwhile cannot disturb
        /// the loop, then, outside the lock, requeries each table that asks for a timed requery or
        /// is flagged expired. Each table has its own try, so one failed requery, or a table that
        /// is not a VDataTable, does not stop the rest, and such errors are dropped without
        /// logging.
        /// </summary>
        private void RefreshGlobalTables() {
            if(m_DataSet==null)
                return;

            DataTable[] tables;
            lock (m_DataSet) { tables = new DataTable[m_DataSet.Tables.Count]; m_DataSet.Tables.CopyTo(tables, 0); }
			foreach(DataTable t in tables)
			{
                try {
                    VDataTable table=(VDataTable)t;
                    if(table.NeedTimedRequery || expiredTables.Contains(table.TableName))
                    {
                        SqlConnection con = GetSQLConnectionByTable(table.TableName);
                        try
                        {
                            RemoveFromExpired(table.TableName);
                            table.RequeryTable(con);
                        }
                        finally
                        {
                            ResetConnection(con);
                        }
                    }
                }
                catch
                {
                }
			}
		}

        #endregion // Refresh

        #region Safe mode

        /// <summary>
        /// Reads appServer.HOSInstalled first, so Initialize must have run; without HOS the flag
        /// keeps its value. The database function's result is cast straight to int and compared
        /// with 1, so any other value clears safe mode and a NULL result makes the cast throw.
        /// </summary>
        private void RefreshSafeMode()
        {
            if (appServer.HOSInstalled) {
                this.m_SafeMode = (int)GetScalarValue("SELECT [dbo].[fn_GetSafeMode]()") == 1;
            }
        }

        #endregion // Safe mode

        #region Sql batches processing (execution of batches, code synchronization etc)

        /// <summary>
        /// Runs once per Connect: constants first, then the scripts under Config/SQL, both skipped
        /// when the Configuration_DE_external configuration is defined. Folders are visited in the
        /// fixed order Tables, Views, Functions, Procedures, Triggers, Data, so table scripts run
        /// before the others and data scripts last. A missing root or sub-folder is skipped, and
        /// any failure is logged without stopping Connect.
        /// </summary>
        private void PreLoadData()
        {
            SyncTorretraConstants();

            if (!InfoManager.CurrentInfo.IsConfigurationDefined("Configuration_DE_external"))
            {
                try
                {
                    log.LogMsg(this, "Start to execute predefined sql-batches...");
                    string root = AppDomain.CurrentDomain.BaseDirectory + SQL_DIR;
                    if (!Directory.Exists(root)) return;

                    string[] folders = { "Tables", "Views", "Functions", "Procedures", "Triggers", "Data" };
                    string path;

                    foreach (string p in folders)
                    {
                        path = root + Path.DirectorySeparatorChar + p;

                        if (Directory.Exists(path))
                        {
                            log.LogMsg(this, string.Format("Executing predefined sql-batches for folder {0}...", path));
                            SqlConnection con = this.SQLConGlobal;
                            QueryHelper.ExecuteSQLBatchsFromFolder(con, path, false);
                        }
                    }
                    log.LogMsg(this, "End to execute predefined sql-batches...");
                }
                catch (System.Exception e)
                {
                    log.LogError(this, "ERROR during execute predefined sql-batches...");
                    log.LogError(this, e.Message);
                    log.LogException(this, e, true);
                }
            }
        }

        /// <summary>
        /// Regenerates the SQL function fnla_const from the public top-level enums of the
        /// TransactionIf assembly. Each member becomes a CASE branch keyed by enum name and member
        /// name, so an enum Color with member Red = 2 gives WHEN 'Color.Red' THEN 2. Nested enums
        /// are skipped because Type.IsPublic is false for nested types. With no enums the function
        /// just returns NULL. Failures, including a missing assembly, are only logged.
        /// </summary>
        private void SyncTorretraConstants()
        {
            if (!InfoManager.CurrentInfo.IsConfigurationDefined("Configuration_DE_external"))
            {
                try
                {
                    Assembly t = Assembly.Load("TransactionIf");
                    Type[] enumTypes = t.GetTypes();
                    string sql = "USE TORRETRA\nGO\nIF EXISTS (SELECT * FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[fnla_const]') AND xtype IN (N'FN', N'IF', N'TF'))\nDROP FUNCTION [dbo].[fnla_const]\nGO\n\nCREATE FUNCTION dbo.[fnla_const] (@fullname varchar(1024))\nRETURNS int AS\nBEGIN\n  DECLARE @value int\n\n";
                    string enumCases = string.Empty;
                    FieldInfo[] fields;

                    foreach (Type enumType in enumTypes)
                    {
                        if (enumType.IsEnum && enumType.IsPublic)
                        {
                            fields = enumType.GetFields(BindingFlags.Static | BindingFlags.Public);
                            foreach (FieldInfo field in fields)
                            {
                                // Only the simple type name is used, so two enums with the same
                                // name in different namespaces produce duplicate WHEN keys, and a
                                // SQL CASE returns the first match.
                                enumCases += string.Format("    WHEN '{0}.{1}' THEN {2}\n", enumType.Name, field.Name, field.GetRawConstantValue());
                            }
                        }
                    }

                    if (enumCases.Length > 0)
                    {
                        sql += "  SET @value = CASE @fullname\n" + enumCases + "  END\n\n";
                    }

                    sql += "  RETURN @value\nEND\nGO\n";

                    QueryHelper.ExecuteSQLBatch(SQLConGlobal, sql, true, true);
                }
                catch (Exception ex)
                {
                    log.LogError(this, ex.Message);
                }
            }
        }

        private static void Collection_Changing(object sender, CollectionChangeEventArgs e)
        {
        }

        #endregion // Sql batches processing (execution of batches, code synchronization etc)

        #region << Connection help methods >> 
     
        /// <summary>
        /// Public wrapper over ConnectionHelper.ResetConnection for handing back a connection taken
        /// from a provider.
        /// </summary>
        public void ResetConnection(SqlConnection conn)
        {
            ConnectionHelper.ResetConnection(conn);
        }

        #endregion // Connection help methods

        public string GetRSReportDescriptionXML(int reportID) {
            string xml = "";

            return xml;
        }

        #region IDataProviderFactory Members
        /// <summary>
        /// Caches data services by assembly, type and name for GetDataService.
        /// </summary>
        private DataServiceFactory dataServiceFactory = new DataServiceFactory();
        /// <summary>
        /// Caches the SqlDataProvider objects built by GetClassDataProvider.
        /// </summary>
        private DataProviderFactory dataProviderFactory = new DataProviderFactory();
        private ObjectManager objectManager = new ObjectManager();
       
        /// <summary>
        /// Builds and caches command sets per class view; ClearCashedCommands empties it.
        /// </summary>
        private BaseObjectCommandSetFactory commandSetFactory = new BaseObjectCommandSetFactory();
        public ObjectManager GetObjectManager
        {
            get {
                return this.objectManager;
            }
        }
        
        #endregion
        #region IDataProviderFactory Members

        
        
        #endregion

        #region IDataManager Members

        public object ObjectManager
        {
            get { return this.objectManager; }
        }

        #endregion

        #region IAppServerObject Members

        internal BaseObjectCommandSetFactory GetCommandSetFactory {
            get { return commandSetFactory; }
        }
        /// <summary>
        /// Null until Initialize; Connect, SetSafeMode, the table-to-connection lookup,
        /// ValidateHistoryTable and SysUserName all read it.
        /// </summary>
        private IAppServerGlobal appServer;
        internal IAppServerGlobal AppServer {
            get { return appServer; }
        }
        /// <summary>
        /// Инициализация объекта.
        /// </summary>
        public void Initialize(IAppServerGlobal appSrv) {
            this.appServer = appSrv;
        }

        #endregion


        public IClassDataProvider GetClassDataProvider(IClassView class_view)
        {
            return this.GetClassDataProvider(class_view, "");
        }
        /// <summary>
        /// Describes the class's data source to a cached SqlDataProvider. Key attributes are joined
        /// with commas; non-table attributes that are available become computed columns from their
        /// SQL default, else their mirrored expression, else NULL. With computed columns or extra
        /// SQL the view is wrapped as a derived table under its own name, so view V with ', (x) as
        /// [A]' becomes (select V.* , (x) as [A] from V ) as V. An extra filter is ANDed in and
        /// appended to the cache name after a bar, so each filter gets its own provider.
        /// </summary>
        public IClassDataProvider GetClassDataProvider(IClassView class_view,string additionalFilter){
            string id = class_view.Name;
            string className = class_view.Name;
            string tableOrView = class_view.SqlViewName;
            //For views
            string available = String.Join(",",class_view.AvailableAttributes);
            string keyFields = "";
            string plusFields = String.Empty;
                
            foreach (IAttribute a in class_view.Attributes)
            {
                if(a.IsKey)
                {
                    if (keyFields != "") keyFields += ",";
                    keyFields += a.Name;
                }
                if (!a.IsTableField && System.Array.IndexOf(class_view.AvailableAttributes, a.Name) >= 0)
                {
                        if (a.SqlServerDefault != null && a.SqlServerDefault.Length > 0 && a.SqlServerDefault.Trim().Length > 0)
                        {
                            plusFields += ", (" + a.SqlServerDefault + ") as [" + a.Name + "]";
                        }
                        else if (a.MirroredExpression != null && a.MirroredExpression.Length > 0 && a.MirroredExpression.Trim().Length > 0)
                        {
                            plusFields += ", (" + DependenciesAgent.PrepareInnerSql(a.MirroredExpression, tableOrView) + ") as [" + a.Name + "]";
                        }
                        else {
                            plusFields += ", (null) as [" + a.Name + "]";

                        }
                }

            }
            
            // With no key attributes Split returns one empty string, not an empty array.
            string[] keyFieldArray = keyFields.Split(',');
                
            string filter = class_view.Filter;
            String additionalSql = class_view.SqlAdditionalData;
            string name = className; 
                
            if (additionalSql == null)
                    additionalSql = string.Empty;
            if (additionalSql.Length > 0 || plusFields.Length > 0)
                tableOrView =String.Format("(select {0}.* {2} from {0} {1}) as {0}", tableOrView, additionalSql,plusFields);
            if (additionalFilter != null && additionalFilter.Trim() != "")
            {
                if (filter != null && filter.Trim() != "")
                    filter = String.Format("(({0}) AND ({1}))", filter, additionalFilter);
                else
                    filter = additionalFilter;
                name += "|" + additionalFilter.Trim();
            }
            return (IClassDataProvider)this.dataProviderFactory.GetNetObjectCashed(
                                                    typeof(SqlDataProvider),
                                                     id,
                                                    name,
                                                    available,
                                                    tableOrView,
                                                    filter,
                                                    keyFieldArray,
                                                    class_view.ConnectionName);

        }

        public IClientDataProvider GetViewBuilder {
            get {
                return this.ViewBuilder;
            }
        }

        public ViewBuilder ViewBuilder {
            get {
                return this.m_ViewBuilder;
            }
        }
       
        /// <summary>
        /// Only one row and builder pair is kept for the whole manager: passing a different row
        /// instance, even with equal values, discards the old builder and creates a new one.
        /// </summary>
        public IClientDataProvider GetViewBuilderForHistory(DataRow currentRow)
        {
            if (m_currentRow == null || !object.ReferenceEquals(m_currentRow, currentRow))
            {
                m_lastHistoryBuilder = null;
            }
            m_currentRow = currentRow;
            if (m_lastHistoryBuilder == null)
            {
                m_lastHistoryBuilder = new ViewBuilderForHistory(currentRow);
            }
            return m_lastHistoryBuilder;
        }

        

        #region IDataManager Members

        /// <summary>
        /// Fetched lazily from the service manager; if the lookup throws, the error is published
        /// and a new StringParserService is kept from then on.
        /// </summary>
        internal StringParserService StringParser {
            get {
                try {
                    if (this.m_StringParserService == null) {
                        this.m_StringParserService = (StringParserService)ServiceManager.Services.GetService(typeof(StringParserService));
                    }
                } catch (Exception ex) {
                    ExceptionManager.Publish(ex);
                    this.m_StringParserService = new StringParserService();
                }
                return this.m_StringParserService;
            }
        }

        #endregion

        #region IDataManager Members

        /// <summary>
        /// Reads the SVR_Database_Username application setting on every call.
        /// </summary>
        public string SysUserName
        {
            get {
                return appServer.AppSetting("SVR_Database_Username").ToString();
            }
        }

        #endregion
        #region IDataManager Members


        public System.Data.DataTable UpdateClassViewDataTable(DataTable tbl, IClassView clsView)
        {
            return UpdateClassViewDataTable(tbl, clsView, null, -1);
        }
        /// <summary>
        /// Saves one table of a class view in its own transaction. Safe mode throws
        /// SafeModeException. A table outside any DataSet is placed in a temporary one for the
        /// update and removed from it afterwards. History is written before the row update and
        /// committed only after the database commit; on failure history and transaction are both
        /// rolled back and the exception rethrown.
        /// </summary>
        public System.Data.DataTable UpdateClassViewDataTable(DataTable tbl, IClassView clsView, object parentDataSource, int userNo)
        {

            if (SafeMode)
                throw new SafeModeException();
            // Only database-table classes get this early exit when nothing is Added, Deleted or
            // ModifiedCurrent; other classes go through the command set even with no pending rows.
            if (clsView.IsDatabaseTable && tbl.Select(null, null, DataViewRowState.Added |
                                                                                        DataViewRowState.Deleted |
                                                                                        DataViewRowState.
                                                                                            ModifiedCurrent).Length ==
                                                                                            0)
                return tbl;
            
            bool ownData = false;
            DataSet dset=null;
            if (tbl.DataSet == null)
            {
                dset = new DataSet();
                dset.Tables.Add(tbl);
                ownData = true;
            }
            else
                dset = tbl.DataSet;
            
            string text = String.Format(" update child table for class {0} with parent object {1}", clsView, parentDataSource);

            // Runs before any data changes, so the class's history table is checked first.
            ValidateHistoryTable(clsView.Name);
            BaseObjectCommandSet cmdCol = GetCommandSetFactory.GetCommandSet(clsView);
            cmdCol.CreateCommandSet(clsView.TableAlias);
            
            // Commands are looked up by the class's table alias while rows are taken from the
            // DataSet table named tbl.TableName; when no command set exists nothing is saved and
            // the table is returned unchanged.
            CommandSet cmds = cmdCol.TablesWithCommands[clsView.TableAlias] as CommandSet;

            if (cmds != null)
            {
                SqlConnection conn = null;
                SqlTransaction tran = null;
                Guid hisId = Guid.Empty;
                try
                {
                    if (text != null)
                    {
                        log.LogMsg(this, "Start to" + text);
                    }
                    conn = GetSQLConnectionByName(clsView.ConnectionName);
                    tran = conn.BeginTransaction();
                    // Binds the cached insert, delete and update commands to this connection and
                    // transaction; DetachAfterUpdate in finally unbinds them again.
                    cmds.AttachOnUpdate(conn, tran);

                    hisId = BaseObjectHistoryController.SaveRelatedItemHistory(clsView, dset, parentDataSource as BaseObject, userNo);

                    SqlHelper.UpdateDataset(cmds.InsertCommand, cmds.DeleteCommand, cmds.UpdateCommand, dset, tbl.TableName);

                    tran.Commit();
                    BaseObjectHistoryController.CommitHistory(hisId);
                    if (text != null)
                    {
                        log.LogMsg(this, "End to" + text);
                    }
                }
                catch (Exception e)
                {
                    if (text != null)
                    {
                        log.LogError(this, "ERROR during" + text);
                    }
                    log.LogError(this, e.Message);
                    log.LogException(this, e, true);
                    try
                    {
                        BaseObjectHistoryController.RollbackHistory(hisId);
                        if (tran != null)
                            tran.Rollback();
                    }
                    catch (SqlException)
                    {
                        log.LogException(this, e, true);
                    }
                    throw e;
                }
                finally
                {
                    if (conn != null)
                    {
                        conn.Close();
                        if (cmds != null)
                            cmds.DetachAfterUpdate();
                    }
                    if (ownData)
                    {
                        // The table is removed by name before the temporary set is disposed, so
                        // the caller gets back a table that belongs to no DataSet.
                        dset.Tables.Remove(tbl.TableName);
                        dset.Dispose();
                    }
                }

            }
            
            return tbl;
        }

        #endregion

        #region IDataManager Members

        /// <summary>
        /// Setting connection and transaction to null, as DetachConnection does, leaves a cached
        /// command free to be bound to another connection.
        /// </summary>
        public void AttachConnection(SqlCommand cmd, SqlConnection conn)
        {
            cmd.Connection = conn;

        }

        public void AttachConnection(SqlCommand cmd, SqlConnection conn, SqlTransaction tran)
        {
            this.AttachConnection(cmd, conn);
            cmd.Transaction = tran;            
        }


        public void DetachConnection(SqlCommand cmd)
        {
            this.AttachConnection(cmd, null, null);
        }

        /// <summary>
        /// Drops the factory's cached command sets.
        /// </summary>
        public void ClearCashedCommands()
        {
            GetCommandSetFactory.Clear();
        }

        #endregion

        #region IDataManager Members

        #region Load Base object
        /// <summary>
        /// Builds a DataSet with the class's rows for the key in id. The first table is always
        /// loaded; with isfullloadable the later tables of classes with RelationType.Main are
        /// loaded too, and without it the loop stops after the first. Tables of classes that are
        /// not database tables get columns from the attribute type names before filling. A
        /// SqlException is wrapped with the class, key, last table and SQL; other errors are logged
        /// and rethrown.
        /// </summary>
        public DataSet LoadBaseObject(IClassView cv, DataRow id, bool isfullloadable)
        {
            string text = string.Format(" load object for class {0}", cv);

            DataSet dset = new DataSet();
            
            BaseObjectCommandSet cmdCol = GetCommandSetFactory.GetCommandSet(cv);
            
            string lastTable = "";
            string sql = "";
            try
            {
                if (text != null)
                {
                    log.LogMsg(this, "Start to" + text);
                }
                for (int i = 0; i < cmdCol.Tables.Length; i++)
                {
                    string tName = cmdCol.Tables[i];
                    if (i != 0 && !isfullloadable) break;
                    if (i == 0 || cmdCol.GetClassViewByTable(tName).RelationType == RelationType.Main)
                    {
                         // The table is added by name before filling, so FillDataset writes into
                         // that named table.
                         dset.Tables.Add(tName);
                         IClassView tCv = cmdCol.GetClassViewByTable(tName);
                         if (tCv != null && !tCv.IsDatabaseTable)
                         {
                             DataTable tab = dset.Tables[tName];
                             foreach (IAttribute a in tCv.Attributes)
                             {
                                 tab.Columns.Add(a.Name, Type.GetType(a.TypeName));
                             }
                         }
                        lastTable = tName;
                        cmdCol.CreateCommandSet(tName);
                        CommandSet cmds = (CommandSet)cmdCol.TablesWithCommands[tName];
                        if (cmds != null)
                        {
                            sql = cmds.SelectCommand.CommandText;
                            SqlConnection conSql = this.GetSQLConnectionByName(tCv.ConnectionName);
                            try
                            {
                                // id supplies the select parameters; the command's connection is
                                // cleared after a successful fill so the cached command keeps no
                                // connection.
                                SqlHelper.FillDataset(conSql, cmds.SelectCommand, dset, new string[] { tName }, id);
                            	cmds.SelectCommand.Connection = null;
                            }
                            finally
                            {
                                ResetConnection(conSql);
                            }

                            // Outside document views the key must match at most one row, so two or
                            // more rows abort the load.
                            if (!(cv is IDocumentView) && dset.Tables[tName].Rows.Count > 1)
                                throw new BaseObjectIDConstuctorException(cv.Name, "Key is not unique!");

                        }
                    }
                }
                if (text != null)
                {
                    log.LogMsg(this, "End to" + text);
                }
            }
            catch (SqlException e)
            {
                if (text != null)
                {
                    log.LogError(this, "ERROR during" + text);
                }
                log.LogError(this, e.Message);
                log.LogException(this, e, true);
                throw new BaseObjectSqlException(cv.Name, id.ToString(), lastTable, sql,  e);
            }
            catch (Exception e)
            {
                if (text != null)
                {
                    log.LogError(this, "ERROR during" + text);
                }
                log.LogError(this, e.Message);
                log.LogException(this, e, true);
                throw;
            }
            return dset;
        }
        #endregion

        #region Check Base Object

        /// <summary>
        /// Validates an object before saving, table by table. For each table whose first row exists
        /// and is not deleted it runs the check command, then, for a new first row, the load
        /// command as a duplicate probe. Relation and weak-relation checks follow. Failures are
        /// thrown as check exceptions; the result is true whenever nothing is thrown.
        /// </summary>
        public bool CheckBaseObject(IClassView cv, DataRow id, DataSet baseobj, bool CheckPhantoms)
        {
            log.LogMsg(this, string.Format("Performing check of the object {0}... ", baseobj));

            BaseObjectCommandSet command = GetCommandSetFactory.GetCommandSet(cv);
            foreach (string t in command.Tables)
            {
                if (baseobj.Tables.Contains(t) && baseobj.Tables[t].Rows.Count > 0 &&
                    baseobj.Tables[t].Rows[0].RowState != DataRowState.Deleted)
                {
                    command.CreateCommandSet(t);
                    CommandSet cmds= (CommandSet)command.TablesWithCommands[t];
                    IClassView curclass= command.GetClassViewByTable(t);
                    if (cmds != null)
                    {
                        if (cmds.CheckCommand.CommandText != "")
                        {
                            SqlHelper.AssignParameterValues(cmds.CheckCommand, baseobj.Tables[t].Rows[0]);
                            DataSet indexErrors = new DataSet();
                            string bkpQuery = cmds.CheckCommand.CommandText;
                            try
                            {
                                // ${IsAdded} becomes (1=1) for a new row and (1=0) otherwise; the
                                // cached text is restored in finally so the placeholder is still
                                // there for the next check.
                                cmds.CheckCommand.CommandText = bkpQuery.Replace("${IsAdded}", baseobj.Tables[t].Rows[0].RowState == DataRowState.Added ? "(1=1)" : "(1=0)");

                                SqlConnection conSql = this.GetSQLConnectionByName(curclass.ConnectionName);
                                try
                                {
                                    SqlHelper.FillDataset(conSql, cmds.CheckCommand, indexErrors, new string[] { "IndexErrors" }, null);
                                    cmds.CheckCommand.Connection = null;
                                }
                                finally
                                {
                                    ResetConnection(conSql);
                                }
                            }
                            finally
                            {
                                cmds.CheckCommand.CommandText = bkpQuery;
                            }

                            // Each IndexErrors row's ErrorMessage becomes one exception, and all
                            // are thrown together. Text not starting with { is a constraint name.
                            // Text in braces without a colon is a check-SQL failure naming a
                            // table; with a colon it is a unique-index error split at the first
                            // colon, so {Orders:IX_Code} gives table Orders and data IX_Code.
                            // Empty messages are skipped.
                            if (indexErrors.Tables["IndexErrors"] != null &&
                                indexErrors.Tables["IndexErrors"].Rows.Count > 0)
                            {
                                List<BaseObjectCheckException> exs=new List<BaseObjectCheckException>();

                                string msg=string.Empty;
                                foreach (DataRow row in indexErrors.Tables["IndexErrors"].Rows)
                                {
                                    msg = row["ErrorMessage"].ToString();
                                    if (msg.Length > 0)
                                    {
                                        string constraintName = !msg.StartsWith("{") ? msg : null;
                                        var type = BaseObjectCheckException.BaseObjectCheckType.ConstraintError;
                                        string tblName = null;
                                        string additionalData = null;

                                        if (constraintName == null)
                                        {
                                            string cleanedString = msg.TrimEnd('}');
                                            cleanedString = cleanedString.TrimStart(new[] { '{' });
                                            int firstDelim = cleanedString.IndexOf(':');
                                            if (firstDelim < 0)
                                            {
                                                type = BaseObjectCheckException.BaseObjectCheckType.CheckSql;
                                                tblName = cleanedString;
                                            }
                                            else
                                            {
                                                type = BaseObjectCheckException.BaseObjectCheckType.UniqueIndexError;
                                                tblName = cleanedString.Substring(0, firstDelim);
                                                additionalData = cleanedString.Substring(firstDelim + 1);
                                            }
                                        }
                                        exs.Add(new BaseObjectCheckException("Check error!", command.GetClassViewByTable(t).Name, constraintName, tblName, additionalData, type));
                                    }
                                   }
                                if (exs.Count > 0)
                                {
                                    throw new BaseObjectMultiCheckException(exs.ToArray());
                                }
                            }
                            cmds.CheckCommand.Connection = null;
                        }
                        // For a new row the load command searches for existing rows that match it.
                        // The identity attribute's parameter is set to DBNull so the row's own id
                        // does not take part, except when values come from the parent row and a
                        // relation attribute maps to that identity field. Any row found raises a
                        // uniqueness error naming cv.
                        if (cmds.LoadCommand.CommandText != "" &&
                            baseobj.Tables[t].Rows[0].RowState == DataRowState.Added)
                        {
                            string keyField = null;
                            string parentKeyField = null;
                            foreach (IAttribute a in curclass.Attributes)
                            {
                                if (a.IsIdentity)
                                {
                                    keyField = a.Name;
                                    parentKeyField = "@" + a.Name;
                                    break;
                                }
                            }
                            bool ids = true;
                            DataRow row = id;
                            // Parameter values come from the table's own first row for documents,
                            // classes without relation attributes, the class itself or non-main
                            // relations; otherwise from the first row of cv's own table if the
                            // DataSet has it, else from id.
                            if (cv is IDocumentView || curclass.RelationAttributes == null || curclass.Name == cv.Name ||
                                curclass.RelationType != RelationType.Main)
                            {
                                row = baseobj.Tables[t].Rows[0];
                                ids = false;
                            }
                            else
                            {
                                if (baseobj.Tables.Contains(cv.TableAlias))
                                {
                                    row=baseobj.Tables[cv.TableAlias].Rows[0];
                                }
                            }
                            SqlHelper.AssignParameterValues(cmds.LoadCommand, row);
                            if (parentKeyField != null &&
                                cmds.LoadCommand.Parameters.Contains(parentKeyField))
                            {
                                bool resetParentKey = true;
                                if (ids)
                                {
                                    foreach (RelationAttribute ra in curclass.RelationAttributes)
                                    {
                                        if (
                                            string.Compare(ra.ClassAttributeName1, keyField,
                                                           StringComparison.InvariantCultureIgnoreCase) == 0)
                                        {
                                            resetParentKey = false;
                                        }
                                    }
                                }
                                if (resetParentKey)
                                    cmds.LoadCommand.Parameters[parentKeyField].Value = DBNull.Value;
                            }
                            DataSet duplicates = new DataSet();
                            
                            SqlConnection conSql = this.GetSQLConnectionByName(curclass.ConnectionName);
                            try
                            {
                                SqlHelper.FillDataset(conSql, cmds.LoadCommand, duplicates, new string[] {t}, null);
                            	cmds.LoadCommand.Connection = null;
                            }
                            finally
                            {
                                ResetConnection(conSql);
                            }
                            
                            if (duplicates.Tables[t].Rows.Count > 0)
                            {
                                throw new BaseObjectCheckException("Check error!", cv.Name, null, null, BaseObjectCheckException.BaseObjectCheckType.UniquenessError);
                            }
                            
                        }
                    }
                }
            }
            // One list is shared by both checks, so a class examined by the relation check is not
            // examined again as a weak relation, and each class is checked only for the first row
            // that qualifies.
            ArrayList checkedClasses = new ArrayList();
            return CheckBaseObjectRelations(cv, baseobj, checkedClasses, CheckPhantoms) && CheckBaseObjectWeakRelations(cv, baseobj, checkedClasses, CheckPhantoms);

        }

        #region << Check Base Object Relations >>

        /// <summary>
        /// проверяет базовый объект на наличие связанных данных
        /// </summary>
        /// <param name="cv">класс</param>
        /// <param name="baseobj">объект базового класса</param>
        private bool CheckBaseObjectRelations(IClassView cv, DataSet baseobj, ArrayList checkedClasses, bool CheckPhantoms)
        {

            // Only deleted rows, and new rows when CheckPhantoms is set, are checked. Related
            // classes must check references, be database tables and not be main relations. For a
            // deletion only Restrict relations are counted; for a new row every relation except
            // Transfer is. A non-zero count throws ReferenceError for a deletion and
            // ParentReferenceError for a new row.
            string partSql = "select count(*) {0}";
            foreach (DataRow row in baseobj.Tables[0].Rows)
            {
                bool remove;
                if (row.RowState == DataRowState.Deleted)
                {
                    remove = true;
                }
                else if (row.RowState == DataRowState.Added && CheckPhantoms)
                {
                    remove = false;
                }
                else {
                    continue;
                }
                foreach (IClassView relation in cv.RelatedClasses)
                {
                    if (!checkedClasses.Contains(relation.Name))
                    {
                        checkedClasses.Add(relation.Name);
                        if (relation.CheckReferences && relation.IsDatabaseTable && relation.RelationType != RelationType.Main)
                        {
                            if (relation.RelationDeleteAction == RelationDeleteAction.Restrict || !remove)
                            {
                                if (relation.RelationDeleteAction != RelationDeleteAction.Transfer || remove)
                                {
                                    string condition = this.GetConditionSqlBaseObjectRelation(relation, row, true);
                                    // count(*) returns an int, which the cast depends on; the
                                    // query tail comes from GetConditionSqlBaseObjectRelation with
                                    // forselect true.
                                    int count = (int)GetScalarValueForConnection(String.Format(partSql, condition), relation.ConnectionName);
                                    if (count > 0)
                                    {
                                        if (remove)
                                        {
                                            string msg = "Cannot delete object. You must delete related data before.";
                                            throw new BaseObjectCheckException(msg, relation.Name, null, null, BaseObjectCheckException.BaseObjectCheckType.ReferenceError);
                                        }
                                        string parentMsg = "There is related data for this object.";
                                        throw new BaseObjectCheckException(parentMsg, relation.Name, null, null, BaseObjectCheckException.BaseObjectCheckType.ParentReferenceError);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;

        }


        private bool CheckBaseObjectWeakRelations(IClassView cv, DataSet baseobj, ArrayList checkedClasses, bool CheckPhantoms)
        {
            
            string partSql = "select count(*) {0}";

            // Same row selection as the relation check; weak-related, non-abstract database tables
            // with CheckReferences are searched through every table-field attribute that
            // references cv and has CheckReference set.
            foreach (DataRow row in baseobj.Tables[0].Rows)
            {
                DataRowVersion remove;
                if (row.RowState == DataRowState.Deleted)
                {
                    remove = DataRowVersion.Original;
                }
                else if (row.RowState == DataRowState.Added && CheckPhantoms)
                {
                    remove = DataRowVersion.Current;
                }
                else
                {
                    continue;
                }
                IClassView[]            relations = cv.SearchWeakRelatedClasses(false);
                foreach (IClassView relation in relations)
                {
                    if (!checkedClasses.Contains(relation.Name))
                    {
                        checkedClasses.Add(relation.Name);
                        //по каждому такому классу проверяем на ссылку на данный
                        if (relation.CheckReferences && relation.IsDatabaseTable && !relation.IsAbstract)
                        {
                            foreach (IAttribute attr in relation.Attributes)
                            {
                                if (attr.Reference!=null && attr.CheckReference && attr.IsTableField && attr.Reference.Name == cv.Name)
                                {
                                    //значит есть ссылка на объект
                                    string condition = String.Format("{0}.{1}='{2}'", relation.TableName, attr.Name, Convert.ToString(row[attr.Reference.ReferenceAttributeName, remove]).Replace("'", "''"));
                            
                                    // The compared value is the row's referenced attribute, read
                                    // from the Original version for a deleted row and quoted with
                                    // single quotes doubled; for table Orders, attribute ClientID,
                                    // value 7 and no filter the query is select count(*) from
                                    // Orders where (Orders.ClientID='7') and (1=1).
                                    string fullCondition = String.Format("from {0} where ({1}) and ({2})", relation.TableName, condition, relation.Filter != null && relation.Filter.Trim().Length > 0 ? relation.Filter : "1=1");
                                    int count = (int)GetScalarValueForConnection(String.Format(partSql, fullCondition), relation.ConnectionName);
                                    if (count > 0)
                                    {
                                        if (row.RowState == DataRowState.Deleted)
                                        {
                                            string msg = "Cannot delete object. You must delete related data before.";
                                            throw new BaseObjectCheckException(msg, relation.Name, null, null, BaseObjectCheckException.BaseObjectCheckType.ReferenceError);
                                        }
                                        else
                                        {
                                            string msg = "There is related data for this object.";
                                            throw new BaseObjectCheckException(msg, relation.Name, null, null, BaseObjectCheckException.BaseObjectCheckType.ParentReferenceError);
                                        }
                                    }

                                }

                            }

                        }
                    }
                }
            }
            return true;
        }

        

        /// <summary>
        /// Формирование условия sql-запроса для проверки связанных данных объекта
        /// </summary>
        /// <param name="relation">класс, данные которого проверяются</param>
        /// <param name="row">строка в таблице базового класса</param>
        /// <returns>условие для запроса</returns>
        private string GetConditionSqlBaseObjectRelation(IClassView relation, DataRow row, bool forselect)
        {
            // Builds the FROM ... WHERE tail of a query on a related class. {@Column} placeholders
            // in RelatedFilter take the row's values, from the Original version for a deleted row:
            // strings and Guids are quoted with quotes doubled, DateTime is written as
            // yyyy-MM-ddTHH:mm:ss.fff in the invariant culture, null and DBNull become NULL,
            // anything else uses ToString. ParentID={@ID} with ID 42 becomes ParentID=42. An empty
            // Filter becomes 1=1.
            string partSql = "from {0} where ({1}) and ({2})";
            string partsqlPlus = "(select {0}.* {3} from {0} {1}) as {2}";
            string condition = relation.RelatedFilter;
            DataRowVersion remove = DataRowVersion.Current;
            if (row.RowState == DataRowState.Deleted)
            {
                remove = DataRowVersion.Original;
            }
            foreach (DataColumn column in row.Table.Columns)
            {
                string pattern = "{@" + column.ColumnName + "}";
                if (condition.IndexOf(pattern) >= 0)
                {
                    object val = row[column.ColumnName,remove];
                    if (val is string || val is Guid)
                    {
                        condition = condition.Replace(pattern, "'" + val.ToString().Replace("'", "''") + "'");
                    }
                    else if (val is DateTime)
                    {
                        condition = condition.Replace(pattern, "'" + ((DateTime)val).ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + "'");
                    }
                    else if (val == null || val == DBNull.Value)
                    {
                        condition = condition.Replace(pattern, "NULL");
                    }
                    else
                        condition = condition.Replace(pattern, val.ToString());
                    // Stops scanning columns once no placeholder is left in the condition.
                    if (condition.IndexOf("{@") < 0)
                        break;

                }
            }

            string tableOrView = relation.TableName;
            string tableAlias = relation.TableAlias;
            if (relation.SqlViewName != null && relation.SqlViewName != string.Empty)
                tableOrView = relation.SqlViewName;
            string additionalSql = relation.SqlAdditionalData;
            if (additionalSql == null)
                additionalSql = string.Empty;
            string plusFields = string.Empty;
            foreach (IAttribute a in relation.Attributes)
            {
                if (!a.IsTableField)
                {
                    if (a.SqlServerDefault != null && a.SqlServerDefault.Length > 0 && a.SqlServerDefault.Trim().Length > 0)
                    {
                        plusFields += ", (" + a.SqlServerDefault + ") as [" + a.Name + "]";
                    }
                    else if (a.MirroredExpression != null && a.MirroredExpression.Length > 0 && a.MirroredExpression.Trim().Length > 0)
                    {
                        plusFields += ", (" + DependenciesAgent.PrepareInnerSql(a.MirroredExpression, tableOrView) + ") as [" + a.Name + "]";
                    }
                    else {
                        plusFields += ", (null) as [" + a.Name + "]";

                    }
                }
            }

            string filter = relation.Filter != null && relation.Filter.Trim().Length > 0 ? relation.Filter : "1=1";
            string table = relation.TableName;
            // Only selects wrap the source in a derived table with computed columns and extra SQL,
            // aliased by TableAlias; the delete text gets the bare table name, since a DELETE
            // needs a base table to target.
            if (forselect && (additionalSql.Length > 0 || plusFields.Length>0))
            {
                table = string.Format(partsqlPlus, tableOrView, additionalSql, tableAlias, plusFields);
            }

            return string.Format(partSql, table, condition, filter);


        }

        #endregion

        #endregion

        #region << Update Base Objects >>
        /// <summary>
        /// Deletes dependent rows inside the caller's transaction before the object's own tables
        /// are written. For a deleted parent row it removes rows of related classes whose delete
        /// action is Delete and that are not main relations; for a new parent row it removes rows
        /// of main-relation classes matching the row's values.
        /// </summary>
        private void DeleteChildRelationsIfNeed(IClassView cv, DataTable parentTable, DataSet baseobj, SqlTransaction tran)
        {
            string partSql = "delete {0}";

            foreach (DataRow row in parentTable.Rows)
            {
                if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Added)
                {
                    foreach (IClassView relation in cv.RelatedClasses)
                    {
                        if (row.RowState == DataRowState.Deleted || (row.RowState == DataRowState.Added && relation.RelationType == RelationType.Main))
                        {
                            if (row.RowState != DataRowState.Deleted || (relation.RelationDeleteAction==RelationDeleteAction.Delete && relation.RelationType!=RelationType.Main))
                            {
                                if (row.RowState != DataRowState.Added || relation.RelationType == RelationType.Main)
                                {
                                    Log.LogMsg(this, string.Format("Removing related data {0} for the object {1}... ", relation, baseobj));

                                    string condition = this.GetConditionSqlBaseObjectRelation(relation, row, false);
                                    SqlHelper.ExecuteScalar(tran, System.Data.CommandType.Text, string.Format(partSql, condition));
                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Writes every table of the object in one transaction, retrying on deadlock. Safe mode
        /// throws first. Each attempt opens a new connection and transaction, deletes dependent
        /// rows for BaseObject instances, saves history, updates the tables and runs the after-save
        /// commands; only after the commit are changes accepted, history committed and the view
        /// builder's cache for the class requeried.
        /// </summary>
        public DataSet UpdateBaseObject(IClassView cv, DataRow id, DataSet baseobj)
        {
            string text = string.Format(" update object {0}", baseobj);
            if (SafeMode)
                throw new BaseObjectUpdateException(new Torretra.MWS.Common.Data.SafeModeException());
            
            ValidateHistoryTable(cv.Name);
            BaseObjectCommandSet cmdCol = GetCommandSetFactory.GetCommandSet(cv, baseobj);
            CommandSet cmds = null;
            DataSet res = null;

            int updcount = 0;
            bool repeat;
            do
            {
                repeat = false;
                SqlConnection conn = GetSQLConnectionByName(cv.ConnectionName);
                SqlTransaction tran = conn.BeginTransaction();
                Guid hisId = Guid.Empty;

                try
                {

                    if (text != null)
                    {
                        log.LogMsg(this, "Start to" + text);
                    }
                    if(baseobj is BaseObject)
                        DeleteChildRelationsIfNeed(cv, baseobj.Tables[0], baseobj, tran);

                    // When the main table holds just one deleted row it is written last: with
                    // three tables, index 0 is skipped, the loop writes tables 1 and 2, then table
                    // 0 at index 3. Otherwise tables are written in order and index Count ends the
                    // loop.
                    bool bMainTableFirst = true;
                    if (baseobj.Tables.Count > 0 && baseobj.Tables[0].Rows.Count == 1 && baseobj.Tables[0].Rows[0].RowState == DataRowState.Deleted)
                        bMainTableFirst = false;

                    // History is saved before any table write; its id is used to commit or roll it
                    // back together with the transaction.
                    hisId = BaseObjectHistoryController.SaveItemsHistory(cmdCol, baseobj, cv);

                    var afterSaveCommands = new Dictionary<string, CommandSet>();
                    for (int i = 0; i < baseobj.Tables.Count + 1; i++)
                    {
                        DataColumnChangeEventHandler h = null;
                        if (bMainTableFirst || i != 0)
                        {
                            if (bMainTableFirst && i == baseobj.Tables.Count)
                                break;
                            DataTable table = null;
                            if (!bMainTableFirst && i == baseobj.Tables.Count)
                            {
                                table = baseobj.Tables[0];
                            }
                            else
                            {
                                table = baseobj.Tables[i];
                            }
                            IClassView curclass = cmdCol.GetClassViewByTable(table.TableName);
                            cmdCol.CreateCommandSet(table.TableName);
                            cmds = (CommandSet)cmdCol.TablesWithCommands[table.TableName];
                            if (cmds != null)
                            {
                                cmds.AttachOnUpdate(conn, tran);
                                if (h == null)
                                {
                                    // For datasets that are not BaseObject the handler is hooked
                                    // to the table during its update: when a column of the current
                                    // class changes, the proposed value is copied into rows of
                                    // related tables whose ClassAttributeName2 still holds the old
                                    // value, so those rows keep pointing at the changed parent
                                    // row.
                                    h = new DataColumnChangeEventHandler((sender, e) =>
                                                                             {
                                                                                 if (
                                                                                     curclass.Attributes.Contains(
                                                                                         e.Column.ColumnName))
                                                                                 {
                                                                                     foreach (
                                                                                         IClassView
                                                                                             relatedClass in
                                                                                             curclass.
                                                                                             RelatedClasses)
                                                                                     {
                                                                                         DataTable tab = null;
                                                                                         if (
                                                                                             baseobj.Tables.Contains(
                                                                                                 relatedClass.
                                                                                                     TableAlias))
                                                                                         {
                                                                                             tab = baseobj.Tables[
                                                                                                 relatedClass.
                                                                                                     TableAlias];
                                                                                             foreach (
                                                                                                 RelationAttribute
                                                                                                     ra in
                                                                                                     relatedClass.
                                                                                                     RelationAttributes)
                                                                                             {
                                                                                                 if (string.Equals
                                                                                                         (
                                                                                                             ra.
                                                                                                                 ClassAttributeName1,
                                                                                                         e.Column.
                                                                                                             ColumnName,
                                                                                                         StringComparison
                                                                                                             .
                                                                                                             InvariantCultureIgnoreCase))
                                                                                                 {
                                                                                                     foreach (
                                                                                                         DataRow rw
                                                                                                         in tab.Rows)
                                                                                                     {
                                                                                                         if (
                                                                                                             rw.RowState !=
                                                                                                             DataRowState.
                                                                                                                 Deleted &&
                                                                                                             object.
                                                                                                                  Equals(
                                                                                                                      rw
                                                                                                                          [
                                                                                                                          ra
                                                                                                                              .
                                                                                                                              ClassAttributeName2
                                                                                                                          ],
                                                                                                                      e.
                                                                                                                          Row
                                                                                                                          [
                                                                                                                          ra
                                                                                                                              .
                                                                                                                              ClassAttributeName1
                                                                                                                          ]))
                                                                                                         {
                                                                                                             rw[
                                                                                                                 ra.
                                                                                                                     ClassAttributeName2
                                                                                                                 ] =
                                                                                                                 e.
                                                                                                                     ProposedValue;
                                                                                                         }
                                                                                                     }
                                                                                                 }
                                                                                             }
                                                                                         }
                                                                                     }
                                                                                 }
                                                                             });
                                }
                                if (!(baseobj is BaseObject))
                                {
                                    table.ColumnChanging += h;
                                }

                                try
                                {
                                    SqlHelper.UpdateDataset(cmds.InsertCommand, cmds.DeleteCommand, cmds.UpdateCommand,
                                                            baseobj, table.TableName, false);
                                    // Each table saved outside document views is remembered once
                                    // for the after-save pass, which runs only after every table
                                    // has been written.
                                    if (!(cv is IDocumentView) && !afterSaveCommands.ContainsKey(table.TableName))
                                        afterSaveCommands.Add(table.TableName, cmds);
                                }
                                finally
                                {
                                    if (!(baseobj is BaseObject))
                                    {
                                        table.ColumnChanging -= h;
                                    }
                                }
                            }

                            // For a BaseObject that is not a document, or a document's table named
                            // d, it calls UpdateChildrenReferences after the first table is
                            // written, provided cv has an attribute that is a key of
                            // KeyType.PrimaryKey.
                            if (baseobj is BaseObject && !(baseobj is IDocument) || (baseobj is IDocument && table.TableName == "d"))
                                if (i == 0)
                                {
                                    foreach (IAttribute a in cv.Attributes)
                                    {
                                        if (a.KeyType == KeyType.PrimaryKey && a.IsKey)
                                        {
                                            BaseObject bo = baseobj as BaseObject;
                                            if (bo == null) break;
                                            bo.UpdateChildrenReferences();
                                            break;
                                        }
                                    }
                                }
                            if (cmds != null)
                                cmds.DetachAfterUpdate();
                        }
                    }
                    foreach (var pair in afterSaveCommands)
                    {
                        cmds = pair.Value;
                        cmds.AttachOnUpdate(conn, tran);
                        // The after-save command is passed as insert, delete and update command
                        // alike, so it runs for every changed row whatever its state.
                        SqlHelper.UpdateDataset(cmds.AfterSaveCommand, cmds.AfterSaveCommand, cmds.AfterSaveCommand,
                                                baseobj, pair.Key, false);
                        cmds.DetachAfterUpdate();
                    }
                    res = baseobj;


                    // baseobj.AcceptChanges is reached only after the commit succeeds.
                    tran.Commit();
                    baseobj.AcceptChanges();
                    if (hisId != Guid.Empty)
                    {
                        BaseObjectHistoryController.CommitHistory(hisId);
                    }
                    ViewBuilder.RequeryCasheDataTable(cv);
                    if (text != null)
                    {
                        log.LogMsg(this, "End to" + text);
                    }
                }
                catch (SqlException ex)
                {
                    if (text != null)
                    {
                        log.LogError(this, "ERROR during" + text);
                    }
                    log.LogError(this, ex.Message);
                    log.LogException(this, ex, true);

                    // Database and history are rolled back for every SQL error before deciding
                    // whether to retry; other errors become DocumentSQLException for documents and
                    // BaseObjectUpdateException otherwise.
                    tran.Rollback();
                    if (hisId != Guid.Empty)
                    {
                        BaseObjectHistoryController.RollbackHistory(hisId);
                    }
                    //if a deadlock occured then calculate the retry count and try again
                    if(ConnectionHelper.IsDeadlock(ex) && updcount <= ConnectionHelper.MaxDeadLockRepeat)
                    {
                        // The retry delay grows linearly: DeadlockRetryPeriodRate milliseconds,
                        // 100 when missing or not an integer, times the attempt number, so 100,
                        // 200, 300 ms and so on. The counter rule matches the other loops,
                        // allowing up to MaxDeadLockRepeat + 1 retries.
                        object temp = Torretra.Core.Configuration.ConfigTree.AppSetting("DeadlockRetryPeriodRate");
                        int deadlockRetryPeriod = 100;

                        // A failed TryParse leaves 0 in the out variable, so the default is set
                        // again here.
                        if (temp == null || !int.TryParse(temp.ToString(), out deadlockRetryPeriod)) {
                            deadlockRetryPeriod = 100;
                        }

                        updcount++;
                        Thread.Sleep(deadlockRetryPeriod * updcount);
                        repeat = true;
                        log.LogWarn(this, "Deadlock occured while " + text + ". New attempt will be performed.");

                    }
                    else if (baseobj is Document)
                        throw new DocumentSQLException(ex);
                    else
                        throw new BaseObjectUpdateException(ex);
                }
                catch (DBConcurrencyException)
                {
                    if (text != null)
                    {
                        log.LogError(this, "Concurrency error during" + text);
                    }
                    // Concurrency conflicts roll back both database and history and are rethrown
                    // unchanged, not wrapped.
                    tran.Rollback();
                    if (hisId != Guid.Empty)
                        BaseObjectHistoryController.RollbackHistory(hisId);
                    throw;
                }
                catch (Exception e)
                {
                    if (text != null)
                    {
                        log.LogError(this, "ERROR during" + text);
                    }
                    log.LogError(this, e.Message);
                    log.LogException(this, e, true);
                    tran.Rollback();
                    if (hisId != Guid.Empty)
                        BaseObjectHistoryController.RollbackHistory(hisId);
                    throw new BaseObjectUpdateException(e);

                }
                finally
                {
                    // Runs after every attempt, retries included, so each attempt's transaction
                    // and connection are released before the next one is opened.
                    if(cmds != null)
                        cmds.DetachAfterUpdate();
                    tran.Dispose();
                    conn.Close();
                    conn.Dispose();
                }
            } while (repeat);
            // On success this is the same DataSet instance that was passed in.
            return res;

        }

        #endregion // << Update Base Objects >>

        #endregion

        /// <summary>
        /// Both ID methods delegate to the NewIDHelper created in the constructor.
        /// </summary>
        public int GetUniqueID()
        {
            return m_NewIDHelper.GetUniqueID(); 
        }

        public int GetUniqueIDMultiple(int Count)
        {
            return m_NewIDHelper.GetUniqueIDMultiple(Count);
        }

        private void ValidateHistoryTable(string className)
        {
            // Looks the class up in the current model by name; classes without history support are
            // skipped, otherwise HistoryTable validates the table through this manager.
            IClassView cv = AppServer.GetCurrentModel().GetClass(className);
            if (!cv.SupportsHistory) return;

            HistoryTable.ValidateTable(cv, this);
        }
    }
}
