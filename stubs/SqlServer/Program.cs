// SQL Server stand-in for ePlanner (a test and development replacement, not SQL Server).
// It listens on 127.0.0.1, speaks the TDS protocol as far as the site's SqlClient uses it
// (pre-login without encryption, login with any user and password, SQL batches, sp_executesql
// and stored procedure calls, transactions) and hands each statement to SQLite over one database
// file, created from the site's SQL Server schema when it is new.
// Usage: SqlServer <port> <database file> <schema file>
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var port = int.Parse(args[0]);
var databaseFile = Path.GetFullPath(args[1]);
if (!File.Exists(databaseFile))
{
    using var create = new SqliteConnection("Data Source=" + databaseFile);
    create.Open();
    using var command = create.CreateCommand();
    command.CommandText = "PRAGMA journal_mode=WAL; " + Tds.Translate(File.ReadAllText(args[2]));
    command.ExecuteNonQuery();
}
// Accepts connections on the loopback address only, one task each, whereas SQL Server also takes
// remote clients.
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{port} over {databaseFile}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new Tds(client, databaseFile).Run());
}

/// <summary>One client connection, with its own SQLite connection.</summary>
class Tds
{
    const int PacketSize = 4096;
    const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    const ushort SelectCommand = 0xC1, OtherCommand = 0xC3;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1 general, case-insensitive
    static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly SqliteConnection connection;
    long transactionId;

