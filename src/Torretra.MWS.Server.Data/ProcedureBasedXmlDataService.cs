/*
 * Runs a stored procedure through the XML procedure service base. The procedure name is the first
 * comma-separated part of the constructor string, and an optional second part names the connection
 * that Connection resolves through DataManager.
 */
using System;
using Torretra.Helpers.Data;
using System.Data.SqlClient;
using Torretra.Helpers.Data.Interfaces;
using Torretra.Core.Configuration;

namespace Torretra.MWS.Server.Data
{
    public class ProcedureBasedXmlDataService : AbstractProcedureXMLDataService
    {
        private static readonly char[] separators = new char[] { ',' };
        private string connectionName;

        public ProcedureBasedXmlDataService(string sp_name)
            : base(sp_name.Split(separators, StringSplitOptions.RemoveEmptyEntries)[0].Trim())
        {
            string[] ss = sp_name.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if (ss.Length > 1)
                connectionName = ss[1].Trim();
        }

        protected override SqlConnection Connection
        {
            get
            {
                return DataManager.GetInstance().GetSQLConnectionByName(connectionName);
            }
        }
    }
}
