using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Services;

/// <summary>
/// Tests one node: the latency to its server, and, through a core started for that node alone, the TCP
/// and UDP relay latency, the NAT type, and the download and upload speed. The outside endpoints are the
/// settings in <see cref="DiagnosticItem"/>.
/// </summary>
public static class NodeDiagnosticService
{
    /// <summary>A line of the run's log; Level is ok, warn, error or info.</summary>
    public sealed record LogLine(DateTime Time, string Level, string Text);

    public sealed record DiagnosticResult(bool Ok, string Summary);

    private const int Rounds = 3;
    private const int UploadBytes = 8 * 1024 * 1024;
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingResponse = 0x0101;
    private const ushort MappedAddress = 0x0001;
    private const ushort XorMappedAddress = 0x0020;
    private const ushort OtherAddress = 0x802C;
    private const uint MagicCookie = 0x2112A442;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SpeedTime = TimeSpan.FromSeconds(10);
    private static readonly string[] Tests = ["latency", "tcp", "udp", "nat", "download", "upload"];

    /// <summary>Runs one test (latency, tcp, udp, nat, download or upload); a failure is a result, not an
    /// exception, except for cancellation.</summary>
    public static async Task<DiagnosticResult> RunAsync(Config cfg, ProfileItem node, string test,
        Action<LogLine> onLog, Action<string> onProgress, CancellationToken ct)
    {
        void Log(string level, string text) => onLog(new LogLine(DateTime.Now, level, text));

        if (!Tests.Contains(test))
        {
            return new(false, $"未知的测试项：{test}");
        }
        if (test == "latency")
        {
            return await LatencyAsync(node, Log, ct);
        }
        var port = Utils.GetFreePort();
        var core = await CoreManager.Instance.StartTestCore(cfg, node, port);
        if (core == null)
        {
            return new(false, "内核未能启动，原因见日志");
        }
        Log("info", $"已为该节点启动内核：{Global.Loopback}:{port}");
        var item = cfg.DiagnosticItem;
        try
        {
            return test switch
            {
                "tcp" => await TcpAsync(item.PingUrl, port, Log, ct),
                "udp" => await UdpAsync(item.StunServer, port, Log, ct),
                "nat" => await NatAsync(item.StunServer, port, Log, ct),
                "download" => await DownloadAsync(item.DownloadUrl, port, Log, onProgress, ct),
                _ => await UploadAsync(item.UploadUrl, port, Log, onProgress, ct),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or SocketException or IOException or TimeoutException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return new(false, $"失败：{ex.Message}");
        }
        finally
        {
            CoreManager.Instance.StopTestCore(core);
        }
    }

    /// <summary>Time to open a TCP connection to the node's server, without the core.</summary>
    private static async Task<DiagnosticResult> LatencyAsync(ProfileItem node, Action<string, string> log, CancellationToken ct)
    {
        var times = new List<long>();
        for (var i = 0; i < Rounds; i++)
        {
            using var client = new TcpClient();
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(Timeout);
            var watch = Stopwatch.StartNew();
            try
            {
                await client.ConnectAsync(node.Address, node.Port, limit.Token);
            }
            catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                log("error", $"连接 {node.Address}:{node.Port} 失败：{ex.Message}");
                return new(false, "无法连接服务器");
            }
            times.Add(watch.ElapsedMilliseconds);
            log("info", $"第 {i + 1} 次：{watch.ElapsedMilliseconds} ms");
        }
        return Done(log, $"{times.Average():0} ms");
    }

    /// <summary>Round trips of a small HTTP request through the core.</summary>
    private static async Task<DiagnosticResult> TcpAsync(string url, int port, Action<string, string> log, CancellationToken ct)
    {
        using var http = ProxyClient(port);
        var times = new List<long>();
        for (var i = 0; i < Rounds; i++)
        {
            var watch = Stopwatch.StartNew();
            using var response = await http.GetAsync(url, ct);
            response.EnsureSuccessStatusCode();
            times.Add(watch.ElapsedMilliseconds);
            log("info", $"第 {i + 1} 次：{watch.ElapsedMilliseconds} ms（HTTP {(int)response.StatusCode}）");
        }
        return Done(log, $"{times.Average():0} ms");
    }

    /// <summary>Round trips of STUN binding requests relayed as UDP through the core.</summary>
    private static async Task<DiagnosticResult> UdpAsync(string stun, int port, Action<string, string> log, CancellationToken ct)
    {
        using var relay = await UdpRelay.OpenAsync(port, ct);
        var (host, stunPort) = SplitHostPort(stun);
        var times = new List<long>();
        for (var i = 0; i < Rounds; i++)
        {
            var watch = Stopwatch.StartNew();
            if (await BindingAsync(relay, host, stunPort, ct) == null)
            {
                log("error", $"STUN 服务器 {stun} 无响应");
                return new(false, "UDP 无响应");
            }
            times.Add(watch.ElapsedMilliseconds);
            log("info", $"第 {i + 1} 次：{watch.ElapsedMilliseconds} ms");
        }
        return Done(log, $"{times.Average():0} ms");
    }