    public Tds(TcpClient client, string databaseFile)
    {
        this.client = client;
        stream = client.GetStream();
        connection = new SqliteConnection("Data Source=" + databaseFile);
        connection.Open();
        // getdate here returns local time as text in DateFormat, whereas SQL Server's GETDATE
        // returns a datetime value.
        connection.CreateFunction("getdate", () => DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture));
    }

    /// <summary>What SQLite lacks of T-SQL: identity keys and @@VERSION.</summary>
    public static string Translate(string sql)
    {
        // Seed and increment are dropped, so keys start at 1 and step by 1 whatever SQL Server
        // would use; all other T-SQL reaches SQLite unchanged.
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s*(NOT\s+NULL\s+)?PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"@@VERSION\b", "('SQLite ' || sqlite_version())", RegexOptions.IgnoreCase);
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, message) = ReadMessage();
                var reply = new Writer();
                switch (type)
                {
                    case 0x12: PreLogin(reply); break;
                    case 0x10: Login(reply); break;
                    case 0x01: Batch(new Reader(message), reply); break;
                    case 0x03: Rpc(new Reader(message), reply); break;
                    case 0x0E: TransactionRequest(new Reader(message), reply); break;
                    // Requests run one at a time here, so an attention is answered at once, with
                    // nothing to cancel.
                    case 0x06: reply.DoneToken(Done, DoneAttention, 0, 0); break;
                    default: throw new InvalidDataException("Unknown packet type " + type);
                }
                Send(reply.ToArray());
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
        finally
        {
            connection.Dispose();
            client.Dispose();
        }
    }

    (byte, byte[]) ReadMessage()
    {
        var message = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            stream.ReadExactly(header);
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var payload = new byte[length - 8];
            stream.ReadExactly(payload);
            message.Write(payload);
            if ((header[1] & 0x01) != 0)
            {
                return (header[0], message.ToArray());
            }
        }
    }

    void Send(byte[] data)
    {
        byte packetId = 1;
        for (int offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8)
        {
            var size = Math.Min(PacketSize - 8, data.Length - offset);
            var packet = new byte[size + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + size >= data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            Array.Copy(data, offset, packet, 8, size);
            stream.Write(packet);
            if (size == 0) break;
        }
    }

    static void PreLogin(Writer reply)
    {
        // Options: version, encryption (not supported, so no TLS), instance, MARS off.
        byte[][] options = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
        byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            reply.Byte(tokens[i]);
            reply.Bytes(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        reply.Byte(0xFF);
        foreach (var option in options) reply.Bytes(option);
    }

    static void Login(Writer reply)
    {
        reply.EnvChange(1, w => { w.BVarchar("ePlanner"); w.BVarchar("master"); });
        reply.EnvChange(7, w => { w.Byte(5); w.Bytes(Collation); w.Byte(0); });
        reply.Token(0xAD, w =>
        {
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarchar("SQLite stand-in");
            w.Bytes(new byte[] { 11, 0, 0, 0 });
        });
        reply.EnvChange(4, w => { w.BVarchar(PacketSize.ToString()); w.BVarchar(PacketSize.ToString()); });
        reply.DoneToken(Done, 0, 0, 0);
    }

    static void SkipAllHeaders(Reader request)
    {
        var total = request.UInt32();
        request.Skip((int)total - 4);
    }

    void Batch(Reader request, Writer reply)
    {
        SkipAllHeaders(request);
        Execute(request.Unicode(request.Remaining / 2), new List<(string, object)>(), reply, Done);
        reply.DoneToken(Done, 0, 0, 0);
    }

    void Rpc(Reader request, Writer reply)
    {
        SkipAllHeaders(request);
        var nameLength = request.UInt16();
        // Only sp_executesql is run; any named procedure gets error 2812, as SQL Server gives for
        // one that does not exist, so no stored procedure can run here.
        var procedure = nameLength == 0xFFFF ? (request.UInt16() == 10 ? "sp_executesql" : "") : request.Unicode(nameLength);
        request.UInt16();
        var parameters = new List<(string, object)>();
        while (request.Remaining > 0)
        {
            var name = request.Unicode(request.Byte());
            request.Byte();
            parameters.Add((name, ReadValue(request)));
        }
        if (procedure == "sp_executesql")
        {
            // The second parameter, the declarations, is skipped, so values keep the types they
            // were sent with rather than the declared ones.
            Execute((string)parameters[0].Item2, parameters.Skip(2).ToList(), reply, DoneInProc);
        }
        else
        {
            reply.Error(2812, 62, $"Could not find stored procedure '{procedure}'.");
        }
        reply.Token(0x79, w => w.Int32(0), withLength: false);
        reply.DoneToken(DoneProc, 0, 0, 0);
    }

    /// <summary>Parameter values as SQLite takes them: integers, doubles, text; dates as text.</summary>
    static object ReadValue(Reader request)
    {
        var type = request.Byte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6F: // DATETIMN
                {
                    request.Byte();
                    var length = request.Byte();
                    if (length == 0) return DBNull.Value;
                    var bytes = request.Bytes(length);
                    if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(bytes) : BitConverter.ToDouble(bytes);
                    if (type == 0x6F)
                    {
                        var date = SqlEpoch.AddDays(BitConverter.ToInt32(bytes)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0));
                        return date.ToString(DateFormat, CultureInfo.InvariantCulture);
                    }
                    long value = 0;
                    for (int i = length - 1; i >= 0; i--) value = (value << 8) | bytes[i];
                    return length switch { 1 => value, 2 => (long)(short)value, 4 => (long)(int)value, _ => value };
                }
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
                {
                    request.Byte();
                    request.Byte();
                    var scale = request.Byte();
                    var length = request.Byte();
                    if (length == 0) return DBNull.Value;
                    var sign = request.Byte();
                    var magnitude = (double)new BigInteger(request.Bytes(length - 1), isUnsigned: true) / Math.Pow(10, scale);
                    return sign == 1 ? magnitude : -magnitude;
                }
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // VARCHAR
            case 0xAF: // CHAR
                {
                    var maxLength = request.UInt16();
                    request.Skip(5);
                    var unicode = type == 0xE7 || type == 0xEF;
                    byte[] bytes;
                    if (maxLength == 0xFFFF)
                    {
                        if (request.UInt64() == ulong.MaxValue) return DBNull.Value;
                        var chunks = new MemoryStream();
                        for (uint chunk; (chunk = request.UInt32()) != 0;) chunks.Write(request.Bytes((int)chunk));
                        bytes = chunks.ToArray();
                    }
                    else
                    {
                        var length = request.UInt16();
                        if (length == 0xFFFF) return DBNull.Value;
                        bytes = request.Bytes(length);
                    }
                    return unicode ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
            default:
                // SQL Server accepts other parameter types; here the exception ends the connection
                // through Run's catch.
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported");
        }
    }

    void TransactionRequest(Reader request, Writer reply)
    {
        SkipAllHeaders(request);
        var requestType = request.UInt16();
        var descriptor = BitConverter.GetBytes(transactionId);
        try
        {
            switch (requestType)
            {
                case 5: // begin
                    // BEGIN IMMEDIATE takes SQLite's write lock on the whole database file, so
                    // other connections cannot write until it ends, unlike SQL Server, which locks
                    // rows or pages.
                    Run("BEGIN IMMEDIATE");
                    descriptor = BitConverter.GetBytes(++transactionId);
                    reply.EnvChange(8, w => { w.Byte(8); w.Bytes(descriptor); w.Byte(0); });
                    break;
                case 7: // commit
                case 8: // rollback
                    Run(requestType == 7 ? "COMMIT" : "ROLLBACK");
                    reply.EnvChange((byte)(requestType == 7 ? 9 : 10), w => { w.Byte(0); w.Byte(8); w.Bytes(descriptor); });
                    break;
                default:
                    throw new NotSupportedException($"Transaction request {requestType} is not supported");
            }
            reply.DoneToken(Done, 0, 0, 0);
        }
        catch (Exception ex)
        {
            // Errors carry number 50000 and the SQLite or .NET message here, rather than SQL
            // Server's own numbers and texts.
            reply.Error(50000, 1, ex.Message);
            reply.DoneToken(Done, DoneError, 0, 0);
        }
    }

    void Run(string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the statement and writes its result sets and row count, each closed by a done token
    /// with more to follow; an error becomes an error token instead.
    /// </summary>
    void Execute(string sql, List<(string, object)> parameters, Writer reply, byte doneToken)
    {
        var results = new Writer();
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = Translate(sql);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue("@" + name.TrimStart('@'), value);
            }
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                {
                    var rows = WriteResult(reader, results);
                    results.DoneToken(doneToken, DoneMore | DoneCount, SelectCommand, rows);
                }
            } while (reader.NextResult());
            if (reader.RecordsAffected >= 0)
            {
                results.DoneToken(doneToken, DoneMore | DoneCount, OtherCommand, reader.RecordsAffected);
            }
            reply.Bytes(results.ToArray());
        }
        catch (Exception ex) when (ex is SqliteException || ex is FormatException || ex is InvalidOperationException || ex is OverflowException)
        {
            reply.Error(50000, 1, ex.Message);
            reply.DoneToken(doneToken, DoneMore | DoneError, 0, 0);
        }
    }

    /// <summary>Column types come from the declared type, else from SQLite's type of the value.</summary>
    static char ColumnType(string declared)
    {
        var type = declared.ToLowerInvariant();
        if (type.Contains("bigint")) return 'l';
        if (type.Contains("smallint") || type.Contains("tinyint")) return 's';
        if (type.Contains("int")) return 'i';
        if (type == "bit") return 'b';
        if (type.Contains("date") || type.Contains("time")) return 'd';
        if (type.Contains("real") || type.Contains("float") || type.Contains("double") || type.Contains("decimal") || type.Contains("numeric") || type.Contains("money")) return 'f';
        return 'n';
    }

    static long WriteResult(SqliteDataReader reader, Writer results)
    {
        var rows = new List<object[]>();
        var types = new char[reader.FieldCount];
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        for (int i = 0; i < types.Length; i++)
        {
            var declared = reader.GetDataTypeName(i);
            var value = rows.Select(r => r[i]).FirstOrDefault(v => v is not DBNull);
            // SQL Server sends each column's defined type; here generic SQLite types are guessed
            // from the first non-null value, and a column with none is sent as nvarchar.
            if (declared == "INTEGER" || declared == "REAL" || declared == "TEXT" || declared == "BLOB" || declared == "")
            {
                declared = value is long ? "int" : value is double ? "float" : "nvarchar";
            }
            types[i] = ColumnType(declared);
        }
        results.Byte(0x81);
        results.UInt16((ushort)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            results.Int32(0);
            results.UInt16(0x0001);
            switch (types[i])
            {
                case 'l': results.Bytes(new byte[] { 0x26, 8 }); break;
                case 'i': results.Bytes(new byte[] { 0x26, 4 }); break;
                case 's': results.Bytes(new byte[] { 0x26, 2 }); break;
                case 'b': results.Bytes(new byte[] { 0x68, 1 }); break;
                case 'f': results.Bytes(new byte[] { 0x6D, 8 }); break;
                case 'd': results.Bytes(new byte[] { 0x6F, 8 }); break;
                // Every text column is described as nvarchar of 8000 bytes, whatever its defined
                // length.
                default: results.Byte(0xE7); results.UInt16(8000); results.Bytes(Collation); break;
            }
            results.BVarchar(reader.GetName(i));
        }
        foreach (var row in rows)
        {
            results.Byte(0xD1);
            for (int i = 0; i < types.Length; i++)
            {
                WriteValue(results, types[i], row[i]);
            }
        }
        return rows.Count;
    }

    static void WriteValue(Writer results, char type, object value)
    {
        if (value is DBNull)
        {
            if (type == 'n') results.UInt16(0xFFFF); else results.Byte(0);
            return;
        }
        var invariant = CultureInfo.InvariantCulture;
        switch (type)
        {
            case 'l': results.Byte(8); results.Bytes(BitConverter.GetBytes(Convert.ToInt64(value, invariant))); break;
            case 'i': results.Byte(4); results.Int32(Convert.ToInt32(value, invariant)); break;
            case 's': results.Byte(2); results.Bytes(BitConverter.GetBytes(Convert.ToInt16(value, invariant))); break;
            case 'b': results.Byte(1); results.Byte((byte)(Convert.ToInt64(value, invariant) != 0 ? 1 : 0)); break;
            case 'f': results.Byte(8); results.Bytes(BitConverter.GetBytes(Convert.ToDouble(value, invariant))); break;
            case 'd':
                {
                    var date = DateTime.Parse(Convert.ToString(value, invariant), invariant);
                    var ticks = (uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3);
                    var days = (date.Date - SqlEpoch).Days;
                    if (ticks >= 300u * 86400) { ticks = 0; days++; }
                    results.Byte(8);
                    results.Int32(days);
                    results.Int32((int)ticks);
                    break;
                }
            default:
                {
                    var bytes = Encoding.Unicode.GetBytes(value is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(value, invariant));
                    results.UInt16((ushort)bytes.Length);
                    results.Bytes(bytes);
                    break;
                }
        }
    }
}

