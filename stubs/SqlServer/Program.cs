// Stand-in for SQL Server, which these machines lack: a small TDS server on 127.0.0.1 that the
// unchanged System.Data.SqlClient talks to. Every statement is handed on to MariaDB (session
// sql_mode MSSQL) through MySqlConnector; only the schema's uniqueidentifier and bit types, when
// the schema is applied at start, and the table hint WITH (UPDLOCK, HOLDLOCK) are translated.
// Usage: SqlServer PORT MARIADB_CONNECTION_STRING SCHEMA_FILE
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

static class Program
{
    public static string MariaDb;

    static void Main(string[] args)
    {
        MariaDb = args[1];
        using (var db = Open())
        {
            foreach (var statement in File.ReadAllText(args[2]).Split(';').Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                var sql = Regex.Replace(statement, @"\buniqueidentifier\b", "char(36)", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"\bbit\b", "tinyint(1)", RegexOptions.IgnoreCase);
                try { new MySqlCommand(sql, db).ExecuteNonQuery(); }
                catch (MySqlException e) when (e.ErrorCode == MySqlErrorCode.TableExists) { }
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }

    public static MySqlConnection Open()
    {
        var db = new MySqlConnection(MariaDb);
        db.Open();
        new MySqlCommand("SET SESSION sql_mode = 'MSSQL'", db).ExecuteNonQuery();
        return db;
    }
}

/// <summary>One client connection, with its own MariaDB connection and transaction.</summary>
class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly TcpClient client;
    readonly NetworkStream stream;
    MySqlConnection db;
    MySqlTransaction tx;
    long txId;
    BinaryWriter w;

    public Session(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            db = Program.Open();
            while (true)
            {
                byte[] msg = Receive(out byte type);
                var r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
                w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                switch (type)
                {
                    case 0x12: PreLoginReply(); break;
                    // Any login is accepted: the login message, with its credentials and database,
                    // is never read. SQL Server checks them.
                    case 0x10: LoginReply(); break;
                    case 0x01: SkipHeaders(r); Execute(Encoding.Unicode.GetString(r.ReadBytes(msg.Length)), new Dictionary<string, object>(), false); break;
                    // Every RPC is treated as sp_executesql: the procedure named in the request is
                    // skipped unread, whereas SQL Server runs the procedure asked for.
                    case 0x03: Rpc(r); break;
                    case 0x0E: SkipHeaders(r); Transaction(r.ReadUInt16()); break;
                    // Any other message type, including an attention sent to cancel, only gets a
                    // plain DONE and nothing is cancelled, whereas SQL Server acts on it.
                    default: Done(0xFD, 0, 0, 0); break;
                }
                Send(((MemoryStream)w.BaseStream).ToArray());
            }
        }
        catch (Exception e) when (e is IOException || e is EndOfStreamException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Close();
        }
    }

    /// <summary>Reads one message, which may span several packets.</summary>
    byte[] Receive(out byte type)
    {
        var data = new MemoryStream();
        byte status;
        do
        {
            byte[] header = ReadExactly(8);
            type = header[0];
            status = header[1];
            data.Write(ReadExactly(((header[2] << 8) | header[3]) - 8));
        } while ((status & 0x01) == 0);
        return data.ToArray();
    }

    byte[] ReadExactly(int count)
    {
        var buffer = new byte[count];
        stream.ReadExactly(buffer);
        return buffer;
    }

    void Send(byte[] payload)
    {
        const int max = 4096 - 8;
        int offset = 0;
        do
        {
            int length = Math.Min(max, payload.Length - offset);
            bool last = offset + length == payload.Length;
            var packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            Array.Copy(payload, offset, packet, 8, length);
            stream.Write(packet);
            offset += length;
        } while (offset < payload.Length);
    }

    static void SkipHeaders(BinaryReader r)
    {
        r.BaseStream.Position = r.ReadUInt32();
    }

