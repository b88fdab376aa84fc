// Stand-in for the proxy core program: its Clash-style control API. Groups keep their chosen member in
// memory; delays are measured by really opening a TCP connection to an outbound's server; the traffic
// totals are the bytes the inbounds relayed.
using System.Diagnostics;
using System.Net.Sockets;

namespace CoreStub;

/// <summary>GET /proxies, PUT /proxies/{name}, GET /proxies/{name}/delay over the config's outbounds, and the
/// traffic totals on GET /connections.</summary>
public sealed class ClashApi
{
    private sealed record SelectBody(string? Name);

    private readonly Dictionary<string, Outbound> _outbounds;
    private readonly Dictionary<string, string> _selected = [];
    private readonly Dictionary<string, int> _delays = [];
    private readonly Lock _lock = new();

    public ClashApi(List<Outbound> outbounds)
    {
        _outbounds = outbounds.ToDictionary(o => o.Tag);
        foreach (var group in outbounds.Where(o => o.Type == "selector" && o.Members.Count > 0))
        {
            _selected[group.Tag] = group.Default is { } d && group.Members.Contains(d) ? d : group.Members[0];
        }
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/proxies", () =>
        {
            lock (_lock)
            {
                return Results.Json(new { proxies = _outbounds.Values.ToDictionary(o => o.Tag, Describe) });
            }
        });
        app.MapPut("/proxies/{name}", (string name, SelectBody? body) =>
        {
            lock (_lock)
            {
                if (!_outbounds.TryGetValue(name, out var group))
                {
                    return Results.Json(new { message = "Resource not found" }, statusCode: 404);
                }
                if (group.Type != "selector")
                {
                    return Results.Json(new { message = "Must be a Selector" }, statusCode: 400);
                }
                if (body?.Name is not { } member || !group.Members.Contains(member))
                {
                    return Results.Json(new { message = "Selector update error: Proxy does not exist" }, statusCode: 400);
                }
                _selected[name] = member;
                return Results.NoContent();
            }
        });
        app.MapGet("/proxies/{name}/delay", DelayAsync);
        app.MapGet("/connections", () =>
        {
            var (up, down) = MixedInbound.Totals;
            return Results.Json(new { uploadTotal = up, downloadTotal = down });
        });
    }

    private async Task<IResult> DelayAsync(string name, int? timeout)
    {
        // A group is measured through its current member; every tag on the way gets the result.
        var path = new List<Outbound>();
        lock (_lock)
        {
            for (var tag = name; tag is not null && path.Count < 16 && _outbounds.TryGetValue(tag, out var o); tag = Now(o))
            {
                path.Add(o);
            }
        }
        if (path.Count == 0)
        {
            return Results.Json(new { message = "Resource not found" }, statusCode: 404);
        }
        var target = path[^1];
        if (target.Server is null || target.ServerPort <= 0)
        {
            return Results.Json(new { message = $"{target.Tag} has no server to test" }, statusCode: 504);
        }
        int? delay = null;
        var watch = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            using var limit = new CancellationTokenSource(timeout is > 0 ? timeout.Value : 5000);
            await client.ConnectAsync(target.Server, target.ServerPort, limit.Token);
            // A loopback connect may take under a millisecond; 0 would read as "not measured".
            delay = Math.Max(1, (int)watch.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
        }
        lock (_lock)
        {
            foreach (var o in path)
            {
                if (delay is { } d)
                {
                    _delays[o.Tag] = d;
                }
                else
                {
                    _delays.Remove(o.Tag);
                }
            }
        }
        return delay is { } ms
            ? Results.Json(new { delay = ms })
            : Results.Json(new { message = "Timeout" }, statusCode: 504);
    }

    /// <summary>The member a group uses now: the chosen one of a selector, the fastest measured one of a
    /// urltest (else its first); null for a plain outbound.</summary>
    private string? Now(Outbound o) => o.Type switch
    {
        "selector" => _selected.GetValueOrDefault(o.Tag),
        "urltest" => o.Members.Where(_delays.ContainsKey).OrderBy(m => _delays[m]).FirstOrDefault()
            ?? o.Members.FirstOrDefault(),
        _ => null,
    };

    private object Describe(Outbound o)
    {
        var type = o.Type switch
        {
            "selector" => "Selector",
            "urltest" => "URLTest",
            "vless" => "VLESS",
            "block" => "Reject",
            "" => "Unknown",
            _ => char.ToUpperInvariant(o.Type[0]) + o.Type[1..],
        };
        return o.Type is "selector" or "urltest"
            ? new { type, name = o.Tag, now = Now(o), all = o.Members } as object
            : new { type, name = o.Tag };
    }
}
