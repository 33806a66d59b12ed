/*
 * Serves data sets from tables already held in the DataManager global cache instead of querying
 * the database. The constructor fixes an ordered list of table names. Each GetDataSet overload
 * turns its input into one filter string per table, stores these in the filters field, and then
 * calls BuildDSFromCash, which builds the tables in list order. A later table's filter may refer
 * to an earlier result as [Table].[field], and ParseFilters expands such a filter into one
 * concrete filter per row of that earlier table.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

using Torretra.Core.Logger;
using Torretra.Core.Interfaces;
using Torretra.Helpers.Data;
using Torretra.Helpers.Reflection;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Common.Interfaces;
using Microsoft.ApplicationBlocks.Data;

namespace Torretra.MWS.Server.Data
{
    public class CashedDataService : AbstractDataSetService
    {
        public enum CashSetting
        {
            GetFromCash = 0,
            GetFromCashAndRequery,
            DontGetFromCash
        }
        
        static Regex regex = new Regex(@"\[(?<table>\w+)\]\.\[(?<field>\w+)\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Wraps one row so its Replace method can serve as a MatchEvaluator, turning a
        /// [table].[field] match into a literal taken from that row.
        /// </summary>
        private class CurrentRow
        {
            private DataRow currentRow;

            public CurrentRow(DataRow row)
            {
                currentRow = row;
            }

            /// <summary>
            /// A DBNull value becomes NULL. A string column becomes a single-quoted literal with
            /// embedded quotes doubled, so O'Brien becomes 'O''Brien'. Other types use their
            /// ToString text. A field with no matching column leaves the match text unchanged.
            /// </summary>
            public string Replace(Match m)
            {
                string field = m.Groups["field"].Value;
                if (this.currentRow.Table.Columns.Contains(field))
                {
                    if (currentRow[field] == DBNull.Value)
                        return "NULL";
                    if (this.currentRow.Table.Columns[field].DataType == typeof(String))
                        return '\'' + currentRow[field].ToString().Replace("'", "''") + '\'';
                    return currentRow[field].ToString();
                }
                else
                    return m.Value;
            }

        }

        string[] tableNames;
        /// <summary>
        /// Holds per-table filter text keyed by table name. Every GetDataSet overload rebuilds it
        /// and BuildDSFromCash reads it, so it holds only the most recent call's arguments.
        /// </summary>
        NameValueCollection filters;

        public CashedDataService(string tables)
            : base(tables)
        {
            // Names are split on commas without trimming, so they must match the cached table
            // names exactly.
            tableNames = tables.Split(',');
        }
        /// <summary>
        /// Maps arguments to tables by position: param[0] filters the first table, and any table
        /// without an argument gets an empty filter.
        /// </summary>
        public override DataSet GetDataSet(object[] param)
        {
            filters = new NameValueCollection();

            for (int i = 0; i < tableNames.Length; i++)
            {
                string tbl = tableNames[i];
                if (i < param.Length)
                    filters.Add(tbl, param[i].ToString());
                else
                    filters.Add(tbl, "");
            }
            return BuildDSFromCash();
        }

        protected virtual VDataTable GetDataTable(string tbl)
        {
            return DataManager.GetInstance().GetGlobalDataTable(tbl);
        }

        /// <summary>
        /// The first expanded filter creates the result through MakePartialCopy, and each further
        /// filter adds its matching rows with ImportRow. If expansion yields no filters, the table
        /// is added as an empty Clone of the source schema.
        /// </summary>
        private DataSet BuildDSFromCash()
        {
            DataSet newDS = new DataSet();
            foreach (string currTblName in tableNames)
            {
                VDataTable sourceTbl = GetDataTable(currTblName);
                DataTable res = null;
                foreach (string filter in ParseFilters(newDS, filters[currTblName]))
                {
                    if (res == null)
                    {
                        res = sourceTbl.MakePartialCopy(filter);
                    }
                    else
                    {
                        DataRow[] rows = sourceTbl.Select(filter);
                        for (int i = 0; i < rows.Length; i++)
                        {
                            res.ImportRow(rows[i]);
                        }
                    }
                }
                if (res == null)
                    res = sourceTbl.Clone();
                // Every result needs a name so that later tables' filters can refer to it as
                // [name] in ParseFilters.
                if (res.TableName == null || res.TableName == string.Empty)
                    res.TableName = currTblName;
                newDS.Tables.Add(res);
            }
            return newDS;
        }

        /// <summary>
        /// Each already-built table whose name occurs as [name].[field] multiplies the filters,
        /// giving one copy per row of that table with the row's values substituted. For example, if
        /// Orders holds Ids 5 and 7, "OrderId = [Orders].[Id]" becomes "OrderId = 5" and "OrderId =
        /// 7". A referenced table with zero rows empties the list.
        /// </summary>
        private ArrayList ParseFilters(DataSet ds, String filter)
        {
            ArrayList filters = new ArrayList();
            filters.Add(filter);
            if (ds.Tables.Count == 0) //first dataTable, not filter needed
                return filters;
            foreach (DataTable t in ds.Tables)
            {
                Regex r = new Regex(@"\[" + t.TableName + @"\]\.\[(?<field>\w+)\]", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                if (r.IsMatch(filter))//table name found in the filter
                {
                    ArrayList newFilters = new ArrayList();
                    foreach (String _filter in filters)
                        foreach (DataRow row in t.Rows)
                        {
                            CurrentRow crow = new CurrentRow(row);
                            MatchEvaluator evaluator = new MatchEvaluator(crow.Replace);
                            newFilters.Add(r.Replace(_filter, evaluator));
                        }
                    filters = newFilters;
                }
            }
            return filters;
        }

        /// <summary>
        /// Takes each table's filter from the row's column of the same name, or an empty filter
        /// when there is no such column.
        /// </summary>
        public override DataSet GetDataSet(DataRow row)
        {
            filters = new NameValueCollection();

            for (int i = 0; i < tableNames.Length; i++)
            {
                string tbl = tableNames[i];
                if (row.Table.Columns.Contains(tbl))
                    filters.Add(tbl, row[tbl].ToString());
                else
                    filters.Add(tbl, "");
            }
            return BuildDSFromCash();
        }

        public override DataSet GetDataSet(SqlParameter[] param)
        {
            filters = new NameValueCollection();

            for (int i = 0; i < tableNames.Length; i++)
            {
                bool set = false;
                string tbl = tableNames[i];
                foreach (SqlParameter arg in param)
                    if (arg.ParameterName.Replace("@", "") == tbl)
                    {
                        filters.Add(tbl, arg.Value.ToString());
                        set = true;
                    }
                if (!set)
                    filters.Add(tbl, "");
            }
            return BuildDSFromCash();
        }

        protected override SqlConnection Connection
        {
            get
            {
                return DataManager.GetInstance().SQLConGlobal;
            }
        }

        /// <summary>
        /// In cashed Service all the tables should be present there.
        /// </summary>
        public override bool Validate()
        {
            foreach (string tbl in tableNames)
            {
                VDataTable t = DataManager.GetInstance().GetGlobalDataTable(tbl);
                if (t == null)
                    return false;
            }
            return true;
        }
    }
}
