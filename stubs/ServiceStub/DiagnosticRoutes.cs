// Stand-in for the outside endpoints of the node diagnostic (ServiceLib.Services.NodeDiagnosticService): under
// /diag a 204 page (TCP relay latency), a download source and an upload sink; beside them a STUN server on UDP
// (UDP relay latency, NAT type) answering on two ports, each answer naming the other port as OTHER-ADDRESS.
using System.Net;
using System.Net.Sockets;

namespace ServiceStub;

/// <summary>Routes under /diag and the STUN responder; `--stun-port <port>` fixes the first STUN port (the
/// second is the next one), else both are free ports.</summary>
public static class DiagnosticRoutes
{
    private const ushort BindingRequest = 0x0001;
    private const ushort BindingResponse = 0x0101;
    private const ushort XorMappedAddress = 0x0020;
    private const ushort OtherAddress = 0x802C;
    private const uint MagicCookie = 0x2112A442;

    private static long _uploaded;

    /// <summary>Where the STUN server answers first; the tests read it back.</summary>
    public static IPEndPoint? Stun { get; private set; }

    /// <summary>Bytes received by the upload sink since the start.</summary>
    public static long Uploaded => Interlocked.Read(ref _uploaded);

    public static void MapDiagnosticRoutes(this WebApplication app)
    {
        var group = app.MapGroup("/diag");
        group.MapGet("/generate_204", () => Results.NoContent());
        group.MapGet("/down", (long? bytes) => Results.Stream(async body =>
        {
            var chunk = new byte[64 * 1024];
            for (var left = bytes ?? 10_000_000; left > 0; left -= chunk.Length)
            {
                await body.WriteAsync(chunk.AsMemory(0, (int)Math.Min(left, chunk.Length)));
            }
        }, "application/octet-stream"));
        group.MapPost("/up", async (HttpRequest request) =>
        {
            var buffer = new byte[64 * 1024];
            long count = 0;
            int read;
            while ((read = await request.Body.ReadAsync(buffer)) > 0)
            {
                count += read;
            }
            Interlocked.Add(ref _uploaded, count);
            return Results.Json(new { received = count, total = Uploaded });
        });

        var first = app.Configuration.GetValue("stun-port", 0);
        var a = new UdpClient(new IPEndPoint(IPAddress.Loopback, first));
        var b = new UdpClient(new IPEndPoint(IPAddress.Loopback, first == 0 ? 0 : first + 1));
        Stun = (IPEndPoint)a.Client.LocalEndPoint!;
        var stopping = app.Lifetime.ApplicationStopping;
        _ = AnswerAsync(a, (IPEndPoint)b.Client.LocalEndPoint!, stopping);
        _ = AnswerAsync(b, Stun, stopping);
        Console.WriteLine($"stun: {Stun} and {b.Client.LocalEndPoint}");
    }

    /// <summary>Answers each binding request with the address it came from and the other socket's address.</summary>
    private static async Task AnswerAsync(UdpClient udp, IPEndPoint other, CancellationToken ct)
    {
        using (udp)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult packet;
                try
                {
                    packet = await udp.ReceiveAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                var request = packet.Buffer;
                if (request.Length < 20 || ReadUInt16(request, 0) != BindingRequest)
                {
                    continue;
                }
                byte[] answer =
                [
                    BindingResponse >> 8, BindingResponse & 0xFF, 0, 24,
                    .. request.AsSpan(4, 16),
                    .. Attribute(XorMappedAddress, packet.RemoteEndPoint, true),
                    .. Attribute(OtherAddress, other, false),
                ];
                await udp.SendAsync(answer, packet.RemoteEndPoint, ct);
            }
        }
    }

    /// <summary>An IPv4 address attribute (12 bytes); the XOR form masks port and address with the cookie.</summary>
    private static byte[] Attribute(ushort type, IPEndPoint endPoint, bool xor)
    {
        var port = (ushort)(endPoint.Port ^ (xor ? MagicCookie >> 16 : 0));
        var address = endPoint.Address.MapToIPv4().GetAddressBytes();
        if (xor)
        {
            for (var i = 0; i < 4; i++)
            {
                address[i] ^= (byte)(MagicCookie >> (24 - 8 * i));
            }
        }
        return [(byte)(type >> 8), (byte)type, 0, 8, 0, 1, (byte)(port >> 8), (byte)port, .. address];
    }

    private static ushort ReadUInt16(byte[] data, int offset) => (ushort)(data[offset] << 8 | data[offset + 1]);
}
