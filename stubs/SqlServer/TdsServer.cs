// Stand-in for SQL Server: listens on 127.0.0.1, speaks the part of TDS 7.4 that Mono's
// System.Data.SqlClient sends for SqlHelper's calls (login without TLS, SQL batches, procedure and
// sp_executesql RPCs, SqlBulkCopy) and runs the SQL in SQLite in memory. A batch of the .sql files
// given at start that begins CREATE PROCEDURE is kept by name; a call runs its body after AS.
using Mono.Data.Sqlite;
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

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private static readonly byte[] Collation = { 0x12, 0x04, 0xD0, 0x00, 0x00 };
        private static readonly byte[] PreloginReply = { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0,
            4, 0, 34, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 };
        private static readonly byte[] Descriptor = { 1, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Every connection shares this one in-memory SQLite database, taken in turn under lock
        /// (db), and all of its contents are lost when the process ends, unlike a SQL Server
        /// database.
        /// </summary>
        private readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly TcpListener listener;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Skip(1).ToArray());
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public TdsServer(int port, params string[] sqlFiles)
        {
            db.Open();
            foreach (string file in sqlFiles)
            {
                foreach (string batch in Regex.Split(File.ReadAllText(file), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    Match procedure = Regex.Match(batch, @"^(\s*--[^\n]*)*\s*CREATE\s+PROC(EDURE)?\s+(dbo\.)?(\w+).*?\bAS\b(.*)$",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (procedure.Success)
                        procedures[procedure.Groups[4].Value] = procedure.Groups[5].Value;
                    else if (batch.Trim() != "")
                        Execute(new BinaryWriter(new MemoryStream()), batch, new List<SqliteParameter>());
                }
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                string bulkInsert = null;
                byte type;
                byte[] p;
                while ((p = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    try
                    {
                        int pos = type == 0x01 || type == 0x03 || type == 0x0E ? BitConverter.ToInt32(p, 0) : 0;
                        if (type == 0x12)
                            w.Write(PreloginReply);
                        else if (type == 0x10)
                        {
                            // The payload of this message is not read, so whatever credentials it
                            // carries are accepted and the same fixed reply goes back, where SQL
                            // Server would check them.
                            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                            w.Write(Collation);
                            w.Write(new byte[] { 0, 0xAD, 50, 0, 1, 0x74, 0, 0, 4, 20 });
                            w.Write(Encoding.Unicode.GetBytes("Microsoft SQL Server"));
                            w.Write(new byte[] { 15, 0, 7, 0xD0 });
                        }
                        else if (type == 0x01)
                            bulkInsert = Batch(w, Encoding.Unicode.GetString(p, pos, p.Length - pos)) ?? bulkInsert;
                        else if (type == 0x03)
                            Rpc(w, p, pos);
                        else if (type == 0x0E)
                        {
                            // Transaction requests of SqlBulkCopy: 5 begin, 7 commit, 8 rollback.
                            int request = BitConverter.ToUInt16(p, pos);
                            // The request is only acknowledged: no transaction begins, commits or
                            // rolls back here, so a rollback leaves in place the rows that
                            // BulkLoad has already committed in its own transaction.
                            w.Write(new byte[] { 0xE3, 11, 0, (byte)(request == 5 ? 8 : request == 7 ? 9 : 10) });
                            w.Write(request == 5 ? new byte[] { 8 }.Concat(Descriptor).Concat(new byte[] { 0 }).ToArray()
                                : new byte[] { 0, 8 }.Concat(Descriptor).ToArray());
                        }
                        else if (type == 0x07)
                            BulkLoad(w, p, bulkInsert);
                        if (type != 0x12)
                            Done(w, type == 0x06 ? 0x20 : 0, 0);
                    }
                    catch (Exception e)
                    {
                        reply.SetLength(0);
                        // The text is the exception's own message, so SQLite's wording, such as
                        // "no such table", reaches the client in place of SQL Server's.
                        byte[] message = Encoding.Unicode.GetBytes(e.Message);
                        w.Write((byte)0xAA);
                        w.Write((ushort)(message.Length + 20));
                        w.Write(e is KeyNotFoundException ? 2812 : 50000);
                        w.Write(new byte[] { 1, 16 });
                        w.Write((ushort)e.Message.Length);
                        w.Write(message);
                        w.Write(new byte[] { 3, (byte)'S', 0, (byte)'C', 0, (byte)'M', 0, 0, 1, 0, 0, 0 });
                        Done(w, 2, 0);
                    }
                    try
                    {
                        Send(stream, reply.ToArray());
                    }
                    catch (IOException)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs a SQL batch. SqlBulkCopy's two batches are answered here: its metadata query with the
        /// three result sets it reads, and "insert bulk", which is returned to be kept for the rows.
        /// </summary>
        private string Batch(BinaryWriter w, string sql)
        {
            Match metadata = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (.+) SET FMTONLY OFF");
            if (metadata.Success)
            {
                string[] columns;
                lock (db)
                    using (SqliteCommand command = new SqliteCommand("SELECT * FROM " + metadata.Groups[1].Value + " LIMIT 0", db))
                    using (SqliteDataReader reader = command.ExecuteReader())
                        columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                WriteResult(w, new[] { "" }, new List<object[]> { new object[] { 0 } });
                WriteResult(w, columns, new List<object[]>());
                // Each column gets a null tds_collation and the same collation name whatever the
                // table holds, where SQL Server reports each column's own collation.
                WriteResult(w, new[] { "colid", "name", "tds_collation", "collation_name" },
                    columns.Select((c, i) => new object[] { i + 1, c, DBNull.Value, "Korean_Wansung_CI_AS" }).ToList());
                return null;
            }
            if (sql.StartsWith("insert bulk ", StringComparison.OrdinalIgnoreCase))
                return sql;
            Execute(w, sql, new List<SqliteParameter>());
            return null;
        }

        /// <summary>
        /// A procedure call or sp_executesql (sent as procedure id 10: the statement, its declarations,
        /// then the parameters). Values are nvarchar, nvarchar(max) or int.
        /// </summary>
        private void Rpc(BinaryWriter w, byte[] p, int pos)
        {
            int nameLength = BitConverter.ToUInt16(p, pos);
            string name = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(p, pos + 2, nameLength * 2);
            pos += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            while (pos < p.Length)
            {
                string parameter = Encoding.Unicode.GetString(p, pos + 1, p[pos] * 2);
                pos += p[pos] * 2 + 2;
                object value;
                if (p[pos] == 0x26)
                {
                    int length = p[pos + 2];
                    value = length == 0 ? (object)DBNull.Value : length == 4 ? BitConverter.ToInt32(p, pos + 3) : (object)BitConverter.ToInt64(p, pos + 3);
                    pos += 3 + length;
                }
                else if (BitConverter.ToUInt16(p, pos + 1) == 0xFFFF)
                {
                    // nvarchar(max): total length, then chunks of length and data up to a zero length.
                    bool isNull = BitConverter.ToInt64(p, pos + 8) == -1;
                    MemoryStream text = new MemoryStream();
                    for (pos += 16; !isNull && BitConverter.ToInt32(p, pos) > 0; pos += 4 + BitConverter.ToInt32(p, pos))
                        text.Write(p, pos + 4, BitConverter.ToInt32(p, pos));
                    pos += isNull ? 0 : 4;
                    value = isNull ? (object)DBNull.Value : Encoding.Unicode.GetString(text.ToArray());
                }
                else
                {
                    pos += 8;
                    value = ReadNVarChar(p, ref pos);
                }
                parameters.Add(new SqliteParameter(parameter, value));
            }
            if (name == null)
            {
                // The declarations string, the second parameter, is skipped and never checked, so
                // values keep the types they were sent with rather than the declared ones.
                Execute(w, (string)parameters[0].Value, parameters.Skip(2).ToList());
                return;
            }
            string body;
            if (!procedures.TryGetValue(name, out body))
                throw new KeyNotFoundException("Could not find stored procedure '" + name + "'.");
            // The stored body runs as SQLite SQL with the caller's parameters bound by name, so
            // T-SQL that SQLite lacks fails here although SQL Server would run it.
            Execute(w, body, parameters);
        }

        /// <summary>
        /// SqlBulkCopy's rows, written by position into the columns that its "insert bulk" named, in one
        /// transaction.
        /// </summary>
        private void BulkLoad(BinaryWriter w, byte[] p, string bulkInsert)
        {
            string table = Regex.Match(bulkInsert, @"^insert bulk (\S+)").Groups[1].Value;
            string[] columns = Regex.Matches(bulkInsert.Substring(bulkInsert.IndexOf('(')), @"\[([^\]]+)\]")
                .Cast<Match>().Select(m => "[" + m.Groups[1].Value + "]").ToArray();
            int count = BitConverter.ToUInt16(p, 1), pos = 3, rows = 0;
            for (int i = 0; i < count; i++)
                pos += 15 + p[pos + 14] * 2;
            lock (db)
                using (SqliteTransaction transaction = db.BeginTransaction())
                {
                    for (; p[pos] == 0xD1; rows++)
                    {
                        pos++;
                        using (SqliteCommand insert = new SqliteCommand("INSERT INTO " + table + " (" + string.Join(", ", columns)
                            + ") VALUES (" + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")", db, transaction))
                        {
                            // Every value is read as nvarchar, whatever type the column metadata
                            // declared; SQL Server reads each value by its declared type.
                            for (int i = 0; i < count; i++)
                                insert.Parameters.Add(new SqliteParameter("@p" + i, ReadNVarChar(p, ref pos)));
                            insert.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            Done(w, 0x11, rows);
        }

        private void Execute(BinaryWriter w, string sql, List<SqliteParameter> parameters)
        {
            lock (db)
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    // Only parameters whose name occurs in the SQL text are bound, by a
                    // case-insensitive substring test, so @P1 is also bound when only @P10
                    // appears, and an extra parameter is silently dropped where SQL Server rejects
                    // a call with too many arguments.
                    command.Parameters.AddRange(parameters.Where(x => sql.IndexOf(x.ParameterName, StringComparison.OrdinalIgnoreCase) >= 0).ToArray());
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                                continue;
                            List<object[]> rows = new List<object[]>();
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            WriteResult(w, Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), rows);
                        } while (reader.NextResult());
                        if (reader.RecordsAffected >= 0)
                            Done(w, 0x11, reader.RecordsAffected);
                    }
                }
        }

        /// <summary>
        /// COLMETADATA and ROW tokens: a column whose values are all int or all long goes as int or
        /// bigint, any other as nvarchar(4000).
        /// </summary>
        private static void WriteResult(BinaryWriter w, string[] names, List<object[]> rows)
        {
            int[] sizes = names.Select((n, i) => rows.Count == 0 ? 0 : rows.All(r => r[i] is int || r[i] is DBNull) ? 4
                : rows.All(r => r[i] is long || r[i] is DBNull) ? 8 : 0).ToArray();
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(new byte[] { 0, 0, 0, 0, 9, 0 });
                if (sizes[i] > 0)
                    w.Write(new byte[] { 0x26, (byte)sizes[i] });
                else
                {
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    w.Write(Collation);
                }
                w.Write((byte)names[i].Length);
                w.Write(Encoding.Unicode.GetBytes(names[i]));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    if (sizes[i] > 0)
                    {
                        w.Write((byte)(row[i] is DBNull ? 0 : sizes[i]));
                        if (!(row[i] is DBNull))
                            w.Write(sizes[i] == 4 ? BitConverter.GetBytes((int)row[i]) : BitConverter.GetBytes((long)row[i]));
                    }
                    else if (row[i] is DBNull)
                        w.Write((ushort)0xFFFF);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, 0x11, rows.Count);
        }

        private static void Done(BinaryWriter w, int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static object ReadNVarChar(byte[] p, ref int pos)
        {
            int length = BitConverter.ToUInt16(p, pos);
            pos += 2;
            if (length == 0xFFFF)
                return DBNull.Value;
            pos += length;
            return Encoding.Unicode.GetString(p, pos - length, length);
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
                type = header[0];
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                try
                {
                    n = stream.Read(buffer, read, buffer.Length - read);
                }
                catch (IOException)
                {
                    return false;
                }
                if (n == 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A reply in packets of at most 8000 bytes, header included; the last has status 1 (end of message).
        /// </summary>
        private static void Send(Stream stream, byte[] data)
        {
            int id = 0, offset = 0;
            do
            {
                int length = Math.Min(7992, data.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = 4;
                packet[1] = (byte)(offset + length == data.Length ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[5] = 51;
                packet[6] = (byte)++id;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < data.Length);
        }
    }
}
