// A stand-in for SQL Server, for tests and tries only. It speaks the part of the TDS protocol
// (MS-TDS 7.4) that System.Data.SqlClient uses for a login, SQL batches, sp_executesql, output
// parameters and transactions, and hands the SQL itself on to one SQLite file. It is not SQL Server:
// the SQL must be SQLite's, and there is no TLS, MARS, stored procedure or other login.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStub
{
    /// <summary>
    /// 监听 127.0.0.1 的 TDS 服务, 将 SQL 交给 SQLite 文件执行
    /// </summary>
    public class TdsServer
    {
        // SQL_Latin1_General_CP1_CI_AS: varchar values travel in code page 1252.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Ansi;
        private readonly TcpListener listener;
        private readonly string file, user, password;

        static TdsServer()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Ansi = Encoding.GetEncoding(1252);
        }

        public TdsServer(int port, string file, string user, string password)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.file = file;
            this.user = user;
            this.password = password;
        }

        /// <summary>
        /// 开始监听, 返回端口
        /// </summary>
        public int Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: <port> <sqlite file> <user> <password>");
                Environment.Exit(2);
            }
            int port = new TdsServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Console.WriteLine("listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        private class Param
        {
            public string Name;
            public bool Output;
            public byte[] TypeInfo;
            public byte Type, Scale;
            public int MaxLength;
            public object Value;
        }

        private class Session
        {
            private readonly TdsServer server;
            private readonly NetworkStream stream;
            private readonly MemoryStream reply = new MemoryStream();
            private readonly BinaryWriter w;
            private SQLiteConnection db;
            private int packetSize = 4096;
            private long transaction;

            public Session(TdsServer server, TcpClient client)
            {
                this.server = server;
                stream = client.GetStream();
                w = new BinaryWriter(reply);
            }

            public void Run()
            {
                try
                {
                    using (stream)
                    {
                        while (true)
                        {
                            byte[] header = new byte[8];
                            var data = new MemoryStream();
                            do
                            {
                                stream.ReadExactly(header);
                                byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                                stream.ReadExactly(part);
                                data.Write(part);
                                if ((header[1] & 0x08) != 0 && db != null && !db.AutoCommit)
                                {
                                    Exec("ROLLBACK");
                                }
                            }
                            while ((header[1] & 0x01) == 0);
                            Handle(header[0], data.ToArray());
                            Send();
                        }
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
                finally
                {
                    db?.Dispose();
                }
            }

            private void Handle(byte type, byte[] d)
            {
                switch (type)
                {
                    case 18:
                        // PRELOGIN: VERSION, ENCRYPTION = not supported.
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                        break;
                    case 16:
                        Login(d);
                        break;
                    case 1:
                        int start = BitConverter.ToInt32(d, 0);
                        Execute(Encoding.Unicode.GetString(d, start, d.Length - start), new List<Param>(), false);
                        break;
                    case 3:
                        Rpc(d);
                        break;
                    case 14:
                        // Only the request type is read from a transaction request; the isolation
                        // level and any transaction name it carries are ignored, whereas SQL
                        // Server applies the isolation level that a begin request names.
                        TransactionRequest(BitConverter.ToUInt16(d, BitConverter.ToInt32(d, 0)));
                        break;
                    default:
                        Error(0, 16, "Request type " + type + " is not supported.", 0xFD);
                        break;
                }
            }

            private static string LoginString(byte[] d, int at)
            {
                return Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
            }

            private void Login(byte[] d)
            {
                string login = LoginString(d, 40), database = LoginString(d, 68);
                byte[] pw = new byte[BitConverter.ToUInt16(d, 46) * 2];
                int at = BitConverter.ToUInt16(d, 44);
                for (int i = 0; i < pw.Length; i++)
                {
                    int b = d[at + i] ^ 0xA5;
                    pw[i] = (byte)((b << 4 | b >> 4) & 0xFF);
                }
                if (login != server.user || Encoding.Unicode.GetString(pw) != server.password)
                {
                    Error(18456, 14, "Login failed for user '" + login + "'.", 0xFD);
                    return;
                }
                packetSize = BitConverter.ToInt32(d, 8);
                db = new SQLiteConnection("Data Source=" + server.file + ";BusyTimeout=5000;Flags=NoVerifyTypeAffinity");
                db.Open();
                Token(0xAD, t =>
                {
                    t.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                    BVarChar(t, "SQLite TDS stub");
                    t.Write(new byte[] { 15, 0, 0, 0 });
                });
                // Any database name is accepted and reported back as the current database,
                // although every session uses the same SQLite file; SQL Server refuses a login to
                // a database it does not have.
                EnvChange(1, Name(database == "" ? "master" : database), Name(""));
                EnvChange(7, Bytes(Collation), new byte[1]);
                EnvChange(4, Name(packetSize.ToString()), Name(""));
                Done(0xFD, 0, 0, 0);
            }

            private void Rpc(byte[] d)
            {
                int p = BitConverter.ToInt32(d, 0);
                ushort nameLength = BitConverter.ToUInt16(d, p);
                if (nameLength != 0xFFFF || BitConverter.ToUInt16(d, p + 2) != 10)
                {
                    string proc = nameLength == 0xFFFF ? "id " + BitConverter.ToUInt16(d, p + 2) : Encoding.Unicode.GetString(d, p + 2, nameLength * 2);
                    Error(2812, 16, "Could not find stored procedure '" + proc + "'.", 0xFE);
                    return;
                }
                p += 6;
                var ps = new List<Param>();
                try
                {
                    while (p < d.Length)
                    {
                        ps.Add(ReadParam(d, ref p));
                    }
                }
                catch (NotSupportedException ex)
                {
                    Error(0, 16, ex.Message, 0xFE);
                    return;
                }
                string sql = (string)ps[0].Value;
                var bound = ps.GetRange(2, ps.Count - 2);
                // SQL Server would run this as T-SQL, but here a batch is treated as an assignment
                // only when it is a single SET @name = expression. The expression runs as a
                // SELECT, and the first column of its first row becomes the output value. Every
                // other batch goes to SQLite unchanged.
                Match set = Regex.Match(sql, @"^\s*SET\s+(@\w+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                Execute(set.Success ? "SELECT " + set.Groups[2].Value : sql, bound, true, set.Success ? set.Groups[1].Value : null);
            }

            private static Param ReadParam(byte[] d, ref int p)
            {
                var param = new Param { Name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2) };
                p += 1 + d[p] * 2;
                param.Output = (d[p++] & 1) != 0;
                int start = p;
                param.Type = d[p++];
                bool text = param.Type == 0xA7 || param.Type == 0xE7;
                switch (param.Type)
                {
                    case 0xA7 when BitConverter.ToUInt16(d, p) != 0xFFFF:
                    case 0xE7 when BitConverter.ToUInt16(d, p) != 0xFFFF:
                        param.MaxLength = BitConverter.ToUInt16(d, p);
                        p += 7;
                        break;
                    case 0x6C:
                        param.MaxLength = d[p];
                        param.Scale = d[p + 2];
                        p += 3;
                        break;
                    case 0x26 when d[p] == 4 || d[p] == 8:
                    case 0x6D when d[p] == 8:
                    case 0x6F when d[p] == 8:
                    case 0x68:
                        param.MaxLength = d[p++];
                        break;
                    default:
                        throw new NotSupportedException("The type of " + param.Name + " is not supported.");
                }
                param.TypeInfo = d.AsSpan(start, p - start).ToArray();
                int length = text ? BitConverter.ToUInt16(d, p) : d[p];
                p += text ? 2 : 1;
                if (length == 0xFFFF || (!text && length == 0))
                {
                    return param;
                }
                switch (param.Type)
                {
                    case 0xA7:
                        param.Value = Ansi.GetString(d, p, length);
                        break;
                    case 0xE7:
                        param.Value = Encoding.Unicode.GetString(d, p, length);
                        break;
                    case 0x68:
                        param.Value = d[p] != 0;
                        break;
                    case 0x6D:
                        param.Value = BitConverter.ToDouble(d, p);
                        break;
                    case 0x6F:
                        param.Value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(d, p)).AddTicks(BitConverter.ToInt32(d, p + 4) * 100000L / 3);
                        break;
                    case 0x6C:
                        var magnitude = new BigInteger(d.AsSpan(p + 1, length - 1), true);
                        param.Value = (decimal)magnitude / (decimal)BigInteger.Pow(10, param.Scale) * (d[p] == 1 ? 1 : -1);
                        break;
                    default:
                        param.Value = length == 4 ? BitConverter.ToInt32(d, p) : BitConverter.ToInt64(d, p);
                        break;
                }
                p += length;
                return param;
            }

            private void Execute(string sql, List<Param> ps, bool rpc, string setName = null)
            {
                long changed;
                try
                {
                    using (var cmd = new SQLiteCommand(sql, db))
                    {
                        foreach (var param in ps)
                        {
                            cmd.Parameters.AddWithValue(param.Name, param.Value ?? DBNull.Value);
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    ResultSet(reader, rpc ? (byte)0xFF : (byte)0xFD, ps.Find(x => x.Name == setName));
                                }
                            }
                            while (reader.NextResult());
                            changed = reader.RecordsAffected;
                        }
                    }
                }
                catch (SQLiteException ex)
                {
                    // The error number sent is SQLite's result code rather than a SQL Server
                    // number such as 208 for a missing table, and the severity here is always 16.
                    Error((int)ex.ResultCode, 16, ex.Message, rpc ? (byte)0xFE : (byte)0xFD);
                    return;
                }
                ushort count = (ushort)(changed < 0 ? 0 : 0x10);
                if (!rpc)
                {
                    Done(0xFD, count, 0, changed);
                    return;
                }
                Done(0xFF, (ushort)(count | 1), 0, changed);
                for (int i = 0; i < ps.Count; i++)
                {
                    if (ps[i].Output)
                    {
                        var param = ps[i];
                        w.Write((byte)0xAC);
                        w.Write((ushort)(i + 2));
                        BVarChar(w, param.Name);
                        w.Write(new byte[] { 1, 0, 0, 0, 0, 0, 0 });
                        w.Write(param.TypeInfo);
                        WriteValue(param.Type, param.MaxLength, param.Scale, param.Value);
                    }
                }
                Done(0xFE, 0, 0, 0);
            }

            private void ResultSet(SQLiteDataReader reader, byte done, Param set)
            {
                int n = reader.FieldCount;
                var kinds = new TypeAffinity[n];
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++)
                    {
                        TypeAffinity kind = reader.GetFieldAffinity(i);
                        switch (kind)
                        {
                            case TypeAffinity.Null:
                                continue;
                            case TypeAffinity.Int64:
                                row[i] = reader.GetInt64(i);
                                break;
                            case TypeAffinity.Double:
                                row[i] = reader.GetDouble(i);
                                break;
                            case TypeAffinity.Blob:
                                row[i] = new byte[reader.GetBytes(i, 0, null, 0, 0)];
                                reader.GetBytes(i, 0, (byte[])row[i], 0, ((byte[])row[i]).Length);
                                break;
                            default:
                                kind = TypeAffinity.Text;
                                row[i] = reader.GetString(i);
                                break;
                        }
                        kinds[i] = kinds[i] == TypeAffinity.Uninitialized || kinds[i] == kind ? kind : TypeAffinity.Text;
                    }
                    rows.Add(row);
                }
                if (set != null)
                {
                    // SET @name = expression: the value goes back on the output parameter.
                    set.Value = rows.Count > 0 ? rows[0][0] : null;
                    return;
                }
                var types = new byte[n];
                w.Write((byte)0x81);
                w.Write((ushort)n);
                for (int i = 0; i < n; i++)
                {
                    // A column's type comes from the SQLite storage classes of its values:
                    // integer, double, blob, or else text. Text is also used when rows mix classes
                    // or every value is NULL. As a result, an INT column arrives as a 64-bit
                    // integer and a DECIMAL or DATETIME column as a double or as text, where SQL
                    // Server would send the declared column type.
                    types[i] = kinds[i] == TypeAffinity.Int64 ? (byte)0x26 : kinds[i] == TypeAffinity.Double ? (byte)0x6D : kinds[i] == TypeAffinity.Blob ? (byte)0xA5 : (byte)0xE7;
                    w.Write(new byte[] { 0, 0, 0, 0, 9, 0, types[i] });
                    if (types[i] == 0x26 || types[i] == 0x6D)
                    {
                        w.Write((byte)8);
                    }
                    else
                    {
                        w.Write((ushort)8000);
                    }
                    if (types[i] == 0xE7)
                    {
                        w.Write(Collation);
                    }
                    BVarChar(w, reader.GetName(i));
                }
                foreach (var row in rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < n; i++)
                    {
                        WriteValue(types[i], 8, 0, types[i] == 0xE7 && row[i] != null ? Convert.ToString(row[i], CultureInfo.InvariantCulture) : row[i]);
                    }
                }
                Done(done, 0x11, 0xC1, rows.Count);
            }

            private void WriteValue(byte type, int maxLength, byte scale, object value)
            {
                bool text = type == 0xA7 || type == 0xE7 || type == 0xA5;
                if (value == null)
                {
                    if (text)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        w.Write((byte)0);
                    }
                    return;
                }
                switch (type)
                {
                    case 0xA7:
                    case 0xE7:
                    case 0xA5:
                        byte[] bytes = type == 0xA5 ? (byte[])value : (type == 0xA7 ? Ansi : Encoding.Unicode).GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write((ushort)bytes.Length);
                        w.Write(bytes);
                        break;
                    case 0x68:
                        w.Write((byte)1);
                        w.Write(Convert.ToBoolean(value));
                        break;
                    case 0x6D:
                        w.Write((byte)8);
                        w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                        break;
                    case 0x6F:
                        DateTime time = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                        w.Write((byte)8);
                        w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                        w.Write((int)Math.Round(time.TimeOfDay.Ticks * 3 / 100000.0));
                        break;
                    case 0x6C:
                        decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                        var magnitude = new BigInteger(decimal.Round(Math.Abs(number) * (decimal)BigInteger.Pow(10, scale)));
                        w.Write((byte)maxLength);
                        w.Write((byte)(number < 0 ? 0 : 1));
                        byte[] digits = new byte[maxLength - 1];
                        magnitude.TryWriteBytes(digits, out _, true);
                        w.Write(digits);
                        break;
                    default:
                        w.Write((byte)maxLength);
                        w.Write(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)), 0, maxLength);
                        break;
                }
            }

            private void TransactionRequest(ushort request)
            {
                string sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
                if (sql == null)
                {
                    Error(0, 16, "Transaction request " + request + " is not supported.", 0xFD);
                    return;
                }
                try
                {
                    Exec(sql);
                }
                catch (SQLiteException ex)
                {
                    Error(0, 16, ex.Message, 0xFD);
                    return;
                }
                if (request == 5)
                {
                    EnvChange(8, Bytes(BitConverter.GetBytes(++transaction)), new byte[1]);
                }
                else
                {
                    EnvChange(request == 7 ? (byte)10 : (byte)9, new byte[1], Bytes(BitConverter.GetBytes(transaction)));
                }
                Done(0xFD, 0, 0, 0);
            }

            private void Exec(string sql)
            {
                using (var cmd = new SQLiteCommand(sql, db))
                {
                    cmd.ExecuteNonQuery();
                }
            }

            private void Error(int number, byte severity, string message, byte done)
            {
                // An error throws away everything already written for this request, so result sets
                // produced earlier in the same batch never reach the client, unlike SQL Server,
                // which sends them ahead of the error.
                reply.SetLength(0);
                Token(0xAA, t =>
                {
                    t.Write(number);
                    t.Write(new byte[] { 1, severity });
                    t.Write((ushort)message.Length);
                    t.Write(Encoding.Unicode.GetBytes(message));
                    BVarChar(t, "stub");
                    BVarChar(t, "");
                    t.Write(1);
                });
                Done(done, 2, 0, 0);
            }

            private void Done(byte token, ushort status, ushort command, long count)
            {
                w.Write(token);
                w.Write(status);
                w.Write(command);
                w.Write(count);
            }

            private void EnvChange(byte type, byte[] value, byte[] old)
            {
                Token(0xE3, t =>
                {
                    t.Write(type);
                    t.Write(value);
                    t.Write(old);
                });
            }

            private void Token(byte token, Action<BinaryWriter> body)
            {
                var buffer = new MemoryStream();
                body(new BinaryWriter(buffer));
                w.Write(token);
                w.Write((ushort)buffer.Length);
                w.Write(buffer.ToArray());
            }

            private static void BVarChar(BinaryWriter t, string s)
            {
                t.Write((byte)s.Length);
                t.Write(Encoding.Unicode.GetBytes(s));
            }

            private static byte[] Name(string s)
            {
                var buffer = new MemoryStream();
                BVarChar(new BinaryWriter(buffer), s);
                return buffer.ToArray();
            }

            private static byte[] Bytes(byte[] b)
            {
                var result = new byte[b.Length + 1];
                result[0] = (byte)b.Length;
                b.CopyTo(result, 1);
                return result;
            }

            private void Send()
            {
                byte[] all = reply.ToArray();
                reply.SetLength(0);
                int offset = 0;
                do
                {
                    int n = Math.Min(packetSize - 8, all.Length - offset);
                    bool last = offset + n == all.Length;
                    stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 0, 0 });
                    stream.Write(all, offset, n);
                    offset += n;
                }
                while (offset < all.Length);
            }
        }
    }
}
