// Part of the SQL Server stand-in (not the real server): a parameter of a stored procedure or function.
using System.Collections.Generic;

namespace SqlServerStandIn
{
	internal sealed class RoutineParam
	{
		public string Name;
		public SqlTypeInfo Type;
		public List<Token> Default;
		public bool IsOutput;
	}
}
