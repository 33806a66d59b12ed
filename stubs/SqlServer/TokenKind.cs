// Part of the SQL Server stand-in (not the real server): the kinds of T-SQL tokens.
namespace SqlServerStandIn
{
	internal enum TokenKind
	{
		Word, Variable, Number, String, QuotedName, Symbol
	}
}
