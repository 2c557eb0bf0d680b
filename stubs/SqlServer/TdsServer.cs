// Stand-in for Microsoft SQL Server, which can't be had on this machine.
// A loopback listener that speaks enough of the TDS 7.4 protocol for Microsoft.Data.SqlClient:
// pre-login without encryption, login, SQL batches, sp_executesql RPC calls with parameters,
// transactions, result sets and errors. The statements are run by SqlEngine on SQLite files.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public sealed class TdsServer : IDisposable
{
    private const int PacketSize = 4096;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly string _dataFolder;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Listens on 127.0.0.1:port (0 = any free port); databases are SQLite files in dataFolder.</summary>
    public TdsServer(int port, string dataFolder)
    {
        _dataFolder = dataFolder;
        Directory.CreateDirectory(dataFolder);
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            // A session blocks on its socket, so it gets its own thread rather than one of the pool's.
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        try
        {
            using (client)
            using (var engine = new SqlEngine(_dataFolder))
            {
                var stream = client.GetStream();
                while (!_stop.IsCancellationRequested)
                {
                    var (type, payload) = ReadMessage(stream);
                    var reply = new TokenWriter();
                    try
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(reply); break;
                            case 0x10: Login(payload, engine, reply); break;
                            case 0x01: Batch(payload, engine, reply); break;
                            case 0x03: Rpc(payload, engine, reply); break;
                            case 0x0E: Transaction(payload, engine, reply); break;
                            // An attention message gets a reply that is only a DONE with the
                            // attention flag. SQL Server cancels the running request. Here each
                            // request has already finished before the next message is read.
                            case 0x06: reply.Done(0xFD, 0x20, 0, 0); break;
                            default: reply.Error(0, "Unsupported message type " + type); reply.Done(0xFD, 0x02, 0, 0); break;
                        }
                    }
                    catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException || ex is SqlEngineException)
                    {
                        reply = new TokenWriter();
                        reply.Error(ex is SqlEngineException own ? own.Number : 50000, ex.Message);
                        reply.Done(0xFD, 0x02, 0, 0);
                    }
                    WriteMessage(stream, reply.ToArray());
                }
            }
        }
        catch (Exception) { } // a closed or broken link, or any other failure, ends the session only
    }

    private static (byte Type, byte[] Payload) ReadMessage(NetworkStream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        byte type;
        while (true)
        {
            stream.ReadExactly(header);
            type = header[0];
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8;
            var body = new byte[length];
            stream.ReadExactly(body);
            payload.Write(body);
            if ((header[1] & 0x01) != 0) break;
        }
        return (type, payload.ToArray());
    }

    private static void WriteMessage(NetworkStream stream, byte[] data)
    {
        var id = 1;
        var offset = 0;
        do
        {
            var count = Math.Min(PacketSize - 8, data.Length - offset);
            var packet = new byte[count + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + count >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = (byte)id++;
            Array.Copy(data, offset, packet, 8, count);
            stream.Write(packet);
            offset += count;
        } while (offset < data.Length);
    }

    private static void PreLogin(TokenWriter reply)
    {
        // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), then the data.
        byte[][] data = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        var offset = data.Length * 5 + 1;
        for (var i = 0; i < data.Length; i++)
        {
            reply.Byte((byte)i); reply.UShortBE((ushort)offset); reply.UShortBE((ushort)data[i].Length);
            offset += data[i].Length;
        }
        reply.Byte(0xFF);
        foreach (var d in data) reply.Bytes(d);
    }

    private static void Login(byte[] payload, SqlEngine engine, TokenWriter reply)
    {
        string Field(int at) => Encoding.Unicode.GetString(payload, BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(at)),
            BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(at + 2)) * 2);
        var user = Field(40);
        // The protocol sends the password with each byte's nibbles swapped and xor-ed with 0xA5.
        var pw = payload.AsSpan(BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(44)), BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(46)) * 2).ToArray();
        for (var i = 0; i < pw.Length; i++) { var b = pw[i] ^ 0xA5; pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
        var database = Field(68);
        // With no database named in the login, this stub uses master. SQL Server would use the
        // login's configured default database.
        if (!engine.Login(user, Encoding.Unicode.GetString(pw), database.Length > 0 ? database : "master"))
        {
            reply.Error(18456, "Login failed for user '" + user + "'.", 14);
            reply.Done(0xFD, 0x02, 0, 0);
            return;
        }
        reply.EnvChange(1, engine.CurrentDatabase, "master");
        // The packet size is fixed at 4096 whatever the login asks for. SQL Server takes the
        // client's requested size within its configured limits.
        reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
        reply.EnvChange(7, TokenWriter.Collation, Array.Empty<byte>());
        var ack = new TokenWriter();
        ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0, 0, 0x04 }); ack.BVarChar("SqlServerStandIn"); ack.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
        reply.Byte(0xAD); reply.UShort((ushort)ack.Length); reply.Bytes(ack.ToArray());
        reply.Done(0xFD, 0, 0, 0);
    }

    private static int SkipAllHeaders(byte[] payload) => (int)BinaryPrimitives.ReadUInt32LittleEndian(payload);

    private static void Batch(byte[] payload, SqlEngine engine, TokenWriter reply)
    {
        var at = SkipAllHeaders(payload);
        Run(engine, reply, Encoding.Unicode.GetString(payload, at, payload.Length - at), new Dictionary<string, object?>(), false);
    }

    private static void Rpc(byte[] payload, SqlEngine engine, TokenWriter reply)
    {
        var reader = new TdsReader(payload, SkipAllHeaders(payload));
        var nameLength = reader.UShort();
        var procedure = nameLength == 0xFFFF ? reader.UShort().ToString() : Encoding.Unicode.GetString(reader.Take(nameLength * 2));
        reader.UShort();
        var values = new List<(string Name, object? Value)>();
        while (reader.More)
        {
            var name = reader.BVarChar();
            reader.Byte();
            values.Add((name, reader.Value(reader.TypeInfo())));
        }
        // Only sp_executesql runs here, whether called by name or by procedure id 10. SQL Server
        // would execute any existing stored procedure.
        if (procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            reply.Error(2812, "Could not find stored procedure '" + procedure + "'.");
            reply.Done(0xFE, 0x02, 0, 0);
            return;
        }
        // The parameter declaration string, the second value, is never parsed, and the status
        // flags read above are dropped. So no output parameter values come back, unlike SQL
        // Server, which returns them in RETURNVALUE tokens.
        var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value);
        Run(engine, reply, (string)values[0].Value!, parameters, true);
    }

    private static void Run(SqlEngine engine, TokenWriter reply, string sql, Dictionary<string, object?> parameters, bool inProcedure)
    {
        var doneToken = inProcedure ? (byte)0xFF : (byte)0xFD;
        try
        {
            var database = engine.CurrentDatabase;
            foreach (var result in engine.Execute(sql, parameters))
            {
                if (result.Columns != null)
                {
                    reply.Results(result.Columns, result.Rows!);
                    reply.Done(doneToken, 0x11, 0xC1, result.Rows!.Count);
                }
                else reply.Done(doneToken, result.RecordsAffected < 0 ? (ushort)0x01 : (ushort)0x11, 0xC3, Math.Max(result.RecordsAffected, 0));
            }
            if (engine.CurrentDatabase != database) reply.EnvChange(1, engine.CurrentDatabase, database);
            if (inProcedure) { reply.Byte(0x79); reply.UInt(0); }
            reply.Done(inProcedure ? (byte)0xFE : (byte)0xFD, 0, 0, 0);
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException || ex is SqlEngineException)
        {
            reply.Error(ex is SqlEngineException own ? own.Number : 50000, ex.Message);
            reply.Done(inProcedure ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
        }
    }

    private static void Transaction(byte[] payload, SqlEngine engine, TokenWriter reply)
    {
        var at = SkipAllHeaders(payload);
        var request = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(at));
        var descriptor = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(descriptor, engine.TransactionId);
        switch (request)
        {
            case 5:
                engine.Begin();
                BinaryPrimitives.WriteInt64LittleEndian(descriptor, engine.TransactionId);
                reply.EnvChange(8, descriptor, Array.Empty<byte>());
                break;
            case 7: engine.Commit(); reply.EnvChange(9, Array.Empty<byte>(), descriptor); break;
            case 8: engine.Rollback(); reply.EnvChange(10, Array.Empty<byte>(), descriptor); break;
            // Only begin, commit and rollback are served, and a begin request's isolation level
            // and name are not read. Savepoint and distributed-transaction requests get an error
            // here, though SQL Server supports them.
            default: reply.Error(0, "Unsupported transaction request " + request); reply.Done(0xFD, 0x02, 0, 0); return;
        }
        reply.Done(0xFD, 0, 0, 0);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    /// <summary>Runs the stand-in: SqlServer [port] [data folder] (default 1433, ./sqldata).</summary>
    public static void Main(string[] args)
    {
        using var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : "sqldata");
        Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + server.Port);
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>Reads RPC parameters: TYPE_INFO and values of the types SqlClient sends.</summary>
internal sealed class TdsReader(byte[] data, int position)
{
    private int _at = position;
    public bool More => _at < data.Length;
    public byte Byte() => data[_at++];
    public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(_at)); _at += 2; return v; }
    public byte[] Take(int count) { var v = data.AsSpan(_at, count).ToArray(); _at += count; return v; }
    public string BVarChar() => Encoding.Unicode.GetString(Take(Byte() * 2));

    public (byte Type, int Length, byte Scale) TypeInfo()
    {
        var type = Byte();
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: return (type, Byte(), 0);
            case 0x6A: case 0x6C: { var length = Byte(); Byte(); return (type, length, Byte()); }
            case 0x2A: case 0x29: case 0x2B: return (type, 0, Byte());
            case 0x28: return (type, 0, 0);
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: { var length = UShort(); Take(5); return (type, length, 0); }
            case 0xA5: case 0xAD: return (type, UShort(), 0);
            case 0x30: return (type, 1, 0);
            case 0x34: return (type, 2, 0);
            case 0x38: return (type, 4, 0);
            case 0x7F: return (type, 8, 0);
            case 0x32: return (type, 1, 0);
            case 0x3E: return (type, 8, 0);
            // Parameter types not listed, such as xml, sql_variant or table-valued parameters, are
            // refused here with 8016. SQL Server accepts them.
            default: throw new SqlEngineException(8016, "Unsupported parameter type 0x" + type.ToString("X2"));
        }
    }

    public object? Value((byte Type, int Length, byte Scale) info)
    {
        switch (info.Type)
        {
            case 0x30: return (long)Byte();
            case 0x34: return (long)BinaryPrimitives.ReadInt16LittleEndian(Take(2));
            case 0x38: return (long)BinaryPrimitives.ReadInt32LittleEndian(Take(4));
            case 0x7F: return BinaryPrimitives.ReadInt64LittleEndian(Take(8));
            case 0x32: return Byte() != 0;
            case 0x3E: return BitConverter.ToDouble(Take(8));
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
            {
                var bytes = info.Length == 0xFFFF ? Plp() : Counted(UShort());
                if (bytes == null) return null;
                // Char and varchar text is always decoded as Latin-1, whatever collation came with
                // it. SQL Server decodes by that collation's code page.
                return info.Type switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(bytes), 0xA7 or 0xAF => Encoding.Latin1.GetString(bytes), _ => bytes };
            }
        }
        var length = Byte();
        if (length == 0) return null;
        var value = Take(length);
        switch (info.Type)
        {
            case 0x26: return length switch { 1 => value[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(value), 4 => BinaryPrimitives.ReadInt32LittleEndian(value), _ => BinaryPrimitives.ReadInt64LittleEndian(value) };
            case 0x68: return value[0] != 0;
            case 0x6D: return length == 4 ? BitConverter.ToSingle(value) : BitConverter.ToDouble(value);
            case 0x24: return new Guid(value).ToString();
            case 0x6A: case 0x6C:
            {
                var magnitude = new System.Numerics.BigInteger(value.AsSpan(1), isUnsigned: true);
                // Decimal and numeric parameters become double and can lose digits. SQL Server
                // keeps them exact.
                var number = (double)magnitude / Math.Pow(10, info.Scale);
                return value[0] == 1 ? number : -number;
            }
            case 0x6E: return (length == 4 ? BinaryPrimitives.ReadInt32LittleEndian(value) : ((long)BinaryPrimitives.ReadInt32LittleEndian(value) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(value.AsSpan(4))) / 10000.0;
            case 0x6F:
            {
                if (length == 4) return new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(value)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(value.AsSpan(2)));
                return new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(value)).AddMilliseconds(BinaryPrimitives.ReadUInt32LittleEndian(value.AsSpan(4)) * 10 / 3.0);
            }
            case 0x28: return DateFrom(value, 0);
            case 0x29: return TimeFrom(value, value.Length, info.Scale).ToString();
            case 0x2A: return DateFrom(value, value.Length - 3).Add(TimeFrom(value, value.Length - 3, info.Scale));
            // The last two bytes of a datetimeoffset value, its offset in minutes, are not read.
            // The parameter therefore becomes the stored UTC date and time with no offset, where
            // SQL Server keeps a datetimeoffset.
            case 0x2B: return DateFrom(value, value.Length - 5).Add(TimeFrom(value, value.Length - 5, info.Scale));
        }
        throw new SqlEngineException(8016, "Unsupported parameter type");
    }

    private static DateTime DateFrom(byte[] value, int at) => DateTime.MinValue.AddDays(value[at] | (value[at + 1] << 8) | (value[at + 2] << 16));

    private static TimeSpan TimeFrom(byte[] value, int length, byte scale)
    {
        long units = 0;
        for (var i = length - 1; i >= 0; i--) units = (units << 8) | value[i];
        return TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
    }

    private byte[]? Counted(ushort length) => length == 0xFFFF ? null : Take(length);

    private byte[]? Plp()
    {
        var total = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        if (total == ulong.MaxValue) return null;
        var result = new MemoryStream();
        for (uint chunk; (chunk = BinaryPrimitives.ReadUInt32LittleEndian(Take(4))) > 0;) result.Write(Take((int)chunk));
        return result.ToArray();
    }
}

