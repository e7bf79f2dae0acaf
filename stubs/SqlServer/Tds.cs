// Stand-in for the platform's database server, not a database engine: it speaks TDS 7.4 on
// 127.0.0.1 (PRELOGIN without encryption, LOGIN7, SQL batch, RPC) and hands each request to the
// Engine. Usage: SqlServer.exe PORT SEEDFILE
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			Engine engine = new Engine(port, args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.txt"));
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("SqlServer stand-in listening on 127.0.0.1," + port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => new Connection(engine, client).Run()) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>
	/// One client connection: reads TDS messages and answers them.
	/// </summary>
	public class Connection
	{
		private readonly Engine engine;
		private readonly TcpClient client;
		private readonly Stream stream;
		private Session session;

		public Connection(Engine engine, TcpClient client)
		{
			this.engine = engine;
			this.client = client;
			stream = client.GetStream();
		}

		public void Run()
		{
			try
			{
				int type;
				byte[] message;
				while ((message = ReadMessage(out type)) != null)
				{
					TokenWriter reply = new TokenWriter();
					switch (type)
					{
						case 0x12: PreLogin(reply); break;
						case 0x10: if (!Login(message, reply)) { Send(reply); return; } break;
						case 0x01: Batch(Encoding.Unicode.GetString(message, Headers(message), message.Length - Headers(message)), reply); break;
						case 0x03: Rpc(message, reply); break;
						case 0x06: reply.Done(0xFD, 0x20, 0); break;
						default: return;
					}
					Send(reply);
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				client.Close();
			}
		}

		private byte[] ReadMessage(out int type)
		{
			MemoryStream data = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			while (true)
			{
				if (!ReadFully(header, 8)) return null;
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(body, body.Length)) return null;
				data.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0) return data.ToArray();
			}
		}

		private bool ReadFully(byte[] buffer, int count)
		{
			for (int read = 0, n; read < count; read += n)
			{
				if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
			}
			return true;
		}

		private void Send(TokenWriter reply)
		{
			byte[] data = reply.ToArray();
			int offset = 0;
			byte id = 1;
			do
			{
				int size = Math.Min(4096 - 8, data.Length - offset);
				bool last = offset + size == data.Length;
				byte[] packet = new byte[size + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 1 : 0);
				packet[2] = (byte)((size + 8) >> 8);
				packet[3] = (byte)(size + 8);
				packet[6] = id++;
				Array.Copy(data, offset, packet, 8, size);
				stream.Write(packet, 0, packet.Length);
				offset += size;
			} while (offset < data.Length);
		}

		private static void PreLogin(TokenWriter reply)
		{
			// Options: version, encryption (not supported), instance, thread id, MARS.
			byte[][] values = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
			int offset = values.Length * 5 + 1;
			for (int i = 0; i < values.Length; i++)
			{
				reply.Byte(i).Byte(offset >> 8).Byte(offset).Byte(0).Byte(values[i].Length);
				offset += values[i].Length;
			}
			reply.Byte(0xFF);
			foreach (byte[] value in values) reply.Bytes(value);
		}

		private bool Login(byte[] m, TokenWriter reply)
		{
			Func<int, string> field = at => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
			byte[] password = new byte[BitConverter.ToUInt16(m, 46) * 2];
			for (int i = 0; i < password.Length; i++)
			{
				int b = m[BitConverter.ToUInt16(m, 44) + i] ^ 0xA5;
				password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
			}
			try
			{
				session = engine.Login(field(40), Encoding.Unicode.GetString(password), field(68));
			}
			catch (SqlError error)
			{
				reply.Error(error).Done(0xFD, 0x02, 0);
				return false;
			}
			TokenWriter ack = new TokenWriter().Byte(1).Bytes(new byte[] { 0x74, 0, 0, 4 }).BVarChar("Brareza SQL stand-in").Bytes(new byte[] { 11, 0, 0, 1 });
			reply.Byte(0xAD).UShort(ack.Length).Bytes(ack.ToArray());
			reply.EnvChange(1, Encoding.Unicode.GetBytes(session.Database), true);
			reply.EnvChange(7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, false);
			reply.EnvChange(4, Encoding.Unicode.GetBytes("4096"), true);
			reply.Done(0xFD, 0, 0);
			return true;
		}

		private static int Headers(byte[] m)
		{
			return BitConverter.ToInt32(m, 0);
		}

		private void Batch(string sql, TokenWriter reply)
		{
			try
			{
				foreach (Result result in engine.Run(session, sql, null))
				{
					reply.Result(result, 0xFD);
				}
				reply.Done(0xFD, 0, 0);
			}
			catch (SqlError error)
			{
				reply.Error(error).Done(0xFD, 0x02, 0);
			}
		}

		private void Rpc(byte[] m, TokenWriter reply)
		{
			int at = Headers(m);
			int length = BitConverter.ToUInt16(m, at);
			// A procedure sent by number becomes the name '#' plus that number, which only a
			// procedure of that name would match, whereas SQL Server runs its built-in procedures
			// such as sp_executesql by number.
			string name = length == 0xFFFF ? "#" + BitConverter.ToUInt16(m, at + 2) : Encoding.Unicode.GetString(m, at + 2, length * 2);
			at += 2 + (length == 0xFFFF ? 2 : length * 2) + 2;
			Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				while (at < m.Length)
				{
					string parameter = Encoding.Unicode.GetString(m, at + 1, m[at] * 2);
					at += 1 + m[at] * 2 + 1;
					parameters[parameter] = ReadValue(m, ref at);
				}
				foreach (Result result in engine.Call(session, name.Trim(), parameters))
				{
					reply.Result(result, 0xFF);
				}
				reply.Byte(0x79).Int(0).Done(0xFE, 0, 0);
			}
			catch (SqlError error)
			{
				reply.Error(error).Done(0xFE, 0x02, 0);
			}
		}

		/// <summary>
		/// Reads a parameter's type and value: NVARCHAR up to 4000 characters, INT, or NULL.
		/// </summary>
		private static string ReadValue(byte[] m, ref int at)
		{
			byte type = m[at++];
			// An NVARCHAR(MAX) parameter, sent with the 0xFFFF length, falls through to the
			// unsupported-type error.
			if (type == 0xE7 && BitConverter.ToUInt16(m, at) != 0xFFFF)
			{
				int size = BitConverter.ToUInt16(m, at + 7);
				at += 9 + (size == 0xFFFF ? 0 : size);
				return size == 0xFFFF ? null : Encoding.Unicode.GetString(m, at - size, size);
			}
			if (type == 0x26)
			{
				int size = m[at + 1];
				at += 2 + size;
				return size == 0 ? null : size == 8 ? BitConverter.ToInt64(m, at - 8).ToString() : size == 4 ? BitConverter.ToInt32(m, at - 4).ToString() : size == 2 ? BitConverter.ToInt16(m, at - 2).ToString() : m[at - 1].ToString();
			}
			if (type == 0x38)
			{
				at += 4;
				return BitConverter.ToInt32(m, at - 4).ToString();
			}
			throw new SqlError(8016, "The parameter type 0x" + type.ToString("X2") + " is not supported.");
		}
	}

	/// <summary>
	/// Builds the tokens of a reply.
	/// </summary>
	public class TokenWriter
	{
		private readonly MemoryStream data = new MemoryStream();

		public int Length { get { return (int)data.Length; } }

		public byte[] ToArray() { return data.ToArray(); }

		public TokenWriter Byte(int value) { data.WriteByte((byte)value); return this; }

		public TokenWriter Bytes(byte[] value) { data.Write(value, 0, value.Length); return this; }

		public TokenWriter UShort(int value) { return Bytes(BitConverter.GetBytes((ushort)value)); }

		public TokenWriter Int(int value) { return Bytes(BitConverter.GetBytes(value)); }

		public TokenWriter BVarChar(string value) { return Byte(value.Length).Bytes(Encoding.Unicode.GetBytes(value)); }

		public TokenWriter EnvChange(int type, byte[] value, bool text)
		{
			Byte(0xE3).UShort(3 + value.Length).Byte(type).Byte(text ? value.Length / 2 : value.Length).Bytes(value);
			return Byte(0);
		}

		public TokenWriter Done(int token, int status, long rows)
		{
			return Byte(token).UShort(status).UShort(0xC1).Bytes(BitConverter.GetBytes(rows));
		}

		public TokenWriter Error(SqlError error)
		{
			TokenWriter body = new TokenWriter().Int(error.Number).Byte(1).Byte(16)
				.UShort(error.Message.Length).Bytes(Encoding.Unicode.GetBytes(error.Message)).BVarChar("127.0.0.1").BVarChar("").Int(1);
			return Byte(0xAA).UShort(body.Length).Bytes(body.ToArray());
		}

		/// <summary>
		/// Writes a result as NVARCHAR columns and rows, closed by a done token with its count.
		/// </summary>
		public TokenWriter Result(Result result, int doneToken)
		{
			// Every column is described as NVARCHAR(4000) whatever its data, so clients read
			// numbers back as strings, unlike SQL Server, which sends each column's own type.
			Byte(0x81).UShort(result.Columns.Length);
			foreach (string column in result.Columns)
			{
				Int(0).UShort(1).Byte(0xE7).UShort(8000).Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }).BVarChar(column);
			}
			foreach (string[] row in result.Rows)
			{
				Byte(0xD1);
				foreach (string value in row)
				{
					if (value == null) UShort(0xFFFF);
					else UShort(value.Length * 2).Bytes(Encoding.Unicode.GetBytes(value));
				}
			}
			return Done(doneToken, 0x11, result.Rows.Count);
		}
	}
}
