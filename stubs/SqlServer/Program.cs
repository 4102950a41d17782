/*
 * Stand-in for SQL Server, not the real server: listens on 127.0.0.1 on the port given as the first
 * argument, speaks just enough TDS 7.4 for SqlClient (pre-login without encryption, any login, SQL
 * batches and sp_executesql calls) and runs each statement on one SQLite database in memory.
 * Only the T-SQL that the plug-in sends is translated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static SqliteConnection database;

        public static void Main(string[] args)
        {
            database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        int type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null) return;
                        // Only pre-login, login, SQL batch and RPC messages get an answer. Other
                        // types, such as an attention (0x06) that SqlClient sends to cancel, are
                        // read and dropped, whereas SQL Server acknowledges an attention with a
                        // DONE token.
                        if (type == 0x12) Send(stream, PreLoginReply());
                        else if (type == 0x10) Send(stream, LoginReply());
                        else if (type == 0x01) Send(stream, Run(Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), new List<SqliteParameter>(), false));
                        else if (type == 0x03) Send(stream, RunRpc(message));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out int type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null) return null;
                type = header[0];
                message.Write(ReadExactly(stream, ((header[2] << 8) | header[3]) - 8));
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            const int max = 4096 - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(max, payload.Length - offset);
                bool last = offset + size == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 });
                stream.Write(payload, offset, size);
                offset += size;
            } while (offset < payload.Length);
            stream.Flush();
        }

        private static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static byte[] PreLoginReply()
        {
            // VERSION, ENCRYPTION (not supported), MARS (off), then the terminator and the data.
            return new byte[] { 0x00, 0, 16, 0, 6, 0x01, 0, 22, 0, 1, 0x04, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02, 0x00 };
        }

        private static byte[] LoginReply()
        {
            var w = new BinaryWriter(new MemoryStream());
            // The database is always reported as master, both new and old, whatever catalog the
            // login names. SQL Server would switch to the requested database or refuse the login.
            EnvChange(w, 1, BVarChar("master"), BVarChar("master"));
            EnvChange(w, 7, Prefixed(Collation), new byte[] { 0 });
            EnvChange(w, 4, BVarChar("4096"), BVarChar("4096"));
            byte[] program = BVarChar("SqlServerStandIn");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + program.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write(program);
            w.Write(new byte[] { 16, 0, 0, 0 });
            w.Write(Done(0xFD, 0, 0));
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        private static byte[] BVarChar(string text)
        {
            return Prefixed(Encoding.Unicode.GetBytes(text), text.Length);
        }

        private static byte[] Prefixed(byte[] data, int length = -1)
        {
            var result = new byte[data.Length + 1];
            result[0] = (byte)(length < 0 ? data.Length : length);
            data.CopyTo(result, 1);
            return result;
        }

        private static byte[] Done(byte token, ushort status, long count, ushort command = 0)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        // An RPC call of sp_executesql: the statement, the declarations, then the values.
        private static byte[] RunRpc(byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(SkipHeaders(message));
            ushort nameLength = r.ReadUInt16();
            if (nameLength == 0xFFFF) r.ReadUInt16();
            else r.ReadBytes(nameLength * 2);
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }
            var parameters = new List<SqliteParameter>();
            for (int i = 2; i < values.Count; i++)
            {
                parameters.Add(new SqliteParameter(values[i].Key, values[i].Value ?? DBNull.Value));
            }
            return Run((string)values[0].Value, parameters, true);
        }

        private static object ReadValue(BinaryReader r)
        {
            // Only nvarchar and nchar (0xE7, 0xEF), intn (0x26) and datetimen (0x6F) parameters
            // are read, and any other type throws NotSupportedException. SQL Server accepts the
            // full set of TDS parameter types.
            byte type = r.ReadByte();
            if (type == 0xE7 || type == 0xEF)
            {
                r.ReadBytes(7);
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            r.ReadByte();
            byte size = r.ReadByte();
            if (size == 0) return null;
            if (type == 0x26) return size == 8 ? r.ReadInt64() : size == 4 ? r.ReadInt32() : size == 2 ? r.ReadInt16() : (long)r.ReadByte();
            if (type == 0x6F)
            {
                int days = r.ReadInt32();
                uint ticks = r.ReadUInt32();
                return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(ticks * 10 / 3.0);
            }
            throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
        }

        private static string Translate(string sql)
        {
            Match exists = Regex.Match(sql, @"^\s*IF OBJECT_ID\('(?:dbo\.)?(\w+)', 'U'\) IS NOT NULL SELECT '(\w+)' ELSE SELECT '(\w+)'\s*$", RegexOptions.IgnoreCase);
            if (exists.Success)
            {
                return "SELECT CASE WHEN EXISTS (SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = '" + exists.Groups[1].Value + "') THEN '" + exists.Groups[2].Value + "' ELSE '" + exists.Groups[3].Value + "' END";
            }
            sql = Regex.Replace(sql, @"dbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bCLUSTERED\b", "", RegexOptions.IgnoreCase);
            return sql.Replace("[", "").Replace("]", "");
        }

        // Runs the statements and answers with their rows and counts, or with the SQLite error.
        private static byte[] Run(string sql, List<SqliteParameter> parameters, bool rpc)
        {
            var w = new BinaryWriter(new MemoryStream());
            byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
            lock (database)
            {
                try
                {
                    using (var command = new SqliteCommand(Translate(sql), database))
                    {
                        command.Parameters.AddRange(parameters);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0) WriteResult(w, reader, doneToken);
                            } while (reader.NextResult());
                            // Statements that return no rows share this one closing DONE, which
                            // carries SQLite's summed change count. SQL Server sends a DONE with
                            // its own count for each statement.
                            w.Write(Done(doneToken, 0x0010, Math.Max(reader.RecordsAffected, 0)));
                        }
                    }
                }
                catch (SqliteException ex)
                {
                    WriteError(w, ex);
                    w.Write(Done(doneToken, 0x0002, 0));
                }
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(0);
                w.Write(Done(0xFE, 0, 0));
            }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        private static void WriteResult(BinaryWriter w, SqliteDataReader reader, byte doneToken)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var isInt = new bool[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Every column goes out either as a 4-byte int or as nvarchar(4000) text in one
                // fixed collation. The choice rests on SQLite's declared type or the first row's
                // value, so a date comes back as a string, where SQL Server sends each column's
                // own type.
                isInt[i] = reader.GetDataTypeName(i).ToUpperInvariant().Contains("INT") || (rows.Count > 0 && rows[0][i] is long);
                w.Write(0);
                w.Write((ushort)0x0001);
                if (isInt[i]) w.Write(new byte[] { 0x26, 4 });
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                w.Write(BVarChar(reader.GetName(i)));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (isInt[i])
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(row[i]));
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            w.Write(Done(doneToken, 0x0011, rows.Count, 0xC1));
        }

        private static void WriteError(BinaryWriter w, SqliteException ex)
        {
            // Every SQLite constraint failure (code 19) becomes 2627, SQL Server's number for a
            // primary or unique key violation, even where SQL Server would report another number,
            // such as 515 for a NULL in a NOT NULL column. Errors about an existing object become
            // 2714, all others 50000, and the message text is SQLite's own.
            int number = ex.SqliteErrorCode == 19 ? 2627 : ex.Message.Contains("already exists") ? 2714 : 50000;
            byte[] text = Encoding.Unicode.GetBytes(ex.Message);
            byte[] server = BVarChar("SqlServerStandIn");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)ex.Message.Length);
            w.Write(text);
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
        }
    }
}
