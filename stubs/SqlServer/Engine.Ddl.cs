// Part of the SQL Server stand-in (not the real server): Engine's DDL (CREATE, ALTER, DROP, SELECT ... INTO);
// the T-SQL column types stay SQLite's declared types.
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public sealed partial class Engine
	{
		private static SqlError AlreadyExists(string name) => new SqlError(2714, "There is already an object named '" + name + "' in the database.");

		private void Ddl(List<Token> t, List<Token> original)
		{
			bool create = t[0].IsWord("CREATE");
			bool replace = t[1].IsWord("OR");
			int k = replace ? 3 : 1;
			string what = t[k].Upper == "PROC" ? "PROCEDURE" : t[k].Upper;
			int after = Routine.ReadName(t, k + 1, out string name);
			// CREATE INDEX and any other object kind match none of the branches below. They are
			// skipped without error, where SQL Server would create or alter them.
			if (t[0].IsWord("DROP"))
				Drop(t, what);
			else if (what == "PROCEDURE" || what == "FUNCTION")
				SaveRoutine(name, what == "FUNCTION" ? "FN" : "P", original, create && !replace);
			else if (what == "TABLE" && create)
				CreateTable(t, name, after);
			else if (what == "TABLE")
				AlterTable(t, name, after);
			else if (what == "VIEW")
			{
				if (create && !replace && catalog.Exists(name))
					throw AlreadyExists(name);
				string sql = "DROP VIEW IF EXISTS " + Rewriter.Quote(name) + "; CREATE VIEW " + Rewriter.Quote(name) + " " + Rewriter.RewriteToText(t.GetRange(after, t.Count - after), null);
				Run(() => catalog.Atomic(sql));
			}
			Run(() => catalog.Refresh());
		}

		private void Drop(List<Token> t, string what)
		{
			int i = t[2].IsWord("IF") ? 4 : 2;
			foreach (int[] part in Rewriter.SplitCommas(t, i, t.Count))
			{
				Routine.ReadName(t, part[0], out string name);
				bool routine = what == "PROCEDURE" || what == "FUNCTION";
				string kind = routine ? catalog.RoutineKind(name) : catalog.ObjectType(name)?.ToUpperInvariant();
				// DROP INDEX skips the existence check and runs DROP INDEX IF EXISTS, so a missing
				// index is dropped silently. SQL Server raises error 3701 for it.
				if (what != "INDEX" && kind != (what == "PROCEDURE" ? "P" : what == "FUNCTION" ? "FN" : what))
				{
					if (i == 4)
						continue;
					throw new SqlError(3701, "Cannot drop the " + what.ToLowerInvariant() + " '" + name + "', because it does not exist or you do not have permission.", 11);
				}
				if (routine)
					Run(() => catalog.Scalar("DELETE FROM __procs WHERE name = @p0", name));
				else
					Run(() => catalog.Exec("DROP " + what + " IF EXISTS " + Rewriter.Quote(name)));
			}
		}

		private void CreateTable(List<Token> t, string name, int open)
		{
			if (catalog.Exists(name))
				throw AlreadyExists(name);
			List<int[]> items = Rewriter.SplitCommas(t, open + 1, Rewriter.MatchParen(t, open));
			// the primary key's columns when declared as a table constraint
			var key = new List<string>();
			int keyItem = -1;
			foreach (int[] item in items)
			{
				int p = Rewriter.Find(t, "PRIMARY", item[0]);
				if (p >= 0 && p < item[1] && (p == item[0] || t[item[0]].IsWord("CONSTRAINT")))
				{
					keyItem = item[0];
					int o = p;
					while (!t[o].IsSymbol("("))
						o++;
					foreach (int[] c in Rewriter.SplitCommas(t, o + 1, Rewriter.MatchParen(t, o)))
						key.Add(t[c[0]].Value);
				}
			}
			var defs = new List<string>();
			bool identityKey = false;
			foreach (int[] item in items)
			{
				if (t[item[0]].IsWord("CONSTRAINT") || t[item[0]].IsWord("PRIMARY") || t[item[0]].IsWord("UNIQUE") || t[item[0]].IsWord("FOREIGN") || t[item[0]].IsWord("CHECK"))
				{
					if (item[0] != keyItem || key.Count > 1 || !identityKey)
						defs.Add(Strip(t, item[0], item[1]));
					continue;
				}
				string def = ColumnDefinition(t, item[0], item[1], key.Count == 1 && key[0].Equals(t[item[0]].Value, StringComparison.OrdinalIgnoreCase));
				identityKey |= def.Contains("AUTOINCREMENT");
				defs.Add(def);
			}
			if (identityKey && keyItem >= 0)
				defs.RemoveAll(d => d.Contains("PRIMARY KEY") && !d.Contains("AUTOINCREMENT"));
			string sql = "CREATE TABLE " + Rewriter.Quote(name) + " (" + string.Join(", ", defs) + ")";
			Run(() => catalog.Exec(sql));
		}

		private static string Strip(List<Token> t, int from, int to)
		{
			var keep = new List<Token>();
			for (int i = from; i < to; i++)
			{
				if (t[i].IsWord("CLUSTERED") || t[i].IsWord("NONCLUSTERED") || t[i].IsWord("ROWGUIDCOL"))
					continue;
				if (t[i].IsWord("WITH") && i + 1 < to && t[i + 1].IsSymbol("("))
					i = Rewriter.MatchParen(t, i + 1);
				else if (t[i].IsWord("COLLATE") || (t[i].IsWord("ON") && i + 1 < to && !t[i + 1].IsWord("DELETE") && !t[i + 1].IsWord("UPDATE")))
					i++;
				else if (t[i].IsWord("NOT") && i + 1 < to && t[i + 1].IsWord("FOR"))
					i += 2;
				else
					keep.Add(t[i]);
			}
			return Rewriter.RewriteToText(keep, null);
		}

		private static string ColumnDefinition(List<Token> t, int from, int to, bool tableKey)
		{
			string column = Rewriter.Quote(t[from].Value);
			int i = Routine.ReadType(t, from + 1, to, out SqlTypeInfo type);
			int identity = Rewriter.Find(t, "IDENTITY", i);
			bool hasIdentity = identity >= 0 && identity < to;
			var rest = new List<Token>();
			bool key = tableKey;
			for (; i < to; i++)
			{
				// The IDENTITY seed and increment in parentheses are skipped. A keyed identity
				// column becomes SQLite AUTOINCREMENT and counts up by one, whereas SQL Server
				// starts at the seed and steps by the increment.
				if (i == identity)
					i = i + 1 < to && t[i + 1].IsSymbol("(") ? Rewriter.MatchParen(t, i + 1) : i;
				else if (t[i].IsWord("PRIMARY") && i + 1 < to && t[i + 1].IsWord("KEY"))
				{
					key = true;
					i++;
				}
				else if (!(t[i].IsWord("CONSTRAINT") && i + 2 < to && t[i + 2].IsWord("PRIMARY")))
					rest.Add(t[i]);
				else
					i++;
			}
			string attributes = Strip(rest, 0, rest.Count).Replace(hasIdentity ? "NOT NULL" : "\0", "");
			// An IDENTITY column that is not the primary key falls through to a plain column and
			// gets no generated values. SQL Server fills it for every inserted row.
			if (hasIdentity && key)
				return column + " INTEGER PRIMARY KEY AUTOINCREMENT " + attributes;
			return column + " " + (type?.Declared ?? "nvarchar(-1)") + (key && !tableKey ? " PRIMARY KEY " : " ") + attributes + (type?.IsText == true ? " COLLATE NOCASE" : "");
		}

		private void AlterTable(List<Token> t, string table, int i)
		{
			if (catalog.ObjectType(table) != "table")
				throw new SqlError(4902, "Cannot find the object \"" + table + "\" because it does not exist or you do not have permissions.");
			bool add = t[i].IsWord("ADD");
			// Only ADD and DROP of columns are applied. ALTER COLUMN, ADD CONSTRAINT and DROP
			// CONSTRAINT return without changing anything, where SQL Server would apply them.
			if ((!add && !t[i].IsWord("DROP")) || t[i + 1].IsWord("CONSTRAINT"))
				return;
			var sql = new List<string>();
			foreach (int[] part in Rewriter.SplitCommas(t, t[i + 1].IsWord("COLUMN") ? i + 2 : i + 1, t.Count))
			{
				int c = t[part[0]].IsWord("COLUMN") ? part[0] + 1 : part[0];
				if (!add)
					sql.Add("ALTER TABLE " + Rewriter.Quote(table) + " DROP COLUMN " + Rewriter.Quote(t[c].Value));
				else if (!t[c].IsWord("CONSTRAINT") && !t[c].IsWord("PRIMARY") && !t[c].IsWord("UNIQUE") && !t[c].IsWord("FOREIGN") && !t[c].IsWord("CHECK"))
				{
					string def = ColumnDefinition(t, c, part[1], false);
					sql.Add("ALTER TABLE " + Rewriter.Quote(table) + " ADD COLUMN " + (def.Contains("DEFAULT") ? def : def.Replace("NOT NULL", "")));
				}
			}
			Run(() => catalog.Atomic(string.Join("; ", sql)));
		}

		private void SelectInto(List<Token> t, int into, ExecContext ctx)
		{
			int after = Routine.ReadName(t, into + 1, out string target);
			if (catalog.Exists(target))
				throw AlreadyExists(target);
			var select = t.GetRange(0, into);
			select.AddRange(t.GetRange(after, t.Count - after));
			int from = Rewriter.Find(select, "FROM", 1);
			List<int[]> items = Rewriter.SplitCommas(select, 1, from < 0 ? select.Count : from);
			var vars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			List<Token> rewritten = Rewriter.Rewrite(select, vars);
			string sql = Rewriter.Join(rewritten);
			List<string[]> meta = Prepare(sql);
			if (meta == null)
				Query(rewritten, vars, ctx, false, false);
			var defs = new List<string>();
			string identity = null;
			for (int c = 0; c < meta.Count; c++)
			{
				SqlTypeInfo type = SqlTypeInfo.Parse(meta[c][1]) ?? (c < items.Count ? CastType(select, items[c][0], items[c][1]) : null) ?? SqlTypeInfo.Of("nvarchar");
				defs.Add(Rewriter.Quote(meta[c][0]) + " " + type.Declared + (type.IsText ? " COLLATE NOCASE" : ""));
				// a base identity column selected as it is keeps the property (not when selected twice, nor with a join, GROUP BY or UNION)
				if (meta[c][2] != null && catalog.GetColumns(meta[c][2]).Exists(k => k.IsIdentity && k.Name.Equals(meta[c][3], StringComparison.OrdinalIgnoreCase)))
					identity = identity == null && Array.TrueForAll(new[] { "JOIN", "GROUP", "UNION" }, w => Rewriter.Find(select, w, 1) < 0) ? meta[c][0] : "";
			}
			if (fmtOnly)
				return;
			int changes = Run(() =>
			{
				catalog.Exec("CREATE TABLE " + Rewriter.Quote(target) + " (" + string.Join(", ", defs) + ")");
				if (identity?.Length > 0)
					catalog.Exec(string.Format("CREATE TRIGGER {0} AFTER INSERT ON {1} WHEN new.{2} IS NULL BEGIN UPDATE {1} SET {2} = (SELECT ifnull(max({2}), 0) + 1 FROM {1}) WHERE rowid = new.rowid; END",
						Rewriter.Quote("__identity " + target + " " + identity), Rewriter.Quote(target), Rewriter.Quote(identity)));
				using (SqliteCommand cmd = Command("INSERT INTO " + Rewriter.Quote(target) + " " + sql, vars, ctx))
					return cmd.ExecuteNonQuery();
			});
			Run(() => catalog.Refresh());
			if (!noCount && !ctx.InFunction)
				ctx.Results.Add(new StatementResult { RowCount = changes });
		}

		private static SqlTypeInfo CastType(List<Token> t, int from, int to)
		{
			if (to - from > 2 && (t[to - 2].IsWord("AS") || t[to - 2].IsSymbol(")")))
				to -= t[to - 2].IsWord("AS") ? 2 : 1;
			while (t[from].IsSymbol("(") && Rewriter.MatchParen(t, from) == to - 1)
			{
				from++;
				to--;
			}
			if (!t[from].IsWord("CAST") && !t[from].IsWord("CONVERT"))
				return null;
			int close = Rewriter.MatchParen(t, from + 1);
			int asAt = Rewriter.Find(t, "AS", from + 2);
			return t[from].IsWord("CAST") ? SqlTypeInfo.Parse(Statement.Join(t, asAt + 1, close)) : Routine.ReadType(t, from + 2, close, out SqlTypeInfo type) > 0 ? type : null;
		}
	}
}
