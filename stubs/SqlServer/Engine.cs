// Stand-in for SQL Server (not the real server): runs T-SQL statements on SQLite.
// This file: the public API, the session state, and commands on the SQLite connection.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
	public sealed partial class Engine : IDisposable
	{
		private readonly SqliteConnection conn;
		private readonly Catalog catalog;
		private readonly HashSet<string> functions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private bool fmtOnly, browseMode, noCount;
		private int tranCount;
		private string identityInsert;

		/// <summary>Opens (creating if needed) the SQLite file; one Engine per client connection.</summary>
		public Engine(string sqliteFile)
		{
			DatabaseName = Path.GetFileNameWithoutExtension(sqliteFile);
			conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sqliteFile, Pooling = false, DefaultTimeout = 5 }.ToString());
			conn.Open();
			catalog = new Catalog(conn);
			catalog.Exec("PRAGMA busy_timeout = 5000");
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					catalog.Exec("PRAGMA journal_mode = WAL");
					catalog.Ensure();
					break;
				}
				catch (SqliteException) when (attempt < 20)
				{
					System.Threading.Thread.Sleep(100);
				}
			}
			conn.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
			conn.CreateFunction("__trancount", () => (long)(InTransaction ? tranCount : 0));
			conn.CreateFunction("__objname", (string n) => ObjectName(n), true);
			conn.CreateFunction("__hasidentity", (string n) => catalog.GetColumns(n).Exists(c => c.IsIdentity));
			foreach (string fn in catalog.FunctionNames())
				RegisterFunction(fn);
		}

		/// <summary>The database name the client sees (the file name without extension).</summary>
		public string DatabaseName { get; }

		/// <summary>Runs a batch (several statements; @names bound from parameters, which may be empty).
		/// One entry per statement that gives a result set or a count; the last entry may carry the error that ended it.</summary>
		public List<StatementResult> ExecuteBatch(string sql, IList<SqlParam> parameters)
		{
			var ctx = new ExecContext();
			parameters = parameters ?? new List<SqlParam>();
			foreach (SqlParam p in parameters)
			{
				SqlTypeInfo type = ParamType(p);
				ctx.Variables[p.Name] = Coerce(Values.ToSqlite(p.Value), type);
				if (type != null)
					ctx.Types[p.Name] = type;
			}
			Guard(ctx.Results, () =>
			{
				foreach (Statement s in StatementParser.Parse(Lexer.Tokenize(sql)))
					if (Execute(s, ctx))
						break;
			});
			foreach (SqlParam p in parameters)
				if (p.IsOutput && ctx.Variables.TryGetValue(p.Name, out object v))
					p.Value = Values.FromSqlite(v, ParamType(p));
			return ctx.Results;
		}

		/// <summary>Runs a stored procedure created with CREATE PROCEDURE; sets output parameters' Value.</summary>
		public List<StatementResult> ExecuteProcedure(string name, IList<SqlParam> parameters, out int returnStatus)
		{
			var results = new List<StatementResult>();
			int status = 0;
			Guard(results, () => status = CallProcedure(ObjectName(name) ?? name, parameters ?? new List<SqlParam>(), results));
			returnStatus = status;
			return results;
		}

		private static void Guard(List<StatementResult> results, Action a)
		{
			try
			{
				a();
			}
			catch (SqlError e)
			{
				results.Add(new StatementResult { Error = e });
			}
			catch (Exception e) when (!(e is OutOfMemoryException))
			{
				results.Add(new StatementResult { Error = new SqlError(50000, "Stand-in error: " + e.Message) });
			}
		}

		public bool InTransaction
		{
			get
			{
				if (raw.sqlite3_get_autocommit(conn.Handle) != 0)
					tranCount = 0;
				return tranCount > 0;
			}
		}

		public void BeginTransaction()
		{
			if (!InTransaction)
				Run(() => catalog.Exec("BEGIN"));
			tranCount++;
		}

		public void Commit()
		{
			if (!InTransaction)
				throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			if (tranCount == 1)
				Run(() => catalog.Exec("COMMIT"));
			tranCount--;
		}

		public void Rollback()
		{
			if (!InTransaction)
				throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
			tranCount = 0;
			Run(() => catalog.Exec("ROLLBACK"));
		}

		/// <summary>A pooled connection's reset: rolls back an open transaction and turns SET options (IDENTITY_INSERT too) off.</summary>
		public void ResetSession()
		{
			if (raw.sqlite3_get_autocommit(conn.Handle) == 0)
				catalog.Exec("ROLLBACK");
			tranCount = 0;
			fmtOnly = browseMode = noCount = false;
			identityInsert = null;
		}

		public void Dispose()
		{
			try
			{
				ResetSession();
			}
			catch (SqliteException)
			{
			}
			conn.Dispose();
		}

		private static SqlTypeInfo ParamType(SqlParam p)
		{
			SqlTypeInfo t = SqlTypeInfo.Parse(p.SqlType);
			if (t != null && (t.Name == "decimal" || t.Name == "numeric"))
			{
				t.Precision = p.Precision;
				t.Scale = p.Scale;
			}
			return t;
		}

		/// <summary>A value as SQLite stores it, made to fit a declared type.</summary>
		private static object Coerce(object value, SqlTypeInfo type) => Values.ToSqlite(Values.FromSqlite(value, type));

		internal static string ObjectName(string n) => n == null ? null : Lexer.Tokenize(n).FindLast(t => t.IsName)?.Value;

		private SqliteCommand Command(string sql, ICollection<string> variables, ExecContext ctx)
		{
			SqliteCommand cmd = conn.CreateCommand();
			cmd.CommandText = sql;
			foreach (string v in variables ?? new string[0])
			{
				if (!ctx.Variables.TryGetValue(v, out object value))
					throw new SqlError(137, "Must declare the scalar variable \"" + v + "\".", 15);
				cmd.Parameters.AddWithValue(v, value ?? DBNull.Value);
			}
			return cmd;
		}

		/// <summary>Runs f, SQLite errors turned into SQL Server's (retried once for a function another connection created).</summary>
		private T Run<T>(Func<T> f)
		{
			try
			{
				return f();
			}
			catch (SqliteException e) when (e.Message.Contains("no such function: ") && RegisterFunction(e.Message.Substring(e.Message.IndexOf("function: ") + 10).TrimEnd('\'', '.')))
			{
				return Run(f);
			}
			catch (SqliteException e)
			{
				throw MapError(e);
			}
		}

		private void Run(Action a) => Run(() =>
		{
			a();
			return 0;
		});

		private static SqlError MapError(SqliteException e)
		{
			string msg = e.Message;
			int p = msg.IndexOf(": ", StringComparison.Ordinal);
			msg = (msg.StartsWith("SQLite Error") && p > 0 ? msg.Substring(p + 2) : msg).Trim().TrimEnd('.').Trim('\'');
			string detail = msg.Substring(msg.IndexOf(':') + 1).Trim();
			string table = detail.Split('.')[0];
			if (e.SqliteErrorCode == 5 || e.SqliteErrorCode == 6)
				return new SqlError(1205, "Transaction (Process ID 51) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction. (" + msg + ")", 13);
			if (e.SqliteExtendedErrorCode == 2067 || e.SqliteExtendedErrorCode == 1555)
				return new SqlError(2627, "Violation of PRIMARY KEY constraint 'PK_" + table + "'. Cannot insert duplicate key in object 'dbo." + table + "'.", 14);
			if (msg.StartsWith("no such table: "))
				return new SqlError(208, "Invalid object name '" + detail + "'.");
			if (msg.StartsWith("no such column: "))
				return new SqlError(207, "Invalid column name '" + detail + "'.");
			return new SqlError(50000, msg);
		}
	}
}
