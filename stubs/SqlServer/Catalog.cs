// Part of the SQL Server stand-in (not the real server): the catalogs sysobjects, syscolumns (with the routines' parameters) and systypes, kept as
// SQLite tables in step with the schema, and schema look-ups.
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	internal sealed class Catalog
	{
		private const string Current = "WITH cur(name, x) AS (SELECT name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END FROM sqlite_master "
			+ "WHERE type IN ('table', 'view') AND name NOT LIKE '\\_\\_%' ESCAPE '\\' AND name NOT LIKE 'sqlite%' AND name NOT IN ('sysobjects', 'syscolumns', 'systypes') "
			+ "UNION ALL SELECT name, kind FROM __procs) ";

		private readonly SqliteConnection conn;

		public Catalog(SqliteConnection connection)
		{
			conn = connection;
			conn.CreateFunction("__coltype", (string declared, long k) =>
			{
				SqlTypeInfo t = SqlTypeInfo.Parse(declared) ?? SqlTypeInfo.Of("nvarchar");
				return k == 0 ? t.XType : k == 1 ? t.ByteLength : k == 2 ? t.CatalogPrecision : (long)t.Scale;
			}, true);
			conn.CreateFunction("__params", (string body) => "[" + string.Join(",", Routine.Parse(body).Params.ConvertAll(p => "\"" + p.Name + "\"")) + "]", true);
		}

		public object Scalar(string sql, params object[] args)
		{
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				for (int i = 0; i < args.Length; i++)
					cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
				return cmd.ExecuteScalar();
			}
		}

		public void Atomic(string sql)
		{
			try
			{
				Exec("SAVEPOINT atomic; " + sql + "; RELEASE atomic");
			}
			catch
			{
				try
				{
					Exec("ROLLBACK TO atomic; RELEASE atomic");
				}
				catch (SqliteException)
				{
				}
				throw;
			}
		}

		public void Exec(string sql)
		{
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.ExecuteNonQuery();
			}
		}

		public void Ensure()
		{
			if ((long)Scalar("SELECT count(*) FROM sqlite_master WHERE name = 'systypes'") > 0)
				return;
			var sql = "CREATE TABLE IF NOT EXISTS __procs (name TEXT PRIMARY KEY COLLATE NOCASE, kind TEXT, body TEXT); "
				+ "CREATE TABLE IF NOT EXISTS sysobjects (id int, name nvarchar(128) COLLATE NOCASE, xtype nchar(2), type nchar(2), uid smallint, parent_obj int, crdate datetime); "
				+ "CREATE TABLE IF NOT EXISTS syscolumns (id int, name nvarchar(128) COLLATE NOCASE, xtype tinyint, length smallint, prec smallint, scale int, colid smallint, isnullable int); "
				+ "CREATE TABLE IF NOT EXISTS systypes (name nvarchar(128) COLLATE NOCASE, xtype tinyint, length smallint, prec smallint, scale tinyint); DELETE FROM systypes; ";
			foreach (string name in SqlTypeInfo.AllNames)
				sql += "INSERT INTO systypes VALUES ('" + name + "', __coltype('" + name + "', 0), __coltype('" + name + "', 1), __coltype('" + name + "', 2), __coltype('" + name + "', 3)); ";
			Atomic(sql);
			Refresh();
		}

		/// <summary>
		/// sysobjects and syscolumns change only when this runs, unlike in SQL Server, where the
		/// catalogs follow every CREATE or DROP at once. An object still present keeps its id; a
		/// new one gets the highest existing id (1000 when there is none) plus 17 per new row.
		/// </summary>
		public void Refresh()
		{
			Atomic(Current + "DELETE FROM sysobjects WHERE NOT EXISTS (SELECT 1 FROM cur WHERE cur.name = sysobjects.name AND cur.x = sysobjects.xtype); "
				+ Current + "INSERT INTO sysobjects SELECT (SELECT ifnull(max(id), 1000) FROM sysobjects) + 17 * row_number() OVER (), name, x, x, 1, 0, " + Rewriter.Now
				+ " FROM cur WHERE NOT EXISTS (SELECT 1 FROM sysobjects o WHERE o.name = cur.name AND o.xtype = cur.x); DELETE FROM syscolumns; "
				+ "INSERT INTO syscolumns SELECT o.id, c.name, __coltype(c.type, 0), __coltype(c.type, 1), __coltype(c.type, 2), __coltype(c.type, 3), c.cid + 1, 1 - c.\"notnull\" "
				+ "FROM sysobjects o JOIN pragma_table_info(o.name) c WHERE o.xtype IN ('U', 'V'); "
				+ "INSERT INTO syscolumns (id, name, colid, isnullable) SELECT o.id, j.value, j.key + 1, 1 FROM sysobjects o JOIN __procs p ON p.name = o.name AND p.kind = o.xtype "
				+ "JOIN json_each(__params(p.body)) j");
		}

		public List<ColumnInfo> GetColumns(string table)
		{
			var list = new List<ColumnInfo>();
			bool autoIncrement = (Scalar("SELECT sql FROM sqlite_master WHERE name = @p0 COLLATE NOCASE", table) as string)?.Contains("AUTOINCREMENT") == true;
			// an identity column SELECT ... INTO copied: its trigger "__identity <table> <column>" numbers the rows
			string copied = Scalar("SELECT substr(name, length(tbl_name) + 13) FROM sqlite_master WHERE type = 'trigger' AND tbl_name = @p0 COLLATE NOCASE "
				+ "AND name LIKE '\\_\\_identity %' ESCAPE '\\'", table) as string;
			using (SqliteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = "SELECT name, type, \"notnull\", pk FROM pragma_table_info(@t)";
				cmd.Parameters.AddWithValue("@t", table);
				using (SqliteDataReader r = cmd.ExecuteReader())
				{
					while (r.Read())
					{
						var c = new ColumnInfo { Name = r.GetString(0), Type = SqlTypeInfo.Parse(r.GetString(1)), NotNull = r.GetInt64(2) != 0, IsKey = r.GetInt64(3) > 0 };
						c.IsIdentity = autoIncrement && c.IsKey && r.GetString(1) == "INTEGER" || c.Name.Equals(copied, StringComparison.OrdinalIgnoreCase);
						c.NotNull |= c.IsIdentity;
						list.Add(c);
					}
				}
			}
			return list;
		}

		public string ObjectType(string name) => Scalar("SELECT type FROM sqlite_master WHERE name = @p0 COLLATE NOCASE AND type IN ('table', 'view')", name) as string;

		public string RoutineKind(string name) => Scalar("SELECT kind FROM __procs WHERE name = @p0", name) as string;

		public bool Exists(string name) => ObjectType(name) != null || RoutineKind(name) != null;

		public string RoutineText(string name, string kind) => Scalar("SELECT body FROM __procs WHERE name = @p0 AND kind = @p1", name, kind) as string;

		public string[] FunctionNames() => ((Scalar("SELECT group_concat(name, ',') FROM __procs WHERE kind = 'FN'") as string) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
	}
}
