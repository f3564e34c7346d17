// Stand-in for SQL Server: TDS on 127.0.0.1:1433, enough for Mono's System.Data.SqlClient with
// Encrypt=false. Each SQL batch runs on one in-memory SQLite database after ISNULL and
// CONVERT(VARCHAR(n), date, 120 | 23) are translated; rows, counts and errors go back as TDS tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    static class SqlServer
    {
        static readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");

        public static void Start(string[] sqlFiles)
        {
            Db.Open();
            foreach (string file in sqlFiles)
            {
                using var command = new SqliteCommand(File.ReadAllText(file), Db);
                command.ExecuteNonQuery();
            }
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)).Start(); } }).Start();
        }

        static void Serve(TcpClient client)
        {
            using var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var (type, message) = Receive(stream);
                    // Packet types other than prelogin, login and SQL batch, such as an attention,
                    // get no reply here, unlike SQL Server, which answers an attention with a DONE
                    // token.
                    if (type == 0x12) Send(stream, PreLogin());
                    else if (type == 0x10) Send(stream, LoginAck());
                    else if (type == 0x01)
                    {
                        int headers = BitConverter.ToInt32(message, 0);
                        Send(stream, Batch(Encoding.Unicode.GetString(message, headers, message.Length - headers)));
                    }
                }
            }
            catch (IOException) { }
        }

        static (byte, byte[]) Receive(Stream stream)
        {
            var payload = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(part);
                payload.Write(part);
            } while ((header[1] & 0x01) == 0);
            return (header[0], payload.ToArray());
        }

        static void Send(Stream stream, byte[] payload)
        {
            byte id = 1;
            for (int start = 0; ; start += 4088)
            {
                int length = Math.Min(4088, payload.Length - start);
                bool last = start + length == payload.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
                stream.Write(payload, start, length);
                if (last) break;
            }
        }

        static byte[] PreLogin()
        {
            var w = new BinaryWriter(new MemoryStream());
            int[] lengths = { 6, 1, 1, 4, 1 };
            int offset = 26;
            for (int token = 0; token < 5; token++)
            {
                w.Write(new byte[] { (byte)token, (byte)(offset >> 8), (byte)offset, 0, (byte)lengths[token] });
                offset += lengths[token];
            }
            w.Write((byte)0xFF);
            // VERSION, ENCRYPTION = not supported, INSTOPT, THREADID, MARS off
            w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0, 0, 0, 0, 0, 0 });
            return Bytes(w);
        }

        static byte[] LoginAck()
        {
            var w = new BinaryWriter(new MemoryStream());
            string program = "Stubs";
            // Any login is answered with this acknowledgement without checking the user, password
            // or database, unlike SQL Server, which rejects wrong credentials.
            w.Write((byte)0xAD);
            w.Write((short)(1 + 4 + 1 + 2 * program.Length + 4));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(w, program);
            w.Write(new byte[] { 16, 0, 0, 0 });
            Done(w, 0, 0);
            return Bytes(w);
        }

        static byte[] Batch(string sql)
        {
            var w = new BinaryWriter(new MemoryStream());
            // Only ISNULL and CONVERT to VARCHAR with style 120 or 23 are rewritten. Other T-SQL,
            // such as TOP or GETDATE, reaches SQLite unchanged and comes back as an error, unlike
            // SQL Server, which runs it.
            string translated = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            translated = Regex.Replace(translated, @"\bCONVERT\s*\(\s*VARCHAR\s*\(\s*(\d+)\s*\)\s*,\s*([^,]+?)\s*,\s*(120|23)\s*\)",
                m => $"substr(strftime('{(m.Groups[3].Value == "120" ? "%Y-%m-%d %H:%M:%S" : "%Y-%m-%d")}', {m.Groups[2].Value}), 1, {m.Groups[1].Value})",
                RegexOptions.IgnoreCase);
            string result;
            try
            {
                lock (Db)
                {
                    using var command = new SqliteCommand(translated, Db);
                    using var reader = command.ExecuteReader();
                    if (reader.FieldCount == 0)
                    {
                        Done(w, 0x0010, reader.RecordsAffected);
                        result = reader.RecordsAffected + " row(s) changed";
                    }
                    else
                    {
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        Rows(w, reader, rows);
                        result = rows.Count + " row(s)";
                    }
                }
            }
            catch (SqliteException e)
            {
                string server = "Stubs";
                w.Write((byte)0xAA);
                w.Write((short)(4 + 1 + 1 + 2 + 2 * e.Message.Length + 1 + 2 * server.Length + 1 + 4));
                // Every error goes back as number 50000 with severity 16 and SQLite's message,
                // unlike SQL Server, whose errors carry their own numbers and severities.
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((short)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                BVarChar(w, server);
                BVarChar(w, "");
                w.Write(1);
                Done(w, 0x0002, 0);
                result = "error: " + e.Message;
            }
            Console.WriteLine($"SQL {sql.Trim()}\n  -> {result}");
            return Bytes(w);
        }

        // A column whose values are all whole numbers goes as bigint, any other as nvarchar.
        static void Rows(BinaryWriter w, SqliteDataReader reader, List<object[]> rows)
        {
            int count = reader.FieldCount;
            bool[] whole = Enumerable.Range(0, count).Select(i => rows.Any(r => r[i] is long) && rows.All(r => r[i] is long || r[i] is DBNull)).ToArray();
            w.Write((byte)0x81);
            w.Write((short)count);
            for (int i = 0; i < count; i++)
            {
                w.Write(0);
                w.Write((short)0x0001);
                if (whole[i]) w.Write(new byte[] { 0x26, 0x08 });
                else w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                BVarChar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    if (whole[i])
                    {
                        if (row[i] is long n) { w.Write((byte)8); w.Write(n); }
                        else w.Write((byte)0);
                    }
                    else if (row[i] is DBNull) w.Write((short)-1);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture));
                        w.Write((short)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, 0x0010, rows.Count);
        }

        static void Done(BinaryWriter w, short status, long rowCount)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((short)0);
            w.Write(rowCount);
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static byte[] Bytes(BinaryWriter w) => ((MemoryStream)w.BaseStream).ToArray();
    }
}
