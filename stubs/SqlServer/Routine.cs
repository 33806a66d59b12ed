// Part of the SQL Server stand-in (not the real server): a stored procedure or scalar function parsed from its
// CREATE text (kept in the SQLite file's __procs table).
using System.Collections.Generic;

namespace SqlServerStandIn
{
	internal sealed class Routine
	{
		public string Name;
		public List<RoutineParam> Params = new List<RoutineParam>();
		public List<Statement> Body;
		public SqlTypeInfo ReturnType;
		public string Text;

		public static int ReadName(List<Token> tokens, int at, out string name)
		{
			// A schema prefix is dropped and only the last part is kept, so same-named routines in
			// different schemas collide here, unlike SQL Server.
			if (at + 2 < tokens.Count && tokens[at + 1].IsSymbol(".") && tokens[at + 2].IsName)
				at += 2;
			name = at < tokens.Count ? tokens[at].Value : null;
			return at + 1;
		}

		public static int ReadType(List<Token> tokens, int at, int to, out SqlTypeInfo type)
		{
			int end = at + 1 < to && tokens[at + 1].IsSymbol("(") ? Rewriter.MatchParen(tokens, at + 1) + 1 : at + 1;
			type = SqlTypeInfo.Parse(Statement.Join(tokens, at, System.Math.Min(end, to)));
			return end;
		}

		public static Routine Parse(string text)
		{
			List<Token> t = Lexer.Tokenize(text);
			var r = new Routine { Text = text };
			int i = ReadName(t, 2, out r.Name);
			bool paren = i < t.Count && t[i].IsSymbol("(");
			int end = paren ? Rewriter.MatchParen(t, i) : i;
			while (!paren && end < t.Count && !t[end].IsWord("AS") && !t[end].IsWord("WITH"))
				end++;
			foreach (int[] part in Rewriter.SplitCommas(t, paren ? i + 1 : i, end))
			{
				var p = new RoutineParam { Name = t[part[0]].Text };
				int k = ReadType(t, part[0] + (t[part[0] + 1].IsWord("AS") ? 2 : 1), part[1], out p.Type);
				for (; k < part[1]; k++)
				{
					p.IsOutput |= t[k].IsWord("OUT") || t[k].IsWord("OUTPUT");
					if (t[k].IsSymbol("="))
						p.Default = new List<Token>();
					else if (p.Default != null && !p.IsOutput && !t[k].IsWord("READONLY"))
						p.Default.Add(t[k]);
				}
				r.Params.Add(p);
			}
			i = paren ? end + 1 : end;
			if (i < t.Count && t[i].IsWord("RETURNS"))
				i = ReadType(t, i + 1, t.Count, out r.ReturnType);
			while (i < t.Count && !t[i].IsWord("AS"))
				i++;
			if (i >= t.Count)
				throw new SqlError(156, "Incorrect syntax near the keyword 'AS'.", 15);
			r.Body = StatementParser.Parse(t.GetRange(i + 1, t.Count - i - 1));
			return r;
		}
	}
}
