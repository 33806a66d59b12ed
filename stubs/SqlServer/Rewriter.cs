// Part of the SQL Server stand-in (not the real server): rewrites one T-SQL statement's tokens for SQLite.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
	internal static class Rewriter
	{
		public const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

		private static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"NOLOCK", "READUNCOMMITTED", "READCOMMITTED", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "NOWAIT", "READPAST", "TABLOCK", "TABLOCKX", "XLOCK", "PAGLOCK"
		};

		private static readonly Dictionary<string, string> Replaced = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["GETDATE"] = Now, ["SYSDATETIME"] = Now, ["CURRENT_TIMESTAMP"] = Now, ["GETUTCDATE"] = "strftime('%Y-%m-%d %H:%M:%f','now')",
			["SCOPE_IDENTITY"] = "last_insert_rowid()", ["@@IDENTITY"] = "last_insert_rowid()", ["@@ROWCOUNT"] = "changes()", ["@@TRANCOUNT"] = "__trancount()"
		};

		private static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["ISNULL"] = "ifnull", ["LEN"] = "length", ["SUBSTRING"] = "substr"
		};

		public static List<Token> Clean(List<Token> tokens)
		{
			var list = new List<Token>();
			int n = tokens.Count;
			for (int i = 0; i < n; i++)
			{
				Token t = tokens[i];
				// Only a dbo. prefix is stripped, leaving the bare name, and any other schema
				// prefix stays in the text. SQL Server resolves names within their schema instead.
				if (t.IsName && t.Value.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 2 < n && tokens[i + 1].IsSymbol(".") && tokens[i + 2].IsName)
				{
					i++;
					continue;
				}
				int start = t.IsWord("WITH") && i + 1 < n && tokens[i + 1].IsSymbol("(") ? i + 1 : i;
				// Table hints are dropped, so NOLOCK, UPDLOCK and the rest change no locking here,
				// unlike SQL Server.
				if (tokens[start].IsSymbol("(") && start + 1 < n && Hints.Contains(tokens[start + 1].Text))
				{
					int j = start + 1;
					while (j < n && (tokens[j].IsSymbol(",") || Hints.Contains(tokens[j].Text)))
						j++;
					if (j < n && tokens[j].IsSymbol(")"))
					{
						i = j;
						continue;
					}
				}
				list.Add(t);
			}
			return list;
		}

		public static int MatchParen(List<Token> tokens, int open)
		{
			for (int i = open, depth = 0; i < tokens.Count; i++)
			{
				depth += tokens[i].IsSymbol("(") ? 1 : tokens[i].IsSymbol(")") ? -1 : 0;
				if (depth == 0)
					return i;
			}
			return tokens.Count;
		}

		public static List<int[]> SplitCommas(List<Token> tokens, int from, int to)
		{
			var parts = new List<int[]>();
			int start = from;
			for (int i = from, depth = 0; i < to; i++)
			{
				depth += tokens[i].IsSymbol("(") ? 1 : tokens[i].IsSymbol(")") ? -1 : 0;
				if (depth == 0 && tokens[i].IsSymbol(","))
				{
					parts.Add(new[] { start, i });
					start = i + 1;
				}
			}
			if (to > start)
				parts.Add(new[] { start, to });
			return parts;
		}

		public static int Find(List<Token> tokens, string word, int from)
		{
			for (int i = from, depth = 0; i < tokens.Count; i++)
			{
				depth += tokens[i].IsSymbol("(") ? 1 : tokens[i].IsSymbol(")") ? -1 : 0;
				if (depth == 0 && tokens[i].IsWord(word))
					return i;
			}
			return -1;
		}

		public static List<Token> Tokens(string sql) => Lexer.Tokenize(sql);

		public static List<Token> Rewrite(List<Token> tokens, ISet<string> variables)
		{
			List<Token> src = Clean(tokens);
			var output = new List<Token>();
			RewriteRange(src, 0, src.Count, output, variables);
			return output;
		}

		public static string RewriteToText(List<Token> tokens, ISet<string> variables) => Join(Rewrite(tokens, variables));

		private static void RewriteRange(List<Token> src, int from, int to, List<Token> output, ISet<string> variables)
		{
			var limits = new Dictionary<int, List<Token>>();
			int depth = 0;
			for (int i = from; i < to; i++)
			{
				Token t = src[i];
				bool call = i + 1 < to && src[i + 1].IsSymbol("(");
				if (t.IsWord("SELECT"))
				{
					// SELECT [DISTINCT] TOP n ... -> SELECT [DISTINCT] ... LIMIT n, at the end of the select's parentheses
					output.Add(t);
					if (i + 1 < to && (src[i + 1].IsWord("DISTINCT") || src[i + 1].IsWord("ALL")))
						output.Add(src[++i]);
					if (i + 2 < to && src[i + 1].IsWord("TOP"))
					{
						var limit = new List<Token>();
						int end = src[i + 2].IsSymbol("(") ? MatchParen(src, i + 2) + 1 : i + 3;
						RewriteRange(src, i + 2, end, limit, variables);
						i = end - 1;
						// PERCENT is skipped, so TOP 10 PERCENT becomes LIMIT 10 rows, not ten
						// percent of the rows as in SQL Server.
						if (i + 1 < to && src[i + 1].IsWord("PERCENT"))
							i++;
						limits[depth] = limit;
					}
					continue;
				}
				if ((t.Kind == TokenKind.Word && (call || t.IsWord("CURRENT_TIMESTAMP")) || t.Text.StartsWith("@@")) && Replaced.TryGetValue(t.Text, out string replacement))
				{
					output.AddRange(Tokens(replacement));
					if (call)
						i = MatchParen(src, i + 1);
					continue;
				}
				if (t.Kind == TokenKind.Word && call && RewriteCall(t.Upper, src, i, MatchParen(src, i + 1), output, variables, out int last))
				{
					i = last;
					continue;
				}
				switch (t.Kind)
				{
					case TokenKind.Variable:
						if (t.Text.StartsWith("@@"))
						{
							// Any other @@ variable, such as @@ERROR or @@VERSION, reads as 0
							// here, unlike SQL Server, which gives its real value.
							output.Add(new Token(TokenKind.Number, "0"));
							continue;
						}
						variables?.Add(t.Text);
						break;
					case TokenKind.String:
						t = new Token(TokenKind.String, "'" + t.Value.Replace("'", "''") + "'", t.Value);
						break;
					case TokenKind.QuotedName:
						t = new Token(TokenKind.QuotedName, Quote(t.Value), t.Value);
						break;
					case TokenKind.Word:
						if (Renamed.TryGetValue(t.Text, out string renamed) && call)
							t = new Token(TokenKind.Word, renamed);
						break;
					case TokenKind.Symbol:
						if (t.Text == "(")
							depth++;
						else if (t.Text == ")")
							CloseLimit(limits, depth--, output);
						else if (t.Text == "+" && ((i > from && src[i - 1].Kind == TokenKind.String) || (i + 1 < to && src[i + 1].Kind == TokenKind.String)))
							t = new Token(TokenKind.Symbol, "||");
						break;
				}
				output.Add(t);
			}
			CloseLimit(limits, 0, output);
		}

		private static void CloseLimit(Dictionary<int, List<Token>> limits, int depth, List<Token> output)
		{
			if (limits.Remove(depth, out List<Token> limit))
			{
				output.Add(new Token(TokenKind.Word, "LIMIT"));
				output.AddRange(limit);
			}
		}

		private static bool RewriteCall(string name, List<Token> src, int at, int close, List<Token> output, ISet<string> variables, out int last)
		{
			last = close;
			List<int[]> args = SplitCommas(src, at + 2, close);
			int[] value = null;
			SqlTypeInfo type = null;
			switch (name)
			{
				case "CAST":
					int asAt = Find(src, "AS", at + 2);
					if (asAt < 0 || asAt > close)
						return false;
					value = new[] { at + 2, asAt };
					type = SqlTypeInfo.Parse(Statement.Join(src, asAt + 1, close));
					break;
				case "CONVERT":
					if (args.Count < 2)
						return false;
					// CONVERT's style argument is ignored here, unlike SQL Server.
					value = args[1];
					type = SqlTypeInfo.Parse(Statement.Join(src, args[0][0], args[0][1]));
					break;
				case "OBJECT_ID":
					// OBJECT_ID's optional object-type argument is ignored here, unlike SQL
					// Server.
					output.AddRange(Tokens("(SELECT id FROM sysobjects WHERE name = __objname("));
					RewriteRange(src, args[0][0], args[0][1], output, variables);
					output.AddRange(Tokens("))"));
					return true;
				case "OBJECTPROPERTY":
					if (args.Count != 2)
						return false;
					// Any property other than IsProcedure is tested as a user table, so IsView
					// answers 1 for a table here, unlike SQL Server.
					string property = src[args[1][0]].Value, xtype = property.Equals("IsProcedure", StringComparison.OrdinalIgnoreCase) ? "P" : "U";
					output.AddRange(Tokens("(CASE WHEN ("));
					RewriteRange(src, args[0][0], args[0][1], output, variables);
					output.AddRange(Tokens(") IN (SELECT id FROM sysobjects WHERE xtype = '" + xtype + "'"
						+ (property.Equals("TableHasIdentity", StringComparison.OrdinalIgnoreCase) ? " AND __hasidentity(name)" : "") + ") THEN 1 ELSE 0 END)"));
					return true;
				default:
					return false;
			}
			output.AddRange(Tokens("CAST("));
			RewriteRange(src, value[0], value[1], output, variables);
			output.AddRange(Tokens("AS " + (type?.Affinity ?? "TEXT") + ")"));
			return true;
		}

		public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

		public static string Join(List<Token> tokens) => Statement.Join(tokens);
	}
}
