// Part of the SQL Server stand-in (not the real server): the variables and results of one batch, procedure or function run.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
	internal sealed class ExecContext
	{
		public readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		public readonly Dictionary<string, SqlTypeInfo> Types = new Dictionary<string, SqlTypeInfo>(StringComparer.OrdinalIgnoreCase);
		public List<StatementResult> Results = new List<StatementResult>();
		public bool Returned;
		public object ReturnValue;
		public bool InFunction;
	}
}
