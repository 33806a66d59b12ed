/*
 * Reads a view's history table for one row. It selects the key attributes and any attribute marked
 * as a name, as supporting history, or called Name. Key attributes become @name parameters.
 * Without a RelatedFilter they become equality conditions joined by AND; with one, that filter
 * with its braces removed is appended once per key attribute instead. The query runs on the view's
 * connection with the stored row passed to SqlHelper.FillDataset, and the connection is reset
 * afterwards even on failure.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Torretra.Helpers.Data;
using Torretra.MWS.Common.Data;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Microsoft.ApplicationBlocks.Data;

namespace Torretra.MWS.Server.Data
{
    public class ViewBuilderForHistory : ViewBuilder
    {
        DataRow _row;
        public ViewBuilderForHistory(DataRow row)
            : base()
        {
            _row = row;
        }

        protected override DataTable GetDataTableForClassView(IClassView view)
        {
            // Without a row there is nothing to look up, so no table is built.
            if (_row == null) return null;
            SqlCommand cmd = new SqlCommand();
            string sql = "select ";
            string from = view.HistoryTableName;
            string where = " from " + from + " where ";
            string key_separator = "";
            string key_filter = "";
            foreach(IAttribute att in view.Attributes)
            {
                if (att.IsKey)
                {
                    // create parameters if key attribute is found. Create parameter using class_name.attr_name
                    SqlDbType type = att.SqlDbType;
                    // The parameter's source column is the attribute name, so a key Id becomes @Id
                    // bound to column Id.
                    SqlParameter p = cmd.Parameters.Add("@" + att.Name, type, att.Size, att.Name);
                    if (string.IsNullOrEmpty(view.RelatedFilter))
                        where += key_filter + att.Name + "=" + p.ParameterName;
                    else
                    {
                        string related_filter = key_filter + view.RelatedFilter;
                        related_filter = related_filter.Replace("{", "").Replace("}", "");
                        where += related_filter;
                    }
                    key_filter = " AND ";
                }
                // add key attributes, attributes loaded via name map[isname], and Name 
                if (att.IsKey || att.IsName || att.SupportsHistory || att.Name == "Name")
                {
                    sql += key_separator + att.Name;
                    key_separator = ",";
                }
            }
            sql += where;
            Console.Out.WriteLine(sql);

            // fill in data table using name of the view
            DataSet ds = new DataSet(from);
            SqlConnection cn = m_DataManager.GetSQLConnectionByName(view.ConnectionName);
            try
            {
                SqlHelper.FillDataset(cn, sql, ds, new string[] { from }, _row);
            }
            finally
            {
                ConnectionHelper.ResetConnection(cn);
            }

            // The result table is named after the history table, the name requested from
            // FillDataset.
            return ds.Tables[from];
        }
    }
}
