// Stand-in for one Microsoft SQL Server client session (MS-TDS 7.4): PRELOGIN with TLS, LOGIN7,
// SQLBatch, RPC sp_executesql and attention, with the token stream written as the spec lays out.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace CyroDex.Stubs.SqlServer;

internal sealed class TdsSession(SqlServerStandIn server, TcpClient client)
{
    private const int PacketSize = 4096;
    private Stream _stream = client.GetStream();
    private SqliteDatabase? _db;

    public async Task RunAsync()
    {
        try
        {
            while (await ReadMessageAsync() is { } message)
            {
                var (type, data) = message;
                if (type == 0x12) { await PreloginAsync(data); continue; }
                var reply = new MemoryStream();
                var w = new BinaryWriter(reply);
                switch (type)
                {
                    case 0x10: Login(data, w); break;
                    case 0x01: _db!.Execute(Encoding.Unicode.GetString(data.AsSpan(BitConverter.ToInt32(data))), [], false, w); break;
                    case 0x03: Rpc(data, w); break;
                    default: Tds.Done(w, 0xFD, type == 0x06 ? 0x20 : 0, 0); break; // 0x20: attention acknowledged
                }
                await WriteMessageAsync(reply.ToArray());
            }
        }
        catch (Exception) { } // the client went away or sent what this stand-in does not read
        finally
        {
            _db?.Dispose();
            client.Dispose();
        }
    }

    private async Task<(byte Type, byte[] Data)?> ReadMessageAsync()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            await _stream.ReadExactlyAsync(header);
            var chunk = new byte[(header[2] << 8 | header[3]) - 8];
            await _stream.ReadExactlyAsync(chunk);
            body.Write(chunk);
            if ((header[1] & 1) != 0) return (header[0], body.ToArray()); // end of message
        }
    }

    private async Task WriteMessageAsync(byte[] data, byte type = 0x04)
    {
        var offset = 0;
        do
        {
            var n = Math.Min(PacketSize - 8, data.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            Array.Copy(data, offset, packet, 8, n);
            await _stream.WriteAsync(packet);
            offset += n;
        } while (offset < data.Length);
        await _stream.FlushAsync();
    }

    /// <summary>
    /// Answers the client's PRELOGIN; if it asks for encryption (ON or REQ) the answer is ON and the
    /// TLS handshake follows inside PRELOGIN packets, then the whole session runs over TLS.
    /// </summary>
    private async Task PreloginAsync(byte[] data)
    {
        byte encryption = 2;
        for (var i = 0; data[i] != 0xFF; i += 5)
            if (data[i] == 1) encryption = data[data[i + 1] << 8 | data[i + 2]];
        var on = encryption is 1 or 3;
        // Options VERSION, ENCRYPTION, INSTOPT, MARS (token, offset, length), terminator, then data.
        await WriteMessageAsync([0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
            16, 0, 0x03, 0xE8, 0, 0, (byte)(on ? 1 : 2), 0, 0]);
        if (!on) return;
        var wrapper = new PreloginTlsStream(_stream);
        var ssl = new SslStream(wrapper);
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = server.Certificate,
            EnabledSslProtocols = SslProtocols.Tls12
        });
        wrapper.Handshaking = false;
        _stream = ssl;
    }

    /// <summary>
    /// Any SQL login is accepted; the database named in LOGIN7 picks the SQLite file.
    /// </summary>
    private void Login(byte[] d, BinaryWriter w)
    {
        var database = Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, 68), BitConverter.ToUInt16(d, 70) * 2);
        if (database == "") database = "master";
        _db = new SqliteDatabase(Path.Combine(server.DataFolder, database + ".db"));
        Tds.Token(w, 0xE3, t => { t.Write((byte)1); t.Write(Tds.BVar(database)); t.Write(Tds.BVar("master")); });
        Tds.Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Tds.Collation); t.Write((byte)0); });
        Tds.Token(w, 0xE3, t => { t.Write((byte)4); t.Write(Tds.BVar($"{PacketSize}")); t.Write(Tds.BVar($"{PacketSize}")); });
        Tds.Token(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0, 0, 4 }); // TDS 7.4
            t.Write(Tds.BVar("Microsoft SQL Server"));
            t.Write(new byte[] { 16, 0, 0x03, 0xE8 });
        });
        Tds.Done(w, 0xFD, 0, 0);
    }

    /// <summary>
    /// Runs sp_executesql: the first parameter is the statement, the second the parameter
    /// declarations (not needed, values arrive typed), the rest are bound by name.
    /// </summary>
    private void Rpc(byte[] d, BinaryWriter w)
    {
        var p = BitConverter.ToInt32(d);
        var nameLength = BitConverter.ToUInt16(d, p);
        var proc = nameLength == 0xFFFF
            ? BitConverter.ToUInt16(d, p + 2) == 10 ? "sp_executesql" : $"#{BitConverter.ToUInt16(d, p + 2)}"
            : Encoding.Unicode.GetString(d, p + 2, nameLength * 2);
        p += nameLength == 0xFFFF ? 6 : 4 + nameLength * 2;
        var args = new List<(string Name, object? Value)>();
        while (p < d.Length)
        {
            var name = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
            p += d[p] * 2 + 2; // name and status flags
            args.Add((name, Tds.ReadValue(d, ref p)));
        }
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Tds.Error(w, $"Could not find stored procedure '{proc}'.");
            Tds.Done(w, 0xFE, 2, 0);
            return;
        }
        _db!.Execute((string)args[0].Value!, args.Skip(2).ToList(), true, w);
    }
}

