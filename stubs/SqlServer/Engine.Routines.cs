// Part of the SQL Server stand-in (not the real server): Engine's stored procedures and scalar functions, kept as
// their CREATE text in the SQLite file and run statement by statement.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SqlServerStandIn
{
	public sealed partial class Engine
	{
		private readonly Dictionary<string, Routine> routines = new Dictionary<string, Routine>(StringComparer.OrdinalIgnoreCase);

		private void SaveRoutine(string name, string kind, List<Token> original, bool create)
		{
			if (create ? catalog.Exists(name) : catalog.RoutineKind(name) != kind && catalog.Exists(name))
				throw AlreadyExists(name);
			int start = original.FindIndex(x => x.IsWord("PROCEDURE") || x.IsWord("PROC") || x.IsWord("FUNCTION"));
			string text = "CREATE " + Statement.Join(original, start);
			Routine.Parse(text);
			Run(() => catalog.Scalar("INSERT OR REPLACE INTO __procs (name, kind, body) VALUES (@p0, @p1, @p2)", name, kind, text));
			if (kind == "FN")
				RegisterFunction(name);
		}

		private Routine LoadRoutine(string name, string kind)
		{
			string text = Run(() => catalog.RoutineText(name, kind));
			if (text == null)
				return null;
			if (!routines.TryGetValue(name, out Routine r) || r.Text != text)
				routines[name] = r = Routine.Parse(text);
			return r;
		}

		private ExecContext RunRoutine(Routine r, Func<RoutineParam, int, object> argument, ExecContext ctx)
		{
			for (int i = 0; i < r.Params.Count; i++)
			{
				RoutineParam d = r.Params[i];
				object value = argument(d, i);
				if (value == null && d.Default == null)
					throw new SqlError(201, "Procedure or function '" + r.Name + "' expects parameter '" + d.Name + "', which was not supplied.");
				if (d.Type != null)
					ctx.Types[d.Name] = d.Type;
				ctx.Variables[d.Name] = Coerce(value ?? Evaluate(d.Default, 0, d.Default.Count, ctx), d.Type);
			}
			foreach (Statement s in r.Body)
				if (Execute(s, ctx))
					break;
			return ctx;
		}

		private int CallProcedure(string name, IList<SqlParam> parameters, List<StatementResult> results)
		{
			Routine r = LoadRoutine(name, "P") ?? throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
			var ctx = new ExecContext { Results = results };
			bool savedNoCount = noCount;
			try
			{
				RunRoutine(r, (d, i) =>
				{
					SqlParam p = parameters.FirstOrDefault(x => d.Name.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
					return p == null || (p.Value is DBNull && p.IsOutput && d.Default != null) ? null : Values.ToSqlite(p.Value);
				}, ctx);
			}
			finally
			{
				noCount = savedNoCount;
				foreach (SqlParam p in parameters)
					if (p.IsOutput && p.Name != null && ctx.Variables.TryGetValue(p.Name, out object v))
						p.Value = Values.FromSqlite(v, ParamType(p) ?? r.Params.Find(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase))?.Type);
			}
			return ctx.ReturnValue == null || ctx.ReturnValue is DBNull ? 0 : Convert.ToInt32(ctx.ReturnValue, CultureInfo.InvariantCulture);
		}

		private bool RegisterFunction(string name)
		{
			if (catalog.RoutineKind(name) != "FN" || !functions.Add(name))
				return false;
			conn.CreateFunction(name, (object[] args) =>
			{
				Routine r = LoadRoutine(name, "FN") ?? throw new SqlError(4121, "Cannot find the user-defined function \"dbo." + name + "\".");
				// Arguments left out of a call take the parameter's default here. SQL Server
				// requires every argument of a scalar function, with the DEFAULT keyword for
				// defaults.
				ExecContext ctx = RunRoutine(r, (d, i) => args != null && i < args.Length ? args[i] ?? DBNull.Value : null, new ExecContext { InFunction = true });
				object v = Coerce(ctx.ReturnValue ?? DBNull.Value, r.ReturnType);
				return v is DBNull ? null : v;
			});
			return true;
		}
	}
}
