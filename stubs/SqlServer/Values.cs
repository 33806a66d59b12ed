// Part of the SQL Server stand-in (not the real server): values between .NET and SQLite storage.
using System;
using System.Globalization;

namespace SqlServerStandIn
{
	internal static class Values
	{
		public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		public static object ToSqlite(object v) => v switch
		{
			null => DBNull.Value,
			DateTime d => d.ToString(DateFormat, Inv),
			DateTimeOffset o => o.DateTime.ToString(DateFormat, Inv),
			Guid g => g.ToString().ToUpperInvariant(),
			bool b => b ? 1L : 0L,
			decimal or float => Convert.ToDouble(v, Inv),
			Enum or byte or sbyte or short or ushort or int or uint or ulong => Convert.ToInt64(v, Inv),
			TimeSpan or char => v.ToString(),
			_ => v
		};

		public static object FromSqlite(object v, SqlTypeInfo type)
		{
			if (v == null || v is DBNull)
				return DBNull.Value;
			if (type == null)
				return v;
			try
			{
				switch (type.Name)
				{
					case "int": return Convert.ToInt32(Number(v), Inv);
					case "bigint": return Convert.ToInt64(Number(v), Inv);
					case "smallint": return Convert.ToInt16(Number(v), Inv);
					case "tinyint": return Convert.ToByte(Number(v), Inv);
					// Any other string gives false, where SQL Server raises a conversion error.
					case "bit": return v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(v, Inv) != 0;
					case "float": return Convert.ToDouble(v, Inv);
					case "real": return Convert.ToSingle(v, Inv);
					case "decimal":
					case "numeric":
					case "money": return v is double d ? Math.Round((decimal)d, Math.Min((int)type.Scale, 28)) : Convert.ToDecimal(v, Inv);
					case "datetime":
					case "date": return v is string ds ? DateTime.Parse(ds, Inv) : v;
					case "uniqueidentifier": return v is byte[] gb ? new Guid(gb) : Guid.Parse(Convert.ToString(v, Inv));
					case "varbinary":
					case "image": return v is string bs ? System.Text.Encoding.UTF8.GetBytes(bs) : v;
					default: return v is double dd ? dd.ToString("R", Inv) : v is byte[] b ? System.Text.Encoding.UTF8.GetString(b) : Convert.ToString(v, Inv);
				}
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
			{
				throw new SqlError(245, "Conversion failed when converting the value '" + v + "' to data type " + type.Name + ".");
			}
		}

		/// <summary>
		/// Strings parse as decimal, so in the integer cases 2.5 rounds to even (2), where SQL
		/// Server rejects a string with a fraction.
		/// </summary>
		private static object Number(object v) => v is string s ? decimal.Parse(s.Trim(), Inv) : v is double d ? Math.Truncate(d) : v;
	}
}
