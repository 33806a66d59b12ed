// Part of the SQL Server stand-in (not the real server): splits T-SQL text into tokens (comments dropped).
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
	internal static class Lexer
	{
		public static List<Token> Tokenize(string sql)
		{
			var list = new List<Token>();
			int i = 0, n = sql.Length;
			while (i < n)
			{
				char c = sql[i];
				int start = i;
				char next = i + 1 < n ? sql[i + 1] : '\0';
				if (char.IsWhiteSpace(c))
				{
					while (i < n && char.IsWhiteSpace(sql[i]))
						i++;
				}
				else if (c == '-' && next == '-')
				{
					while (i < n && sql[i] != '\n')
						i++;
				}
				else if (c == '/' && next == '*')
				{
					int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
					i = end < 0 ? n : end + 2;
				}
				else if (c == '\'' || c == '[' || c == '"' || ((c == 'N' || c == 'n') && next == '\''))
				{
					if (c == 'N' || c == 'n')
						i++;
					char close = sql[i] == '[' ? ']' : sql[i];
					var sb = new StringBuilder();
					// An unclosed quote still yields a token here, where SQL Server raises an
					// error.
					for (i++; i < n; i++)
					{
						if (sql[i] == close && (i + 1 >= n || sql[i + 1] != close))
							break;
						if (sql[i] == close)
							i++;
						sb.Append(sql[i]);
					}
					i++;
					list.Add(new Token(close == '\'' ? TokenKind.String : TokenKind.QuotedName, sql.Substring(start, Math.Min(i, n) - start), sb.ToString()));
				}
				else if (c == '@' || IsWordChar(c) || (c == '.' && char.IsDigit(next)))
				{
					bool number = char.IsDigit(c) || c == '.';
					for (i++; i < n && (IsWordChar(sql[i]) || sql[i] == '@' || (number && (sql[i] == '.' || ((sql[i] == '-' || sql[i] == '+') && (sql[i - 1] == 'e' || sql[i - 1] == 'E'))))); i++)
					{
					}
					list.Add(new Token(c == '@' ? TokenKind.Variable : number ? TokenKind.Number : TokenKind.Word, sql.Substring(start, i - start)));
				}
				else
				{
					string two = i + 1 < n ? sql.Substring(i, 2) : "";
					i += two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "||" ? 2 : 1;
					list.Add(new Token(TokenKind.Symbol, sql.Substring(start, i - start)));
				}
			}
			return list;
		}

		public static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$';
	}
}
