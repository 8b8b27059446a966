// Stand-in for SQL Server, which can't be had here: a TDS 7.4 server on 127.0.0.1 that keeps each
// database named at login in its own SQLite file (<data folder>/<database>.sqlite, tables from
// schema.sql, built in). It speaks as much of the protocol as System.Data.SqlClient needs for the service's
// statements: PRELOGIN without encryption and MARS, LOGIN7, SQL batches and sp_executesql RPCs
// with int and nvarchar parameters; errors come back as ERROR tokens.
// Usage: SqlServer.exe [port, default 1433] [data folder, default "data"]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
			var dataFolder = args.Length > 1 ? args[1] : "data";
			Listen(port, dataFolder);
			Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {Path.GetFullPath(dataFolder)}");
			Thread.Sleep(Timeout.Infinite);
		}

		/// <summary>Accepts connections on a background thread, one thread a connection.</summary>
		public static TcpListener Listen(int port, string dataFolder)
		{
			Directory.CreateDirectory(dataFolder);
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					var client = listener.AcceptTcpClient();
					new Thread(() => new Session(client, dataFolder).Run()) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			return listener;
		}
	}

	internal class Session
	{
		private const byte TabularResult = 0x04;
		private static readonly string Schema =
			new StreamReader(typeof(Session).Assembly.GetManifestResourceStream("schema.sql")).ReadToEnd();
		private readonly TcpClient _client;
		private readonly Stream _stream;
		private readonly string _dataFolder;
		private SqliteConnection _db;
		private int _packetSize = 4096;
		private byte _packetId;

		public Session(TcpClient client, string dataFolder)
		{
			_client = client;
			_stream = client.GetStream();
			_dataFolder = dataFolder;
		}

		public void Run()
		{
			try
			{
				while (ReadMessage(out var type, out var payload))
				{
					switch (type)
					{
						case 0x12: Send(PreLoginResponse()); break;
						case 0x10: Send(Login(payload)); break;
						case 0x01: Send(Batch(payload)); break;
						case 0x03: Send(Rpc(payload)); break;
						case 0x06: Send(Done(0xFD, 0x20, 0, 0)); break;
						default: throw new NotSupportedException($"TDS packet type {type}");
					}
				}
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Connection closed: " + ex.Message);
			}
			finally
			{
				_db?.Dispose();
				_client.Close();
			}
		}

		private bool ReadMessage(out byte type, out byte[] payload)
		{
			var message = new MemoryStream();
			type = 0;
			payload = null;
			var header = new byte[8];
			byte status;
			do
			{
				if (!ReadExactly(header)) return false;
				type = header[0];
				status = header[1];
				var body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadExactly(body)) return false;
				message.Write(body, 0, body.Length);
			} while ((status & 0x01) == 0);
			payload = message.ToArray();
			return true;
		}

		private bool ReadExactly(byte[] buffer)
		{
			for (var read = 0; read < buffer.Length;)
			{
				var n = _stream.Read(buffer, read, buffer.Length - read);
				if (n == 0) return false;
				read += n;
			}
			return true;
		}

		/// <summary>Sends one message, split into packets no larger than the negotiated size.</summary>
		private void Send(byte[] payload)
		{
			var chunk = _packetSize - 8;
			for (var offset = 0; offset == 0 || offset < payload.Length; offset += chunk)
			{
				var length = Math.Min(chunk, payload.Length - offset);
				var last = offset + length >= payload.Length;
				var packet = new byte[length + 8];
				packet[0] = TabularResult;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((length + 8) >> 8);
				packet[3] = (byte)(length + 8);
				packet[6] = ++_packetId;
				Array.Copy(payload, offset, packet, 8, length);
				_stream.Write(packet, 0, packet.Length);
			}
			_stream.Flush();
		}

		private static byte[] PreLoginResponse()
		{
			// Options: VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS (off).
			var data = new List<byte[]>
			{
				new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0, 0, 0, 0 }, new byte[] { 0 }
			};
			var result = new List<byte>();
			var offset = data.Count * 5 + 1;
			for (var i = 0; i < data.Count; i++)
			{
				result.AddRange(new[] { (byte)i, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)data[i].Length });
				offset += data[i].Length;
			}
			result.Add(0xFF);
			data.ForEach(result.AddRange);
			return result.ToArray();
		}

		/// <summary>
		/// In this stub the login's user name and password are never read. A database named at
		/// login that has no file yet is created, with the schema applied. SQL Server checks the
		/// credentials and refuses to log in to a database that does not exist.
		/// </summary>
		private byte[] Login(byte[] payload)
		{
			_packetSize = Math.Max(512, BitConverter.ToInt32(payload, 8));
			var database = LoginString(payload, 68);
			if (string.IsNullOrEmpty(database)) database = "master";
			_db = new SqliteConnection("Data Source=" + Path.Combine(_dataFolder, database + ".sqlite"));
			_db.Open();
			using (var cmd = _db.CreateCommand())
			{
				cmd.CommandText = "PRAGMA busy_timeout = 5000;" + Schema;
				cmd.ExecuteNonQuery();
			}

			var tokens = new Tokens();
			tokens.EnvChange(1, database, "master");
			tokens.Byte(0xE3).UShort(8).Byte(7).Byte(5).Bytes(Tokens.Collation).Byte(0);
			var loginAck = new Tokens().Byte(1).Bytes(new byte[] { 0x74, 0, 0, 0x04 }).BVarchar("Microsoft SQL Server")
				.Bytes(new byte[] { 16, 0, 0, 0 }).ToArray();
			tokens.Byte(0xAD).UShort(loginAck.Length).Bytes(loginAck);
			tokens.EnvChange(4, _packetSize.ToString(), "4096");
			tokens.Bytes(Done(0xFD, 0, 0, 0));
			return tokens.ToArray();
		}

		private static string LoginString(byte[] payload, int position)
		{
			int offset = BitConverter.ToUInt16(payload, position), length = BitConverter.ToUInt16(payload, position + 2);
			return Encoding.Unicode.GetString(payload, offset, length * 2);
		}

		private byte[] Batch(byte[] payload)
		{
			var headers = BitConverter.ToInt32(payload, 0);
			var sql = Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
			var tokens = new Tokens();
			if (Execute(sql, new Dictionary<string, object>(), tokens, out var rows, out var select))
				tokens.Bytes(Done(0xFD, 0x10, select ? 0xC1 : 0xC5, rows));
			else
				tokens.Bytes(Done(0xFD, 0x02, 0, 0));
			return tokens.ToArray();
		}

		/// <summary>RPC: only sp_executesql (by ID 10 or by name), its parameters by name.</summary>
		private byte[] Rpc(byte[] payload)
		{
			var reader = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
			reader.BaseStream.Position = reader.ReadInt32();
			var nameLength = reader.ReadUInt16();
			var procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString() : new string(reader.ReadChars(nameLength));
			// Any other stored procedure throws here and ends the connection, whereas SQL Server
			// runs it.
			if (procedure != "10" && !procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("RPC " + procedure);
			reader.ReadUInt16();

			var values = new List<KeyValuePair<string, object>>();
			while (reader.BaseStream.Position < payload.Length)
			{
				var name = new string(reader.ReadChars(reader.ReadByte()));
				reader.ReadByte();
				values.Add(new KeyValuePair<string, object>(name, ReadParameterValue(reader)));
			}

			var parameters = new Dictionary<string, object>();
			for (var i = 2; i < values.Count; i++)
				parameters[values[i].Key.StartsWith("@") ? values[i].Key : "@" + values[i].Key] = values[i].Value;

			var tokens = new Tokens();
			if (Execute((string)values[0].Value, parameters, tokens, out var rows, out var select))
			{
				tokens.Bytes(Done(0xFF, 0x11, select ? 0xC1 : 0xC5, rows));
				tokens.Byte(0x79).Int(0);
				tokens.Bytes(Done(0xFE, 0, 0xE0, 0));
			}
			else
				tokens.Bytes(Done(0xFE, 0x02, 0xE0, 0));
			return tokens.ToArray();
		}

		private static object ReadParameterValue(BinaryReader reader)
		{
			var type = reader.ReadByte();
			switch (type)
			{
				case 0xE7: // NVARCHAR
				case 0xEF: // NCHAR
					var maxLength = reader.ReadUInt16();
					reader.ReadBytes(5);
					if (maxLength == 0xFFFF) throw new NotSupportedException("nvarchar(max) parameters");
					var length = reader.ReadUInt16();
					return length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
				case 0x26: // INTN
					reader.ReadByte();
					switch (reader.ReadByte())
					{
						case 0: return DBNull.Value;
						case 1: return (long)reader.ReadByte();
						case 2: return (long)reader.ReadInt16();
						case 4: return (long)reader.ReadInt32();
						default: return reader.ReadInt64();
					}
				default:
					throw new NotSupportedException($"parameter type 0x{type:X2}");
			}
		}

		/// <summary>
		/// Runs the statement on SQLite and writes COLMETADATA and ROW tokens for a result set, or an
		/// ERROR token when it fails. T-SQL's isnull( becomes SQLite's ifnull(.
		/// </summary>
		private bool Execute(string sql, Dictionary<string, object> parameters, Tokens tokens, out long rows, out bool select)
		{
			rows = 0;
			select = false;
			var result = new List<object[]>();
			string[] names;
			try
			{
				using (var cmd = _db.CreateCommand())
				{
					// Statements run as SQLite SQL, so T-SQL syntax that SQLite lacks, other than
					// isnull(, comes back as an ERROR token, where SQL Server would run the
					// statement.
					cmd.CommandText = System.Text.RegularExpressions.Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(",
						System.Text.RegularExpressions.RegexOptions.IgnoreCase);
					foreach (var parameter in parameters)
						cmd.Parameters.AddWithValue(parameter.Key, parameter.Value);
					using (var reader = cmd.ExecuteReader())
					{
						names = new string[reader.FieldCount];
						for (var i = 0; i < names.Length; i++) names[i] = reader.GetName(i);
						while (reader.Read())
						{
							var row = new object[names.Length];
							reader.GetValues(row);
							result.Add(row);
						}
						rows = names.Length > 0 ? result.Count : Math.Max(reader.RecordsAffected, 0);
					}
				}
			}
			catch (SqliteException ex)
			{
				var message = System.Text.RegularExpressions.Regex.Replace(ex.Message, @"\s+", " ");
				// Every failure is reported with one fixed error number, state and class plus
				// SQLite's message, whereas SQL Server sends each error's own number.
				var error = new Tokens().Int(50000).Byte(1).Byte(16).UsVarchar(message).BVarchar("SqlServerStandIn").BVarchar("")
					.Int(1).ToArray();
				tokens.Byte(0xAA).UShort(error.Length).Bytes(error);
				return false;
			}

			select = names.Length > 0;
			if (!select) return true;

			var types = new char[names.Length];
			tokens.Byte(0x81).UShort(names.Length);
			for (var i = 0; i < names.Length; i++)
			{
				// Column types are inferred from the returned values, not taken from the table
				// definitions as SQL Server does. A column that is NULL in every row, or a result
				// with no rows, is therefore sent as nvarchar, and a column holding both 1 and
				// 3000000000 is sent as bigint.
				types[i] = ColumnType(result, i);
				tokens.Int(0).UShort(0x01);
				switch (types[i])
				{
					case 'i': tokens.Byte(0x26).Byte(4); break;
					case 'l': tokens.Byte(0x26).Byte(8); break;
					case 'f': tokens.Byte(0x6D).Byte(8); break;
					case 'd': tokens.Byte(0x6F).Byte(8); break;
					default: tokens.Byte(0xE7).UShort(8000).Bytes(Tokens.Collation); break;
				}
				tokens.BVarchar(names[i]);
			}

			foreach (var row in result)
			{
				tokens.Byte(0xD1);
				for (var i = 0; i < names.Length; i++)
				{
					var value = row[i];
					if (value is DBNull || value == null)
					{
						if (types[i] == 's') tokens.UShort(0xFFFF); else tokens.Byte(0);
						continue;
					}
					switch (types[i])
					{
						case 'i': tokens.Byte(4).Int(Convert.ToInt32(value)); break;
						case 'l': tokens.Byte(8).Bytes(BitConverter.GetBytes(Convert.ToInt64(value))); break;
						case 'f': tokens.Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); break;
						case 'd':
							var date = (DateTime)value;
							tokens.Byte(8).Int((date.Date - new DateTime(1900, 1, 1)).Days)
								.Int((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
							break;
						default:
							var text = Encoding.Unicode.GetBytes(value is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(value));
							// A text value over 4000 characters ends the connection in this stub,
							// while SQL Server returns such values.
							if (text.Length > 8000) throw new NotSupportedException("text values over 4000 characters");
							tokens.UShort(text.Length).Bytes(text);
							break;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// i: int, l: bigint, f: float, d: datetime, s: nvarchar (text, blobs and NULL-only columns).
		/// </summary>
		private static char ColumnType(List<object[]> rows, int column)
		{
			var type = ' ';
			foreach (var row in rows)
			{
				var value = row[column];
				char current;
				if (value is DBNull || value == null) continue;
				if (value is long || value is int || value is short || value is byte || value is bool)
					current = Convert.ToInt64(value) is var n && n >= int.MinValue && n <= int.MaxValue ? 'i' : 'l';
				else if (value is double || value is float || value is decimal) current = 'f';
				else if (value is DateTime) current = 'd';
				else return 's';
				if (type == ' ' || (type == 'i' && current == 'l')) type = current;
				else if (type != current && !(type == 'l' && current == 'i')) return 's';
			}
			return type == ' ' ? 's' : type;
		}

		private static byte[] Done(byte token, int status, int command, long rows)
			=> new Tokens().Byte(token).UShort(status).UShort(command).Bytes(BitConverter.GetBytes(rows)).ToArray();
	}

	/// <summary>Little-endian token writer.</summary>
	internal class Tokens
	{
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private readonly MemoryStream _buffer = new MemoryStream();

		public Tokens Byte(int value) { _buffer.WriteByte((byte)value); return this; }

		public Tokens Bytes(byte[] value) { _buffer.Write(value, 0, value.Length); return this; }

		public Tokens UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));

		public Tokens Int(int value) => Bytes(BitConverter.GetBytes(value));

		public Tokens BVarchar(string value) => Byte(value.Length).Bytes(Encoding.Unicode.GetBytes(value));

		public Tokens UsVarchar(string value) => UShort(value.Length).Bytes(Encoding.Unicode.GetBytes(value));

		public Tokens EnvChange(int type, string newValue, string oldValue)
		{
			var data = new Tokens().Byte(type).BVarchar(newValue).BVarchar(oldValue).ToArray();
			return Byte(0xE3).UShort(data.Length).Bytes(data);
		}

		public byte[] ToArray() => _buffer.ToArray();
	}
}
