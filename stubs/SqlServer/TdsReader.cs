// Part of the SQL Server stand-in (not the real server): reads the fields of one TDS request message.
using System;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>Little-endian reader over a request message (the packets' payloads joined).</summary>
	public sealed class TdsReader
	{
		private readonly byte[] data;
		private int position;

		public TdsReader(byte[] data)
		{
			this.data = data;
		}

		public int Position { get { return position; } set { position = value; } }
		public int Remaining { get { return data.Length - position; } }

		private void Need(int count)
		{
			if (count < 0 || position + count > data.Length)
			{
				throw new InvalidOperationException("Malformed TDS request: read past its end.");
			}
		}

		public byte ReadByte()
		{
			Need(1);
			return data[position++];
		}

		public byte PeekByte()
		{
			Need(1);
			return data[position];
		}

		public byte[] ReadBytes(int count)
		{
			Need(count);
			byte[] result = new byte[count];
			Buffer.BlockCopy(data, position, result, 0, count);
			position += count;
			return result;
		}

		public ushort ReadUInt16()
		{
			Need(2);
			ushort value = (ushort)(data[position] | (data[position + 1] << 8));
			position += 2;
			return value;
		}

		public uint ReadUInt32()
		{
			Need(4);
			uint value = (uint)(data[position] | (data[position + 1] << 8) | (data[position + 2] << 16) | (data[position + 3] << 24));
			position += 4;
			return value;
		}

		public int ReadInt32()
		{
			return (int)ReadUInt32();
		}

		public long ReadInt64()
		{
			uint low = ReadUInt32();
			uint high = ReadUInt32();
			return (long)(((ulong)high << 32) | low);
		}

		public string ReadUnicode(int chars)
		{
			Need(chars * 2);
			string value = Encoding.Unicode.GetString(data, position, chars * 2);
			position += chars * 2;
			return value;
		}

		/// <summary>B_VARCHAR: a byte character count, then UTF-16.</summary>
		public string ReadBVarChar()
		{
			return ReadUnicode(ReadByte());
		}

		/// <summary>Skips ALL_HEADERS (its total length counts itself).</summary>
		public void SkipAllHeaders()
		{
			uint total = ReadUInt32();
			if (total < 4)
			{
				throw new InvalidOperationException("Malformed TDS request: bad ALL_HEADERS.");
			}
			Need((int)total - 4);
			position += (int)total - 4;
		}
	}
}