/// <summary>
/// Token and data-type encoding shared by the session and the SQLite side.
/// </summary>
internal static class Tds
{
    /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    public static byte[] BVar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    public static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        body(new BinaryWriter(ms));
        w.Write(type);
        w.Write((ushort)ms.Length);
        w.Write(ms.ToArray());
    }

    /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF) with status and row count.</summary>
    public static void Done(BinaryWriter w, byte token, int status, long count)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }

    public static void Error(BinaryWriter w, string message) => Token(w, 0xAA, t =>
    {
        t.Write(50000);
        t.Write((byte)1);
        t.Write((byte)16);
        t.Write((ushort)message.Length);
        t.Write(Encoding.Unicode.GetBytes(message));
        t.Write(BVar("standin"));
        t.Write(BVar(""));
        t.Write(1);
    });

    private static bool IsVarLen(byte type) => type is 0xE7 or 0xA7 or 0xEF or 0xAF or 0xA5 or 0xAD;

    /// <summary>
    /// Reads one RPC parameter (TYPE_INFO and value) as the .NET value SQLite binds.
    /// </summary>
    public static object? ReadValue(byte[] d, ref int p)
    {
        var type = d[p++];
        int maxLength = 0, scale = 0;
        if (type is 0x26 or 0x68 or 0x6D or 0x6F or 0x24 or 0x6E) maxLength = d[p++];
        else if (type is 0x6A or 0x6C) { scale = d[p + 2]; p += 3; }
        else if (type is 0x2A or 0x29 or 0x2B) scale = d[p++];
        else if (IsVarLen(type)) { maxLength = BitConverter.ToUInt16(d, p); p += type is 0xA5 or 0xAD ? 2 : 7; }

        byte[]? v = null;
        if (IsVarLen(type) && maxLength == 0xFFFF)
        {
            // PLP: total length (all ones for NULL), chunks of length + data, a zero-length end.
            var total = BitConverter.ToUInt64(d, p);
            p += 8;
            if (total != ulong.MaxValue)
            {
                var ms = new MemoryStream();
                for (int n; (n = BitConverter.ToInt32(d, p)) != 0; p += 4 + n) ms.Write(d, p + 4, n);
                p += 4;
                v = ms.ToArray();
            }
        }
        else
        {
            var wide = IsVarLen(type);
            var n = wide ? BitConverter.ToUInt16(d, p) : d[p];
            p += wide ? 2 : 1;
            if (wide ? n != 0xFFFF : n != 0) { v = d[p..(p + n)]; p += n; }
        }
        if (v == null) return null;

        return type switch
        {
            0x26 => v.Length switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
            0x68 => (long)v[0],
            0x6D => v.Length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
            0x6A or 0x6C => new decimal(Int(v, 1), Int(v, 5), Int(v, 9), v[0] == 0, (byte)scale),
            0x6F => v.Length == 8
                ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0))
                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2)),
            0x28 => DateTime.MinValue.AddDays(Little(v)),
            0x2A => DateTime.MinValue.AddDays(Little(v[^3..])).AddTicks(Little(v[..^3]) * (long)Math.Pow(10, 7 - scale)),
            0x24 => new Guid(v),
            0xE7 or 0xEF => Encoding.Unicode.GetString(v),
            0xA7 or 0xAF => Encoding.Latin1.GetString(v),
            _ => v
        };
    }

    private static int Int(byte[] v, int at) => at + 4 <= v.Length ? BitConverter.ToInt32(v, at) : 0;

    private static long Little(byte[] v) => v.Reverse().Aggregate(0L, (acc, b) => acc << 8 | b);
}