    /// <summary>
    /// The NAT mapping the node gives: the address the STUN server sees for the relay, asked of the server
    /// and of its other address (RFC 5780). The same mapping for both is a cone NAT, a different one a
    /// symmetric NAT.
    /// </summary>
    private static async Task<DiagnosticResult> NatAsync(string stun, int port, Action<string, string> log, CancellationToken ct)
    {
        using var relay = await UdpRelay.OpenAsync(port, ct);
        var (host, stunPort) = SplitHostPort(stun);
        var first = await BindingAsync(relay, host, stunPort, ct);
        if (first == null)
        {
            log("error", $"STUN 服务器 {stun} 无响应");
            return new(false, "UDP 无响应，无法判断 NAT 类型");
        }
        log("info", $"映射地址：{first.Value.Mapped}");
        if (first.Value.Other == null)
        {
            return Done(log, "未知（服务器不支持 RFC 5780）");
        }
        var other = first.Value.Other;
        var second = await BindingAsync(relay, other.Address.ToString(), other.Port, ct);
        if (second == null)
        {
            log("warn", $"备用地址 {other} 无响应");
            return Done(log, "未知（备用地址无响应）");
        }
        log("info", $"经 {other} 的映射地址：{second.Value.Mapped}");
        return Done(log, second.Value.Mapped.Equals(first.Value.Mapped) ? "锥形 NAT（映射与目标无关）" : "对称型 NAT");
    }