class Reader(byte[] data)
{
    int position;
    public int Remaining => data.Length - position;
    public byte Byte() => data[position++];
    public byte[] Bytes(int count) { var bytes = data.AsSpan(position, count).ToArray(); position += count; return bytes; }
    public void Skip(int count) => position += count;
    public ushort UInt16() => BitConverter.ToUInt16(Bytes(2));
    public uint UInt32() => BitConverter.ToUInt32(Bytes(4));
    public ulong UInt64() => BitConverter.ToUInt64(Bytes(8));
    public string Unicode(int characters) => Encoding.Unicode.GetString(Bytes(characters * 2));
}

class Writer
{
    readonly MemoryStream buffer = new();
    public byte[] ToArray() => buffer.ToArray();
    public void Byte(byte value) => buffer.WriteByte(value);
    public void Bytes(byte[] value) => buffer.Write(value);
    public void UInt16(ushort value) => Bytes(BitConverter.GetBytes(value));
    public void Int32(int value) => Bytes(BitConverter.GetBytes(value));
    public void BVarchar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

    /// <summary>A token, by default with the length of its data before it.</summary>
    public void Token(byte token, Action<Writer> write, bool withLength = true)
    {
        var data = new Writer();
        write(data);
        var bytes = data.ToArray();
        Byte(token);
        if (withLength) UInt16((ushort)bytes.Length);
        Bytes(bytes);
    }

    public void EnvChange(byte type, Action<Writer> values) => Token(0xE3, w => { w.Byte(type); values(w); });

    public void DoneToken(byte token, ushort status, ushort command, long count)
    {
        Byte(token);
        UInt16(status);
        UInt16(command);
        Bytes(BitConverter.GetBytes(count));
    }

    public void Error(int number, byte state, string message)
    {
        Token(0xAA, w =>
        {
            w.Int32(number);
            w.Byte(state);
            w.Byte(16);
            w.UInt16((ushort)message.Length);
            w.Bytes(Encoding.Unicode.GetBytes(message));
            w.BVarchar("");
            w.BVarchar("");
            w.Int32(1);
        });
    }
}