/// <summary>Builds the token stream of a reply.</summary>
internal sealed class TokenWriter
{
    /// <summary>
    /// One fixed collation is reported for every database and string column. SQL Server reports
    /// each one's own collation.
    /// </summary>
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly MemoryStream _data = new();
    public int Length => (int)_data.Length;
    public byte[] ToArray() => _data.ToArray();
    public void Byte(byte value) => _data.WriteByte(value);
    public void Bytes(byte[] value) => _data.Write(value);
    public void UShort(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); _data.Write(b); }
    public void UShortBE(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, value); _data.Write(b); }
    public void UInt(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); _data.Write(b); }
    public void ULong(ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, value); _data.Write(b); }
    public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }
    public void UsVarChar(string value) { UShort((ushort)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

    public void Done(byte token, ushort status, ushort command, long count)
    {
        Byte(token); UShort(status); UShort(command); ULong((ulong)count);
    }

    public void Error(int number, string message, byte state = 1)
    {
        var body = new TokenWriter();
        // Every error is sent with severity class 16 and line number 1. SQL Server sets both per
        // error.
        body.UInt((uint)number); body.Byte(state); body.Byte(16); body.UsVarChar(message); body.BVarChar("SqlServerStandIn"); body.BVarChar(""); body.UInt(1);
        Byte(0xAA); UShort((ushort)body.Length); Bytes(body.ToArray());
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        var body = new TokenWriter();
        body.Byte(type); body.BVarChar(newValue); body.BVarChar(oldValue);
        Byte(0xE3); UShort((ushort)body.Length); Bytes(body.ToArray());
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        var body = new TokenWriter();
        body.Byte(type); body.Byte((byte)newValue.Length); body.Bytes(newValue); body.Byte((byte)oldValue.Length); body.Bytes(oldValue);
        Byte(0xE3); UShort((ushort)body.Length); Bytes(body.ToArray());
    }

    /// <summary>COLMETADATA then one ROW token per row; each column's wire type follows its SQL type.</summary>
    public void Results(IReadOnlyList<(string Name, SqlColumnType Type)> columns, IReadOnlyList<object?[]> rows)
    {
        Byte(0x81); UShort((ushort)columns.Count);
        foreach (var (name, type) in columns)
        {
            // Every column is flagged nullable. Any type other than the six below is sent as
            // nvarchar(max), where SQL Server sends each column's declared type and length.
            UInt(0); UShort(0x0009);
            switch (type)
            {
                case SqlColumnType.Int: Byte(0x26); Byte(4); break;
                case SqlColumnType.BigInt: Byte(0x26); Byte(8); break;
                case SqlColumnType.Bit: Byte(0x68); Byte(1); break;
                case SqlColumnType.Float: Byte(0x6D); Byte(8); break;
                case SqlColumnType.DateTime2: Byte(0x2A); Byte(7); break;
                case SqlColumnType.Binary: Byte(0xA5); UShort(0xFFFF); break;
                default: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
            }
            BVarChar(name);
        }
        foreach (var row in rows)
        {
            Byte(0xD1);
            for (var i = 0; i < columns.Count; i++) Value(columns[i].Type, row[i]);
        }
    }

    private void Value(SqlColumnType type, object? value)
    {
        switch (type)
        {
            case SqlColumnType.Int: if (value == null) Byte(0); else { Byte(4); UInt((uint)Convert.ToInt32(value)); } break;
            case SqlColumnType.BigInt: if (value == null) Byte(0); else { Byte(8); ULong((ulong)Convert.ToInt64(value)); } break;
            case SqlColumnType.Bit: if (value == null) Byte(0); else { Byte(1); Byte(Convert.ToBoolean(value) ? (byte)1 : (byte)0); } break;
            case SqlColumnType.Float: if (value == null) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture))); } break;
            case SqlColumnType.DateTime2:
                if (value == null) { Byte(0); break; }
                var time = value as DateTime? ?? DateTime.Parse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!, System.Globalization.CultureInfo.InvariantCulture);
                Byte(8);
                var ticks = (ulong)time.TimeOfDay.Ticks;
                for (var i = 0; i < 5; i++) Byte((byte)(ticks >> (8 * i)));
                var days = (int)(time.Date - DateTime.MinValue).TotalDays;
                Byte((byte)days); Byte((byte)(days >> 8)); Byte((byte)(days >> 16));
                break;
            default:
                if (value == null) { ULong(ulong.MaxValue); break; }
                var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
                ULong((ulong)bytes.Length);
                if (bytes.Length > 0) { UInt((uint)bytes.Length); Bytes(bytes); }
                UInt(0);
                break;
        }
    }
}
