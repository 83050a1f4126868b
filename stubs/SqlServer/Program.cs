// Stand-in for SQL Server, which can't be had here: listens on 127.0.0.1, speaks the TDS protocol as
// far as System.Data.SqlClient needs and runs each statement on one in-memory SQLite database shared
// by all sessions. Usage: SqlServer [port (1433)] [schema.sql ...]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class Program
    {
        const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly ConcurrentDictionary<string, string> procedures = new ConcurrentDictionary<string, string>();
        static readonly string[][] kinds =
        {
            new[] { "uniqueidentifier", "g" }, new[] { "bigint", "l" }, new[] { "int", "i" }, new[] { "bit", "b" },
            new[] { "float|real|double|dec|num|money", "f" }, new[] { "date|time", "d" }, new[] { "char|text|clob", "s" }, new[] { "bin|blob|image", "x" }
        };
        static long transactions;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            var keepAlive = Open();
            foreach (var file in args.Skip(1))
            {
                foreach (var batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length > 0) Execute(keepAlive, batch, null, null, new BinaryWriter(Stream.Null));
                }
            }
            // Only the loopback address is bound, so only local clients can connect, whereas SQL
            // Server can listen on any interface.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static SqliteConnection Open()
        {
            // Every session opens the same named shared-cache memory database, so all logins see
            // one set of tables whatever database they name. The data lasts only while some
            // connection to it stays open, which keepAlive in Main provides.
            var db = new SqliteConnection("Data Source=SqlServerStandIn;Mode=Memory;Cache=Shared");
            db.Open();
            db.CreateFunction("getdate", () => DateTime.Now.ToString(DateFormat, Inv));
            db.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
            return db;
        }

        static void Serve(TcpClient client)
        {
            int packetSize = 4096;
            bool inTransaction = false;
            using (client)
            using (var db = Open())
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        // One message: packets up to the one with the end-of-message bit.
                        var message = new MemoryStream();
                        var header = new byte[8];
                        int status = 0;
                        do
                        {
                            stream.ReadExactly(header);
                            status |= header[1];
                            var data = new byte[((header[2] << 8) | header[3]) - 8];
                            stream.ReadExactly(data);
                            message.Write(data);
                        } while ((header[1] & 1) == 0);
                        var r = new BinaryReader(new MemoryStream(message.ToArray()));
                        var answer = new MemoryStream();
                        var w = new BinaryWriter(answer);
                        try
                        {
                            if ((status & 0x08) != 0 && inTransaction)
                            {
                                // A pooled connection was reset: what its session left open is undone.
                                inTransaction = false;
                                Execute(db, "ROLLBACK", null, null, new BinaryWriter(Stream.Null));
                            }
                            switch (header[0])
                            {
                                case 0x12:
                                    // Prelogin: version 15.0.2000, encryption not supported.
                                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                                    break;
                                // Any login is accepted: of the login packet only the packet size
                                // at offset 8 is read, and user, password and database go
                                // unchecked, whereas SQL Server authenticates the login.
                                case 0x10:
                                    r.BaseStream.Position = 8;
                                    int asked = r.ReadInt32();
                                    Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
                                    Token(w, 0xE3, b => { b.Write((byte)4); BVarChar(b, asked.ToString()); BVarChar(b, packetSize.ToString()); });
                                    Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(b, "SQL Server stand-in"); b.Write(new byte[] { 15, 0, 7, 0xD0 }); });
                                    Done(w, 0, 0, 0);
                                    packetSize = asked;
                                    break;
                                case 0x01:
                                    SkipHeaders(r);
                                    Execute(db, Encoding.Unicode.GetString(r.ReadBytes((int)r.BaseStream.Length)), null, null, w);
                                    break;
                                case 0x03:
                                    Rpc(db, r, w);
                                    break;
                                case 0x0E:
                                    SkipHeaders(r);
                                    int request = r.ReadUInt16();
                                    Execute(db, request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", null, null, new BinaryWriter(Stream.Null));
                                    inTransaction = request == 5;
                                    var descriptor = BitConverter.GetBytes(request == 5 ? Interlocked.Increment(ref transactions) : 0);
                                    Token(w, 0xE3, b =>
                                    {
                                        b.Write((byte)(request == 5 ? 8 : request == 7 ? 9 : 10));
                                        b.Write((byte)(request == 5 ? 8 : 0));
                                        if (request == 5) b.Write(descriptor);
                                        b.Write((byte)(request == 5 ? 0 : 8));
                                        if (request != 5) b.Write(descriptor);
                                    });
                                    Done(w, 0, 0, 0);
                                    break;
                                case 0x06:
                                    // An attention only gets a DONE with the attention bit set;
                                    // SQL Server would also stop a running request.
                                    Done(w, 0x20, 0, 0);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reported as an SQL error (class 16), so the client throws SqlException and the session goes on.
                            Token(w, 0xAA, b =>
                            {
                                // Every error is sent as number 50000, state 1 and class 16,
                                // whatever failed, whereas SQL Server reports each error's own
                                // number and severity.
                                b.Write(50000); b.Write((byte)1); b.Write((byte)16);
                                b.Write((ushort)ex.Message.Length); b.Write(Encoding.Unicode.GetBytes(ex.Message));
                                BVarChar(b, "SqlServer"); BVarChar(b, ""); b.Write(1);
                            });
                            Done(w, 0x02, 0, 0);
                        }
                        Send(stream, answer.ToArray(), packetSize);
                    }
                }
                catch (IOException) { }
            }
        }

        static void Rpc(SqliteConnection db, BinaryReader r, BinaryWriter w)
        {
            SkipHeaders(r);
            int nameLength = r.ReadUInt16();
            string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            var names = new List<string>();
            var values = new List<object>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                names.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)));
                // Status 0x02 asks for the parameter's default; no parameter here declares one.
                if ((r.ReadByte() & 0x02) != 0) throw new InvalidOperationException("The query expects the parameter '" + names.Last() + "', which was not supplied.");
                values.Add(ReadValue(r));
            }
            if (name == "sp_executesql")
            {
                Execute(db, (string)values[0], names.Skip(2).ToList(), values.Skip(2).ToList(), w);
                return;
            }
            string body;
            if (!procedures.TryGetValue(ProcedureKey(name), out body)) throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            Execute(db, body, names, values, w);
        }

        static string ProcedureKey(string name)
        {
            return name.Split('.').Last().Trim('[', ']').ToLowerInvariant();
        }

        /// <summary>
        /// Runs one batch on the session's connection and writes each result set, then the row count.
        /// </summary>
        static void Execute(SqliteConnection db, string sql, List<string> names, List<object> values, BinaryWriter w)
        {
            sql = Rewrite(sql);
            var procedure = Regex.Match(sql, @"^\s*create\s+proc(?:edure)?\s+([\w.\[\]]+)(.*?)\bas\b(.*)$", Options);
            if (procedure.Success)
            {
                // The procedure body is kept as text in a table that lasts for the process and is
                // shared by all sessions. A later CREATE of the same name replaces it, and the
                // declared parameters in group 2 are dropped. SQL Server instead stores the
                // procedure in the database, rejects a duplicate CREATE and checks parameters
                // against the declaration.
                procedures[ProcedureKey(procedure.Groups[1].Value)] = procedure.Groups[3].Value;
                Done(w, 0, 0, 0);
                return;
            }
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; names != null && i < names.Count; i++)
                {
                    command.Parameters.AddWithValue(names[i], values[i]);
                }
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0) WriteResult(reader, w);
                    } while (reader.NextResult());
                    Done(w, (ushort)(reader.RecordsAffected >= 0 ? 0x10 : 0), 0, Math.Max(reader.RecordsAffected, 0));
                }
            }
        }

        /// <summary>
        /// The T-SQL that the project and its schema emit, in SQLite's words.
        /// </summary>
        static string Rewrite(string sql)
        {
            var top = Regex.Match(sql, @"\btop\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
            // Only the first TOP in the batch is rewritten, and its LIMIT goes at the end of the
            // whole batch, so a TOP in a subquery or in one statement of several does not act as
            // it would in SQL Server.
            if (top.Success) sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " limit " + top.Groups[1].Value;
            sql = Regex.Replace(sql, @"\bif\s+exists\s*(\(.*\))\s*select\s+1\s+else\s+select\s+0", "select exists$1", Options);
            sql = Regex.Replace(sql, @"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", Options);
            sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+primary\s+key)?", "integer primary key", Options);
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", Options);
            return Regex.Replace(sql, @"'[0-9a-f]{8}(-[0-9a-f]{4}){3}-[0-9a-f]{12}'", m => m.Value.ToUpperInvariant(), Options);
        }

        static void WriteResult(SqliteDataReader reader, BinaryWriter w)
        {
            int count = reader.FieldCount;
            var types = Enumerable.Range(0, count).Select(i => reader.GetDataTypeName(i).ToLowerInvariant()).ToArray();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
            }
            var kind = new char[count];
            for (int i = 0; i < count; i++)
            {
                var declared = kinds.FirstOrDefault(k => Regex.IsMatch(types[i], k[0]));
                var first = rows.Select(row => row[i]).FirstOrDefault(v => !(v is DBNull));
                kind[i] = declared != null ? declared[1][0] : first is long ? 'i' : first is double ? 'f' : first is byte[] ? 'x' : 's';
                if (kind[i] == 'i' && rows.Any(row => row[i] is long l && (l > int.MaxValue || l < int.MinValue))) kind[i] = 'l';
            }
            // Each value is encoded once: its length decides PLP for the column, then it is written.
            var encoded = rows.Select(row => row.Select((v, i) => Bytes(kind[i], v)).ToArray()).ToList();
            var plp = Enumerable.Range(0, count).Select(i => encoded.Any(row => row[i].Length > 8000)).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0009);
                switch (kind[i])
                {
                    case 's': w.Write((byte)0xE7); w.Write((ushort)(plp[i] ? 0xFFFF : 8000)); w.Write(Collation); break;
                    case 'x': w.Write((byte)0xA5); w.Write((ushort)(plp[i] ? 0xFFFF : 8000)); break;
                    default:
                        int fixedType = "ilbfdg".IndexOf(kind[i]);
                        w.Write(new[] { new byte[] { 0x26, 0x26, 0x68, 0x6D, 0x6F, 0x24 }[fixedType], new byte[] { 4, 8, 1, 8, 8, 16 }[fixedType] });
                        break;
                }
                BVarChar(w, reader.GetName(i));
            }
            for (int r = 0; r < rows.Count; r++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    bool isNull = rows[r][i] is DBNull;
                    var data = encoded[r][i];
                    if (kind[i] != 's' && kind[i] != 'x') w.Write((byte)data.Length);
                    else if (!plp[i]) w.Write(isNull ? (ushort)0xFFFF : (ushort)data.Length);
                    else
                    {
                        w.Write(isNull ? ulong.MaxValue : (ulong)data.Length);
                        if (data.Length > 0) w.Write(data.Length);
                    }
                    w.Write(data);
                    if (plp[i] && !isNull) w.Write(0);
                }
            }
            Done(w, 0x11, 0xC1, rows.Count);
        }

        /// <summary>
        /// A stored value as the bytes of its TDS type; GUIDs and datetimes are stored as text.
        /// </summary>
        static byte[] Bytes(char kind, object value)
        {
            if (value is DBNull) return new byte[0];
            switch (kind)
            {
                case 'i': return BitConverter.GetBytes(Convert.ToInt32(value, Inv));
                case 'l': return BitConverter.GetBytes(Convert.ToInt64(value, Inv));
                case 'b': return new[] { (byte)(Convert.ToInt64(value, Inv) != 0 ? 1 : 0) };
                case 'f': return BitConverter.GetBytes(Convert.ToDouble(value, Inv));
                case 'g': return (value is byte[] ? new Guid((byte[])value) : Guid.Parse((string)value)).ToByteArray();
                case 'x': return value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, Inv));
                case 'd':
                    var date = DateTime.Parse(Convert.ToString(value, Inv), Inv);
                    return BitConverter.GetBytes((date.Date - new DateTime(1900, 1, 1)).Days)
                        .Concat(BitConverter.GetBytes((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3))).ToArray();
                default: return Encoding.Unicode.GetBytes(Convert.ToString(value, Inv));
            }
        }

        /// <summary>
        /// One RPC parameter: its type info, then its value as SQLite stores it.
        /// </summary>
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7 || type == 0xA5 || type == 0x63)
            {
                int max = type == 0x63 ? r.ReadInt32() : r.ReadUInt16();
                if (type != 0xA5) r.ReadBytes(5);
                byte[] text;
                if (type == 0x63)
                {
                    int length = r.ReadInt32();
                    text = length < 0 ? null : r.ReadBytes(length);
                }
                else if (max == 0xFFFF)
                {
                    text = null;
                    if (r.ReadUInt64() != ulong.MaxValue)
                    {
                        var chunks = new MemoryStream();
                        for (int length; (length = r.ReadInt32()) != 0;) chunks.Write(r.ReadBytes(length));
                        text = chunks.ToArray();
                    }
                }
                else
                {
                    int length = r.ReadUInt16();
                    text = length == 0xFFFF ? null : r.ReadBytes(length);
                }
                return text == null ? DBNull.Value : type == 0xA5 ? text : Encoding.Unicode.GetString(text);
            }
            r.ReadByte();
            int scale = 0;
            if (type == 0x6A || type == 0x6C)
            {
                r.ReadByte();
                scale = r.ReadByte();
            }
            int size = r.ReadByte();
            if (size == 0) return DBNull.Value;
            byte[] d = r.ReadBytes(size);
            switch (type)
            {
                case 0x26: return size == 1 ? d[0] : size == 2 ? BitConverter.ToInt16(d) : size == 4 ? BitConverter.ToInt32(d) : BitConverter.ToInt64(d);
                case 0x68: return (long)d[0];
                case 0x6D: return size == 4 ? BitConverter.ToSingle(d) : BitConverter.ToDouble(d);
                case 0x24: return new Guid(d).ToString().ToUpperInvariant();
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d)).AddMilliseconds(Math.Round(BitConverter.ToInt32(d, 4) / 0.3)).ToString(DateFormat, Inv);
                case 0x6A:
                case 0x6C:
                    var m = d.Skip(1).Concat(new byte[16]).ToArray();
                    // Decimal and numeric parameters reach SQLite as double, so digits beyond
                    // double precision are rounded, unlike SQL Server's exact decimals.
                    return (double)new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), d[0] == 0, (byte)scale);
            }
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }

        static void SkipHeaders(BinaryReader r)
        {
            r.ReadBytes(r.ReadInt32() - 4);
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        static void Done(BinaryWriter w, ushort status, ushort command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        static void Send(Stream stream, byte[] data, int packetSize)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + length == data.Length ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            } while (offset < data.Length);
        }
    }
}