    void PreLoginReply()
    {
        // VERSION, ENCRYPTION (0x02: not supported, so nothing is encrypted), INSTOPT, THREADID, MARS.
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Write((byte)i);
            w.Write((byte)(offset >> 8)); w.Write((byte)offset);
            w.Write((byte)0); w.Write((byte)options[i].Length);
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var option in options) w.Write(option);
    }

    void LoginReply()
    {
        w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
        var program = Encoding.Unicode.GetBytes("SqlServerStandIn");
        w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + program.Length + 4));
        w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 0x04 });
        w.Write((byte)(program.Length / 2)); w.Write(program);
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        Done(0xFD, 0, 0, 0);
    }

    void Transaction(ushort request)
    {
        byte type = 0;
        // The isolation level sent with the request is never read, so every transaction starts at
        // MariaDB's default level. Requests other than these three only get a DONE. SQL Server
        // applies the requested level and carries out the other requests.
        switch (request)
        {
            case 5: tx = db.BeginTransaction(); txId++; type = 8; break;
            case 7: tx?.Commit(); tx = null; type = 9; break;
            case 8: tx?.Rollback(); tx = null; type = 10; break;
        }
        if (type > 8) new MySqlCommand("DO RELEASE_ALL_LOCKS()", db).ExecuteNonQuery();
        if (type != 0)
        {
            // BEGIN gives the new descriptor as the new value; COMMIT and ROLLBACK give it as the old one.
            w.Write((byte)0xE3); w.Write((ushort)11); w.Write(type);
            if (type == 8) { w.Write((byte)8); w.Write(txId); w.Write((byte)0); }
            else { w.Write((byte)0); w.Write((byte)8); w.Write(txId); }
        }
        Done(0xFD, 0, 0, 0);
    }

    /// <summary>sp_executesql: the statement, its declarations, then the named parameters.</summary>
    void Rpc(BinaryReader r)
    {
        SkipHeaders(r);
        r.ReadBytes(4 + 2); // FF FF, proc id 10, option flags
        string statement = null;
        var parameters = new Dictionary<string, object>();
        for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            object value = ReadValue(r);
            if (i == 0) statement = (string)value;
            else if (i > 1) parameters[name] = value;
        }
        Execute(statement, parameters, true);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type == 0xE7 || type == 0xA7)
        {
            ushort max = r.ReadUInt16();
            r.ReadBytes(5);
            Encoding encoding = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
            if (max != 0xFFFF)
            {
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : encoding.GetString(r.ReadBytes(length));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var text = new MemoryStream();
            for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32()) text.Write(r.ReadBytes(chunk));
            return encoding.GetString(text.ToArray());
        }
        if (type != 0x28) r.ReadByte(); // maximum length or scale
        int size = r.ReadByte();
        if (size == 0) return null;
        byte[] v = r.ReadBytes(size);
        switch (type)
        {
            case 0x24: return new Guid(v);
            case 0x68: return v[0] != 0;
            case 0x26: return size == 8 ? BitConverter.ToInt64(v) : size == 4 ? BitConverter.ToInt32(v) : size == 2 ? BitConverter.ToInt16(v) : (object)v[0];
            case 0x6F:
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddTicks((long)(BitConverter.ToUInt32(v, 4) * (TimeSpan.TicksPerSecond / 300.0)));
            case 0x29: return new TimeSpan(Number(v, 0, size) * (long)Math.Pow(10, 7 - Scale(size)));
            case 0x28: return DateTime.MinValue.AddDays(Number(v, 0, 3));
            case 0x2A: return DateTime.MinValue.AddDays(Number(v, size - 3, 3)).AddTicks(Number(v, 0, size - 3) * (long)Math.Pow(10, 7 - Scale(size - 3)));
            default: throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    static int Scale(int timeBytes) => timeBytes == 3 ? 2 : timeBytes == 4 ? 4 : 7;

    static long Number(byte[] v, int offset, int count)
    {
        long n = 0;
        for (int i = count - 1; i >= 0; i--) n = (n << 8) | v[offset + i];
        return n;
    }

    void Execute(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        // SqlCommandBuilder's schema probe: SET FMTONLY ON asks for the columns and key information only.
        bool schemaOnly = Regex.IsMatch(sql, @"SET\s+FMTONLY\s+ON", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"SET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", "", RegexOptions.IgnoreCase).Trim();
        byte status = 0x10;
        long count = 0;
        bool select = false;
        var start = w.BaseStream.Position;
        // WITH (UPDLOCK, HOLDLOCK) on a table: a named lock on the table, held until the transaction ends.
        var hint = Regex.Match(sql, @"(\w+)\s+with\s*\(\s*updlock\s*,\s*holdlock\s*\)", RegexOptions.IgnoreCase);
        if (hint.Success) sql = sql.Remove(hint.Index + hint.Groups[1].Length, hint.Length - hint.Groups[1].Length);
        try
        {
            if (hint.Success)
            {
                // This is one lock per table name rather than SQL Server's row and range locks.
                // GET_LOCK waits at most 60 seconds and its result is not checked, so after a
                // timeout the statement runs unlocked. Outside a transaction the lock lasts until
                // a later commit, rollback or session end, whereas SQL Server frees such locks
                // when the statement ends.
                var lockCmd = new MySqlCommand("SELECT GET_LOCK(@table, 60)", db, tx);
                lockCmd.Parameters.AddWithValue("@table", hint.Groups[1].Value);
                lockCmd.ExecuteScalar();
            }
            using (var cmd = new MySqlCommand(sql, db, tx))
            {
                foreach (var p in parameters) cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                using (var reader = cmd.ExecuteReader(schemaOnly ? CommandBehavior.KeyInfo : CommandBehavior.Default))
                {
                    select = reader.FieldCount > 0;
                    if (select)
                    {
                        ColumnMetadata(reader);
                        if (schemaOnly) BrowseInformation(reader.GetSchemaTable());
                        else while (reader.Read()) { Row(reader); count++; }
                    }
                    else count = reader.RecordsAffected;
                }
            }
        }
        catch (MySqlException e)
        {
            w.BaseStream.SetLength(start);
            Error(e.Message);
            status = 0x02;
        }
        ushort command = (ushort)(select ? 0xC1 : 0xC3);
        if (!rpc)
        {
            Done(0xFD, status, command, count);
            return;
        }
        Done(0xFF, (byte)(status | 0x01), command, count);
        w.Write((byte)0x79); w.Write(0);
        Done(0xFE, (byte)(status & 0x02), command, 0);
    }

    void Done(byte token, byte status, ushort command, long count)
    {
        w.Write(token); w.Write((ushort)status); w.Write(command); w.Write(count);
    }

    void Error(string message)
    {
        var body = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        // Every MariaDB failure is reported as error number 50000, state 1, class 16 with
        // MariaDB's message. SQL Server would send its own number for the failure, so code that
        // checks SqlException.Number only ever sees 50000 here.
        body.Write(50000); body.Write((byte)1); body.Write((byte)16);
        body.Write((ushort)message.Length); body.Write(Encoding.Unicode.GetBytes(message));
        body.Write((byte)0); body.Write((byte)0); body.Write(1);
        Token(0xAA, body);
    }

    /// <summary>The TDS type code and size a column of .NET type t is sent with; 0xE7 (nvarchar) for the rest.</summary>
    static (byte Code, byte Size) TdsType(Type t)
    {
        if (t == typeof(Guid)) return (0x24, 16);
        if (t == typeof(bool)) return (0x68, 1);
        // Short, byte, sbyte and ushort columns are all widened and sent as a 4-byte int, so the
        // client sees int where SQL Server would report the column's smaller type.
        if (t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte) || t == typeof(ushort)) return (0x26, 4);
        if (t == typeof(long) || t == typeof(uint)) return (0x26, 8);
        if (t == typeof(DateTime)) return (0x2A, 7);
        if (t == typeof(TimeSpan)) return (0x29, 7);
        return (0xE7, 0);
    }

    /// <summary>Every column is sent nullable and updateable, with the TDS type of its .NET type.</summary>
    void ColumnMetadata(MySqlDataReader reader)
    {
        w.Write((byte)0x81); w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            w.Write(0); w.Write((ushort)0x0005);
            var type = TdsType(reader.GetFieldType(i));
            w.Write(type.Code);
            if (type.Code == 0xE7) { w.Write((ushort)8000); w.Write(Collation); }
            else w.Write(type.Size);
            string name = reader.GetName(i);
            w.Write((byte)name.Length); w.Write(Encoding.Unicode.GetBytes(name));
        }
    }

    void Row(MySqlDataReader reader)
    {
        w.Write((byte)0xD1);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            var type = TdsType(reader.GetFieldType(i));
            object v = reader.IsDBNull(i) ? null : reader.GetValue(i);
            if (v == null) { if (type.Code == 0xE7) w.Write((ushort)0xFFFF); else w.Write((byte)0); continue; }
            switch (type.Code)
            {
                case 0x24: w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); break;
                case 0x68: w.Write((byte)1); w.Write((bool)v); break;
                case 0x26: w.Write(type.Size); if (type.Size == 8) w.Write(Convert.ToInt64(v)); else w.Write(Convert.ToInt32(v)); break;
                case 0x2A: var d = (DateTime)v; w.Write((byte)8); Number(d.TimeOfDay.Ticks, 5); Number(d.Date.Ticks / TimeSpan.TicksPerDay, 3); break;
                case 0x29: w.Write((byte)5); Number(((TimeSpan)v).Ticks, 5); break;
                // Columns of any other .NET type, such as decimal or double, reach the client as
                // nvarchar text in their Convert.ToString form (current culture), not as the
                // numeric type SQL Server would send.
                default:
                    var bytes = Encoding.Unicode.GetBytes(Convert.ToString(v));
                    w.Write((ushort)bytes.Length); w.Write(bytes);
                    break;
            }
        }
    }

    void Number(long n, int count)
    {
        for (int i = 0; i < count; i++) w.Write((byte)(n >> (8 * i)));
    }

    /// <summary>TABNAME and COLINFO: the base tables and key columns that SqlCommandBuilder needs.</summary>
    void BrowseInformation(DataTable schema)
    {
        var tables = schema.Rows.Cast<DataRow>().Select(c => c["BaseTableName"] as string)
            .Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
        var body = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        foreach (var table in tables)
        {
            body.Write((byte)1); body.Write((ushort)table.Length); body.Write(Encoding.Unicode.GetBytes(table));
        }
        Token(0xA4, body);
        body = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
        for (int i = 0; i < schema.Rows.Count; i++)
        {
            var column = schema.Rows[i];
            int table = tables.IndexOf(column["BaseTableName"] as string) + 1;
            body.Write((byte)(i + 1)); body.Write((byte)table);
            body.Write((byte)((table == 0 ? 0x04 : 0) | (column["IsKey"] is true ? 0x08 : 0)));
        }
        Token(0xA5, body);
    }

    void Token(byte token, BinaryWriter body)
    {
        var bytes = ((MemoryStream)body.BaseStream).ToArray();
        w.Write(token); w.Write((ushort)bytes.Length); w.Write(bytes);
    }
}
