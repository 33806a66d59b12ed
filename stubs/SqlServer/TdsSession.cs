// Part of the SQL Server stand-in (not the real server): one client connection speaking TDS 7.4 to SqlClient.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
	/// <summary>Reads a client's requests (PRELOGIN, LOGIN7, SQL batch, RPC, transaction manager, attention) and answers with TDS tokens.</summary>
	public sealed class TdsSession
	{
		private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
		private const int DoneError = 0x02, DoneCount = 0x10;
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private static long lastDescriptor;

		private readonly TcpClient client;
		private readonly Stream stream;
		private readonly string sqliteFile;
		private readonly int spid;
		private readonly TdsWriter writer = new TdsWriter();
		private Engine engine;
		private int packetSize = 4096;
		private long descriptor;

		public TdsSession(TcpClient client, string sqliteFile, int spid)
		{
			this.client = client;
			this.sqliteFile = sqliteFile;
			this.spid = spid;
			client.NoDelay = true;
			stream = client.GetStream();
		}

		/// <summary>Serves the connection until the client leaves or Close() is called; then disposes the engine.</summary>
		public void Run()
		{
			try
			{
				byte type, status;
				byte[] message;
				while ((message = ReadMessage(out type, out status)) != null && Handle(type, status, message))
				{
				}
			}
			catch (Exception error) when (error is IOException || error is SocketException || error is ObjectDisposedException)
			{
			}
			finally
			{
				Close();
				engine?.Dispose();
			}
		}

		public void Close()
		{
			client.Close();
		}

		private bool ReadExactly(byte[] buffer)
		{
			for (int done = 0, n; done < buffer.Length; done += n)
			{
				if ((n = stream.Read(buffer, done, buffer.Length - done)) <= 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>The payloads of packets up to the one marked end of message; null when the client left.</summary>
		private byte[] ReadMessage(out byte type, out byte status)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = status = 0;
			while (true)
			{
				if (!ReadExactly(header))
				{
					return null;
				}
				byte[] payload = new byte[Math.Max(((header[2] << 8) | header[3]) - 8, 0)];
				if (!ReadExactly(payload))
				{
					return null;
				}
				if (message.Length == 0)
				{
					type = header[0];
					status = header[1];
				}
				message.Write(payload, 0, payload.Length);
				if ((header[1] & 0x01) != 0)
				{
					return message.ToArray();
				}
			}
		}

		private bool Handle(byte type, byte status, byte[] message)
		{
			writer.Clear();
			switch (type)
			{
				case 0x12:
					// PRELOGIN reply: VERSION, ENCRYPTION 02 (not supported: no TLS), INSTOPT, THREADID (empty), MARS off.
					writer.WriteBytes(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
						16, 0, 0, 0, 0, 0, 2, 0, 0 });
					break;
				case 0x10:
					return Login(message);
				case 0x06:
					writer.WriteDone(Done, 0x20, 0, 0);
					break;
				case 0x01: case 0x03: case 0x0E:
					if (engine == null)
					{
						return false;
					}
					try
					{
						if ((status & 0x08) != 0)
						{
							descriptor = 0;
							engine.ResetSession();
						}
						TdsReader reader = new TdsReader(message);
						reader.SkipAllHeaders();
						if (type == 0x01)
						{
							WriteResults(engine.ExecuteBatch(reader.ReadUnicode(reader.Remaining / 2), new List<SqlParam>()), Done);
						}
						else if (type == 0x03)
						{
							while (reader.Remaining > 0)
							{
								HandleRpc(reader);
							}
						}
						else
						{
							HandleTransaction(reader);
						}
					}
					catch (Exception error)
					{
						WriteError(error, "");
						writer.WriteDone(Done, DoneError, 0, 0);
					}
					if (descriptor != 0 && !engine.InTransaction)
					{
						// The engine ended the client's transaction by itself (an error, T-SQL COMMIT/ROLLBACK): report it rolled back.
						TdsWriter change = new TdsWriter();
						WriteTransactionChange(change, 0x0A);
						writer.InsertBeforeLastDone(change);
					}
					if (!writer.HasDone)
					{
						writer.WriteDone(Done, 0, 0, 0);
					}
					break;
				default:
					return false;
			}
			writer.Send(stream, 0x04, packetSize, spid);
			return true;
		}

		/// <summary>
		/// The password and the requested database are never read, so any user is accepted and the
		/// session starts in the engine's database. SQL Server checks the login and honours the
		/// requested database. Here login fails only when the SQLite file cannot be opened.
		/// </summary>
		private bool Login(byte[] message)
		{
			TdsReader reader = new TdsReader(message);
			reader.Position = 8;
			int asked = (int)reader.ReadUInt32();
			reader.Position = 40;
			int userOffset = reader.ReadUInt16();
			int userLength = reader.ReadUInt16();
			reader.Position = userOffset;
			string user = reader.ReadUnicode(userLength);
			try
			{
				engine = new Engine(sqliteFile);
			}
			catch (Exception error)
			{
				Console.Error.WriteLine("SQL Server stand-in: cannot open " + sqliteFile + ": " + error.Message);
				WriteError(new SqlError(18456, "Login failed for user '" + user + "'.", 14), "");
				writer.WriteDone(Done, DoneError, 0, 0);
				writer.Send(stream, 0x04, packetSize, spid);
				return false;
			}
			int size = asked < 512 || asked > 32767 ? 4096 : asked;
			WriteEnvChange(1, engine.DatabaseName, "master");
			writer.WriteByte(0xE3);
			int start = writer.BeginLength16();
			writer.WriteByte(7);
			writer.WriteByte(5);
			writer.WriteBytes(Collation);
			writer.WriteByte(0);
			writer.EndLength16(start);
			writer.WriteByte(0xAD);
			start = writer.BeginLength16();
			// TDS 7.4 is acknowledged whatever version the client asked for, where SQL Server
			// would acknowledge an older client's lower version.
			writer.WriteBytes(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
			writer.WriteBVarChar("Microsoft SQL Server");
			writer.WriteBytes(new byte[] { 16, 0, 0, 0 });
			writer.EndLength16(start);
			WriteEnvChange(4, size.ToString(CultureInfo.InvariantCulture), "4096");
			writer.WriteDone(Done, 0, 0, 0);
			writer.Send(stream, 0x04, packetSize, spid);
			packetSize = size;
			return true;
		}

		private void WriteEnvChange(byte kind, string newValue, string oldValue)
		{
			writer.WriteByte(0xE3);
			int start = writer.BeginLength16();
			writer.WriteByte(kind);
			writer.WriteBVarChar(newValue);
			writer.WriteBVarChar(oldValue);
			writer.EndLength16(start);
		}

		/// <summary>One RPC of the request: sp_executesql (ProcID 10 or by name) or a stored procedure by name.</summary>
		private void HandleRpc(TdsReader reader)
		{
			int nameLength = reader.ReadUInt16();
			int procId = nameLength == 0xFFFF ? reader.ReadUInt16() : 0;
			string name = procId == 0 ? reader.ReadUnicode(nameLength).Trim() : "";
			// The RPC option flags, such as WITH RECOMPILE or no-metadata, are read and ignored.
			reader.ReadUInt16();
			List<SqlParam> parameters = new List<SqlParam>();
			List<TdsType> types = new List<TdsType>();
			while (reader.Remaining > 0)
			{
				if (reader.PeekByte() >= 0xFE)
				{
					reader.ReadByte();
					break;
				}
				string paramName = reader.ReadBVarChar();
				byte status = reader.ReadByte();
				TdsType type = TdsType.Read(reader);
				types.Add(type);
				parameters.Add(new SqlParam
				{
					Name = paramName.Length > 0 && paramName[0] != '@' ? "@" + paramName : paramName,
					Value = type.ReadValue(reader),
					IsOutput = (status & 0x01) != 0,
					SqlType = type.SqlTypeName,
					Length = type.DeclaredLength,
					Precision = type.Precision == 0 ? (byte)18 : type.Precision,
					Scale = type.Scale,
				});
			}
			foreach (string prefix in new[] { "[dbo].", "dbo." })
			{
				if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				{
					name = name.Substring(prefix.Length);
				}
			}
			name = name.Replace("[", "").Replace("]", "");
			bool executeSql = procId == 10 || name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
			List<StatementResult> results;
			int returnStatus = 0;
			try
			{
				if (executeSql)
				{
					if (parameters.Count == 0 || parameters[0].Value is DBNull)
					{
						throw new SqlError(201, "Procedure or function 'sp_executesql' expects parameter '@statement', which was not supplied.");
					}
					// The second parameter, the declaration list, is skipped unchecked, while SQL
					// Server validates the supplied values against it.
					results = engine.ExecuteBatch((string)parameters[0].Value, parameters.GetRange(Math.Min(2, parameters.Count), Math.Max(parameters.Count - 2, 0)));
				}
				else if (procId != 0)
				{
					// Only ProcID 10 is served. SQL Server also accepts other system procedure
					// ids, such as those of sp_prepare and sp_execute.
					throw new SqlError(2812, "The SQL Server stand-in does not support system procedure id " + procId + ".");
				}
				else
				{
					results = engine.ExecuteProcedure(name, parameters, out returnStatus);
				}
			}
			catch (Exception error)
			{
				WriteError(error, executeSql ? "" : name);
				writer.WriteDone(DoneProc, DoneError, 0, 0);
				return;
			}
			bool failed = WriteResults(results, DoneInProc);
			writer.WriteByte(0x79);
			writer.WriteInt32(returnStatus);
			for (int i = 0; i < parameters.Count; i++)
			{
				if (parameters[i].IsOutput)
				{
					// RETURNVALUE: ordinal, name, status 01 (output), user type, flags (nullable), the type as received, the value.
					writer.WriteByte(0xAC);
					writer.WriteUInt16(i);
					writer.WriteBVarChar(parameters[i].Name);
					writer.WriteByte(0x01);
					writer.WriteInt32(0);
					writer.WriteUInt16(0x0001);
					types[i].WriteTypeInfo(writer);
					types[i].WriteValue(writer, parameters[i].Value);
				}
			}
			writer.WriteDone(DoneProc, failed ? DoneError : 0, 0, 0);
		}

		/// <summary>Transaction manager request: 5 begin, 7 commit, 8 rollback, 9 save (savepoints go to the engine as T-SQL).</summary>
		private void HandleTransaction(TdsReader reader)
		{
			int request = reader.ReadUInt16();
			if (request == 5)
			{
				// The isolation-level byte of a begin request is read and ignored, unlike SQL
				// Server, which applies it.
				reader.ReadByte();
			}
			string name = reader.Remaining > 0 ? reader.ReadUnicode(reader.ReadByte() / 2) : "";
			bool beginAgain = (request == 7 || request == 8) && reader.Remaining > 0 && (reader.ReadByte() & 0x01) != 0;
			if (request == 9 || (request == 8 && name.Length > 0))
			{
				WriteResults(engine.ExecuteBatch((request == 9 ? "SAVE" : "ROLLBACK") + " TRANSACTION [" + name + "]", new List<SqlParam>()), Done);
				return;
			}
			if (request == 7)
			{
				engine.Commit();
				WriteTransactionChange(writer, 0x09);
			}
			else if (request == 8)
			{
				engine.Rollback();
				WriteTransactionChange(writer, 0x0A);
			}
			else if (request != 5)
			{
				// Distributed-transaction requests, such as enlist or promote, are rejected here,
				// though SQL Server supports them.
				throw new SqlError(8509, "The SQL Server stand-in does not support transaction manager request " + request + ".");
			}
			if (request == 5 || beginAgain)
			{
				engine.BeginTransaction();
				descriptor = Interlocked.Increment(ref lastDescriptor);
				WriteTransactionChange(writer, 0x08);
			}
		}

		/// <summary>ENVCHANGE 8 (begin: the new descriptor), 9 (commit) or 0A (rollback: the old descriptor).</summary>
		private void WriteTransactionChange(TdsWriter to, byte kind)
		{
			to.WriteByte(0xE3);
			int start = to.BeginLength16();
			to.WriteByte(kind);
			if (kind != 0x08)
			{
				to.WriteByte(0);
			}
			to.WriteByte(8);
			to.WriteInt64(descriptor);
			if (kind == 0x08)
			{
				to.WriteByte(0);
			}
			else
			{
				descriptor = 0;
			}
			to.EndLength16(start);
		}

		/// <summary>Each statement's result set, count or error, each closed by a DONE of the given kind; true if an error was written.</summary>
		private bool WriteResults(List<StatementResult> results, byte doneToken)
		{
			bool failed = false;
			foreach (StatementResult result in results ?? new List<StatementResult>())
			{
				if (result?.ResultSet != null && result.ResultSet.Columns.Count > 0)
				{
					int mark = writer.Length;
					try
					{
						WriteResultSet(result.ResultSet);
						writer.WriteDone(doneToken, DoneCount, 0xC1, result.ResultSet.Rows.Count);
					}
					catch (Exception error)
					{
						writer.Truncate(mark);
						WriteError(error, "");
						writer.WriteDone(doneToken, DoneError, 0, 0);
						return true;
					}
				}
				else if (result != null && result.RowCount >= 0)
				{
					writer.WriteDone(doneToken, DoneCount, 0xC5, result.RowCount);
				}
				if (result?.Error != null)
				{
					bool isError = result.Error.Class > 10;
					WriteError(result.Error, "");
					writer.WriteDone(doneToken, isError ? DoneError : 0, 0, 0);
					failed |= isError;
				}
			}
			return failed;
		}

		/// <summary>COLMETADATA, in browse mode TABNAME and COLINFO, then a ROW per row.</summary>
		private void WriteResultSet(ResultSet resultSet)
		{
			List<ResultColumn> columns = resultSet.Columns;
			bool browse = resultSet.BaseTables != null && resultSet.BaseTables.Count > 0;
			TdsType[] types = new TdsType[columns.Count];
			writer.WriteByte(0x81);
			writer.WriteUInt16(columns.Count);
			for (int i = 0; i < columns.Count; i++)
			{
				ResultColumn column = columns[i];
				types[i] = TdsType.ForColumn(column, resultSet.Rows, i);
				// Only NOT NULL key columns are marked not-null, and every other column is
				// reported nullable. SQL Server reports each column's own nullability.
				types[i].NotNull = column.IsKey && !column.Nullable;
				writer.WriteInt32(0);
				// Flags: nullable unless a NOT NULL key in browse mode; identity, or updatable (read/write in browse mode, unknown otherwise) unless an expression.
				writer.WriteUInt16((types[i].NotNull ? 0 : 0x0001) | (column.IsIdentity ? 0x10 : column.IsExpression ? 0 : browse && column.TableIndex > 0 ? 0x04 : 0x08));
				types[i].WriteTypeInfo(writer);
				writer.WriteBVarChar(column.Name ?? "");
			}
			if (browse)
			{
				writer.WriteByte(0xA4);
				int start = writer.BeginLength16();
				foreach (string table in resultSet.BaseTables)
				{
					string[] parts = (table ?? "").Replace("[", "").Replace("]", "").Split('.');
					writer.WriteByte((byte)parts.Length);
					foreach (string part in parts)
					{
						writer.WriteUsVarChar(part);
					}
				}
				writer.EndLength16(start);
				writer.WriteByte(0xA5);
				start = writer.BeginLength16();
				for (int i = 0; i < columns.Count; i++)
				{
					ResultColumn column = columns[i];
					bool renamed = !string.IsNullOrEmpty(column.BaseColumnName) && column.BaseColumnName != column.Name;
					writer.WriteByte((byte)(i + 1));
					writer.WriteByte((byte)(column.IsExpression ? 0 : column.TableIndex));
					writer.WriteByte((byte)((column.IsExpression ? 0x04 : 0) | (column.IsKey ? 0x08 : 0) | (column.IsHidden ? 0x10 : 0) | (renamed ? 0x20 : 0)));
					if (renamed)
					{
						writer.WriteBVarChar(column.BaseColumnName);
					}
				}
				writer.EndLength16(start);
			}
			foreach (object[] row in resultSet.Rows)
			{
				writer.WriteByte(0xD1);
				for (int i = 0; i < types.Length; i++)
				{
					types[i].WriteValue(writer, row != null && i < row.Length ? row[i] : DBNull.Value);
				}
			}
		}

		/// <summary>ERROR token; exceptions that are not SqlError become number 50000, class 16.</summary>
		private void WriteError(Exception error, string procName)
		{
			SqlError sqlError = error as SqlError;
			string message = error.Message ?? "";
			writer.WriteByte(0xAA);
			int start = writer.BeginLength16();
			writer.WriteInt32(sqlError != null ? sqlError.Number : 50000);
			// The state byte is always 1 here, where SQL Server reports the state of the error
			// raised.
			writer.WriteByte(1);
			writer.WriteByte(sqlError != null ? sqlError.Class : (byte)16);
			writer.WriteUsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message);
			writer.WriteBVarChar("SQLSTANDIN");
			writer.WriteBVarChar(procName);
			writer.WriteInt32(1);
			writer.EndLength16(start);
		}
	}
}
