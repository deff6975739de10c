// Stand-in for Microsoft SQL Server's network listener: accepts TDS connections on 127.0.0.1 and
// carries the TLS handshake inside PRELOGIN packets as MS-TDS 7.x describes.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace CyroDex.Stubs.SqlServer;

/// <summary>
/// Starts and stops the stand-in on a port, keeping databases as &lt;dataFolder&gt;/&lt;database&gt;.db.
/// </summary>
public sealed class SqlServerStandIn(int port, string dataFolder) : IDisposable
{
    /// <summary>
    /// Binds only to the loopback address, so unlike SQL Server, which can listen on other network
    /// addresses, it takes no connections from other machines.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly List<TcpClient> _clients = [];
    internal X509Certificate2 Certificate { get; } = X509Certificate2.CreateFromPemFile(
        Path.Combine(AppContext.BaseDirectory, "standin.crt"), Path.Combine(AppContext.BaseDirectory, "standin.key"));
    internal string DataFolder { get; } = Directory.CreateDirectory(dataFolder).FullName;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch { return; }
                lock (_clients) _clients.Add(client);
                _ = Task.Run(() => new TdsSession(this, client).RunAsync());
            }
        });
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) _clients.ForEach(c => c.Dispose());
    }
}

/// <summary>
/// While the TLS handshake runs, wraps each TLS write in a PRELOGIN (0x12) packet and unwraps the
/// client's PRELOGIN packets for reading; afterwards TLS records pass through unwrapped.
/// </summary>
internal sealed class PreloginTlsStream(Stream inner) : Stream
{
    public bool Handshaking = true;
    private byte[] _buffer = [];
    private int _pos;

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (!Handshaking) return await inner.ReadAsync(buffer, ct);
        if (_pos == _buffer.Length)
        {
            var header = new byte[8];
            await inner.ReadExactlyAsync(header, ct);
            _buffer = new byte[(header[2] << 8 | header[3]) - 8];
            await inner.ReadExactlyAsync(_buffer, ct);
            _pos = 0;
        }
        var n = Math.Min(buffer.Length, _buffer.Length - _pos);
        _buffer.AsMemory(_pos, n).CopyTo(buffer);
        _pos += n;
        return n;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        if (!Handshaking) { await inner.WriteAsync(buffer, ct); return; }
        var packet = new byte[buffer.Length + 8];
        packet[0] = 0x12; packet[1] = 1; packet[2] = (byte)(packet.Length >> 8); packet[3] = (byte)packet.Length;
        buffer.CopyTo(packet.AsMemory(8));
        await inner.WriteAsync(packet, ct);
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) => WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();
    public override void Flush() => inner.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
