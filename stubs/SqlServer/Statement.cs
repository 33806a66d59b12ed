// Part of the SQL Server stand-in (not the real server): one parsed T-SQL statement: simple, IF or BEGIN...END.
using System.Collections.Generic;

namespace SqlServerStandIn
{
	internal sealed class Statement
	{
		public List<Token> Tokens = new List<Token>();
		public List<Token> Condition;
		public Statement Then, Else;
		public List<Statement> Body;

		public string FirstWord => Tokens.Count > 0 && Tokens[0].Kind == TokenKind.Word ? Tokens[0].Upper : "";

		public static string Join(List<Token> tokens, int from = 0, int to = -1)
		{
			var parts = new List<string>();
			for (int i = from; i < (to < 0 ? tokens.Count : to); i++)
				parts.Add(tokens[i].Text);
			return string.Join(" ", parts);
		}
	}
}
