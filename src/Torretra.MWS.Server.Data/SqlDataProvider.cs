/*
 * Supplies rows of one class view from SQL Server page by page, with a settable row filter and
 * sort order. Queries are built as text from the view, the field list, the fixed SQL filter and
 * RowFilter. Count is cached and reset whenever RowFilter or Sort changes, and each such change
 * also raises DataChanged. GetData uses a server-side nested TOP query for pages deep in the
 * middle of the data. For pages near either end, it reads a TOP query and trims it on the client,
 * reading from the far end in reverse order when that end is nearer.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;

using Microsoft.ApplicationBlocks.Data;
using Torretra.Helpers;
using Torretra.Core.Logger;

using Torretra.MWS.Common;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.MWS.Common.Interfaces;
using Torretra.MWS.Common.Data;


namespace Torretra.MWS.Server.Data
{
    public class SqlDataProvider : MarshalByRefObject, IClassDataProvider
    {
        private const string ASC = "asc";
        private const string DESC = "desc";
        /// <summary>
        /// The inner TOP {1} reads up to the end of the page in one order. The middle TOP {0} keeps
        /// the page by reading those rows in the opposite order, and the outer ORDER BY restores
        /// the normal order.
        /// </summary>
        private const string SQL_middlerecords_template = @"SELECT * FROM (" +
                                                            "SELECT TOP {0} * FROM (" +
                                                            "SELECT TOP {1} {2} ORDER BY {3} " +
                                                            ") AS t0 ORDER BY {4} ) AS t1 ORDER BY {5} ";

        private string _class_name;
        private string _view_name_and_filter;
        private string _fields;
        private string _sql_view;
        private string _sql_row_filter;
        private string _row_filter = string.Empty;
        private string[] _key_fields;
        private string _connection_name;

        private string[] _sort_list;
        private bool[] _sort_direction_desc_list;

        private DataChangedHandler _dataChanged;
        /// <summary>
        /// int.MinValue marks the count as unknown, and Count recomputes it on the next read.
        /// </summary>
        private int _count = int.MinValue;

        /// <summary>
        /// Example with Count 10000 and a page of 100. Starting at 5000 gives an inner TOP 5100 in
        /// normal order, then the last 100 of those, which are rows 5000 to 5099. Starting at 6000
        /// with the second half gives TOP 4000 in reverse order, then the first 100 of them in
        /// normal order, which are rows 6000 to 6099.
        /// </summary>
        public string ComposeSqlForMiddleRecords(string sql, int from, int count, bool half_records_passed)
        {
            // if half_records_passed == true then it uses the second half of the records otherwise the first half
            string keyNormalSort = ComposeSort(half_records_passed);
            string keyReverseSort = ComposeSort(!half_records_passed);
            int topCount = half_records_passed ? Count - from : count + from;
            string realSort = ComposeSort(false);
            string ret = string.Format(SQL_middlerecords_template, count, topCount, sql, keyNormalSort, keyReverseSort, realSort);
            return ret;
        }

        public SqlDataProvider(
            string class_name,
            string view_name_and_filter, string fields, string sql_view,
            string sql_row_filter, string[] key_fields, string connection_name)
        {
            _class_name = class_name;
            _view_name_and_filter = view_name_and_filter;
            _fields = fields;
            _sql_row_filter = sql_row_filter;
            _sql_view = sql_view;
            _key_fields = key_fields;
            _connection_name = connection_name;
            // The default sort is every key field ascending, so key_fields must not be null.
            SetKeysSort(false);
        }

        #region Helper Methods
        private void CalcCount()
        {
            // Counts with both the fixed SQL filter and RowFilter, matching what GetData pages
            // over.
            _count = (int)Convert.ChangeType(DataManager.GetInstance().GetScalarValueForConnection(CreateCountSqlCmd(), _connection_name), typeof(Int32));
        }

        private void OnDataChanged()
        {
            _count = int.MinValue;
            if (_dataChanged != null)
                _dataChanged();
        }

        private string CreateDistinctSqlCmd(string column_name)
        {
            // Uses only the fixed SQL filter, not RowFilter, and returns at most 100 distinct
            // values sorted by the column.
            string sql = string.Concat("select distinct top 100 ", column_name, " from ",
                _sql_view, GetSqlFilter(),
                " order by ", column_name);

            return sql;
        }

        private string CreateFindSql(object[] keys)
        {
            int i;
            string flt = string.Empty;
            for (i = 0; (i < _key_fields.Length) && (i < keys.Length); i++)
            {
                if ((keys[i] != null) && (keys[i] != DBNull.Value))
                    flt += string.Concat((flt.Length > 0) ? " and " : "", _key_fields[i], "=@fld", i.ToString());
            }

            // The inner GetFilter joins the two filters without "where", and the outer call adds
            // it, e.g. " where ( (fixed) and (rowfilter)) and (K1=@fld0)".
            string sql = "select " + _fields + " from " + _sql_view + GetFilter(GetFilter(_sql_row_filter, AdaptRowFilterToSql(_row_filter), false), flt);
            return sql;
        }

        private SqlParameter[] CreateFindParameters(object[] keys)
        {
            // Parameter names use the key's position, as in CreateFindSql. A null key leaves a
            // null slot in the array.
            SqlParameter[] pp = new SqlParameter[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                if ((keys[i] != null) && (keys[i] != DBNull.Value))
                    pp[i] = new SqlParameter(string.Concat("@fld", i.ToString()), keys[i]);
            }
            return pp;
        }

        private static string GetFilter(string flt1, string flt2)
        {
            return GetFilter(flt1, flt2, true);
        }

        /// <summary>
        /// Each non-empty filter is wrapped in parentheses, and two non-empty filters are joined by
        /// "and". "a=1" with "" gives " where (a=1)", and two empty filters give an empty string.
        /// </summary>
        private static string GetFilter(string flt1, string flt2, bool withwhere)
        {
            string where_str = withwhere ? " where" : "";

            bool flt1_isnotempty = ((flt1 != null) && (flt1.Length > 0));
            bool flt2_isnotempty = ((flt2 != null) && (flt2.Length > 0));

            return (
                (flt1_isnotempty || flt2_isnotempty) ?
                    where_str + " (" :
                    string.Empty) +

                flt1 +

                ((flt1_isnotempty && flt2_isnotempty) ?
                ") and (" :
                string.Empty) +

                flt2 +

                ((flt1_isnotempty || flt2_isnotempty) ?
                ")" :
                string.Empty)
                ;
        }

        private string GetFullFilter()
        {
            return GetFilter(_sql_row_filter, AdaptRowFilterToSql(_row_filter));
        }

        // method to adapt a universal filter in string format to any sql filter
        public static string AdaptRowFilterToSql(string row_flt)
        {
            return row_flt;
        }

        private string GetSqlFilter()
        {
            // Expects _sql_row_filter to be non-null.
            return ((_sql_row_filter.Length > 0) ? " where " : string.Empty) +
                _sql_row_filter;
        }

        private string CreateCountSqlCmd()
        {
            return string.Concat("select count(*) from ",
                _sql_view, GetFullFilter());
        }

        /// <summary>
        /// Copies the key names so that later sort changes leave _key_fields intact.
        /// </summary>
        private void SetKeysSort(bool isReverseSort)
        {
            int keysAmount = _key_fields.Length;
            _sort_list = new string[keysAmount];
            _key_fields.CopyTo(_sort_list, 0);
            _sort_direction_desc_list = new bool[keysAmount];
            for (int i = 0; i < keysAmount; i++)
                _sort_direction_desc_list[i] = isReverseSort;
        }

        /// <summary>
        /// medium, half of Count, decides which end a page is nearer. A page whose end lies more
        /// than 1000 rows from both ends goes through ComposeSqlForMiddleRecords and arrives
        /// already trimmed. Other pages read TOP rows from the nearer end and leave the trimming to
        /// GetDataTable. Example: Count 2000, from 1500, cnt 100 reads TOP 500 in reverse order
        /// with reversal set. Without paging, every matching row is read in the current sort.
        /// </summary>
        private string CreateFullSql(int from, int cnt, bool can_use_paging, out bool reversal, out bool client_paging)
        {
            reversal = false;
            int c = Count;
            int medium = c / 2;
            bool isAfterMedium;
            string cmdText;
            if (can_use_paging)
            {
                int enough_records = cnt + from;
                isAfterMedium = from > medium;
                if ((enough_records > 1000) && (enough_records < c - 1000))
                {
                    cmdText = ComposeSqlForMiddleRecords(_fields + " from " + _sql_view + GetFullFilter(),
                        from, cnt, isAfterMedium);
                    client_paging = false;
                }
                else
                {
                    int top_records = isAfterMedium ? c - from : enough_records;
                    cmdText = "select top " + top_records + " " + _fields + " from " +
                        _sql_view + GetFullFilter() +
                        " order by " +
                        ComposeSort(isAfterMedium);
                    reversal = isAfterMedium;
                    client_paging = true;
                }
            }
            else
            {
                cmdText = "select " + _fields + " from " + _sql_view + GetFullFilter() + SortString;
                reversal = false;
                client_paging = false;
            }
            return cmdText;
        }

        private DataTable GetDataTable(string sql, int from, int cnt, bool reversal, bool client_paging)
        {
            return GetDataTable(sql, from, cnt, reversal, client_paging, null);
        }

        /// <summary>
        /// When the query is already trimmed, recordIndex starts at from, so every row is kept.
        /// With client paging it starts at zero, and rows before from are skipped. Under reversal,
        /// from becomes Count - from - cnt. In the CreateFullSql example that is 2000 - 1500 - 100
        /// = 400, so 400 reversed rows are skipped and the remaining 100 are inserted at the top,
        /// giving rows 1500 to 1599 in order.
        /// </summary>
        private DataTable GetDataTable(string sql, int from, int cnt, bool reversal, bool client_paging, SqlParameter[] parameters)
        {
            DataTable dt = new DataTable(_class_name);

            using (SqlConnection cn = DataManager.GetInstance().GetSQLConnectionByName(_connection_name))
            {
                SqlDataReader dr = SqlHelper.ExecuteReader(cn, CommandType.Text, sql, parameters);
                int i;
                for (i = 0; i < dr.FieldCount; i++)
                {
                    dt.Columns.Add(dr.GetName(i), dr.GetFieldType(i));
                }
                int recordIndex = (client_paging ? 0 : from);
                if (reversal)
                    from = this.Count - from - cnt;

                while (dr.Read())
                {
                    if (recordIndex >= from)
                    {
                        DataRow row = dt.NewRow();
                        for (int j = 0; j < dr.FieldCount; j++)
                        {
                            row[j] = dr.IsDBNull(j) ? DBNull.Value : dr.GetValue(j);
                        }
                        if (reversal)
                            dt.Rows.InsertAt(row, 0);
                        else
                            dt.Rows.Add(row);
                    }
                    recordIndex = recordIndex + 1;
                }
                dr.Close();
                cn.Close();
            }

            return dt;
        }

        private DataTable GetDataTable(string sql, SqlParameter[] parameters)
        {
            return GetDataTable(sql, 0, int.MaxValue, false, false, parameters);
        }

        private DataTable GetDataTable(string sql)
        {
            return GetDataTable(sql, 0, int.MaxValue, false, false);
        }
        #endregion

        #region Implementation of IClassDataProvider

        public event DataChangedHandler DataChanged
        {
            add { _dataChanged += value; }
            remove { _dataChanged -= value; }
        }

        public string ClassName { get { return _class_name; } }

        public string ViewName
        {
            get
            {
                // The view name is only the text before the first |.
                return _view_name_and_filter.Split(new char[] { '|' }, 2)[0];
            }
        }

        public string RowFilter
        {
            get
            {
                return _row_filter;
            }
            set
            {
                // Setting the same filter again keeps the cached count and raises no event.
                if (_row_filter != value)
                {
                    _row_filter = value;
                    OnDataChanged();
                }
            }
        }

        private static string SortDirection(bool isReverseDirection)
        {
            // A true argument yields asc. ComposeSort passes the negated desc flag, so a
            // descending field that is not reversed still gets desc.
            return isReverseDirection ? ASC : DESC;
        }

        public string[] SortFields
        {
            get
            {
                return _sort_list;
            }
        }
        /// <summary>
        /// Flips every direction in place without resetting the count or raising DataChanged.
        /// </summary>
        public void ReverseSortDirections()
        {
            for (int i = 0; i < _sort_direction_desc_list.Length; i++)
                _sort_direction_desc_list[i] = !_sort_direction_desc_list[i];
        }
        public bool[] SortDirections
        {
            get
            {
                return _sort_direction_desc_list;
            }
        }

        public string SortString
        {
            get
            {
                if (_sort_list != null)
                    return " order by " +
                        Sort;
                else
                    return "";
            }
        }

        public string SortReverseOrder
        {
            get
            {
                if (_sort_list != null)
                    return ComposeSort(true);
                else
                    return "";
            }
        }

        /// <summary>
        /// Each field's stored direction is swapped when isReverseOrder is true. For example, id
        /// ascending and name descending give "  id asc,name desc", or "  id desc,name asc" when
        /// reversed.
        /// </summary>
        private string ComposeSort(bool isReverseOrder)
        {
            if (_sort_list == null)
                return "";
            string sortStr = " ";
            for (int i = 0; i < _sort_list.Length; i++)
                sortStr +=
                    (i > 0 ? "," : " ") +
                    _sort_list[i] +
                    " " +
                    SortDirection(!(_sort_direction_desc_list[i] ^ isReverseOrder));
            return sortStr;
        }

        public string Sort
        {
            get
            {
                if (_sort_list == null)
                    return "";
                return ComposeSort(false);
            }
            // The value is lower-cased and split on commas. A trailing " desc" or " asc" sets the
            // direction and is removed, and a field without one is ascending, so "Name DESC, Id"
            // gives name descending, id ascending. Null or blank restores the key sort.
            set
            {
                if (Sort != value)
                {
                    if (value == null)
                        SetKeysSort(false);
                    else
                    {
                        string s = value.Trim().ToLower();
                        if (s.Length == 0)
                            SetKeysSort(false);
                        else
                        {
                            string[] ss = s.Split(',');
                            int cnt = ss.Length;
                            _sort_list = new string[cnt];
                            _sort_direction_desc_list = new bool[cnt];
                            for (int i = 0; i < cnt; i++)
                            {
                                string curr_order = ss[i].Trim();
                                bool desc_dir = curr_order.EndsWith(" " + DESC);
                                _sort_direction_desc_list[i] = desc_dir;
                                if (desc_dir)
                                    curr_order = curr_order.Remove(curr_order.Length - DESC.Length - 1);
                                else
                                    if (curr_order.EndsWith(" " + ASC))
                                    curr_order = curr_order.Remove(curr_order.Length - ASC.Length - 1);
                                _sort_list[i] = curr_order.Trim();
                            }
                        }
                    }
                    OnDataChanged();
                }
            }
        }

        public int Count
        {
            get
            {
                if (_count == int.MinValue)
                    CalcCount();
                return _count;
            }
        }

        /// <summary>
        /// Always returns null, because rows are only read from the database.
        /// </summary>
        public DataTable GetCachedTable() { return null; }
        /// <summary>
        /// A start outside the cached count first triggers a recount, and the call fails only if
        /// the start is still outside the fresh count. With no rows, every start fails. A cnt
        /// covering all rows reads everything from row 0; otherwise cnt is cut to the rows
        /// remaining after from.
        /// </summary>
        public DataTable GetData(int from, int cnt)
        {
            if ((from < 0) || (from >= Count))
                CalcCount();
            if ((from < 0) || (from >= Count))
                throw new ClassDataException(_class_name, "Invalid parameters");
            bool canUsePaging = true;
            if (cnt >= _count)
            {
                from = 0;
                canUsePaging = false;
            }
            else
                if (from + cnt > _count)
                cnt = _count - from;

            bool reversal, client_paging;
            string sqlToUse = CreateFullSql(from, cnt, canUsePaging, out reversal, out client_paging);

            DataTable dt = GetDataTable(sqlToUse, from, cnt, reversal, client_paging);

            return dt;
        }
        public DataTable Find(object[] keys)
        {
            try
            {
                return GetDataTable(CreateFindSql(keys), CreateFindParameters(keys));
            }
            catch (SqlException ex)
            {
                // Database errors from the key query are rethrown as ClassDataException with the
                // original as the inner exception.
                throw new ClassDataException(_class_name, "Invalid keys array", ex);
            }
        }

        public string[] GetDistinctColumnVals(string column_name)
        {
            DataTable dt = GetDataTable(CreateDistinctSqlCmd(column_name));
            string[] vals = new string[dt.Rows.Count];
            for (int i = 0; i < dt.Rows.Count; i++)
                vals[i] = dt.Rows[i][0].ToString();
            return vals;
        }

        public bool SupportsPaging
        {
            get { return true; }
        }

        #endregion
    }
}
