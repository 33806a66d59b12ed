// Part of the SQL Server stand-in (not the real server): a T-SQL type, its catalog numbers and SQLite affinity.
using System.Collections.Generic;

namespace SqlServerStandIn
{
	internal sealed class SqlTypeInfo
	{
		// name -> systypes.xtype, syscolumns.length (0: from Length), syscolumns.prec (-1: from Length), SQLite affinity
		private static readonly Dictionary<string, (byte X, short Bytes, short Prec, string Aff)> Types = new Dictionary<string, (byte, short, short, string)>
		{
			// decimal, numeric and money have REAL affinity, so SQLite stores them as doubles
			// rather than as exact decimals like SQL Server.
			["int"] = (56, 4, 10, "INTEGER"), ["bigint"] = (127, 8, 19, "INTEGER"), ["smallint"] = (52, 2, 5, "INTEGER"), ["tinyint"] = (48, 1, 3, "INTEGER"),
			["bit"] = (104, 1, 1, "INTEGER"), ["float"] = (62, 8, 53, "REAL"), ["real"] = (59, 4, 24, "REAL"), ["decimal"] = (106, 9, 18, "REAL"),
			["numeric"] = (108, 9, 18, "REAL"), ["money"] = (60, 8, 19, "REAL"), ["datetime"] = (61, 8, 23, "TEXT"), ["date"] = (40, 3, 10, "TEXT"),
			["char"] = (175, 0, -1, "TEXT"), ["varchar"] = (167, 0, -1, "TEXT"), ["nchar"] = (239, 0, -1, "TEXT"), ["nvarchar"] = (231, 0, -1, "TEXT"),
			["text"] = (35, 16, 0, "TEXT"), ["ntext"] = (99, 16, 0, "TEXT"), ["uniqueidentifier"] = (36, 16, 0, "TEXT"),
			["varbinary"] = (165, 0, -1, "BLOB"), ["image"] = (34, 16, 0, "BLOB")
		};

		private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
		{
			["integer"] = "int", ["datetime2"] = "datetime", ["smalldatetime"] = "datetime", ["smallmoney"] = "money", ["binary"] = "varbinary",
			["double"] = "float", ["xml"] = "ntext", ["boolean"] = "bit", ["blob"] = "image", ["timestamp"] = "image", ["rowversion"] = "image"
		};

		public string Name;
		public int Length = -1;
		public byte Precision;
		public byte Scale;

		public static IEnumerable<string> AllNames => Types.Keys;

		public static SqlTypeInfo Parse(string declared)
		{
			if (string.IsNullOrWhiteSpace(declared))
				return null;
			string text = declared.Replace(" ", "").Replace("[", "").Replace("]", "").ToLowerInvariant();
			int p = text.IndexOf('(');
			string name = p < 0 ? text : text.Substring(0, p);
			string args = p < 0 ? null : text.Substring(p + 1).TrimEnd(')');
			if (name == "sysname")
			{
				name = "nvarchar";
				args = "128";
			}
			else if (Aliases.TryGetValue(name, out string alias))
				name = alias;
			if (!Types.ContainsKey(name))
				return null;
			if (args != null && (name == "text" || name == "ntext" || name == "image"))
				throw new SqlError(2716, "Cannot specify a column width on data type " + name + ".");
			var t = new SqlTypeInfo { Name = name };
			string[] parts = args?.Split(',');
			if (name == "decimal" || name == "numeric")
			{
				t.Precision = parts != null && byte.TryParse(parts[0], out byte pr) ? pr : (byte)18;
				t.Scale = parts?.Length > 1 && byte.TryParse(parts[1], out byte sc) ? sc : (byte)0;
			}
			else if (name == "money")
			{
				t.Precision = 19;
				t.Scale = 4;
			}
			else if (Types[name].Prec < 0)
				t.Length = args == null ? (name.StartsWith("n") ? 4000 : 8000) : int.TryParse(args, out int len) ? len : -1;
			return t;
		}

		public static SqlTypeInfo Of(string name, int length = -1) => new SqlTypeInfo { Name = name, Length = length };

		public string Text => Types[Name].Prec < 0 ? Name + "(" + (Length < 0 ? "max" : Length.ToString()) + ")"
			: Name == "decimal" || Name == "numeric" ? Name + "(" + Precision + "," + Scale + ")" : Name;

		public string Declared => Text.Replace("(max)", "(-1)");

		public bool IsText => Types[Name].Aff == "TEXT" && Name != "datetime" && Name != "date";

		public byte XType => Types[Name].X;

		public string Affinity => Types[Name].Aff;

		public short ByteLength => Name == "decimal" || Name == "numeric" ? (short)(Precision <= 9 ? 5 : Precision <= 19 ? 9 : Precision <= 28 ? 13 : 17)
			: Types[Name].Bytes != 0 ? Types[Name].Bytes : (short)(Name.StartsWith("n") && Length > 0 ? Length * 2 : Length);

		public short CatalogPrecision => Types[Name].Prec < 0 ? (short)Length : Precision != 0 ? Precision : Types[Name].Prec;

		public void Fill(ResultColumn column)
		{
			column.SqlType = Name;
			column.Length = Types[Name].Bytes == 16 && Name != "uniqueidentifier" ? -1 : Length;
			column.Precision = Precision != 0 ? Precision : column.Precision;
			column.Scale = Scale;
		}
	}
}
