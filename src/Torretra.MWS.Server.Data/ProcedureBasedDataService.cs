/*
 * Runs a stored procedure through the procedure service base and, unless turned off, repackages
 * the result with PortionedDataSet. The constructor string has the form "procedure,connection".
 * The first comma-separated part is the procedure name, and the optional second part names the
 * connection that Connection resolves. The operation lock mode comes from the OperationLockMode
 * application setting.
 */
using System;
using Torretra.Helpers.Data;
using System.Data;
using System.Data.SqlClient;
using Torretra.Helpers.Data.Interfaces;
using Torretra.MWS.Common.Data;
using Torretra.Core.Configuration;

namespace Torretra.MWS.Server.Data
{
    public class ProcedureBasedDataService : AbstractProcedureDataService
    {
        private static readonly char[] separators = new char[] { ',' };
        private string connectionName;
        private bool usePortions = true;
        /// <summary>
        /// The string must contain at least one non-empty part, otherwise the base call indexes an
        /// empty array. For example, " GetOrders , Reports " gives procedure GetOrders and
        /// connection Reports.
        /// </summary>
        public ProcedureBasedDataService(string sp_name)
            : base(sp_name.Split(separators, StringSplitOptions.RemoveEmptyEntries)[0].Trim())
        {
            string[] ss = sp_name.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if (ss.Length > 1)
                connectionName = ss[1].Trim();

            int i;
            Object obj = ConfigTree.AppSetting("OperationLockMode");
            // The setting must be an integer that is a defined OperationLockMode value. A missing,
            // non-numeric or undefined value falls back to ShortTime.
            if ((obj != null) && (int.TryParse(obj.ToString(), out i)) && (Enum.IsDefined(typeof(AbstractDataSetService.OperationLockMode), i)))
                OperationLock = (AbstractDataSetService.OperationLockMode)i;
            else
                OperationLock = AbstractDataSetService.OperationLockMode.ShortTime;
        }

        protected override SqlConnection Connection
        {
            get
            {
                return DataManager.GetInstance().GetSQLConnectionByName(connectionName);
            }
        }

        public override void Initialize(params object[] initParam)
        {
            base.Initialize(initParam);

            // Only a bool as the first argument changes portioning. Anything else keeps the
            // current value, which is true by default.
            if (((initParam != null) && (initParam.Length > 0)) && (initParam[0] is bool))
                usePortions = (bool)initParam[0];
        }

        public override DataSet GetDataSet(object[] parameters)
        {
            DataSet ds = base.GetDataSet(parameters);
            if (usePortions)
                ds = PortionedDataSet.GetPortionedDataSet(ds);

            return ds;
        }

        public override DataSet GetDataSet(DataRow parameters)
        {
            DataSet ds = base.GetDataSet(parameters);
            if (usePortions)
                ds = PortionedDataSet.GetPortionedDataSet(ds);

            return ds;
        }

        public override DataSet GetDataSet(SqlParameter[] parameters)
        {
            DataSet ds = base.GetDataSet(parameters);
            if (usePortions)
                ds = PortionedDataSet.GetPortionedDataSet(ds);

            return ds;
        }
    }
}
