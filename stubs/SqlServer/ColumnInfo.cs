// Part of the SQL Server stand-in (not the real server): a table column as stored in SQLite.
namespace SqlServerStandIn
{
	internal sealed class ColumnInfo
	{
		public string Name;
		public SqlTypeInfo Type;
		public bool NotNull;
		public bool IsKey;
		public bool IsIdentity;
	}
}
