/*
 * Supplies the primary and reserve connection strings to the data layer. A non-blank string passed
 * to the constructor is used unchanged. Otherwise the default named connection builder is tried.
 * If that still yields nothing, a SQL Server string is assembled from application settings whose
 * keys carry a prefix for the installed server kind.
 */
using System;
using Torretra.Core.Builders.Connection;
using Torretra.Core.Configuration;
using Torretra.Core.Information;
using Torretra.Helpers.Data;

namespace Torretra.MWS.Server.Data
{
    internal sealed class GlobalConnectionProvider : AbstractConnectionProvider
    {
        public const String strDefaultConnectionName = "Connection_Default";

        private String connectionString;

        public GlobalConnectionProvider(String connsStr)
        {
            String connstr = connsStr;
            String connstr_r = String.Empty;
            // Blank means null, empty or whitespace, and only then is any fallback tried, so a
            // caller-supplied string always leaves the reserve string empty.
            if (connstr == null || connstr.Trim().Length <= 0)
            {
                try
                {
                    ConnectionBuilder builder = ConnectionBuilder.GetConnectionBuilder(strDefaultConnectionName);
                    if (builder != null)
                    {
                        connstr = builder.BuildConnectionString();
                        if (connstr == null) connstr = string.Empty;

                        connstr_r = builder.ReserveConnectionString;
                        if (connstr_r == null) connstr_r = string.Empty;
                    }
                }
                catch (Exception ex)
                {
                    // A failing builder is logged and not rethrown, so construction carries on to
                    // the settings-based string.
                    DataManager.Log.LogException(this, ex, true);
                }

                if (connstr == null || connstr.Trim().Length <= 0)
                {
                    String svrName = PrepareConfigString("SVR_Name");
                    String dbName = PrepareConfigString("Database_Name");
                    String usrName = PrepareConfigString("Database_Username");
                    String pass = PrepareConfigString("Database_Password");

                    connstr = "Data Source=" + svrName + ";Initial Catalog=" + dbName + ";Pooling='false';";
                    // An empty user name selects Windows integrated authentication instead of
                    // UID/PWD.
                    if (usrName.Trim().Length <= 0)
                        connstr += "Integrated Security=SSPI;Persist Security Info=False;";
                    else
                        connstr += "UID=" + usrName + ";PWD=" + pass + ";";
                }
            }
            connectionString = connstr;
            connectionStringReserv = connstr_r;
        }

        public GlobalConnectionProvider()
            : this(null)
        {
        }

        /// <summary>
        /// Picks the prefix COS_, then HOS_, then SVR_, adds it unless the key already starts with
        /// it, and returns empty when the setting is missing. Example: with COS installed
        /// "SVR_Name" becomes "COS_SVR_Name"; with neither installed "SVR_Name" stays as is and
        /// "Database_Name" becomes "SVR_Database_Name".
        /// </summary>
        private String PrepareConfigString(String template)
        {
            String svrType = "SVR_";
            String tmpl = template;
            if (SystemInfo.CurrentInfo.CosInstalled)
            {
                svrType = "COS_";
            }
            else
                if (SystemInfo.CurrentInfo.HosInstalled)
                {
                    svrType = "HOS_";
                }

            if (!tmpl.StartsWith(svrType))
            {
                tmpl = svrType + tmpl;
            }

            String ret = String.Empty;

            Object value = ConfigTree.AppSetting(tmpl);
            if (value != null)
            {
                ret = value.ToString();
            }
            return ret;
        }

        protected override String ConnectionString
        {
            get {return connectionString;}
        }

        private String connectionStringReserv;

        protected override String ReservConnectionString
        {
            get
            {
                return connectionStringReserv;
            }
        }

        /// <summary>
        /// Exposes the chosen primary string to other classes in this assembly.
        /// </summary>
        internal String CurrentConnectionString
        {
            get {return ConnectionString;}
        }
    }
}
