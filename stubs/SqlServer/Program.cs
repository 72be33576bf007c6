// Stand-in for SQL Server: speaks the part of TDS 7.4 that the application's System.Data.SqlClient
// uses, on 127.0.0.1, and runs every statement on SQLite (Microsoft.Data.Sqlite), translating only
// the T-SQL forms that the controllers send.
// Usage: SqlServer <port> <database file> <schema script, run on a new database>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
bool isNew = !File.Exists(args[1]);
using (var db = new SqliteConnection(connectionString))
{
    db.Open();
    var command = db.CreateCommand();
    command.CommandText = "PRAGMA journal_mode=WAL;" + (isNew ? TSql.Translate(File.ReadAllText(args[2])) : "");
    command.ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}, database {args[1]}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client, connectionString).Run()) { IsBackground = true }.Start();
}

static class TSql
{
    static readonly Regex Identity = new Regex(@"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+primary\s+key)?", RegexOptions.IgnoreCase);
    static readonly Regex Concatenation = new Regex(@"(?<=')\s*\+|\+\s*(?=')");
    public static readonly Regex While = new Regex(@"^\s*WHILE\s+(@\w+)\s*<=\s*(@\w+)\s+BEGIN\s+(.+?)\s+((?:set\s+@\w+\s*=\s*DATEADD\s*\(\s*DD\s*,\s*@\w+\s*,\s*@\w+\s*\)\s*)+)end\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    public static readonly Regex DateAdd = new Regex(@"(@\w+)\s*=\s*DATEADD\s*\(\s*DD\s*,\s*(@\w+)\s*,\s*(@\w+)", RegexOptions.IgnoreCase);

    public static string Translate(string sql)
    {
        // IDENTITY(seed, increment) becomes an autoincrement primary key, so the seed and step are
        // dropped and keys start at 1. The column is also made the key even where SQL Server's
        // table declared none.
        sql = Identity.Replace(sql, "integer primary key autoincrement");
        // Only a + with a quote beside it becomes ||, so two string columns joined by + are added
        // as numbers in SQLite, whereas SQL Server would concatenate them.
        return Concatenation.Replace(sql, " || ");
    }
}

class TdsSession
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);
    static long lastTransaction;

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly SqliteConnection db;
    readonly MemoryStream response = new MemoryStream();
    readonly BinaryWriter w;
    long transaction;

    public TdsSession(TcpClient client, string connectionString)
    {
        this.client = client;
        stream = client.GetStream();
        db = new SqliteConnection(connectionString);
        w = new BinaryWriter(response, Encoding.Unicode);
    }

