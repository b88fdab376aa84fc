using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ServiceLib.Common;

namespace ServiceLib.Services;

/// <summary>Real measurements for the Galvimex shell: a server's ping, and traffic through the local proxy.</summary>
public static class GalvimexProbe
{
    /// <summary>The time to open a TCP connection to host:port, in ms; -1 when it failed or timed out.</summary>
    public static async Task<int> TcpPingAsync(string host, int port, int timeoutMs = 3000)
    {
        if (host.IsNullOrEmpty() || port <= 0)
        {
            return -1;
        }
        using var cts = new CancellationTokenSource(timeoutMs);
        using var client = new TcpClient();
        var start = Stopwatch.GetTimestamp();
        try
        {
            await client.ConnectAsync(host, port, cts.Token);
            return Math.Max(1, (int)Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Down and up rates in bytes per second, from a small transfer with the TER service through the
    /// local proxy (so through the core and the server); null when it did not get through.
    /// </summary>
    public static async Task<(long Down, long Up)?> TransferAsync(int localPort, int bytes = 64 * 1024)
    {
        using var handler = new HttpClientHandler { Proxy = new WebProxy($"{Global.HttpProtocol}{Global.Loopback}:{localPort}"), UseProxy = true };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            var start = Stopwatch.GetTimestamp();
            var down = await http.GetByteArrayAsync(TerService.Url($"speed?bytes={bytes}"));
            var downRate = Rate(down.Length, start);

            start = Stopwatch.GetTimestamp();
            using var response = await http.PostAsync(TerService.Url("speed"), new ByteArrayContent(new byte[bytes]));
            response.EnsureSuccessStatusCode();
            return (downRate, Rate(bytes, start));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logging.SaveLog($"TER: traffic measure failed ({ex.Message})");
            return null;
        }
    }

    private static long Rate(long bytes, long start)
    {
        return (long)(bytes / Math.Max(0.001, Stopwatch.GetElapsedTime(start).TotalSeconds));
    }
}
