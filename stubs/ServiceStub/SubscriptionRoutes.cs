// Stand-in for the subscription service: GET /sub/{token} serves that token's subscription (base64 list of
// vless:// share links built from servers.json) with the subscription-userinfo header. Tokens live in memory.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ServiceStub;

/// <summary>Routes under /sub, and the helper other route groups issue subscriptions through.</summary>
public static class SubscriptionRoutes
{
    /// <summary>One issued subscription: the user id its links carry, traffic allowed, expiry.</summary>
    private sealed record Subscription(Guid UserId, long Total, DateTimeOffset Expire);

    /// <summary>A server of servers.json; port 0 stands for the stub's own port.</summary>
    private sealed record Server(string Remarks, string Address, int Port);

    private sealed record IssueBody(string? Token, long Total, long Expire);

    private static readonly ConcurrentDictionary<string, Subscription> _subscriptions = new();
    private static readonly Lazy<List<Server>> _servers = new(() =>
    {
        using var stream = typeof(SubscriptionRoutes).Assembly.GetManifestResourceStream("servers.json")!;
        return JsonSerializer.Deserialize<List<Server>>(stream, JsonSerializerOptions.Web)!;
    });

    /// <summary>Issues a subscription, or renews the given token's limit and expiry.
    /// Returns the token and the path its content is served at.</summary>
    public static (string Token, string Path) Issue(string? token, long total, DateTimeOffset expire)
    {
        token ??= Guid.NewGuid().ToString("N");
        _subscriptions.AddOrUpdate(token, _ => new Subscription(Guid.NewGuid(), total, expire),
            (_, old) => old with { Total = total, Expire = expire });
        return (token, "/sub/" + token);
    }

    /// <summary>Stops a token's subscription: its link answers 404 from now on.</summary>
    public static void Revoke(string token)
    {
        _subscriptions.TryRemove(token, out _);
    }

    /// <summary>
    /// The addresses of servers.json where no server accepts a connection now (port 0: the stub's own), as
    /// the VPN Pay service reports servers out of order: by address.
    /// </summary>
    public static async Task<List<string>> OfflineAsync(int ownPort)
    {
        var answers = await Task.WhenAll(_servers.Value.Select(async s =>
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await client.ConnectAsync(s.Address, s.Port == 0 ? ownPort : s.Port, timeout.Token);
                return (s.Address, Up: true);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException)
            {
                return (s.Address, Up: false);
            }
        }));
        return answers.GroupBy(a => a.Address).Where(g => !g.Any(a => a.Up)).Select(g => g.Key).ToList();
    }

    public static void MapSubscriptionRoutes(this WebApplication app)
    {
        var group = app.MapGroup("/sub");

        // Body (all optional): {"token": "...", "total": bytes, "expire": unix seconds}.
        group.MapPost("/tokens", (IssueBody? body) =>
        {
            var (token, path) = Issue(body?.Token, body?.Total ?? 0, DateTimeOffset.FromUnixTimeSeconds(body?.Expire ?? 0));
            return Results.Json(new { token, path });
        });

        group.MapGet("/{token}", (string token, HttpContext context) =>
        {
            if (!_subscriptions.TryGetValue(token, out var sub))
            {
                return Results.NotFound();
            }
            // An expired subscription lists no servers: what it paid for has run out.
            var expired = sub.Expire.ToUnixTimeSeconds() > 0 && sub.Expire < DateTimeOffset.UtcNow;
            // Port 0 servers point at this stub itself, so a connect check through them meets a live listener.
            var links = _servers.Value.Where(_ => !expired).Select(s => $"vless://{sub.UserId}@{s.Address}:"
                + $"{(s.Port == 0 ? context.Connection.LocalPort : s.Port)}?encryption=none&security=none&type=tcp"
                + $"#{Uri.EscapeDataString(s.Remarks)}");
            context.Response.Headers["subscription-userinfo"] = "upload=0; download=0; "
                + $"total={sub.Total}; expire={sub.Expire.ToUnixTimeSeconds()}";
            return Results.Text(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", links))), "text/plain");
        });
    }
}
