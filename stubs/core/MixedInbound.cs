// Stand-in for the proxy core program: the "mixed" inbound (SOCKS5 and HTTP proxy on one port). Every
// connection is relayed directly to its destination; the config's outbounds are not used for relaying.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CoreStub;

/// <summary>Listens on one inbound and relays SOCKS5 (CONNECT, UDP ASSOCIATE), HTTP CONNECT and plain
/// absolute-URI HTTP requests directly.</summary>
public sealed class MixedInbound(Inbound inbound)
{
    private static long _up;
    private static long _down;
    private readonly TcpListener _listener = new(inbound.Listen, inbound.Port);

    /// <summary>Bytes relayed to destinations (up) and back to clients (down) by every inbound since the start.</summary>
    public static (long Up, long Down) Totals => (Interlocked.Read(ref _up), Interlocked.Read(ref _down));

    public void Start() => _listener.Start();

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(ct);
                _ = HandleAsync(client, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _listener.Stop();
        }
    }

    private static async Task HandleAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var first = new byte[1];
                if (await stream.ReadAsync(first, ct) == 0)
                {
                    return;
                }
                // SOCKS5 greetings start with the version byte 5; anything else is taken for HTTP.
                if (first[0] == 5)
                {
                    await Socks5Async(client, stream, ct);
                }
                else
                {
                    await HttpAsync(client, stream, first[0], ct);
                }
            }
            catch (Exception)
            {
                // A broken or refused connection only ends that connection.
            }
        }
    }

    private static async Task Socks5Async(TcpClient client, NetworkStream stream, CancellationToken ct)
    {
        var methods = new byte[(await ReadBytesAsync(stream, 1, ct))[0]];
        await stream.ReadExactlyAsync(methods, ct);
        await stream.WriteAsync(new byte[] { 5, 0 }, ct);    // no authentication
        var request = await ReadBytesAsync(stream, 3, ct);   // VER CMD RSV
        var (host, port) = await ReadAddressAsync(stream, ct);
        if (request[1] == 1)
        {
            TcpClient remote;
            try
            {
                remote = await ConnectAsync(host, port, ct);
            }
            catch (SocketException)
            {
                await stream.WriteAsync(Reply(5, new IPEndPoint(IPAddress.Any, 0)), ct);
                return;
            }
            using (remote)
            {
                await stream.WriteAsync(Reply(0, new IPEndPoint(IPAddress.Any, 0)), ct);
                await RelayAsync(client, remote);
            }
        }
        else if (request[1] == 3)
        {
            await UdpAssociateAsync(client, stream, ct);
        }
        else
        {
            await stream.WriteAsync(Reply(7, new IPEndPoint(IPAddress.Any, 0)), ct);
        }
    }

    /// <summary>Relays datagrams between the client and their destinations through one UDP socket for as
    /// long as the TCP connection that asked for it stays open.</summary>
    private static async Task UdpAssociateAsync(TcpClient client, NetworkStream stream, CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(((IPEndPoint)client.Client.LocalEndPoint!).Address, 0));
        await stream.WriteAsync(Reply(0, (IPEndPoint)udp.Client.LocalEndPoint!), ct);
        using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = stream.ReadAsync(new byte[1], done.Token).AsTask().ContinueWith(_ => done.Cancel());
        IPEndPoint? owner = null;
        while (true)
        {
            UdpReceiveResult packet;
            try
            {
                packet = await udp.ReceiveAsync(done.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // The first sender is the client; datagrams from anyone else are answers to relay back to it.
            owner ??= packet.RemoteEndPoint;
            if (packet.RemoteEndPoint.Equals(owner))
            {
                var data = new MemoryStream(packet.Buffer);
                var header = await ReadBytesAsync(data, 3, ct);    // RSV RSV FRAG
                var (host, port) = await ReadAddressAsync(data, ct);
                if (header[2] == 0)
                {
                    Interlocked.Add(ref _up, await udp.SendAsync(packet.Buffer[(int)data.Position..], host, port, ct));
                }
            }
            else
            {
                // RSV RSV FRAG, then the address the answer came from.
                byte[] answer = [0, 0, 0, .. Address(packet.RemoteEndPoint), .. packet.Buffer];
                await udp.SendAsync(answer.AsMemory(), owner, ct);
                Interlocked.Add(ref _down, packet.Buffer.Length);
            }
        }
    }

    private static async Task HttpAsync(TcpClient client, NetworkStream stream, byte first, CancellationToken ct)
    {
        var lines = (await ReadHeadAsync(stream, first, ct)).Split("\r\n");
        var parts = lines[0].Split(' ');
        if (parts.Length != 3)
        {
            return;
        }
        string host;
        int port;
        Uri? uri = null;
        if (parts[0] == "CONNECT")
        {
            var colon = parts[1].LastIndexOf(':');
            host = parts[1][..colon].Trim('[', ']');
            port = int.Parse(parts[1][(colon + 1)..]);
        }
        else if (Uri.TryCreate(parts[1], UriKind.Absolute, out uri) && uri.Scheme == "http")
        {
            host = uri.DnsSafeHost;
            port = uri.Port;
        }
        else
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n"), ct);
            return;
        }
        TcpClient remote;
        try
        {
            remote = await ConnectAsync(host, port, ct);
        }
        catch (SocketException)
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nConnection: close\r\n\r\n"), ct);
            return;
        }
        using (remote)
        {
            if (uri is null)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"), ct);
            }
            else
            {
                // The origin expects the path form without proxy headers; one request per connection keeps
                // the relay a plain pipe.
                var head = new StringBuilder($"{parts[0]} {uri.PathAndQuery} {parts[2]}\r\n");
                foreach (var line in lines.Skip(1).Where(l => l.Length > 0
                    && !l.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)
                    && !l.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)))
                {
                    head.Append(line).Append("\r\n");
                }
                head.Append("Connection: close\r\n\r\n");
                var bytes = Encoding.Latin1.GetBytes(head.ToString());
                await remote.GetStream().WriteAsync(bytes, ct);
                Interlocked.Add(ref _up, bytes.Length);
            }
            await RelayAsync(client, remote);
        }
    }

    /// <summary>Reads an HTTP request head (up to the blank line) a byte at a time, so no body byte is taken.</summary>
    private static async Task<string> ReadHeadAsync(NetworkStream stream, byte first, CancellationToken ct)
    {
        var head = new List<byte> { first };
        var one = new byte[1];
        while (head.Count < 4 || head[^1] != '\n' || head[^2] != '\r' || head[^3] != '\n' || head[^4] != '\r')
        {
            if (head.Count > 65536 || await stream.ReadAsync(one, ct) == 0)
            {
                throw new IOException("incomplete request head");
            }
            head.Add(one[0]);
        }
        return Encoding.Latin1.GetString([.. head]);
    }

    /// <summary>Reads a SOCKS5 address: type byte, address, port.</summary>
    private static async Task<(string Host, int Port)> ReadAddressAsync(Stream stream, CancellationToken ct)
    {
        var type = (await ReadBytesAsync(stream, 1, ct))[0];
        var host = type switch
        {
            1 => new IPAddress(await ReadBytesAsync(stream, 4, ct)).ToString(),
            4 => new IPAddress(await ReadBytesAsync(stream, 16, ct)).ToString(),
            3 => Encoding.ASCII.GetString(await ReadBytesAsync(stream, (await ReadBytesAsync(stream, 1, ct))[0], ct)),
            _ => throw new IOException("bad address type"),
        };
        var port = await ReadBytesAsync(stream, 2, ct);
        return (host, port[0] << 8 | port[1]);
    }

    /// <summary>A SOCKS5 reply: VER, status, RSV, then the given address.</summary>
    private static byte[] Reply(byte status, IPEndPoint bound) => [5, status, 0, .. Address(bound)];

    /// <summary>A SOCKS5 address: type byte, address, port.</summary>
    private static byte[] Address(IPEndPoint endPoint)
    {
        var address = endPoint.Address.GetAddressBytes();
        return [(byte)(address.Length == 4 ? 1 : 4), .. address, (byte)(endPoint.Port >> 8), (byte)endPoint.Port];
    }

    private static async Task<byte[]> ReadBytesAsync(Stream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, ct);
        return buffer;
    }

    private static async Task<TcpClient> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var remote = new TcpClient();
        try
        {
            await remote.ConnectAsync(host, port, ct);
            return remote;
        }
        catch
        {
            remote.Dispose();
            throw;
        }
    }

    private static Task RelayAsync(TcpClient a, TcpClient b) => Task.WhenAll(PipeAsync(a, b, true), PipeAsync(b, a, false));

    private static async Task PipeAsync(TcpClient from, TcpClient to, bool up)
    {
        try
        {
            var buffer = new byte[81920];
            int read;
            while ((read = await from.GetStream().ReadAsync(buffer)) > 0)
            {
                await to.GetStream().WriteAsync(buffer.AsMemory(0, read));
                Interlocked.Add(ref up ? ref _up : ref _down, read);
            }
            // Pass the end of this direction on; the other direction may still be running.
            to.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception)
        {
            from.Close();
            to.Close();
        }
    }
}