    public void Run()
    {
        using (client)
        using (db)
        {
            db.Open();
            try
            {
                while (true)
                {
                    var (type, reset, message) = ReadMessage();
                    if (reset && transaction != 0)
                    {
                        Exec("ROLLBACK");
                        transaction = 0;
                    }
                    var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(); break;
                        case 0x01: SkipHeaders(r); Execute(new string(r.ReadChars((message.Length - (int)r.BaseStream.Position) / 2)), new Dictionary<string, object>()); break;
                        case 0x03: SkipHeaders(r); Rpc(r); break;
                        case 0x0E: SkipHeaders(r); Transaction(r.ReadUInt16()); break;
                        default: throw new NotSupportedException("TDS message type " + type);
                    }
                    Send();
                }
            }
            catch (EndOfStreamException) { }
            catch (Exception e)
            {
                Console.Error.WriteLine("connection closed: " + e.Message);
            }
        }
    }

    (byte type, bool reset, byte[] message) ReadMessage()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        bool reset = false, last = false;
        while (!last)
        {
            stream.ReadExactly(header);
            type = header[0];
            reset |= (header[1] & 0x08) != 0;
            last = (header[1] & 0x01) != 0;
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(data);
            message.Write(data);
        }
        return (type, reset, message.ToArray());
    }

    void Send()
    {
        var data = response.ToArray();
        response.SetLength(0);
        byte packetId = 1;
        for (int offset = 0; ; offset += 4088)
        {
            int length = Math.Min(4088, data.Length - offset);
            bool last = offset + length >= data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
            stream.Write(data, offset, length);
            if (last) break;
        }
    }

    static void SkipHeaders(BinaryReader r) => r.BaseStream.Position = r.ReadUInt32();

    void PreLogin()
    {
        // VERSION (15.0.2000.0) at offset 11, ENCRYPTION = 2 (not supported) at offset 17, terminator.
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
    }

    void Login()
    {
        // The login packet is never read, so any user name and password is accepted, unlike SQL
        // Server, which authenticates every login.
        Token(0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(t, "SqlServer stand-in");
            t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        });
        EnvChange(7, Collation, new byte[0]);
        Done(0, 0);
    }

    void Transaction(ushort request)
    {
        byte[] descriptor = BitConverter.GetBytes(transaction);
        switch (request)
        {
            case 5:
                // The isolation level in the begin request is ignored and SQLite's deferred BEGIN
                // runs instead, whereas SQL Server applies the requested level.
                Exec("BEGIN");
                transaction = Interlocked.Increment(ref lastTransaction);
                EnvChange(8, BitConverter.GetBytes(transaction), new byte[0]);
                break;
            case 7:
                Exec("COMMIT");
                transaction = 0;
                EnvChange(9, new byte[0], descriptor);
                break;
            case 8:
                Exec("ROLLBACK");
                transaction = 0;
                EnvChange(10, new byte[0], descriptor);
                break;
            default: throw new NotSupportedException("transaction request " + request);
        }
        Done(0, 0);
    }

    // An RPC call to sp_executesql: the statement, the parameters' declaration, then their values.
    void Rpc(BinaryReader r)
    {
        if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
        {
            throw new NotSupportedException("only sp_executesql is served");
        }
        r.ReadUInt16();
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        string statement = null;
        for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
        {
            string name = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            object value = ReadValue(r);
            if (i == 0) statement = (string)value;
            else if (i > 1) values[name] = value;
        }
        Execute(statement, values);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
                ushort maxLength = r.ReadUInt16();
                r.ReadBytes(5);
                if (maxLength != 0xFFFF)
                {
                    ushort length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue) return null;
                var text = new MemoryStream();
                for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                {
                    text.Write(r.ReadBytes((int)chunk));
                }
                return Encoding.Unicode.GetString(text.ToArray());
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6F: // DATETIMN
                r.ReadByte();
                byte size = r.ReadByte();
                if (size == 0) return null;
                if (type == 0x68) return r.ReadByte() != 0;
                if (type == 0x6F) return Epoch.AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3);
                return size == 8 ? r.ReadInt64() : size == 4 ? r.ReadInt32() : size == 2 ? r.ReadInt16() : r.ReadByte();
            default:
                throw new NotSupportedException("parameter type " + type);
        }
    }

    void Execute(string sql, Dictionary<string, object> values)
    {
        try
        {
            long count = 0;
            var loop = TSql.While.Match(sql);
            if (loop.Success)
            {
                string insert = TSql.Translate(loop.Groups[3].Value);
                while (Comparer<object>.Default.Compare(values[loop.Groups[1].Value], values[loop.Groups[2].Value]) <= 0)
                {
                    count += Run(insert, values);
                    foreach (Match set in TSql.DateAdd.Matches(loop.Groups[4].Value))
                    {
                        values[set.Groups[1].Value] = ((DateTime)values[set.Groups[3].Value]).AddDays(Convert.ToDouble(values[set.Groups[2].Value]));
                    }
                }
            }
            else
            {
                count = Run(TSql.Translate(sql), values);
            }
            Done(0x10, count);
        }
        catch (Exception e) when (e is SqliteException || e is KeyNotFoundException || e is FormatException)
        {
            // Every error goes out as number 50000, class 16, with SQLite's message, so
            // SqlException.Number never holds SQL Server's code. Exceptions of other types end the
            // connection instead.
            Token(0xAA, t =>
            {
                t.Write(50000);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)e.Message.Length);
                t.Write(e.Message.ToCharArray());
                BVarChar(t, "SqlServer stand-in");
                BVarChar(t, "");
                t.Write(1);
            });
            Done(0x02, 0);
        }
    }

    // Runs one statement; its result set, if any, goes out as COLMETADATA and ROW tokens.
    long Run(string sql, Dictionary<string, object> values)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (Match name in Regex.Matches(sql, @"@\w+"))
        {
            if (command.Parameters.Contains(name.Value)) continue;
            object value = values[name.Value];
            // DateTime parameters are stored as text to the whole second, so milliseconds are
            // lost, where SQL Server's datetime keeps them to about 1/300 s.
            command.Parameters.AddWithValue(name.Value, value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : value ?? DBNull.Value);
        }
        using var reader = command.ExecuteReader();
        if (reader.FieldCount == 0) return reader.RecordsAffected;
        var types = new byte[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            string declared = reader.GetDataTypeName(i).ToLowerInvariant();
            // Types follow SQLite's declared names, and anything other than int… or datetime is
            // sent as NVARCHAR. So bit and bigint columns arrive as text rather than as SQL
            // Server's types.
            types[i] = declared.StartsWith("int") ? (byte)0x26 : declared == "datetime" ? (byte)0x6F : (byte)0xE7;
            w.Write(0);
            w.Write((ushort)1);
            w.Write(types[i]);
            if (types[i] == 0xE7)
            {
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else
            {
                w.Write((byte)(types[i] == 0x26 ? 4 : 8));
            }
            BVarChar(w, reader.GetName(i));
        }
        long rows = 0;
        for (; reader.Read(); rows++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
            {
                bool isNull = reader.IsDBNull(i);
                if (types[i] == 0xE7)
                {
                    string text = isNull ? null : reader.GetString(i);
                    w.Write((ushort)(isNull ? 0xFFFF : text.Length * 2));
                    if (!isNull) w.Write(text.ToCharArray());
                }
                else if (isNull)
                {
                    w.Write((byte)0);
                }
                else if (types[i] == 0x26)
                {
                    w.Write((byte)4);
                    w.Write(reader.GetInt32(i));
                }
                else
                {
                    var date = DateTime.Parse(reader.GetString(i), System.Globalization.CultureInfo.InvariantCulture);
                    w.Write((byte)8);
                    w.Write((date.Date - Epoch).Days);
                    w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 3 / 10));
                }
            }
        }
        return rows;
    }

    void Exec(string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    void Token(byte type, Action<BinaryWriter> body)
    {
        var data = new MemoryStream();
        body(new BinaryWriter(data, Encoding.Unicode));
        w.Write(type);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        Token(0xE3, t =>
        {
            t.Write(type);
            t.Write((byte)newValue.Length);
            t.Write(newValue);
            t.Write((byte)oldValue.Length);
            t.Write(oldValue);
        });
    }

    void Done(ushort status, long count)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }

    static void BVarChar(BinaryWriter t, string text)
    {
        t.Write((byte)text.Length);
        t.Write(text.ToCharArray());
    }
}
