// Stand-in for SQL Server (not SQL Server itself): it listens on 127.0.0.1:PORT, speaks the part of
// TDS 7.4 that SqlClient uses for the FensaVo library's jobs, without encryption, accepts any
// login, and hands the SQL to SQLite (Mono.Data.Sqlite) in DBFILE. It handles SQL batches,
// sp_executesql RPCs with varchar, nvarchar, int, bigint and datetime parameters, transaction
// begin, commit and rollback requests, result sets typed from the columns' declared types, row
// counts in DONE and SQL errors as ERROR tokens. Of T-SQL it translates only TOP n and
// "bigint IDENTITY(1,1) PRIMARY KEY". SCHEMA.sql, if given, is run once at the start.
// Usage: mono SqlServerStandIn.exe PORT DBFILE [SCHEMA.sql]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            string connStr = "Data Source=" + args[1];
            if (args.Length > 2)
            {
                using (var db = new SqliteConnection(connStr))
                {
                    db.Open();
                    foreach (string sql in File.ReadAllText(args[2]).Split(';'))
                    {
                        if (Regex.Replace(sql, "--[^\n]*", "").Trim().Length == 0)
                            continue;
                        using (var cmd = db.CreateCommand())
                        {
                            cmd.CommandText = Session.Translate(sql);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, connStr).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection with its own SQLite connection.</summary>
    class Session
    {
        const byte PRELOGIN = 0x12, LOGIN7 = 0x10, SQLBATCH = 0x01, RPC = 0x03, TRANSACTION = 0x0E, ATTENTION = 0x06, REPLY = 0x04;
        const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
        const byte CMD_SELECT = 0xC1, CMD_OTHER = 0xC3;
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        const int PacketSize = 4096;

        readonly TcpClient m_Client;
        readonly NetworkStream m_Stream;
        readonly SqliteConnection m_Db;
        SqliteTransaction m_Tran;
        long m_TranId;
        static readonly Encoding Ansi = GetAnsi();

        static Encoding GetAnsi()
        {
            try { return Encoding.GetEncoding(1252); }
            catch (Exception) { return Encoding.GetEncoding(28591); }
        }

        public Session(TcpClient client, string connStr)
        {
            m_Client = client;
            m_Stream = client.GetStream();
            m_Db = new SqliteConnection(connStr);
            m_Db.Open();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] msg;
                while ((msg = ReadMessage(out type)) != null)
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    switch (type)
                    {
                        case PRELOGIN: PreLogin(reply); break;
                        case LOGIN7: Login(reply); break;
                        case SQLBATCH: Batch(msg, reply); break;
                        case RPC: Rpc(msg, reply); break;
                        case TRANSACTION: Transaction(msg, reply); break;
                        case ATTENTION: Done(reply, 0xFD, DONE_ATTN, 0, 0); break;
                        default: Error(reply, "unsupported request " + type); Done(reply, 0xFD, DONE_ERROR, 0, 0); break;
                    }
                    Send(((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                m_Db.Dispose();
                m_Client.Close();
            }
        }

        #region packets
        byte[] ReadMessage(out byte type)
        {
            var msg = new MemoryStream();
            type = 0;
            byte status;
            do
            {
                byte[] head = ReadExact(8);
                if (head == null)
                    return null;
                type = head[0];
                status = head[1];
                int len = (head[2] << 8) | head[3];
                msg.Write(ReadExact(len - 8), 0, len - 8);
            } while ((status & 0x01) == 0);
            return msg.ToArray();
        }

        byte[] ReadExact(int len)
        {
            var buf = new byte[len];
            for (int read = 0; read < len;)
            {
                int n = m_Stream.Read(buf, read, len - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buf;
        }

        void Send(byte[] data)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int len = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + len == data.Length;
                var head = new byte[] { REPLY, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, id++, 0 };
                m_Stream.Write(head, 0, 8);
                m_Stream.Write(data, offset, len);
                offset += len;
            } while (offset < data.Length);
        }
        #endregion

        #region login
        void PreLogin(BinaryWriter w)
        {
            // options: VERSION(6), ENCRYPTION(1) = ENCRYPT_NOT_SUP, INSTOPT(1), THREADID(0), MARS(1)
            byte[][] values = { new byte[] { 12, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = values.Length * 5 + 1;
            for (int i = 0; i < values.Length; i++)
            {
                w.Write((byte)i);
                w.Write(BE((ushort)offset));
                w.Write(BE((ushort)values[i].Length));
                offset += values[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var v in values)
                w.Write(v);
        }

        static byte[] BE(ushort v)
        {
            return new[] { (byte)(v >> 8), (byte)v };
        }

        /// <summary>
        /// The Login7 payload is never read, so any user and password succeed. The reply always
        /// names database master and packet size 4096, whereas SQL Server checks the credentials,
        /// uses the requested database and agrees on the packet size the client asks for.
        /// </summary>
        void Login(BinaryWriter w)
        {
            EnvChange(w, 1, BVarChar("master"), BVarChar("master"));
            EnvChange(w, 7, BVarByte(Collation), BVarByte(new byte[0]));
            EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            var ack = new MemoryStream();
            var a = new BinaryWriter(ack);
            a.Write((byte)1);
            a.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            a.Write(BVarChar("FensaVo SQL stand-in"));
            a.Write(new byte[] { 12, 0, 0x0F, 0xA0 });
            w.Write((byte)0xAD);
            w.Write((ushort)ack.Length);
            w.Write(ack.ToArray());
            Done(w, 0xFD, 0, 0, 0);
        }

        static byte[] BVarChar(string s)
        {
            var b = new byte[1 + s.Length * 2];
            b[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
            return b;
        }

        static byte[] BVarByte(byte[] v)
        {
            var b = new byte[1 + v.Length];
            b[0] = (byte)v.Length;
            v.CopyTo(b, 1);
            return b;
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }
        #endregion

        #region requests
        static int SkipAllHeaders(byte[] msg)
        {
            return BitConverter.ToInt32(msg, 0);
        }

        void Batch(byte[] msg, BinaryWriter w)
        {
            int pos = SkipAllHeaders(msg);
            string sql = Encoding.Unicode.GetString(msg, pos, msg.Length - pos);
            Execute(sql, new List<SqliteParameter>(), w, 0xFD);
        }

        void Rpc(byte[] msg, BinaryWriter w)
        {
            var r = new BinaryReader(new MemoryStream(msg));
            r.BaseStream.Position = SkipAllHeaders(msg);
            ushort nameLen = r.ReadUInt16();
            // Only sp_executesql runs, whether it is sent by name or as procedure id 10. Any other
            // procedure gets an error, where SQL Server would execute it.
            bool executeSql = nameLen == 0xFFFF ? r.ReadUInt16() == 10 : ReadUcs2(r, nameLen).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
            r.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            try
            {
                if (!executeSql)
                    throw new NotSupportedException("only sp_executesql is served");
                while (r.BaseStream.Position < msg.Length)
                {
                    string name = ReadUcs2(r, r.ReadByte());
                    // The parameter status flags are skipped, so output parameters are never sent
                    // back, unlike SQL Server, which returns them in RETURNVALUE tokens.
                    r.ReadByte();
                    values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
                }
            }
            catch (Exception e)
            {
                Error(w, e.Message);
                Done(w, 0xFE, DONE_ERROR, 0, 0);
                return;
            }
            var parameters = new List<SqliteParameter>();
            // Index 0 holds the statement and index 1 the parameter declaration string. The
            // declarations are ignored, so parameters are bound as sent instead of being checked
            // against them as SQL Server does.
            for (int i = 2; i < values.Count; i++)
                parameters.Add(new SqliteParameter(values[i].Key, values[i].Value ?? DBNull.Value));
            bool ok = Execute((string)values[0].Value, parameters, w, 0xFF);
            w.Write((byte)0x79);
            w.Write(ok ? 0 : 1);
            Done(w, 0xFE, ok ? (ushort)0 : DONE_ERROR, 0, 0);
        }

        void Transaction(byte[] msg, BinaryWriter w)
        {
            ushort request = BitConverter.ToUInt16(msg, SkipAllHeaders(msg));
            var id = BitConverter.GetBytes(m_TranId);
            switch (request)
            {
                case 5:
                    // deferred: like SQL Server, an empty transaction holds no lock
                    m_Tran = m_Db.BeginTransaction(true);
                    id = BitConverter.GetBytes(++m_TranId);
                    EnvChange(w, 8, BVarByte(id), BVarByte(new byte[0]));
                    break;
                case 7:
                case 8:
                    if (m_Tran != null)
                    {
                        if (request == 7)
                            m_Tran.Commit();
                        else
                            m_Tran.Rollback();
                        m_Tran = null;
                    }
                    EnvChange(w, (byte)(request == 7 ? 9 : 10), BVarByte(new byte[0]), BVarByte(id));
                    break;
                default:
                    Error(w, "unsupported transaction request " + request);
                    Done(w, 0xFD, DONE_ERROR, 0, 0);
                    return;
            }
            Done(w, 0xFD, 0, 0, 0);
        }

        static string ReadUcs2(BinaryReader r, int chars)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
        }

        /// <summary>Reads one RPC parameter value after its TYPE_INFO.</summary>
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                    {
                        r.ReadByte();
                        byte len = r.ReadByte();
                        if (len == 0)
                            return null;
                        byte[] v = r.ReadBytes(len);
                        if (type == 0x6F)
                            return len == 8 ? BaseDate.AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(BitConverter.ToUInt32(v, 4) / 0.3)
                                : BaseDate.AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2));
                        if (type == 0x6D)
                            return len == 8 ? BitConverter.ToDouble(v, 0) : BitConverter.ToSingle(v, 0);
                        if (type == 0x68)
                            return v[0] != 0;
                        return len == 1 ? v[0] : len == 2 ? BitConverter.ToInt16(v, 0) : len == 4 ? BitConverter.ToInt32(v, 0) : (object)BitConverter.ToInt64(v, 0);
                    }
                case 0xA7: // BIGVARCHAR
                case 0xAF: // BIGCHAR
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA5: // BIGVARBINARY
                    {
                        ushort max = r.ReadUInt16();
                        if (type != 0xA5)
                            r.ReadBytes(5);
                        byte[] v = max == 0xFFFF ? ReadPlp(r) : ReadUShortLen(r);
                        if (v == null || type == 0xA5)
                            return v;
                        return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Ansi).GetString(v);
                    }
                default:
                    throw new NotSupportedException("unsupported parameter type 0x" + type.ToString("X2"));
            }
        }

        static byte[] ReadUShortLen(BinaryReader r)
        {
            ushort len = r.ReadUInt16();
            return len == 0xFFFF ? null : r.ReadBytes(len);
        }

        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            for (uint chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
                data.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            return data.ToArray();
        }
        #endregion

        #region execution
        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"^\s*select\s+top\s+(\d+)\s+(.*)$", "select $2 limit $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Regex.Replace(sql, @"\bbigint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        }

        /// <summary>Runs the SQL and writes its result sets and counts; false after an error.</summary>
        bool Execute(string sql, List<SqliteParameter> parameters, BinaryWriter w, byte doneToken)
        {
            try
            {
                using (var cmd = m_Db.CreateCommand())
                {
                    cmd.CommandText = Translate(sql);
                    cmd.Transaction = m_Tran;
                    foreach (var p in parameters)
                        cmd.Parameters.Add(p);
                    var output = new MemoryStream();
                    var o = new BinaryWriter(output);
                    // Only a statement starting with select returns rows, and only its first
                    // result set is sent. Any other statement, such as one opening with WITH, is
                    // answered with a row count and its rows are dropped, where SQL Server returns
                    // every result set.
                    bool select = Regex.IsMatch(sql, @"^\s*select\b", RegexOptions.IgnoreCase);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (select)
                        {
                            var rows = new List<object[]>();
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            WriteResult(o, reader, rows);
                            Done(o, doneToken, DONE_COUNT | DONE_MORE, CMD_SELECT, rows.Count);
                        }
                        else
                        {
                            Done(o, doneToken, (ushort)(DONE_COUNT | (doneToken == 0xFD ? 0 : DONE_MORE)), CMD_OTHER, reader.RecordsAffected);
                        }
                    }
                    if (select && doneToken == 0xFD)
                        Done(o, 0xFD, 0, 0, 0);
                    w.Write(output.ToArray());
                    return true;
                }
            }
            catch (SqliteException e)
            {
                Error(w, e.Message);
                if (doneToken == 0xFD)
                    Done(w, 0xFD, DONE_ERROR, 0, 0);
                return false;
            }
        }

        enum Kind { Int, BigInt, Float, DateTime, Text }

        static Kind KindOf(string declared, object sample)
        {
            declared = (declared ?? "").ToLowerInvariant();
            if (declared.Contains("char") || declared.Contains("text") || declared.Contains("clob"))
                return Kind.Text;
            if (declared.Contains("bigint") || declared == "integer")
                return Kind.BigInt;
            if (declared.Contains("int"))
                return Kind.Int;
            if (declared.Contains("date") || declared.Contains("time"))
                return Kind.DateTime;
            if (declared.Contains("real") || declared.Contains("float") || declared.Contains("double"))
                return Kind.Float;
            if (sample is long || sample is int)
                return Kind.BigInt;
            if (sample is double)
                return Kind.Float;
            if (sample is DateTime)
                return Kind.DateTime;
            return Kind.Text;
        }

        static void WriteResult(BinaryWriter w, SqliteDataReader reader, List<object[]> rows)
        {
            var kinds = new Kind[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < kinds.Length; i++)
            {
                object sample = null;
                foreach (var row in rows)
                    if (!(row[i] is DBNull))
                    {
                        sample = row[i];
                        break;
                    }
                kinds[i] = KindOf(reader.GetDataTypeName(i), sample);
                w.Write(0u);            // user type
                w.Write((ushort)0x0001); // nullable
                switch (kinds[i])
                {
                    case Kind.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                    case Kind.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                    case Kind.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                    case Kind.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                    default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
                }
                w.Write(BVarChar(reader.GetName(i)));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                    WriteValue(w, kinds[i], row[i] is DBNull ? null : row[i]);
            }
        }

        static void WriteValue(BinaryWriter w, Kind kind, object v)
        {
            if (v == null)
            {
                if (kind == Kind.Text)
                    w.Write(ulong.MaxValue);
                else
                    w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case Kind.Int: w.Write((byte)4); w.Write(Convert.ToInt32(v)); break;
                case Kind.BigInt: w.Write((byte)8); w.Write(Convert.ToInt64(v)); break;
                case Kind.Float: w.Write((byte)8); w.Write(Convert.ToDouble(v)); break;
                case Kind.DateTime:
                    {
                        DateTime dt = v is DateTime ? (DateTime)v : DateTime.Parse(Convert.ToString(v));
                        w.Write((byte)8);
                        w.Write((dt.Date - BaseDate).Days);
                        w.Write((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                    break;
                default:
                    {
                        byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(v));
                        w.Write((ulong)b.Length);
                        if (b.Length > 0)
                        {
                            w.Write((uint)b.Length);
                            w.Write(b);
                        }
                        w.Write(0u);
                    }
                    break;
            }
        }

        static void Done(BinaryWriter w, byte token, ushort status, byte curCmd, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)curCmd);
            w.Write(count < 0 ? 0L : count);
        }

        static void Error(BinaryWriter w, string message)
        {
            var e = new MemoryStream();
            var b = new BinaryWriter(e);
            // Every error carries number 50000, state 1 and class 16 whatever SQLite reported,
            // where SQL Server sends the number and severity of the actual error.
            b.Write(50000);
            b.Write((byte)1);
            b.Write((byte)16);
            b.Write((ushort)message.Length);
            b.Write(Encoding.Unicode.GetBytes(message));
            b.Write(BVarChar("standin"));
            b.Write(BVarChar(""));
            b.Write(1);
            w.Write((byte)0xAA);
            w.Write((ushort)e.Length);
            w.Write(e.ToArray());
        }
        #endregion
    }
}
