// Part of the SQL Server stand-in (not the real server): Engine's statement runner and result sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
	public sealed partial class Engine
	{
		private bool Execute(Statement s, ExecContext ctx)
		{
			if (s.Condition != null)
			{
				Statement branch = Truth(s.Condition, ctx) ? s.Then : s.Else;
				return branch != null && Execute(branch, ctx);
			}
			if (s.Body != null)
			{
				foreach (Statement inner in s.Body)
					if (Execute(inner, ctx))
						return true;
				return false;
			}
			List<Token> t = Rewriter.Clean(s.Tokens);
			switch (s.FirstWord)
			{
				case "SELECT":
					Select(t, ctx);
					break;
				case "INSERT":
				case "UPDATE":
				case "DELETE":
				case "TRUNCATE":
					Dml(t, ctx);
					break;
				case "SET":
					Set(t, ctx);
					break;
				case "DECLARE":
					Declare(t, ctx);
					break;
				case "CREATE":
				case "ALTER":
				case "DROP":
					if (!fmtOnly)
						Ddl(t, s.Tokens);
					break;
				case "BEGIN":
					BeginTransaction();
					break;
				case "COMMIT":
					Commit();
					break;
				case "ROLLBACK":
					Rollback();
					break;
				case "RETURN":
					ctx.ReturnValue = t.Count > 1 ? Evaluate(t, 1, t.Count, ctx) : null;
					return ctx.Returned = true;
				// USE, PRINT and GRANT are accepted and do nothing: the database stays the same,
				// no message is sent and no permission changes, unlike in SQL Server.
				case "USE":
				case "PRINT":
				case "GRANT":
					break;
				default:
					throw new SqlError(156, "Incorrect syntax near '" + (t.Count > 0 ? t[0].Text : "") + "' (not supported by the SQL Server stand-in).", 15);
			}
			return false;
		}

		private object Evaluate(List<Token> tokens, int from, int to, ExecContext ctx)
		{
			var select = Rewriter.Tokens("SELECT");
			select.AddRange(tokens.GetRange(from, to - from));
			var vars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			string sql = Rewriter.RewriteToText(select, vars);
			return Run(() =>
			{
				using (SqliteCommand cmd = Command(sql, vars, ctx))
					return cmd.ExecuteScalar() ?? DBNull.Value;
			});
		}

		private bool Truth(List<Token> condition, ExecContext ctx)
		{
			var expr = Rewriter.Tokens("CASE WHEN");
			expr.AddRange(condition);
			expr.AddRange(Rewriter.Tokens("THEN 1 ELSE 0 END"));
			return Evaluate(expr, 0, expr.Count, ctx) is long l && l != 0;
		}

		private void Assign(ExecContext ctx, string name, object value)
		{
			if (!ctx.Variables.ContainsKey(name))
				throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".", 15);
			ctx.Types.TryGetValue(name, out SqlTypeInfo type);
			ctx.Variables[name] = Coerce(value, type);
		}

		private void Select(List<Token> t, ExecContext ctx)
		{
			int p = t.Count > 1 && (t[1].IsWord("DISTINCT") || t[1].IsWord("ALL")) ? 2 : 1;
			if (p + 1 < t.Count && t[p].IsWord("TOP"))
				p = t[p + 1].IsSymbol("(") ? Rewriter.MatchParen(t, p + 1) + 1 : p + 2;
			int from = Rewriter.Find(t, "FROM", 1), into = Rewriter.Find(t, "INTO", 1);
			if (p + 1 < t.Count && t[p].Kind == TokenKind.Variable && t[p + 1].IsSymbol("="))
				SelectAssign(t, p, from, ctx);
			else if (into > 0 && (from < 0 || into < from))
				SelectInto(t, into, ctx);
			else
			{
				var vars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				ResultSet rs = Query(Rewriter.Rewrite(t, vars), vars, ctx, fmtOnly, browseMode);
				if (!ctx.InFunction)
					ctx.Results.Add(new StatementResult { ResultSet = rs, RowCount = rs.Rows.Count });
			}
		}

		private void SelectAssign(List<Token> t, int p, int from, ExecContext ctx)
		{
			var select = t.GetRange(0, p);
			var targets = new List<string>();
			foreach (int[] item in Rewriter.SplitCommas(t, p, from < 0 ? t.Count : from))
			{
				if (t[item[0]].Kind != TokenKind.Variable || !t[item[0] + 1].IsSymbol("="))
					throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 15);
				targets.Add(t[item[0]].Text);
				if (targets.Count > 1)
					select.Add(new Token(TokenKind.Symbol, ","));
				select.AddRange(t.GetRange(item[0] + 2, item[1] - item[0] - 2));
			}
			if (from >= 0)
				select.AddRange(t.GetRange(from, t.Count - from));
			var vars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			string sql = Rewriter.RewriteToText(select, vars);
			object[] last = Run(() =>
			{
				object[] row = null;
				using (SqliteCommand cmd = Command(sql, vars, ctx))
				using (SqliteDataReader r = cmd.ExecuteReader())
					while (r.Read())
						r.GetValues(row = new object[r.FieldCount]);
				return row;
			});
			for (int i = 0; last != null && i < targets.Count; i++)
				Assign(ctx, targets[i], last[i]);
		}

		private List<string[]> Prepare(string sql)
		{
			if (raw.sqlite3_prepare_v2(conn.Handle, sql, out sqlite3_stmt stmt, out string _) != raw.SQLITE_OK)
			{
				stmt?.Dispose();
				return null;
			}
			using (stmt)
			{
				var list = new List<string[]>();
				for (int i = 0; i < raw.sqlite3_column_count(stmt); i++)
					list.Add(new[] { raw.sqlite3_column_name(stmt, i).utf8_to_string(), raw.sqlite3_column_decltype(stmt, i).utf8_to_string(),
						raw.sqlite3_column_table_name(stmt, i).utf8_to_string(), raw.sqlite3_column_origin_name(stmt, i).utf8_to_string() });
				return list;
			}
		}

		private ResultSet Query(List<Token> sqlTokens, ICollection<string> vars, ExecContext ctx, bool columnsOnly, bool browse)
		{
			string sql = Rewriter.Join(sqlTokens);
			List<string[]> meta = Prepare(sql);
			var tables = new Dictionary<string, List<ColumnInfo>>(StringComparer.OrdinalIgnoreCase);
			List<ColumnInfo> Columns(string table) => tables.TryGetValue(table, out var c) ? c : tables[table] = catalog.GetColumns(table);
			int hidden = 0;
			var baseTables = meta?.ConvertAll(m => m[2]).FindAll(x => x != null);
			if (browse && baseTables?.Count > 0 && baseTables.TrueForAll(x => x.Equals(baseTables[0], StringComparison.OrdinalIgnoreCase)))
			{
				// browse mode: the key columns the select did not ask for are added, hidden
				int from = Rewriter.Find(sqlTokens, "FROM", 1);
				if (from > 0 && from + 1 < sqlTokens.Count && sqlTokens[from + 1].Value.Equals(baseTables[0], StringComparison.OrdinalIgnoreCase))
				{
					int a = from + 2 < sqlTokens.Count && sqlTokens[from + 2].IsWord("AS") ? from + 3 : from + 2;
					string qualifier = a < sqlTokens.Count && (sqlTokens[a].Kind == TokenKind.QuotedName || sqlTokens[a].Kind == TokenKind.Word
						&& Array.IndexOf(new[] { "WHERE", "ORDER", "GROUP", "LIMIT", "JOIN", "INNER", "LEFT", "CROSS", "UNION" }, sqlTokens[a].Upper) < 0) ? sqlTokens[a].Value : baseTables[0];
					var extra = "";
					foreach (ColumnInfo c in Columns(baseTables[0]))
						if (c.IsKey && !meta.Exists(m => m[2] != null && c.Name.Equals(m[3], StringComparison.OrdinalIgnoreCase)))
						{
							extra += ", " + Rewriter.Quote(qualifier) + "." + Rewriter.Quote(c.Name);
							hidden++;
						}
					if (hidden > 0)
					{
						var with = new List<Token>(sqlTokens);
						with.InsertRange(from, Rewriter.Tokens(extra));
						sql = Rewriter.Join(with);
						meta = Prepare(sql) ?? meta;
					}
				}
			}
			var rows = new List<object[]>();
			var names = new List<string>();
			if (!columnsOnly || meta == null)
				Run(() =>
				{
					using (SqliteCommand cmd = Command(sql, vars, ctx))
					using (SqliteDataReader r = cmd.ExecuteReader())
					{
						for (int i = 0; i < r.FieldCount; i++)
							names.Add(r.GetName(i));
						while (r.Read() && !columnsOnly)
						{
							var row = new object[r.FieldCount];
							r.GetValues(row);
							rows.Add(row);
						}
					}
				});
			var rs = new ResultSet();
			int count = meta?.Count ?? names.Count;
			var types = new SqlTypeInfo[count];
			for (int i = 0; i < count; i++)
			{
				string[] m = meta?[i] ?? new[] { names[i], null, null, null };
				var col = new ResultColumn { Name = m[0] };
				ColumnInfo info = m[2] == null ? null : Columns(m[2]).Find(c => c.Name.Equals(m[3], StringComparison.OrdinalIgnoreCase));
				if (info != null)
				{
					col.Nullable = !info.NotNull;
					col.IsIdentity = info.IsIdentity;
					col.IsKey = browse && info.IsKey;
				}
				else if (m[2] == null && !System.Text.RegularExpressions.Regex.IsMatch(m[0] ?? "", @"^[A-Za-z_#$][\w#$ ]*$"))
					col.Name = "";
				(types[i] = SqlTypeInfo.Parse(m[1]) ?? Infer(rows, i)).Fill(col);
				if (browse && m[2] != null)
				{
					int index = rs.BaseTables.FindIndex(x => x.Equals(m[2], StringComparison.OrdinalIgnoreCase));
					if (index < 0)
						rs.BaseTables.Add(m[2]);
					col.TableIndex = index < 0 ? rs.BaseTables.Count : index + 1;
					col.BaseColumnName = m[3] != col.Name ? m[3] : null;
				}
				col.IsExpression = browse && m[2] == null;
				col.IsHidden = i >= count - hidden;
				rs.Columns.Add(col);
			}
			foreach (object[] row in rows)
			{
				var values = new object[count];
				for (int i = 0; i < count; i++)
					values[i] = Values.FromSqlite(row[i], types[i]);
				rs.Rows.Add(values);
			}
			return rs;
		}

		private static SqlTypeInfo Infer(List<object[]> rows, int i)
		{
			var values = rows.ConvertAll(r => r[i]).FindAll(v => !(v is DBNull));
			// A column with no declared type and only NULLs is reported as nvarchar(4000), and
			// other such columns are typed from the returned values. SQL Server types them from
			// the expression itself, whatever the rows hold.
			if (values.Count == 0)
				return SqlTypeInfo.Of("nvarchar", 4000);
			if (values.TrueForAll(v => v is long))
				return SqlTypeInfo.Of(values.TrueForAll(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? "int" : "bigint");
			if (values.TrueForAll(v => v is long || v is double))
				return SqlTypeInfo.Of("float");
			if (values.TrueForAll(v => v is byte[]))
				return SqlTypeInfo.Of("varbinary");
			if (values.TrueForAll(v => v is string s && s.Length == 23 && DateTime.TryParseExact(s, Values.DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)))
				return SqlTypeInfo.Of("datetime");
			return SqlTypeInfo.Of("nvarchar", values.Exists(v => v.ToString().Length > 4000) ? -1 : 4000);
		}

		private void Dml(List<Token> t, ExecContext ctx)
		{
			if (fmtOnly)
				return;
			if (t[0].IsWord("TRUNCATE"))
				t.RemoveAt(1);
			if (!t[0].IsWord("UPDATE") && t.Count > 1 && !t[1].IsWord("FROM") && !t[1].IsWord("INTO"))
				t.Insert(1, new Token(TokenKind.Word, t[0].IsWord("INSERT") ? "INTO" : "FROM"));
			// TRUNCATE runs as DELETE, so an AUTOINCREMENT identity keeps counting from its last
			// value. SQL Server's TRUNCATE TABLE resets the identity to its seed.
			if (t[0].IsWord("TRUNCATE"))
				t[0] = new Token(TokenKind.Word, "DELETE");
			if (t[0].IsWord("INSERT"))
			{
				int open = Routine.ReadName(t, 2, out string table);
				if (open < t.Count && t[open].IsSymbol("(") && !table.Equals(identityInsert, StringComparison.OrdinalIgnoreCase))
				{
					List<ColumnInfo> columns = catalog.GetColumns(table);
					foreach (int[] c in Rewriter.SplitCommas(t, open + 1, Rewriter.MatchParen(t, open)))
						if (columns.Exists(k => k.IsIdentity && k.Name.Equals(t[c[0]].Value, StringComparison.OrdinalIgnoreCase)))
							throw new SqlError(544, "Cannot insert explicit value for identity column in table '" + table + "' when IDENTITY_INSERT is set to OFF.");
				}
			}
			var vars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			string sql = Rewriter.RewriteToText(t, vars);
			int changes = Run(() =>
			{
				using (SqliteCommand cmd = Command(sql, vars, ctx))
					return cmd.ExecuteNonQuery();
			});
			if (!noCount && !ctx.InFunction)
				ctx.Results.Add(new StatementResult { RowCount = changes });
		}

		private void Set(List<Token> t, ExecContext ctx)
		{
			if (t.Count > 2 && t[1].Kind == TokenKind.Variable)
			{
				Assign(ctx, t[1].Text, Evaluate(t, 3, t.Count, ctx));
				return;
			}
			bool on = t.Count > 2 && t[t.Count - 1].IsWord("ON");
			// SET options other than these four are accepted and ignored, so settings such as
			// XACT_ABORT have no effect here, unlike in SQL Server.
			switch (t.Count > 1 ? t[1].Upper : "")
			{
				case "FMTONLY":
					fmtOnly = on;
					break;
				case "NO_BROWSETABLE":
					browseMode = on;
					break;
				case "NOCOUNT":
					noCount = on;
					break;
				case "IDENTITY_INSERT":
					Routine.ReadName(t, 2, out string table);
					if (on && !catalog.GetColumns(table).Exists(c => c.IsIdentity))
						throw new SqlError(8106, "Table '" + table + "' does not have the identity property. Cannot perform SET operation.");
					// Turning IDENTITY_INSERT on for a second table replaces the first. SQL Server
					// instead raises an error while another table still has it on.
					identityInsert = on ? table : null;
					break;
			}
		}

		private void Declare(List<Token> t, ExecContext ctx)
		{
			foreach (int[] part in Rewriter.SplitCommas(t, 1, t.Count))
			{
				string name = t[part[0]].Text;
				int i = part[0] + (t[part[0] + 1].IsWord("AS") ? 2 : 1);
				i = Routine.ReadType(t, i, part[1], out SqlTypeInfo type);
				if (type != null)
					ctx.Types[name] = type;
				ctx.Variables[name] = DBNull.Value;
				if (i < part[1] && t[i].IsSymbol("="))
					Assign(ctx, name, Evaluate(t, i + 1, part[1], ctx));
			}
		}
	}
}
