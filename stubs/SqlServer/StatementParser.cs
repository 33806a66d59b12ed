// Part of the SQL Server stand-in (not the real server): splits a T-SQL batch into statements, on ';' and at
// statement keywords where T-SQL leaves the ';' out.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
	internal sealed class StatementParser
	{
		private static readonly HashSet<string> StartWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"SELECT", "INSERT", "UPDATE", "DELETE", "IF", "SET", "DECLARE", "CREATE", "DROP", "ALTER", "EXEC", "EXECUTE",
			"USE", "BEGIN", "COMMIT", "ROLLBACK", "RETURN", "PRINT", "TRUNCATE", "GRANT"
		};

		private readonly List<Token> tokens;
		private int pos;

		private StatementParser(List<Token> t)
		{
			tokens = t;
		}

		public static List<Statement> Parse(List<Token> tokens)
		{
			var parser = new StatementParser(tokens);
			var list = new List<Statement>();
			while (parser.SkipSemicolons())
				list.Add(parser.ParseStatement());
			return list;
		}

		private Token Peek(int ahead = 0) => pos + ahead < tokens.Count ? tokens[pos + ahead] : null;

		private bool PeekWord(string w, int ahead = 0) => Peek(ahead)?.IsWord(w) == true;

		private bool SkipSemicolons()
		{
			while (Peek()?.IsSymbol(";") == true)
				pos++;
			return pos < tokens.Count;
		}

		private Statement ParseStatement()
		{
			if (PeekWord("IF"))
			{
				pos++;
				var st = new Statement { Condition = Scan(true) };
				if (!SkipSemicolons())
					throw new SqlError(102, "Incorrect syntax near 'IF'.", 15);
				st.Then = ParseStatement();
				SkipSemicolons();
				if (PeekWord("ELSE"))
				{
					pos++;
					st.Else = ParseStatement();
				}
				return st;
			}
			if (PeekWord("BEGIN") && !PeekWord("TRAN", 1) && !PeekWord("TRANSACTION", 1))
			{
				pos++;
				var block = new Statement { Body = new List<Statement>() };
				while (SkipSemicolons() && !PeekWord("END"))
					block.Body.Add(ParseStatement());
				if (!SkipSemicolons())
					throw new SqlError(102, "Incorrect syntax near 'BEGIN': END expected.", 15);
				pos++;
				return block;
			}
			// These statements take the rest of the batch even after other statements. SQL Server
			// requires CREATE PROCEDURE, FUNCTION, VIEW or TRIGGER to be the first statement of
			// its batch and raises an error otherwise.
			if ((PeekWord("CREATE") || PeekWord("ALTER")) && (PeekWord("PROCEDURE", 1) || PeekWord("PROC", 1) || PeekWord("FUNCTION", 1) || PeekWord("VIEW", 1) || PeekWord("TRIGGER", 1)))
			{
				var whole = new Statement { Tokens = tokens.GetRange(pos, tokens.Count - pos) };
				pos = tokens.Count;
				return whole;
			}
			return new Statement { Tokens = Scan(false) };
		}

		private List<Token> Scan(bool condition)
		{
			var list = new List<Token>();
			int depth = 0, caseDepth = 0;
			string first = condition ? "IF" : Peek().Upper;
			bool seenSet = false, seenSource = false;
			for (; pos < tokens.Count; pos++)
			{
				Token t = tokens[pos];
				if (list.Count > 0 && depth == 0)
				{
					if (t.IsSymbol(";") || (caseDepth == 0 && (t.IsWord("ELSE") || t.IsWord("END"))))
						break;
					if (t.Kind == TokenKind.Word && StartWords.Contains(t.Text) && (condition || !IsContinuation(t.Upper, list, first, seenSet, seenSource)))
						break;
				}
				if (t.IsSymbol("("))
					depth++;
				else if (t.IsSymbol(")"))
					depth--;
				else if (t.IsWord("CASE"))
					caseDepth++;
				else if (t.IsWord("END") && caseDepth > 0)
					caseDepth--;
				else if (depth == 0 && list.Count > 0)
				{
					seenSet |= t.IsWord("SET");
					seenSource |= t.IsWord("VALUES") || t.IsWord("SELECT") || t.IsWord("EXEC") || t.IsWord("DEFAULT");
				}
				list.Add(t);
			}
			return list;
		}

		private static bool IsContinuation(string w, List<Token> sofar, string first, bool seenSet, bool seenSource)
		{
			Token prev = sofar[sofar.Count - 1];
			switch (w)
			{
				case "SELECT":
					return prev.IsWord("UNION") || prev.IsWord("ALL") || prev.IsWord("EXCEPT") || prev.IsWord("INTERSECT") || prev.IsWord("AS") || (first == "INSERT" && !seenSource);
				case "EXEC":
				case "EXECUTE":
					return first == "GRANT" || (first == "INSERT" && !seenSource);
				case "SET":
					return (first == "UPDATE" && !seenSet) || prev.IsWord("DELETE") || prev.IsWord("UPDATE");
				case "DELETE":
				case "UPDATE":
				case "INSERT":
					return (prev.IsWord("ON") && first != "SET") || first == "GRANT" || prev.IsSymbol(",");
				case "DROP":
				case "ALTER":
					return first == "ALTER";
				case "IF":
					return prev.IsWord("TABLE") || prev.IsWord("VIEW") || prev.IsWord("PROCEDURE") || prev.IsWord("PROC") || prev.IsWord("FUNCTION");
				default:
					return false;
			}
		}
	}
}
