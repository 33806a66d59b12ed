/*
 * Runs one or more SQL batches through the SQL service base and always repackages the result with
 * PortionedDataSet. The constructor string is "name,connection", and the optional second part
 * names the connection that Connection resolves through DataManager. The batches come from
 * Initialize, and SqlBatches stays null until Initialize receives at least one argument.
 */
using System;
using System.Collections.Generic;
using Torretra.Helpers.Data;
using System.Data;
using System.Data.SqlClient;
using Torretra.MWS.Common.Interfaces;
using System.Collections;
using Microsoft.ApplicationBlocks.Data;
using Torretra.MWS.Common.Data;

namespace Torretra.MWS.Server.Data
{
    public class SqlDataService : AbstractSqlDataService
    {
        private static readonly char[] separators = new char[] { ',' };
        private string connectionName;
        private string[] sqlBatches;

        public SqlDataService(string uniqueName)
            : base(uniqueName.Split(separators, StringSplitOptions.RemoveEmptyEntries)[0].Trim())
        {
            string[] ss = uniqueName.Split(separators, StringSplitOptions.RemoveEmptyEntries);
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
        /// <summary>
        /// Each non-null argument is turned into text and split by SQLBatchSplitter into separate
        /// queries. Empty queries are dropped, and the rest are kept in argument order, so two
        /// arguments holding two queries and one query give three batches. Called with no
        /// arguments, Initialize keeps the previous batches.
        /// </summary>
        public override void Initialize(params object[] initParam)
        {
            base.Initialize(initParam);
            if (initParam != null && initParam.Length > 0)
            {
                List<string> ss = new List<string>();
                for (int i = 0; i < initParam.Length; i++)
                {
                    if (initParam[i] != null)
                    {
                        String res = initParam[i].ToString();
                        Queue q = SQLBatchSplitter.SQLQueue(res);
                        while (q.Count > 0)
                        {
                            String query = q.Dequeue().ToString();
                            if (!string.IsNullOrEmpty(query)) // SQLQueue may yield an empty query
                                ss.Add(query);
                        }
                    }
                }
                sqlBatches = ss.ToArray();
            }
        }

        protected override string[] SqlBatches
        {
            get { return sqlBatches; }
        }


        /// <summary>
        /// Always returns true, so DataServiceFactory never rejects this service on validation.
        /// </summary>
        public override bool Validate()
        {
            return true;
        }


        public override DataSet GetDataSet(object[] parameters)
        {
            return PortionedDataSet.GetPortionedDataSet(base.GetDataSet(parameters));
        }

        public override DataSet GetDataSet(DataRow parameters)
        {
            return PortionedDataSet.GetPortionedDataSet(base.GetDataSet(parameters));
        }

        public override DataSet GetDataSet(SqlParameter[] parameters)
        {
            return PortionedDataSet.GetPortionedDataSet(base.GetDataSet(parameters));
        }
    }
}
