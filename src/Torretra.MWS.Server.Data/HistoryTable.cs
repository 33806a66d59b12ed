/*
 * Brings a class's history table into line with its main table and attribute metadata, reading SQL
 * Server system catalogs. The history table holds date, user and action columns, then key columns,
 * then non-key columns that support history. ValidateTable builds a short-lived instance, and
 * Validate decides whether to leave the table alone, create it, drop it, drop and recreate it, or
 * alter its columns. Validate reports what it did as a combination of TakenAction flags. Schema
 * changes run on the global connection, which is reset after each statement.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Text;
using Torretra.MWS.Common.RelationalModel.Interfaces;
using Torretra.Helpers.Data;

namespace Torretra.MWS.Server.Data
{
    internal sealed class HistoryTable
    {
        #region public definitions

        /// <summary>
        /// Flags, so Validate can return combinations such as Drop | Create; dropping and adding
        /// columns in one pass still reports only Alter.
        /// </summary>
        [Flags]
        public enum TakenAction : short
        {
            None = 0,
            Create = 1,
            Drop = 2,
            Alter = 4
        };

        #endregion

        #region class' fields

        /// <summary>
        /// the column names for history fields
        /// </summary>
        public static string dateColumnName = "date";
        /// <summary>
        /// These names are used both when creating the table and when excluding those columns from
        /// GetColumns, so the two must stay consistent.
        /// </summary>
        public static string userColumnName = "user";
        public static string actionColumnName = "action";

        private IClassView classView;
        private DataManager dataManager;

        #endregion

        #region constructors

        private HistoryTable(IClassView classView, DataManager dataManager)
        {
            this.classView = classView;
            this.dataManager = dataManager;
        }

        /// <summary>
        /// Single entry point; the instance exists only for the duration of this call.
        /// </summary>
        public static TakenAction ValidateTable(IClassView classView, DataManager dataManager)
        {
            HistoryTable table = new HistoryTable(classView, dataManager);
            return table.Validate();
        }
        #endregion

        #region private

        private TakenAction Validate()
        {
            TakenAction action = TakenAction.None;
            bool bTableExist = TableExists();
            // A table is wanted only if the class supports history and at least one attribute
            // does; otherwise an existing table is dropped.
            if (classView.SupportsHistory && FieldsSupportHistory())
            {
                // Table allowed
                if (bTableExist)
                {
                    StringCollection columns = GetColumns();

                    foreach(IAttribute attr in classView.Attributes)
                    {
                        // Any key attribute that is absent from the history table or differs in
                        // type, length or precision forces a full rebuild, and the method returns
                        // at once without column-level changes. StringCollection.Contains compares
                        // case-sensitively.
                        if (attr.IsKey && (!columns.Contains(attr.Name) || !ColumnsAreIdentical(attr.Name)))
                        {
                            DropTable();
                            CreateTable();
                            return TakenAction.Drop | TakenAction.Create;
                        }
                    }

                    // drop obsol fields
                    StringBuilder sbDrop = new StringBuilder();
                    // A history column is obsolete if no attribute matches its name
                    // case-insensitively, or the matching attribute is not a table field that is a
                    // key or supports history, or its definition differs from the main table's.
                    bool bNotFirst = false;
                    foreach(string column in columns)
                    {
                        bool bObsolete = true;
                        foreach (IAttribute attr in classView.Attributes)
                        {
                            if (attr.Name.Equals(column, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // Breaking here leaves bObsolete true, so the column is dropped.
                                if (!(attr.IsTableField && (attr.SupportsHistory || attr.IsKey)))
                                    break;

                                bObsolete = !ColumnsAreIdentical(attr.Name);
                                break;
                            }
                        }
                        if (bObsolete)
                        {
                            // Builds a comma list; for obsolete columns a and b it yields " a ,b",
                            // giving "alter table H drop column  a ,b".
                            sbDrop.AppendFormat("{0}{1}", bNotFirst ? " ," : " ", column);
                            bNotFirst = true;
                        }
                    }
                    if (sbDrop.Length != 0)
                    {
                        string sqlCommand = string.Format("alter table {0} drop column {1}", classView.HistoryTableName, sbDrop.ToString());
                        SqlConnection connection = dataManager.SQLConGlobal;
                        try
                        {
                            using (SqlCommand command = new SqlCommand(sqlCommand, connection))
                            {
                                command.ExecuteReader();
                            }
                        }
                        finally 
                        {
                            ConnectionHelper.ResetConnection(connection);
                        }                        

                        action |= TakenAction.Alter;
                    }

                    // Add missing fields
                    columns = GetColumns();
                    // The columns are read again after the drops, so a column dropped for a
                    // changed definition is re-added below with the main table's current type.
                    StringBuilder sbAdd = new StringBuilder();
                    bNotFirst = false;
                    foreach(IAttribute attr in classView.Attributes)
                    {
                        // Key attributes are not handled here because the earlier check has
                        // already guaranteed they exist and match.
                        if (!columns.Contains(attr.Name) && attr.SupportsHistory && attr.IsTableField)
                        {
                            // attribute support history and not alreay in the table
                            string strGetDef =
                                string.Format("select st.name, st.xtype, sc.length, sc.prec " +
                                              "from syscolumns sc " +
                                              "inner join systypes st on sc.xtype = st.xtype " +
                                              "where sc.id = object_id(N'[dbo].[{0}]') and sc.name = '{1}'",
                                              classView.TableName, attr.Name);
                            // The column type is read from the main table, not the history table,
                            // and only the first row is used.
                            VDataTable table = dataManager.GetDataTable("temp", strGetDef);
                            String tp = (String)table.Rows[0]["name"];
                            Byte typeCat = (Byte)table.Rows[0]["xtype"];
                            // The first entry has no leading comma, giving e.g. " Title nvarchar",
                            // and later entries start with ",".
                            sbAdd.AppendFormat("{0} {1} {2}", bNotFirst ? "," : "", attr.Name, tp);
                            switch (typeCat)
                            {
                                case 99: // Ntext
                                case 35: // Text
                                    break;
                                case 231: // NVarchar
                                case 239: // NChar
                                    // Unicode types store two bytes per character, so a stored
                                    // length of 200 becomes "(100)".
                                    sbAdd.AppendFormat(" ({0})", (Int16)table.Rows[0]["length"]/2);
                                    break;
                                case 167: // Varchar
                                case 175: // Char
                                    // Single-byte types use the stored length directly.
                                    sbAdd.AppendFormat(" ({0})", (Int16)table.Rows[0]["length"]);
                                    break;
                            }
                            // Types with no case above, such as int, get no size suffix.
                            bNotFirst = true;
                        }
                    }
                    if (sbAdd.Length != 0)
                    {
                        string sqlCommand = string.Format("alter table {0} add {1}", classView.HistoryTableName, sbAdd.ToString());
                        SqlConnection connection = dataManager.SQLConGlobal;
                        try
                        {
                            using (SqlCommand command = new SqlCommand(sqlCommand, connection))
                            {
                                command.ExecuteNonQuery();
                            }
                        }
                        finally
                        {
                            ConnectionHelper.ResetConnection(connection);
                        }

                        action |= TakenAction.Alter;
                    }
                }
                else
                {
                    // Add Column's definition
                    CreateTable();                    
                    // A missing table is created with all current history-supporting columns, so
                    // no per-column alteration is needed.
                    action |= TakenAction.Create;
                }
            }
            else
                if (bTableExist)
                {
                    DropTable();                    
                    action |= TakenAction.Drop;
                }
            return action;
        }

        private bool TableExists()
        {
            // Counts only user tables under dbo with the history table's name, so a view of that
            // name does not count.
            string strSearch = String.Format("select count(*) from dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsUserTable') = 1", classView.HistoryTableName);
            int numRes = (int)dataManager.GetScalarValue(strSearch);
            return numRes == 1;
        }

        /// <summary>
        /// Returns the history table's column names without the date, user and action columns, so
        /// callers compare only attribute-backed columns. Unlike the schema statements, this uses a
        /// connection obtained by the class's connection name and disposes it.
        /// </summary>
        private StringCollection GetColumns()
        {
            string strSearch = String.Format("select name from syscolumns where id = object_id(N'[dbo].[{0}]')", classView.HistoryTableName);
            using (SqlConnection connect = dataManager.GetSQLConnectionByName(classView.ConnectionName))
            {
                using (SqlCommand command = new SqlCommand(strSearch, connect))
                {
                    SqlDataReader reader = command.ExecuteReader();
                    StringCollection ret = new StringCollection();
                    while (reader.Read())
                    {
                        string str = reader.GetString(0);
                        if (!str.Equals(dateColumnName, StringComparison.InvariantCultureIgnoreCase) &&
                            !str.Equals(userColumnName, StringComparison.InvariantCultureIgnoreCase) &&
                            !str.Equals(actionColumnName, StringComparison.InvariantCultureIgnoreCase))
                            ret.Add(str);

                    }
                    reader.Close();
                    return ret;
                }
            }
        }

        /// <summary>
        /// True as soon as any attribute supports history, key or not.
        /// </summary>
        private bool FieldsSupportHistory()
        {
            foreach(IAttribute attr in classView.Attributes)
            {
                if (attr.SupportsHistory)
                    return true;
            }
            return false;
        }

        private void CreateTable()
        {
            // Add main fields (Date, etc.)
            StringBuilder sb = new StringBuilder();
            // SELECT INTO with the never-true filter 1=-1 creates an empty table that copies each
            // selected column's type from the main table. The three fixed columns are typed
            // datetime, int and int through NULL casts.
            sb.AppendFormat("select (cast(NULL as DateTime)) as [{0}], (cast(NULL as int)) as [{1}], (cast(NULL as int)) as [{2}]", dateColumnName, userColumnName, actionColumnName);
            foreach(IAttribute attr in classView.Attributes)
            {
                if (attr.IsKey && attr.IsTableField)
                    sb.AppendFormat(" ,{0}", attr.Name);
            }

            foreach(IAttribute attr in classView.Attributes)
            {
                if (attr.SupportsHistory && attr.IsTableField && !attr.IsKey)
                    sb.AppendFormat(" ,{0}", attr.Name);
            }
            sb.AppendFormat(" into {0} from {1} where 1=-1", classView.HistoryTableName, classView.TableName);

            SqlConnection connection = dataManager.SQLConGlobal;
            try
            {
                using (SqlCommand command = new SqlCommand(sb.ToString(), connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                ConnectionHelper.ResetConnection(connection);
            }
        }

        private void DropTable()
        {
            string sqlCommand = string.Format("drop table {0}", classView.HistoryTableName);
            SqlConnection connection = dataManager.SQLConGlobal;
            try
            {
                using (SqlCommand command = new SqlCommand(sqlCommand, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                ConnectionHelper.ResetConnection(connection);
            }
        }

        /// <summary>
        /// Joins the column of the same name in the main table and the history table, matching
        /// type, length and precision. A count of 1 means both exist and agree; a count of 0 means
        /// the column is missing from either table or differs.
        /// </summary>
        private bool ColumnsAreIdentical(string columnName)
        {
            string strSearch = string.Format("select count(*) " +
                                             "from syscolumns s1 " +
                                             "inner join syscolumns s2 " +
                                             "on s1.id = object_id(N'[dbo].[{0}]') and s1.name = '{2}' and s2.id = object_id(N'[dbo].[{1}]') and s2.name = '{2}' " +
                                             "and s1.xtype = s2.xtype and s1.length = s2.length and s1.prec = s2.prec",
                                             classView.TableName, classView.HistoryTableName, columnName);
            int res = (int)dataManager.GetScalarValue(strSearch);
            return res == 1;
        }
        #endregion
    }

    public enum TypeAction {Create, Update, Delete};
}
