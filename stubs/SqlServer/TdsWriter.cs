// Part of the SQL Server stand-in (not the real server): builds a TDS reply in memory, then sends it in packets.
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>A growing little-endian byte buffer for TDS tokens.</summary>
	public sealed class TdsWriter
	{
		private byte[] buffer = new byte[4096];
		private int length;
		private int lastDoneStatus = -1;

		public int Length { get { return length; } }

		public void Clear()
		{
			length = 0;
			lastDoneStatus = -1;
		}

		/// <summary>Drops what was written after newLength (a result set that could not be encoded).</summary>
		public void Truncate(int newLength)
		{
			length = newLength;
			if (lastDoneStatus >= newLength)
			{
				lastDoneStatus = -1;
			}
		}

		private void Ensure(int more)
		{
			if (length + more > buffer.Length)
			{
				Array.Resize(ref buffer, Math.Max(buffer.Length * 2, length + more));
			}
		}

		public void WriteByte(byte value)
		{
			Ensure(1);
			buffer[length++] = value;
		}

		public void WriteBytes(byte[] value)
		{
			WriteBytes(value, 0, value.Length);
		}

		public void WriteBytes(byte[] value, int offset, int count)
		{
			Ensure(count);
			Buffer.BlockCopy(value, offset, buffer, length, count);
			length += count;
		}

		public void WriteUInt16(int value)
		{
			Ensure(2);
			buffer[length++] = (byte)value;
			buffer[length++] = (byte)(value >> 8);
		}

		public void WriteInt32(int value)
		{
			Ensure(4);
			for (int i = 0; i < 4; i++)
			{
				buffer[length++] = (byte)(value >> (8 * i));
			}
		}

		public void WriteInt64(long value)
		{
			Ensure(8);
			for (int i = 0; i < 8; i++)
			{
				buffer[length++] = (byte)(value >> (8 * i));
			}
		}

		/// <summary>UTF-16 text without a length.</summary>
		public void WriteUnicode(string value)
		{
			WriteBytes(Encoding.Unicode.GetBytes(value ?? ""));
		}

		/// <summary>B_VARCHAR: a byte character count, then UTF-16.</summary>
		public void WriteBVarChar(string value)
		{
			value = value ?? "";
			if (value.Length > 255)
			{
				value = value.Substring(0, 255);
			}
			WriteByte((byte)value.Length);
			WriteUnicode(value);
		}

		/// <summary>US_VARCHAR: a 16-bit character count, then UTF-16.</summary>
		public void WriteUsVarChar(string value)
		{
			value = value ?? "";
			if (value.Length > 65535)
			{
				value = value.Substring(0, 65535);
			}
			WriteUInt16(value.Length);
			WriteUnicode(value);
		}

		/// <summary>Reserves a 16-bit length; EndLength16 fills it with the bytes written since.</summary>
		public int BeginLength16()
		{
			WriteUInt16(0);
			return length;
		}

		public void EndLength16(int start)
		{
			int size = length - start;
			buffer[start - 2] = (byte)size;
			buffer[start - 1] = (byte)(size >> 8);
		}

		/// <summary>DONE (FD), DONEPROC (FE) or DONEINPROC (FF); marks the previous DONE of this reply "more".</summary>
		public void WriteDone(byte token, int status, int curCmd, long count)
		{
			if (lastDoneStatus >= 0)
			{
				buffer[lastDoneStatus] |= 0x01;
			}
			WriteByte(token);
			lastDoneStatus = length;
			WriteUInt16(status);
			WriteUInt16(curCmd);
			WriteInt64(count);
		}

		public bool HasDone { get { return lastDoneStatus >= 0; } }

		/// <summary>Puts tokens just before the last DONE (or at the end when there is none yet).</summary>
		public void InsertBeforeLastDone(TdsWriter tokens)
		{
			if (lastDoneStatus < 0)
			{
				WriteBytes(tokens.buffer, 0, tokens.length);
				return;
			}
			int at = lastDoneStatus - 1;
			Ensure(tokens.length);
			Buffer.BlockCopy(buffer, at, buffer, at + tokens.length, length - at);
			Buffer.BlockCopy(tokens.buffer, 0, buffer, at, tokens.length);
			length += tokens.length;
			lastDoneStatus += tokens.length;
		}

		/// <summary>Sends the buffer as one message of packets no larger than packetSize.</summary>
		public void Send(Stream stream, byte type, int packetSize, int spid)
		{
			int chunk = packetSize - 8;
			int offset = 0;
			byte packetId = 1;
			byte[] packet = new byte[packetSize];
			do
			{
				int n = Math.Min(chunk, length - offset);
				bool last = offset + n >= length;
				packet[0] = type;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((n + 8) >> 8);
				packet[3] = (byte)(n + 8);
				packet[4] = (byte)(spid >> 8);
				packet[5] = (byte)spid;
				packet[6] = packetId++;
				packet[7] = 0;
				Buffer.BlockCopy(buffer, offset, packet, 8, n);
				stream.Write(packet, 0, n + 8);
				offset += n;
			}
			while (offset < length);
			stream.Flush();
		}
	}
}
