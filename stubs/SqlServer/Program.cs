// Stand-in for Microsoft SQL Server, for HMSBackup's start script and tests: it is not a database
// engine. It listens on 127.0.0.1 only, speaks just enough TDS for Mono's SqlClient, accepts any
// login and runs only the statements that PMS_SqlWork builds, against the databases kept in one
// XML file, which it saves after each change.
// Usage: mono SqlServer.exe PORT DATABASES.xml
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace SqlServer
{
	class SqlError : Exception
	{
		public readonly int Number;
		public SqlError(int v_Number, string v_Message) : base(v_Message) { Number = v_Number; }
	}

	static class Program
	{
		const string NAME = @"\[((?:[^\]]|\]\])+)\]";
		const string LITERAL = @"'((?:[^']|'')*)'";
		const int PACKET_SIZE = 4096;

		static string v_File;
		static XDocument v_Data;
		static readonly object v_Lock = new object();

		static void Main(string[] args)
		{
			v_File = args[1];
			v_Data = XDocument.Load(v_File);
			var v_Listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			v_Listener.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, databases in {1}", args[0], v_File);
			while (true)
			{
				var v_Client = v_Listener.AcceptTcpClient();
				new Thread(() => m_Serve(v_Client)) { IsBackground = true }.Start();
			}
		}

		/// <summary>
		/// Answers one connection's messages until the client closes it.
		/// </summary>
		static void m_Serve(TcpClient v_Client)
		{
			using (v_Client)
			using (var v_Stream = v_Client.GetStream())
			{
				try
				{
					byte v_Type;
					byte[] v_Message;
					while ((v_Message = m_Read(v_Stream, out v_Type)) != null)
					{
						var v_Reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
						if (v_Type == 0x12)
							// PRELOGIN: VERSION 15.0.2000, ENCRYPTION 2 (not supported).
							v_Reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
						else if (v_Type == 0x10)
							m_LoginAck(v_Reply);
						else if (v_Type == 0x01)
							m_Batch(v_Reply, Encoding.Unicode.GetString(v_Message, BitConverter.ToInt32(v_Message, 0),
								v_Message.Length - BitConverter.ToInt32(v_Message, 0)));
						else
							m_Done(v_Reply, 0, 0);
						m_Send(v_Stream, ((MemoryStream)v_Reply.BaseStream).ToArray());
					}
				}
				catch (IOException)
				{
				}
			}
		}

		/// <summary>
		/// Reads one message (its packets up to the last one); null when the connection closed.
		/// </summary>
		static byte[] m_Read(Stream v_Stream, out byte v_Type)
		{
			var v_Message = new MemoryStream();
			var v_Header = new byte[8];
			v_Type = 0;
			do
			{
				if (!m_ReadFull(v_Stream, v_Header)) return null;
				v_Type = v_Header[0];
				var v_Body = new byte[(v_Header[2] << 8 | v_Header[3]) - 8];
				if (!m_ReadFull(v_Stream, v_Body)) return null;
				v_Message.Write(v_Body, 0, v_Body.Length);
			} while ((v_Header[1] & 1) == 0);
			return v_Message.ToArray();
		}

		static bool m_ReadFull(Stream v_Stream, byte[] v_Buffer)
		{
			for (int v_Done = 0, v_Count; v_Done < v_Buffer.Length; v_Done += v_Count)
				if ((v_Count = v_Stream.Read(v_Buffer, v_Done, v_Buffer.Length - v_Done)) == 0) return false;
			return true;
		}

		/// <summary>
		/// Sends a reply (packet type 4) in packets of at most PACKET_SIZE bytes.
		/// </summary>
		static void m_Send(Stream v_Stream, byte[] v_Data)
		{
			byte v_Id = 1;
			for (int v_Offset = 0; v_Offset == 0 || v_Offset < v_Data.Length; v_Offset += PACKET_SIZE - 8)
			{
				int v_Length = Math.Min(PACKET_SIZE - 8, v_Data.Length - v_Offset);
				bool v_Last = v_Offset + v_Length >= v_Data.Length;
				v_Stream.Write(new byte[] { 4, (byte)(v_Last ? 1 : 0), (byte)((v_Length + 8) >> 8), (byte)(v_Length + 8), 0, 0, v_Id++, 0 }, 0, 8);
				v_Stream.Write(v_Data, v_Offset, v_Length);
			}
		}

		static void m_BVarChar(BinaryWriter v_Writer, string v_Text)
		{
			v_Writer.Write((byte)v_Text.Length);
			v_Writer.Write(Encoding.Unicode.GetBytes(v_Text));
		}

		/// <summary>
		/// Writes a token with a USHORT length before its body.
		/// </summary>
		static void m_Token(BinaryWriter v_Writer, byte v_Token, Action<BinaryWriter> v_Body)
		{
			var v_Part = new BinaryWriter(new MemoryStream());
			v_Body(v_Part);
			var v_Bytes = ((MemoryStream)v_Part.BaseStream).ToArray();
			v_Writer.Write(v_Token);
			v_Writer.Write((ushort)v_Bytes.Length);
			v_Writer.Write(v_Bytes);
		}

		static void m_Done(BinaryWriter v_Writer, ushort v_Status, long v_Rows)
		{
			v_Writer.Write((byte)0xFD);
			v_Writer.Write(v_Status);
			v_Writer.Write((ushort)0);
			v_Writer.Write(v_Rows);
		}

		/// <summary>
		/// Every login is accepted: the login packet is never read, unlike SQL Server, which checks
		/// the user name and password.
		/// </summary>
		static void m_LoginAck(BinaryWriter v_Writer)
		{
			m_Token(v_Writer, 0xAD, w =>
			{
				w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
				m_BVarChar(w, "SQL Server stand-in");
				w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			});
			m_Token(v_Writer, 0xE3, w =>
			{
				w.Write((byte)4);
				m_BVarChar(w, PACKET_SIZE.ToString());
				m_BVarChar(w, PACKET_SIZE.ToString());
			});
			m_Done(v_Writer, 0, 0);
		}

		/// <summary>
		/// Runs one batch and writes its result set (all columns NVARCHAR), or its error.
		/// </summary>
		static void m_Batch(BinaryWriter v_Writer, string v_Sql)
		{
			try
			{
				List<string[]> v_Rows;
				lock (v_Lock) v_Rows = m_Execute(v_Sql.Trim());
				if (v_Rows == null)
				{
					m_Done(v_Writer, 0, 0);
					return;
				}
				v_Writer.Write((byte)0x81);
				v_Writer.Write((ushort)v_Rows[0].Length);
				foreach (var v_Column in v_Rows[0])
				{
					v_Writer.Write(0);
					v_Writer.Write((ushort)1);
					v_Writer.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
					m_BVarChar(v_Writer, v_Column);
				}
				foreach (var v_Row in v_Rows.Skip(1))
				{
					v_Writer.Write((byte)0xD1);
					foreach (var v_Value in v_Row)
					{
						v_Writer.Write((ushort)(v_Value.Length * 2));
						v_Writer.Write(Encoding.Unicode.GetBytes(v_Value));
					}
				}
				m_Done(v_Writer, 0x10, v_Rows.Count - 1);
			}
			catch (SqlError v_Error)
			{
				Console.WriteLine("Msg {0}: {1}", v_Error.Number, v_Error.Message);
				m_Token(v_Writer, 0xAA, w =>
				{
					w.Write(v_Error.Number);
					w.Write(new byte[] { 1, 16 });
					w.Write((ushort)v_Error.Message.Length);
					w.Write(Encoding.Unicode.GetBytes(v_Error.Message));
					m_BVarChar(w, "localhost");
					m_BVarChar(w, "");
					w.Write(1);
				});
				m_Done(v_Writer, 2, 0);
			}
		}

		static string m_Name(Group v_Group)
		{
			return v_Group.Value.Replace("]]", "]");
		}

		static string m_QuoteName(string v_Name)
		{
			return "[" + v_Name.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// "[schema].[table]", as QUOTENAME builds it in PMS_SqlWork's queries.
		/// </summary>
		static string m_TableName(XElement v_Table)
		{
			return m_QuoteName((string)v_Table.Attribute("Schema")) + "." + m_QuoteName((string)v_Table.Attribute("Name"));
		}

		static XElement m_Database(string v_Name, int v_Number)
		{
			var v_Database = v_Data.Root.Elements("Database").FirstOrDefault(d => (string)d.Attribute("Name") == v_Name);
			if (v_Database == null) throw new SqlError(v_Number, string.Format("Database '{0}' does not exist.", v_Name));
			return v_Database;
		}

		static XElement m_Table(Match v_Match, int v_First)
		{
			var v_Table = m_Database(m_Name(v_Match.Groups[v_First]), 208).Elements("Table").FirstOrDefault(t =>
				(string)t.Attribute("Schema") == m_Name(v_Match.Groups[v_First + 1]) && (string)t.Attribute("Name") == m_Name(v_Match.Groups[v_First + 2]));
			if (v_Table == null) throw new SqlError(208, "Invalid object name '" + v_Match.Groups[v_First + 2].Value + "'.");
			return v_Table;
		}

		/// <summary>
		/// Runs one statement of PMS_SqlWork: the rows of its result (column names first), or
		/// null when it returns none.
		/// </summary>
		static List<string[]> m_Execute(string v_Sql)
		{
			Console.WriteLine(v_Sql);
			Match v_Match;
			// BACKUP DATABASE and BACKUP LOG both append the database's XML text to the file, not
			// SQL Server's backup format.
			if ((v_Match = Regex.Match(v_Sql, @"^BACKUP (DATABASE|LOG) " + NAME + " TO DISK = N" + LITERAL)).Success)
			{
				var v_Database = m_Database(m_Name(v_Match.Groups[2]), 911);
				var v_Path = v_Match.Groups[3].Value.Replace("''", "'").Replace('\\', '/');
				if (!Directory.Exists(Path.GetDirectoryName(v_Path)))
					throw new SqlError(3201, "Cannot open backup device '" + v_Path + "'. Operating system error 3.");
				File.AppendAllText(v_Path, v_Database.ToString());
				return null;
			}
			if ((v_Match = Regex.Match(v_Sql, @"^SELECT .* FROM " + NAME + @"\.\[sys\]\.\[tables\] ")).Success)
			{
				var v_Rows = new List<string[]> { new[] { "TableName" } };
				v_Rows.AddRange(m_Database(m_Name(v_Match.Groups[1]), 208).Elements("Table").Select(t =>
					new[] { m_TableName(t) }));
				return v_Rows;
			}
			// The query's own columns and filter are ignored: indexes with fragmentation above 1
			// are listed, whatever the statement asks for.
			if ((v_Match = Regex.Match(v_Sql, @"^Use " + NAME + @";\s*SELECT .*\sFROM sys\.dm_db_index_physical_stats\(", RegexOptions.Singleline)).Success)
			{
				var v_Rows = new List<string[]> { new[] { "TableName", "IndexName", "avg_fragmentation_in_percent" } };
				foreach (var v_Table in m_Database(m_Name(v_Match.Groups[1]), 911).Elements("Table"))
					v_Rows.AddRange(v_Table.Elements("Index").Where(i => (double)i.Attribute("Fragmentation") > 1).Select(i => new[] {
						m_TableName(v_Table), (string)i.Attribute("Name"), (string)i.Attribute("Fragmentation") }));
				return v_Rows;
			}
			if ((v_Match = Regex.Match(v_Sql, "^UPDATE STATISTICS " + NAME + @"\." + NAME + @"\." + NAME + " WITH FULLSCAN$")).Success)
			{
				// Only stamps the table with the current time; no statistics are built.
				m_Table(v_Match, 1).SetAttributeValue("StatisticsUpdated", DateTime.Now.ToString("s"));
				v_Data.Save(v_File);
				return null;
			}
			if ((v_Match = Regex.Match(v_Sql, "^ALTER INDEX " + NAME + " ON " + NAME + @"\." + NAME + @"\." + NAME + " REBUILD .* ONLINE = (ON|OFF),")).Success)
			{
				var v_Index = m_Table(v_Match, 2).Elements("Index").FirstOrDefault(i => (string)i.Attribute("Name") == m_Name(v_Match.Groups[1]));
				if (v_Index == null) throw new SqlError(208, "Invalid object name '" + v_Match.Groups[1].Value + "'.");
				// ONLINE = ON always fails with error 1712, as on SQL Server editions other than
				// Enterprise; Enterprise would run it.
				if (v_Match.Groups[5].Value == "ON")
					throw new SqlError(1712, "Online index operations can only be performed in Enterprise edition of SQL Server.");
				v_Index.SetAttributeValue("Fragmentation", 0.ToString(CultureInfo.InvariantCulture));
				v_Data.Save(v_File);
				return null;
			}
			if ((v_Match = Regex.Match(v_Sql, @"^DBCC SHRINKDATABASE\(" + LITERAL + @"\)$")).Success)
			{
				// Only checks that the database exists; nothing is shrunk.
				m_Database(v_Match.Groups[1].Value.Replace("''", "'"), 911);
				return null;
			}
			// Every other statement fails with error 102, where SQL Server would run it.
			throw new SqlError(102, "Incorrect syntax near '" + v_Sql.Split(' ')[0] + "'.");
		}
	}
}
