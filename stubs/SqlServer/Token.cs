// Part of the SQL Server stand-in (not the real server): one T-SQL token.
using System;

namespace SqlServerStandIn
{
	internal sealed class Token
	{
		public readonly TokenKind Kind;
		public readonly string Text;
		public readonly string Value;

		public Token(TokenKind kind, string text, string value = null)
		{
			Kind = kind;
			Text = text;
			Value = value ?? text;
		}

		public bool IsWord(string w) => Kind == TokenKind.Word && string.Equals(Text, w, StringComparison.OrdinalIgnoreCase);

		public bool IsSymbol(string s) => Kind == TokenKind.Symbol && Text == s;

		public bool IsName => Kind == TokenKind.Word || Kind == TokenKind.QuotedName;

		public string Upper => Text.ToUpperInvariant();

		public override string ToString() => Text;
	}
}