    private static async Task<DiagnosticResult> DownloadAsync(string url, int port, Action<string, string> log,
        Action<string> onProgress, CancellationToken ct)
    {
        using var http = ProxyClient(port);
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        var watch = Stopwatch.StartNew();
        // The download stops after a fixed time, so a large file on a slow node still ends.
        while (watch.Elapsed < SpeedTime && (read = await body.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            onProgress(Speed(total, watch.Elapsed));
        }
        log("info", $"下载 {Utils.HumanFy(total)}，用时 {watch.Elapsed.TotalSeconds:0.0} 秒");
        return Done(log, Speed(total, watch.Elapsed));
    }

    private static async Task<DiagnosticResult> UploadAsync(string url, int port, Action<string, string> log,
        Action<string> onProgress, CancellationToken ct)
    {
        using var http = ProxyClient(port);
        var content = new UploadContent(onProgress);
        var watch = Stopwatch.StartNew();
        using var response = await http.PostAsync(url, content, ct);
        response.EnsureSuccessStatusCode();
        log("info", $"上传 {Utils.HumanFy(content.Sent)}，用时 {watch.Elapsed.TotalSeconds:0.0} 秒");
        return Done(log, Speed(content.Sent, watch.Elapsed));
    }

    private static DiagnosticResult Done(Action<string, string> log, string summary)
    {
        log("ok", summary);
        return new(true, summary);
    }

    private static string Speed(long bytes, TimeSpan time)
    {
        return $"{bytes * 8 / Math.Max(time.TotalSeconds, 0.001) / 1_000_000:0.0} Mbps";
    }

    /// <summary>An HTTP client that goes through the core's mixed inbound as SOCKS5.</summary>
    private static HttpClient ProxyClient(int port)
    {
        var handler = new SocketsHttpHandler { Proxy = new WebProxy($"{Global.Socks5Protocol}{Global.Loopback}:{port}"), UseProxy = true };
        return new HttpClient(handler) { Timeout = SpeedTime + Timeout };
    }

    private static (string Host, int Port) SplitHostPort(string value)
    {
        var colon = value.LastIndexOf(':');
        return (value[..colon].Trim('[', ']'), int.Parse(value[(colon + 1)..]));
    }

    /// <summary>
    /// Sends a STUN binding request (resent up to three times, one second apart) and reads the mapped
    /// address and the server's other address from the answer; null when nothing answers.
    /// </summary>
    private static async Task<(IPEndPoint Mapped, IPEndPoint? Other)?> BindingAsync(UdpRelay relay, string host, int port, CancellationToken ct)
    {
        var request = new byte[20];
        request[1] = (byte)BindingRequest;
        WriteUInt32(request, 4, MagicCookie);
        Random.Shared.NextBytes(request.AsSpan(8, 12));
        for (var i = 0; i < Rounds; i++)
        {
            await relay.SendAsync(request, host, port, ct);
            var answer = await relay.ReceiveAsync(TimeSpan.FromSeconds(1), ct);
            // An answer to an earlier, resent request carries the same transaction id and counts too.
            if (answer == null || answer.Length < 20 || ReadUInt16(answer, 0) != BindingResponse
                || !answer.AsSpan(8, 12).SequenceEqual(request.AsSpan(8, 12)))
            {
                continue;
            }
            IPEndPoint? mapped = null;
            IPEndPoint? other = null;
            for (var at = 20; at + 4 <= answer.Length; at += 4 + (ReadUInt16(answer, at + 2) + 3) / 4 * 4)
            {
                var type = ReadUInt16(answer, at);
                var value = answer.AsSpan(at + 4, Math.Min(ReadUInt16(answer, at + 2), answer.Length - at - 4));
                if (type == XorMappedAddress || type == MappedAddress && mapped == null)
                {
                    mapped = ReadAddress(value, type == XorMappedAddress);
                }
                else if (type == OtherAddress)
                {
                    other = ReadAddress(value, false);
                }
            }
            if (mapped != null)
            {
                return (mapped, other);
            }
        }
        return null;
    }

    /// <summary>An IPv4 STUN address value; the XOR form is masked with the magic cookie.</summary>
    private static IPEndPoint? ReadAddress(ReadOnlySpan<byte> value, bool xor)
    {
        if (value.Length < 8 || value[1] != 1)
        {
            return null;
        }
        var port = (value[2] << 8 | value[3]) ^ (xor ? (int)(MagicCookie >> 16) : 0);
        var address = value.Slice(4, 4).ToArray();
        for (var i = 0; xor && i < 4; i++)
        {
            address[i] ^= (byte)(MagicCookie >> (24 - 8 * i));
        }
        return new IPEndPoint(new IPAddress(address), port);
    }

    private static ushort ReadUInt16(byte[] data, int offset) => (ushort)(data[offset] << 8 | data[offset + 1]);

    private static void WriteUInt32(byte[] data, int offset, uint value)
    {
        for (var i = 0; i < 4; i++)
        {
            data[offset + i] = (byte)(value >> (24 - 8 * i));
        }
    }

    /// <summary>A SOCKS5 UDP association with the core's mixed inbound: datagrams to any host through it.</summary>
    private sealed class UdpRelay : IDisposable
    {
        private readonly TcpClient _control;
        private readonly UdpClient _udp;
        private readonly IPEndPoint _relay;

        private UdpRelay(TcpClient control, UdpClient udp, IPEndPoint relay)
        {
            _control = control;
            _udp = udp;
            _relay = relay;
        }

        public static async Task<UdpRelay> OpenAsync(int port, CancellationToken ct)
        {
            var control = new TcpClient();
            try
            {
                await control.ConnectAsync(Global.Loopback, port, ct);
                var stream = control.GetStream();
                await stream.WriteAsync(new byte[] { 5, 1, 0 }, ct);
                var reply = new byte[2];
                await stream.ReadExactlyAsync(reply, ct);
                // UDP ASSOCIATE with an unspecified client address: the relay takes the first sender.
                await stream.WriteAsync(new byte[] { 5, 3, 0, 1, 0, 0, 0, 0, 0, 0 }, ct);
                var head = new byte[4];
                await stream.ReadExactlyAsync(head, ct);
                if (head[1] != 0)
                {
                    throw new IOException($"内核拒绝 UDP 转发（SOCKS5 {head[1]}）");
                }
                var address = new byte[head[3] == 4 ? 16 : 4];
                await stream.ReadExactlyAsync(address, ct);
                var portBytes = new byte[2];
                await stream.ReadExactlyAsync(portBytes, ct);
                var bound = new IPAddress(address);
                // A relay bound to any address is reached where the control connection went.
                var relay = new IPEndPoint(bound.Equals(IPAddress.Any) ? IPAddress.Loopback : bound, portBytes[0] << 8 | portBytes[1]);
                return new UdpRelay(control, new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)), relay);
            }
            catch
            {
                control.Dispose();
                throw;
            }
        }

        public async Task SendAsync(byte[] data, string host, int port, CancellationToken ct)
        {
            var name = Encoding.ASCII.GetBytes(host);
            byte[] packet = [0, 0, 0, 3, (byte)name.Length, .. name, (byte)(port >> 8), (byte)port, .. data];
            await _udp.SendAsync(packet, _relay, ct);
        }

        /// <summary>The next datagram's payload, without the SOCKS5 header; null after the wait.</summary>
        public async Task<byte[]?> ReceiveAsync(TimeSpan wait, CancellationToken ct)
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(wait);
            try
            {
                var packet = (await _udp.ReceiveAsync(limit.Token)).Buffer;
                var skip = packet[3] switch { 1 => 10, 4 => 22, _ => 7 + packet[4] };
                return packet[skip..];
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _udp.Dispose();
            _control.Dispose();
        }
    }

    /// <summary>
    /// A body of zeros sent in chunks until <see cref="UploadBytes"/> or the fixed time is reached, so a slow
    /// node still ends; reports the speed as it goes.
    /// </summary>
    private sealed class UploadContent(Action<string> onProgress) : HttpContent
    {
        public long Sent { get; private set; }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var chunk = new byte[64 * 1024];
            var watch = Stopwatch.StartNew();
            while (Sent < UploadBytes && watch.Elapsed < SpeedTime)
            {
                await stream.WriteAsync(chunk);
                Sent += chunk.Length;
                onProgress(Speed(Sent, watch.Elapsed));
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}
