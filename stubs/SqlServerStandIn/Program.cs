// A stand-in for Microsoft SQL Server, which these machines lack, so that QASharp runs and is
// tested here. It answers System.Data.SqlClient over TDS 7.4 on 127.0.0.1 (no encryption, SQL
// logins only) and keeps each database as one SQLite file, <name>.db, in its data folder; every
// batch runs on SQLite. Beside plain SQL it answers only what QASharp sends: sp_helpdb,
// sp_stored_procedures, sp_helptext, sp_executesql, INFORMATION_SCHEMA.TABLES, CREATE PROCEDURE,
// CREATE DATABASE and the browse-mode key information that SqlCommandBuilder asks for.
// Usage: SqlServerStandIn <port> <data folder> <login> <password>
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	class Program
	{
		static void Main(string[] args)
		{
			string folder = Path.GetFullPath(args[1]);
			Directory.CreateDirectory(folder);
			Session.CreateDatabase(Path.Combine(folder, "master.db"));
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0] + ", data in " + folder);
			while (true)
			{
				Session session = new Session(listener.AcceptTcpClient(), folder, args[2], args[3]);
				new Thread(session.Run) { IsBackground = true }.Start();
			}
		}
	}

	/// <summary>An error that goes back to the client as an ERROR token.</summary>
	class ServerError : Exception
	{
		public int Number;
		public byte Class;
		public ServerError(int number, byte severity, string message) : base(message)
		{
			Number = number;
			Class = severity;
		}
	}

	/// <summary>One client connection: its TDS messages and its open database.</summary>
	class Session
	{
		const string ProcTable = "__procedures";
		const string InformationSchemaTables = "(select name as TABLE_NAME, case type when 'view' then 'VIEW' else 'BASE TABLE' end as TABLE_TYPE from sqlite_master where type in ('table', 'view') and name not like 'sqlite%' and name <> '" + ProcTable + "')";
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		readonly TcpClient client;
		readonly NetworkStream stream;
		readonly string folder, login, password;
		SqliteConnection db;
		string dbName;
		MemoryStream output = new MemoryStream();
		bool inProc;

		public Session(TcpClient client, string folder, string login, string password)
		{
			this.client = client;
			this.stream = client.GetStream();
			this.folder = folder;
			this.login = login;
			this.password = password;
		}

		public static void CreateDatabase(string path)
		{
			using (SqliteConnection c = new SqliteConnection("Data Source=" + path))
			{
				c.Open();
				using (SqliteCommand cmd = c.CreateCommand())
				{
					cmd.CommandText = "create table if not exists " + ProcTable + " (name text primary key, definition text)";
					cmd.ExecuteNonQuery();
				}
			}
		}

		public void Run()
		{
			try
			{
				byte type;
				byte[] message;
				while ((message = ReadMessage(out type)) != null)
				{
					output.SetLength(0);
					bool keep = true;
					switch (type)
					{
						case 0x12: PreLogin(); break;
						case 0x10: keep = Login(message); break;
						case 0x01: Batch(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message))); break;
						case 0x03: Rpc(message); break;
						case 0x06: Done(0xFD, 0x20, 0, -1); break;
						default: keep = false; break;
					}
					Send(0x04, output.ToArray());
					if (!keep)
						break;
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				if (db != null)
					db.Dispose();
				client.Close();
			}
		}

		#region Packets

		byte[] ReadMessage(out byte type)
		{
			MemoryStream message = new MemoryStream();
			type = 0;
			while (true)
			{
				byte[] header = ReadExact(8);
				if (header == null)
					return null;
				type = header[0];
				byte[] body = ReadExact(((header[2] << 8) | header[3]) - 8);
				if (body == null)
					return null;
				message.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0)
					return message.ToArray();
			}
		}

		byte[] ReadExact(int count)
		{
			byte[] buffer = new byte[count];
			for (int read = 0, n; read < count; read += n)
				if ((n = stream.Read(buffer, read, count - read)) == 0)
					return null;
			return buffer;
		}

		void Send(byte type, byte[] data)
		{
			const int size = 4096 - 8;
			int offset = 0;
			byte packet = 1;
			do
			{
				int n = Math.Min(size, data.Length - offset);
				bool last = offset + n == data.Length;
				byte[] header = { type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packet++, 0 };
				stream.Write(header, 0, 8);
				stream.Write(data, offset, n);
				offset += n;
			} while (offset < data.Length);
		}

		static int SkipHeaders(byte[] message)
		{
			// ALL_HEADERS: its first DWORD is its whole length.
			return BitConverter.ToInt32(message, 0);
		}

		#endregion

		#region Login

		void PreLogin()
		{
			// VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then their data.
			Bytes(0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF);
			Bytes(15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00);
		}

		bool Login(byte[] m)
		{
			string user = LoginString(m, 40, false);
			string pwd = LoginString(m, 44, true);
			string database = LoginString(m, 68, false);
			if (database == "")
				database = "master";
			try
			{
				// Windows authentication (bit 0x80 of OptionFlags2) is always refused here, while
				// SQL Server accepts it, so QASharp's Windows authentication option cannot connect
				// to this server.
				if ((m[25] & 0x80) != 0)
					throw new ServerError(18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
				// Only the single login and password from the command line are accepted, not a set
				// of server logins as SQL Server keeps.
				if (user != login || pwd != password)
					throw new ServerError(18456, 14, "Login failed for user '" + user + "'.");
				Use(database);
			}
			catch (ServerError e)
			{
				Error(e);
				Done(0xFD, 0x02, 0, -1);
				return false;
			}
			Token(0xE3, () => { Byte(1); BVarChar(database); BVarChar("master"); });
			Token(0xE3, () => { Byte(7); Byte(5); Bytes(Collation); Byte(0); });
			Token(0xAD, () => { Byte(1); Bytes(0x74, 0x00, 0x00, 0x04); BVarChar("Microsoft SQL Server"); Bytes(15, 0, 0x07, 0xD0); });
			Done(0xFD, 0, 0, -1);
			return true;
		}

		static string LoginString(byte[] m, int field, bool password)
		{
			int offset = BitConverter.ToUInt16(m, field), length = BitConverter.ToUInt16(m, field + 2) * 2;
			byte[] text = new byte[length];
			Array.Copy(m, offset, text, 0, length);
			if (password)
				for (int i = 0; i < length; i++)
				{
					int b = text[i] ^ 0xA5;
					text[i] = (byte)((b << 4) | (b >> 4));
				}
			return Encoding.Unicode.GetString(text);
		}

		void Use(string database)
		{
			string path = Path.Combine(folder, database + ".db");
			if (!File.Exists(path))
				throw new ServerError(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
			db = new SqliteConnection("Data Source=" + path);
			db.Open();
			dbName = database;
		}

		#endregion

		#region Requests

		void Batch(string text)
		{
			inProc = false;
			try
			{
				Match call = Regex.Match(text, @"^\s*(?:exec(?:ute)?\s+)?(sp_\w+)\s*;?\s*$", RegexOptions.IgnoreCase);
				Match proc = Regex.Match(text, @"^\s*create\s+proc(?:edure)?\s+(?:\[?dbo\]?\.)?\[?([^\]\s(;]+)", RegexOptions.IgnoreCase);
				Match database = Regex.Match(text, @"^\s*create\s+database\s+\[?(\w+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
				if (call.Success)
					Call(call.Groups[1].Value, new Dictionary<string, object>());
				else if (proc.Success)
					Run("insert into " + ProcTable + " (name, definition) values (@name, @text)", new Dictionary<string, object> { { "@name", proc.Groups[1].Value }, { "@text", text } });
				else if (database.Success)
				{
					// Only the bare CREATE DATABASE name form reaches here and makes an empty
					// SQLite file. Options that SQL Server takes, such as ON or COLLATE, miss the
					// pattern and go to SQLite as plain SQL.
					string path = Path.Combine(folder, database.Groups[1].Value + ".db");
					if (File.Exists(path))
						throw new ServerError(1801, 16, "Database '" + database.Groups[1].Value + "' already exists. Choose a different database name.");
					CreateDatabase(path);
				}
				else
					Run(text, new Dictionary<string, object>());
				Done(0xFD, 0, 0, -1);
			}
			catch (Exception e)
			{
				Error(e);
				Done(0xFD, 0x02, 0, -1);
			}
		}

		void Rpc(byte[] m)
		{
			inProc = true;
			int pos = SkipHeaders(m);
			string name;
			int nameLength = BitConverter.ToUInt16(m, pos);
			pos += 2;
			if (nameLength == 0xFFFF)
			{
				name = BitConverter.ToUInt16(m, pos) == 10 ? "sp_executesql" : "unknown";
				pos += 2;
			}
			else
			{
				name = Encoding.Unicode.GetString(m, pos, nameLength * 2);
				pos += nameLength * 2;
			}
			pos += 2;
			ushort status = 0;
			try
			{
				Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				while (pos < m.Length)
				{
					string parameter = Encoding.Unicode.GetString(m, pos + 1, m[pos] * 2);
					pos += 1 + m[pos] * 2 + 1;
					// sp_executesql's statement and declarations come unnamed, by position.
					parameters[parameter == "" ? "#" + parameters.Count : parameter] = ReadValue(m, ref pos);
				}
				Call(name, parameters);
			}
			catch (Exception e)
			{
				Error(e);
				status = 0x02;
			}
			Byte(0x79);
			Int(0);
			Done(0xFE, status, 0, -1);
		}

		void Call(string name, Dictionary<string, object> parameters)
		{
			switch (name.ToLowerInvariant())
			{
				case "sp_executesql":
					string statement = (string)parameters["#0"];
					parameters.Remove("#0");
					parameters.Remove("#1");
					Run(statement, parameters);
					break;
				case "sp_helpdb":
					List<object[]> rows = new List<object[]>();
					foreach (FileInfo file in new DirectoryInfo(folder).GetFiles("*.db").OrderBy(f => f.Name))
						rows.Add(new object[] { Path.GetFileNameWithoutExtension(file.Name), string.Format(CultureInfo.InvariantCulture, "{0,10:0.00} MB", file.Length / 1048576.0), "sa", (long)rows.Count + 1, file.CreationTime.ToString("MMM d yyyy", CultureInfo.InvariantCulture), "Status=ONLINE", 150L });
					Result(new[] { "name", "db_size", "owner", "dbid", "created", "status", "compatibility_level" }, rows, null, false, false);
					break;
				case "sp_stored_procedures":
					// Only three of SQL Server's columns come back, @sp_owner is ignored and every
					// name ends in ;1.
					Run("select @db as PROCEDURE_QUALIFIER, 'dbo' as PROCEDURE_OWNER, name || ';1' as PROCEDURE_NAME from " + ProcTable + " order by name", new Dictionary<string, object> { { "@db", dbName } });
					break;
				case "sp_helptext":
					string procName = Regex.Replace((string)parameters["@objname"], @"^(\[?dbo\]?\.)?\[?|\]$", "");
					object text;
					using (SqliteCommand cmd = Command("select definition from " + ProcTable + " where name = @name", new Dictionary<string, object> { { "@name", procName } }))
						text = cmd.ExecuteScalar();
					if (text == null)
						throw new ServerError(15009, 16, "The object '" + procName + "' does not exist in database '" + dbName + "' or is invalid for this operation.");
					List<object[]> lines = Regex.Matches((string)text, @"[^\n]*\n|[^\n]+$").Select(l => new object[] { l.Value }).ToList();
					Result(new[] { "Text" }, lines, null, false, false);
					break;
				default:
					throw new ServerError(2812, 16, "Could not find stored procedure '" + name + "'.");
			}
		}

		object ReadValue(byte[] m, ref int pos)
		{
			byte type = m[pos++];
			switch (type)
			{
				case 0x26: case 0x68: case 0x6D: // INTN, BITN, FLTN
					pos++;
					int length = m[pos++];
					pos += length;
					if (length == 0)
						return null;
					if (type == 0x6D)
						return length == 8 ? BitConverter.ToDouble(m, pos - 8) : BitConverter.ToSingle(m, pos - 4);
					long value = 0;
					for (int i = length - 1; i >= 0; i--)
						value = (value << 8) | m[pos - length + i];
					return length > 1 && length < 8 && (m[pos - 1] & 0x80) != 0 ? value - (1L << (8 * length)) : value;
				case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // (N)VARCHAR, (N)CHAR, VARBINARY, BINARY
					bool plp = BitConverter.ToUInt16(m, pos) == 0xFFFF;
					pos += type == 0xA5 || type == 0xAD ? 2 : 7;
					byte[] data;
					if (plp)
						data = ReadPlp(m, ref pos);
					else
					{
						int size = BitConverter.ToUInt16(m, pos);
						pos += 2;
						data = size == 0xFFFF ? null : m.Skip(pos).Take(size).ToArray();
						pos += data == null ? 0 : size;
					}
					return Decode(type, data);
				case 0x63: case 0x23: case 0x22: // NTEXT, TEXT, IMAGE
					pos += type == 0x22 ? 4 : 9;
					int longSize = BitConverter.ToInt32(m, pos);
					pos += 4;
					byte[] longData = longSize < 0 ? null : m.Skip(pos).Take(longSize).ToArray();
					pos += Math.Max(longSize, 0);
					return Decode(type, longData);
				default:
					throw new ServerError(8016, 16, "The parameter type 0x" + type.ToString("X2") + " is not supported by this stand-in.");
			}
		}

		static byte[] ReadPlp(byte[] m, ref int pos)
		{
			ulong total = BitConverter.ToUInt64(m, pos);
			pos += 8;
			if (total == ulong.MaxValue)
				return null;
			MemoryStream data = new MemoryStream();
			for (int chunk; (chunk = BitConverter.ToInt32(m, pos)) != 0; pos += chunk)
			{
				pos += 4;
				data.Write(m, pos, chunk);
			}
			pos += 4;
			return data.ToArray();
		}

		static object Decode(byte type, byte[] data)
		{
			if (data == null)
				return null;
			if (type == 0xE7 || type == 0xEF || type == 0x63)
				return Encoding.Unicode.GetString(data);
			if (type == 0xA7 || type == 0xAF || type == 0x23)
				return Encoding.Latin1.GetString(data);
			return data;
		}

		#endregion

		#region SQLite

		SqliteCommand Command(string sql, Dictionary<string, object> parameters)
		{
			SqliteCommand cmd = db.CreateCommand();
			cmd.CommandText = sql;
			foreach (KeyValuePair<string, object> p in parameters)
				cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
			return cmd;
		}

		/// <summary>
		/// Runs the SQL on the session's SQLite database and sends each result set. SqlClient's
		/// SET FMTONLY and SET NO_BROWSETABLE options are taken off the text: FMTONLY ON sends no
		/// rows, NO_BROWSETABLE ON sends the base tables and key columns after the column list.
		/// </summary>
		void Run(string sql, Dictionary<string, object> parameters)
		{
			bool fmtOnly = Regex.IsMatch(sql, @"\bFMTONLY\s+ON\b", RegexOptions.IgnoreCase);
			bool browse = Regex.IsMatch(sql, @"\bNO_BROWSETABLE\s+ON\b", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", "", RegexOptions.IgnoreCase);
			// The replacement gives only TABLE_NAME and TABLE_TYPE, where SQL Server's view also
			// has TABLE_CATALOG and TABLE_SCHEMA.
			sql = Regex.Replace(sql, @"\bINFORMATION_SCHEMA\.TABLES\b", InformationSchemaTables, RegexOptions.IgnoreCase);
			if (sql.Trim() == "")
				return;
			using (SqliteCommand cmd = Command(sql, parameters))
			using (SqliteDataReader reader = cmd.ExecuteReader())
			{
				do
				{
					if (reader.FieldCount == 0)
						continue;
					DataTable schema = reader.GetSchemaTable();
					string[] names = new string[reader.FieldCount];
					for (int i = 0; i < names.Length; i++)
						names[i] = reader.GetName(i);
					List<object[]> rows = new List<object[]>();
					while (reader.Read())
					{
						object[] row = new object[names.Length];
						reader.GetValues(row);
						rows.Add(row);
					}
					Result(names, rows, schema, browse, fmtOnly);
				} while (reader.NextResult());
				if (reader.RecordsAffected >= 0)
					Done(inProc ? (byte)0xFF : (byte)0xFD, 0x11, 0, reader.RecordsAffected);
			}
		}

		#endregion

		#region Tokens

		/// <summary>
		/// Sends a result set as COLMETADATA, [TABNAME, COLINFO,] ROW tokens and a DONE. Each column
		/// is a bigint, float, nvarchar or varbinary, by its declared type or else by its values.
		/// </summary>
		void Result(string[] names, List<object[]> rows, DataTable schema, bool browse, bool fmtOnly)
		{
			char[] kinds = new char[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				string declared = schema == null ? "" : (schema.Rows[i]["DataTypeName"] as string ?? "").ToUpperInvariant();
				object sample = rows.Select(r => r[i]).FirstOrDefault(v => v != null && v != DBNull.Value);
				// Every column goes out as bigint, float, nvarchar or varbinary, so int and
				// count(*) arrive as long and varchar as nvarchar, unlike SQL Server, which sends
				// each column's own type.
				char kind = declared.Contains("INT") ? 'I' : Regex.IsMatch(declared, "CHAR|CLOB|TEXT") ? 'S' : declared.Contains("BLOB") ? 'B'
					: Regex.IsMatch(declared, "REAL|FLOA|DOUB") ? 'F' : sample is long ? 'I' : sample is double ? 'F' : sample is byte[] ? 'B' : 'S';
				Func<object, bool> fits = v => v == null || v == DBNull.Value || kind == 'S' || (kind == 'I' && v is long) || (kind == 'F' && (v is long || v is double)) || (kind == 'B' && v is byte[]);
				kinds[i] = rows.All(r => fits(r[i])) ? kind : 'S';
			}
			Byte(0x81);
			UShort(names.Length);
			for (int i = 0; i < names.Length; i++)
			{
				Int(0);
				// Every column is reported nullable and updatable whatever its definition, unlike
				// SQL Server.
				UShort(0x0009); // nullable, updatable (SqlClient reads the usUpdateable bits with mask 0x0B)
				switch (kinds[i])
				{
					case 'I': Bytes(0x26, 8); break;
					case 'F': Bytes(0x6D, 8); break;
					case 'B': Byte(0xA5); UShort(8000); break;
					default: Byte(0xE7); UShort(8000); Bytes(Collation); break;
				}
				BVarChar(names[i]);
			}
			if (browse)
				BrowseInfo(schema);
			foreach (object[] row in fmtOnly ? new List<object[]>() : rows)
			{
				Byte(0xD1);
				for (int i = 0; i < row.Length; i++)
				{
					object v = row[i] == DBNull.Value ? null : row[i];
					if (kinds[i] == 'I' || kinds[i] == 'F')
					{
						Byte(v == null ? 0 : 8);
						if (v != null)
							Bytes(kinds[i] == 'I' ? BitConverter.GetBytes((long)v) : BitConverter.GetBytes(Convert.ToDouble(v)));
					}
					else
					{
						byte[] data = v == null ? null : kinds[i] == 'B' ? (byte[])v : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
						UShort(data == null ? 0xFFFF : data.Length);
						if (data != null)
							Bytes(data);
					}
				}
			}
			Done(inProc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, fmtOnly ? 0 : rows.Count);
		}

		/// <summary>TABNAME lists the base tables, COLINFO ties each column to its table and key.</summary>
		void BrowseInfo(DataTable schema)
		{
			List<string> tables = schema.Rows.Cast<DataRow>().Select(r => r["BaseTableName"] as string).Where(t => !string.IsNullOrEmpty(t)).Distinct().ToList();
			Token(0xA4, () =>
			{
				foreach (string table in tables)
				{
					Byte(1);
					UShort(table.Length);
					Bytes(Encoding.Unicode.GetBytes(table));
				}
			});
			Token(0xA5, () =>
			{
				for (int i = 0; i < schema.Rows.Count; i++)
				{
					DataRow column = schema.Rows[i];
					int table = tables.IndexOf(column["BaseTableName"] as string) + 1;
					string baseName = column["BaseColumnName"] as string;
					bool differentName = table > 0 && baseName != (string)column["ColumnName"];
					Bytes(i + 1, table, (table == 0 ? 0x04 : 0) | (column["IsKey"] as bool? == true ? 0x08 : 0) | (differentName ? 0x20 : 0));
					if (differentName)
						BVarChar(baseName);
				}
			});
		}

		void Error(Exception e)
		{
			// Any error that is not a ServerError gets number 50000, severity 16 and SQLite's
			// message, not the number SQL Server would give.
			ServerError error = e as ServerError ?? new ServerError(50000, 16, e.Message);
			Token(0xAA, () =>
			{
				Int(error.Number);
				Bytes(1, error.Class);
				UShort(error.Message.Length);
				Bytes(Encoding.Unicode.GetBytes(error.Message));
				// The server name is fixed as STANDIN, and the state and line number are always 1.
				BVarChar("STANDIN");
				BVarChar("");
				Int(1);
			});
		}

		void Done(byte token, int status, int command, long count)
		{
			Byte(token);
			UShort(status | (count >= 0 ? 0x10 : 0));
			UShort(command);
			Bytes(BitConverter.GetBytes(Math.Max(count, 0)));
		}

		/// <summary>Writes a token whose body is prefixed by its USHORT length.</summary>
		void Token(byte type, Action body)
		{
			Byte(type);
			long start = output.Position;
			UShort(0);
			body();
			long end = output.Position;
			output.Position = start;
			UShort((int)(end - start - 2));
			output.Position = end;
		}

		void Byte(int b) { output.WriteByte((byte)b); }
		void Bytes(params int[] bytes) { foreach (int b in bytes) Byte(b); }
		void Bytes(byte[] bytes) { output.Write(bytes, 0, bytes.Length); }
		void UShort(int v) { Bytes(v & 0xFF, (v >> 8) & 0xFF); }
		void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
		void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

		#endregion
	}
}
