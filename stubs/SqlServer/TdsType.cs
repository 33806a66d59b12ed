// Part of the SQL Server stand-in (not the real server): a TDS TYPE_INFO and its value encoding.
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>A column's or parameter's type on the wire: reads parameter values, writes column and output values.</summary>
	public sealed class TdsType
	{
		private const int Plp = 0xFFFF;
		private static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		/// <summary>Result column types: TDS type byte and value length (0 = sized from the values).</summary>
		private static readonly Dictionary<string, (byte Code, int Length)> ColumnTypes = new Dictionary<string, (byte, int)>
		{
			// smallmoney and smalldatetime go out here as 8-byte money and datetime, whereas SQL
			// Server sends both in 4 bytes; decimal and numeric are always 17 bytes, whereas SQL
			// Server sizes them by precision (5, 9, 13 or 17).
			["int"] = (0x26, 4), ["bigint"] = (0x26, 8), ["smallint"] = (0x26, 2), ["tinyint"] = (0x26, 1),
			["bit"] = (0x68, 1), ["float"] = (0x6D, 8), ["real"] = (0x6D, 4), ["money"] = (0x6E, 8), ["smallmoney"] = (0x6E, 8),
			["decimal"] = (0x6A, 17), ["numeric"] = (0x6A, 17), ["datetime"] = (0x6F, 8), ["smalldatetime"] = (0x6F, 8),
			["date"] = (0x28, 3), ["datetime2"] = (0x2A, 0), ["uniqueidentifier"] = (0x24, 16),
			["varbinary"] = (0xA5, 0), ["binary"] = (0xA5, 0), ["image"] = (0xA5, 0), ["timestamp"] = (0xA5, 0), ["rowversion"] = (0xA5, 0),
		};

		public byte Code;
		/// <summary>Value length for fixed-size N types; maximum byte length for strings and binaries (0xFFFF = PLP).</summary>
		public int MaxLength;
		public byte Precision;
		public byte Scale;
		public byte[] Collation = DefaultCollation;
		public string SqlTypeName;
		/// <summary>A NOT NULL column: flagged so in COLMETADATA, values of the N types written without their length byte.</summary>
		public bool NotNull;

		private bool IsUnicode { get { return Code == 0xE7 || Code == 0xEF; } }
		private bool IsChar { get { return IsUnicode || Code == 0xA7 || Code == 0xAF; } }
		private bool IsShortLength { get { return IsChar || Code == 0xA5 || Code == 0xAD; } }
		private bool IsPlp { get { return IsShortLength && MaxLength == Plp; } }

		/// <summary>Characters (bytes for binaries); -1 for max or unsized types.</summary>
		public int DeclaredLength { get { return !IsShortLength || IsPlp ? -1 : IsUnicode ? MaxLength / 2 : MaxLength; } }

		private static string NameOf(byte code, int length)
		{
			switch (code)
			{
				case 0x26: return length == 1 ? "tinyint" : length == 2 ? "smallint" : length == 8 ? "bigint" : "int";
				case 0x68: return "bit";
				case 0x6D: return length == 4 ? "real" : "float";
				case 0x6E: return length == 4 ? "smallmoney" : "money";
				case 0x6F: return "datetime";
				case 0x24: return "uniqueidentifier";
				case 0x6A: return "decimal";
				case 0x6C: return "numeric";
				case 0x28: return "date";
				case 0x2A: return "datetime2";
				case 0xE7: return "nvarchar";
				case 0xEF: return "nchar";
				case 0xA7: return "varchar";
				case 0xAF: return "char";
				case 0xA5: return "varbinary";
				case 0xAD: return "binary";
				default: return null;
			}
		}

		/// <summary>Reads a parameter's TYPE_INFO (the nullable types SqlClient sends).</summary>
		public static TdsType Read(TdsReader reader)
		{
			TdsType type = new TdsType { Code = reader.ReadByte() };
			switch (type.Code)
			{
				case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
					type.MaxLength = reader.ReadByte();
					break;
				case 0x6A: case 0x6C:
					type.MaxLength = reader.ReadByte();
					type.Precision = reader.ReadByte();
					type.Scale = reader.ReadByte();
					break;
				case 0x28:
					type.MaxLength = 3;
					break;
				case 0x2A:
					type.Scale = reader.ReadByte();
					break;
				case 0xA5: case 0xAD:
					type.MaxLength = reader.ReadUInt16();
					break;
				case 0xE7: case 0xEF: case 0xA7: case 0xAF:
					type.MaxLength = reader.ReadUInt16();
					type.Collation = reader.ReadBytes(5);
					break;
				default:
					// Only the nullable N types and the length-prefixed strings and binaries are
					// accepted here, while SQL Server also takes fixed-length types, text, xml and
					// table-valued parameters.
					throw new SqlError(8009, string.Format(Inv, "The SQL Server stand-in does not support parameters of TDS type 0x{0:X2}.", type.Code));
			}
			type.SqlTypeName = NameOf(type.Code, type.MaxLength);
			return type;
		}

		public object ReadValue(TdsReader reader)
		{
			byte[] b;
			if (IsPlp)
			{
				if (reader.ReadInt64() == -1)
				{
					return DBNull.Value;
				}
				MemoryStream data = new MemoryStream();
				for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
				{
					data.Write(reader.ReadBytes((int)chunk));
				}
				b = data.ToArray();
			}
			else
			{
				int length = IsShortLength ? reader.ReadUInt16() : reader.ReadByte();
				if (length == 0xFFFF || (length == 0 && !IsShortLength))
				{
					return DBNull.Value;
				}
				b = reader.ReadBytes(length);
			}
			switch (Code)
			{
				case 0x26:
					return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
				case 0x68:
					return b[0] != 0;
				case 0x6D:
					return b.Length == 4 ? BitConverter.ToSingle(b, 0) : (object)BitConverter.ToDouble(b, 0);
				case 0x6E:
					return (b.Length == 4 ? BitConverter.ToInt32(b, 0) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
				case 0x6F:
					return Base1900.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds((long)(BitConverter.ToUInt32(b, 4) * 10.0 / 3.0 + 0.5));
				case 0x24:
					return new Guid(b);
				case 0x6A: case 0x6C:
					int[] bits = new int[4];
					for (int i = 1; i < b.Length; i++)
					{
						bits[(i - 1) / 4] |= b[i] << (8 * ((i - 1) % 4));
					}
					return new SqlDecimal(Math.Max(Precision, (byte)1), Scale, b[0] != 0, bits).Value;
				case 0x28:
					return DateTime.MinValue.AddDays(b[0] | (b[1] << 8) | (b[2] << 16));
				case 0x2A:
					long ticks = 0;
					for (int i = b.Length - 4; i >= 0; i--)
					{
						ticks = (ticks << 8) | b[i];
					}
					int at = b.Length - 3;
					return DateTime.MinValue.AddDays(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16)).AddTicks(ticks * (long)Math.Pow(10, 7 - Scale));
				default:
					// varchar and char bytes are decoded as Latin-1 whatever the collation says,
					// while SQL Server uses the code page of the collation.
					return IsUnicode ? Encoding.Unicode.GetString(b) : IsChar ? Encoding.Latin1.GetString(b) : (object)b;
			}
		}

		/// <summary>A result column's type; strings and binaries are sized to hold every value (PLP past 4000 chars / 8000 bytes).</summary>
		public static TdsType ForColumn(ResultColumn column, List<object[]> rows, int index)
		{
			string name = (column.SqlType ?? "nvarchar").Trim().ToLowerInvariant();
			(byte Code, int Length) entry;
			if (!ColumnTypes.TryGetValue(name, out entry))
			{
				// A type name missing from the table becomes nvarchar here, where SQL Server would
				// report the column's actual type.
				entry = (0xE7, 0);
			}
			TdsType type = new TdsType { Code = entry.Code, MaxLength = entry.Length, SqlTypeName = name };
			if (entry.Code == 0x6A)
			{
				type.Precision = column.Precision < 1 || column.Precision > 38 ? (byte)38 : column.Precision;
				type.Scale = Math.Min(column.Scale, type.Precision);
			}
			else if (entry.Code == 0x2A)
			{
				// datetime2 columns always report scale 7, while SQL Server reports the scale the
				// column was declared with.
				type.Scale = 7;
			}
			else if (type.IsShortLength)
			{
				bool text = type.IsChar;
				int limit = text ? 4000 : 8000;
				int size = column.Length > 0 && column.Length <= limit ? column.Length : limit;
				foreach (object[] row in rows)
				{
					object value = index < row.Length ? row[index] : null;
					if (value != null && !(value is DBNull))
					{
						size = Math.Max(size, text ? ToText(value).Length : ToBinary(value).Length);
					}
				}
				type.MaxLength = size > limit ? Plp : text ? size * 2 : size;
			}
			return type;
		}

		public void WriteTypeInfo(TdsWriter writer)
		{
			writer.WriteByte(Code);
			if (IsShortLength)
			{
				writer.WriteUInt16(MaxLength);
				if (IsChar)
				{
					writer.WriteBytes(Collation);
				}
			}
			else if (Code == 0x2A)
			{
				writer.WriteByte(Scale);
			}
			else if (Code != 0x28)
			{
				writer.WriteByte((byte)MaxLength);
				if (Code == 0x6A || Code == 0x6C)
				{
					writer.WriteByte(Precision);
					writer.WriteByte(Scale);
				}
			}
		}

		/// <summary>Writes the value converted to this type; a value that does not convert raises SqlError 245.</summary>
		public void WriteValue(TdsWriter writer, object value)
		{
			try
			{
				WriteConverted(writer, value);
			}
			catch (Exception error) when (error is FormatException || error is InvalidCastException || error is OverflowException || error is ArgumentException)
			{
				throw new SqlError(245, string.Format(Inv, "Conversion failed when converting the value '{0}' to data type {1}.", value, SqlTypeName));
			}
		}

		private void WriteConverted(TdsWriter writer, object value)
		{
			if (value == null || value is DBNull)
			{
				if (IsPlp)
				{
					writer.WriteInt64(-1);
				}
				else if (IsShortLength)
				{
					writer.WriteUInt16(0xFFFF);
				}
				else
				{
					writer.WriteByte(0);
				}
				return;
			}
			switch (Code)
			{
				case 0x26:
					WriteLength(writer, ToInt64(value), MaxLength);
					break;
				case 0x68:
					WriteLength(writer, ToBoolean(value) ? 1 : 0, 1);
					break;
				case 0x6D:
					double number = value is string s ? double.Parse(s, NumberStyles.Float, Inv) : Convert.ToDouble(value, Inv);
					WriteLength(writer, MaxLength == 4 ? BitConverter.SingleToInt32Bits((float)number) : BitConverter.DoubleToInt64Bits(number), MaxLength);
					break;
				case 0x6E:
					long money = (long)decimal.Round(ToDecimal(value) * 10000m, MidpointRounding.AwayFromZero);
					WriteLength(writer, MaxLength == 4 ? money : ((money >> 32) & 0xFFFFFFFFL) | (money << 32), MaxLength);
					break;
				case 0x6F:
					DateTime moment = ToDateTime(value);
					long ticks300 = (long)Math.Round(moment.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
					long days = (moment.Date - Base1900).Days + ticks300 / (300L * 86400);
					WriteLength(writer, (days & 0xFFFFFFFFL) | ((ticks300 % (300L * 86400)) << 32), 8);
					break;
				case 0x6A: case 0x6C:
					SqlDecimal dec = new SqlDecimal(ToDecimal(value));
					dec = SqlDecimal.AdjustScale(dec, Scale - dec.Scale, true);
					// The value length is always 17 here, matching the fixed 17 sent in TYPE_INFO,
					// where SQL Server uses the shortest length that fits the precision.
					writer.WriteByte(17);
					writer.WriteByte(dec.IsPositive ? (byte)1 : (byte)0);
					foreach (int part in dec.Data)
					{
						writer.WriteInt32(part);
					}
					break;
				case 0x24:
					writer.WriteByte(16);
					writer.WriteBytes(ToGuid(value).ToByteArray());
					break;
				case 0x28:
					WriteLength(writer, (ToDateTime(value).Date - DateTime.MinValue).Days, 3);
					break;
				case 0x2A:
					DateTime when = ToDateTime(value);
					int timeBytes = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
					writer.WriteByte((byte)(timeBytes + 3));
					WriteBytes(writer, when.TimeOfDay.Ticks / (long)Math.Pow(10, 7 - Scale), timeBytes);
					WriteBytes(writer, (when.Date - DateTime.MinValue).Days, 3);
					break;
				default:
					// Non-Unicode text is encoded as Latin-1 regardless of collation, unlike SQL
					// Server, which uses the collation's code page.
					byte[] bytes = !IsChar ? ToBinary(value) : IsUnicode ? Encoding.Unicode.GetBytes(ToText(value)) : Encoding.Latin1.GetBytes(ToText(value));
					if (IsPlp)
					{
						writer.WriteInt64(bytes.Length);
						if (bytes.Length > 0)
						{
							writer.WriteInt32(bytes.Length);
							writer.WriteBytes(bytes);
						}
						writer.WriteInt32(0);
						break;
					}
					int count = Math.Min(bytes.Length, IsUnicode ? MaxLength & ~1 : MaxLength);
					writer.WriteUInt16(count);
					writer.WriteBytes(bytes, 0, count);
					break;
			}
		}

		/// <summary>A length byte (none for a NOT NULL column but a date: SqlClient reads those fixed-length), then the low bytes of value, little-endian.</summary>
		private void WriteLength(TdsWriter writer, long value, int count)
		{
			if (!NotNull || Code == 0x28)
				writer.WriteByte((byte)count);
			WriteBytes(writer, value, count);
		}

		private static void WriteBytes(TdsWriter writer, long value, int count)
		{
			for (int i = 0; i < count; i++)
			{
				writer.WriteByte((byte)(value >> (8 * i)));
			}
		}

		// ---- Converting the engine's values (long, double, string, ...) to the column's type ----

		private static long ToInt64(object value)
		{
			if (value is string s)
			{
				long parsed;
				return long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out parsed) ? parsed : (long)decimal.Parse(s, NumberStyles.Float, Inv);
			}
			return value is bool b ? (b ? 1 : 0) : Convert.ToInt64(value, Inv);
		}

		private static decimal ToDecimal(object value)
		{
			return value is string s ? decimal.Parse(s.Trim(), NumberStyles.Float, Inv) : Convert.ToDecimal(value, Inv);
		}

		private static bool ToBoolean(object value)
		{
			if (value is string s)
			{
				s = s.Trim();
				return s == "1" || (s != "0" && bool.Parse(s));
			}
			return Convert.ToDouble(value, Inv) != 0;
		}

		private static DateTime ToDateTime(object value)
		{
			return value is string s ? DateTime.Parse(s.Trim(), Inv) : Convert.ToDateTime(value, Inv);
		}

		private static Guid ToGuid(object value)
		{
			return value is Guid g ? g : value is byte[] b ? new Guid(b) : Guid.Parse(Convert.ToString(value, Inv).Trim());
		}

		private static string ToText(object value)
		{
			switch (value)
			{
				case DateTime d: return d.ToString(d.TimeOfDay.Ticks == 0 ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fff", Inv);
				case double f: return f.ToString("R", Inv);
				case bool b: return b ? "1" : "0";
				case Guid g: return g.ToString("D").ToUpperInvariant();
				case byte[] bytes: return "0x" + Convert.ToHexString(bytes);
				default: return Convert.ToString(value, Inv);
			}
		}

		private static byte[] ToBinary(object value)
		{
			return value is byte[] b ? b : value is Guid g ? g.ToByteArray() : Encoding.UTF8.GetBytes(ToText(value));
		}
	}
}
