using System.Net;
using System.Text;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Dto;

namespace ServiceLib.Manager;

/// <summary>Talks to the running core's Clash-style control API: its groups, their members and delays, its traffic.</summary>
public sealed class ClashApiManager
{
    private static readonly Lazy<ClashApiManager> _instance = new(() => new ClashApiManager());
    public static ClashApiManager Instance => _instance.Value;

    private const int DelayTimeout = 5000;

    /// <summary>Loopback calls never go through a proxy: the system proxy may point at the core itself.</summary>
    private readonly HttpClient _http = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(10) };

    private static string ApiUrl => $"{Global.HttpProtocol}{Global.Loopback}:{AppManager.Instance.GetLocalPort(EInboundProtocol.api)}";

    /// <summary>The core's outbounds and groups; a null part when the core does not answer.</summary>
    public async Task<Tuple<ClashProxies?>?> GetClashProxiesAsync()
    {
        return new(JsonUtils.Deserialize<ClashProxies>(await GetAsync("/proxies")));
    }

    /// <summary>The core's traffic totals; null when the core does not answer.</summary>
    public async Task<ClashConnections?> GetClashConnectionsAsync()
    {
        return JsonUtils.Deserialize<ClashConnections>(await GetAsync("/connections"));
    }

    /// <summary>Makes the member the one the selector uses; false when the core refuses or is not running.</summary>
    public async Task<bool> ClashSetActiveProxy(string selectorName, string proxyName)
    {
        try
        {
            var body = new StringContent(JsonUtils.Serialize(new { name = proxyName }), Encoding.UTF8, "application/json");
            using var response = await _http.PutAsync($"{ApiUrl}/proxies/{Uri.EscapeDataString(selectorName)}", body);
            return response.StatusCode == HttpStatusCode.NoContent;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logging.SaveLog("ClashSetActiveProxy", ex);
            return false;
        }
    }

    /// <summary>
    /// Has the core measure each outbound's delay, all at once, and hands each answer (JSON with delay, or
    /// an error message; null when the core does not answer) to <paramref name="onResult"/>. With
    /// <paramref name="blAll"/> every plain outbound the core lists is measured instead of the given ones.
    /// </summary>
    public async Task ClashProxiesDelayTest(bool blAll, List<ClashProxyModel> proxies, Func<ClashProxyModel?, string?, Task> onResult)
    {
        if (blAll)
        {
            var all = (await GetClashProxiesAsync())?.Item1?.proxies ?? [];
            proxies = all.Where(t => t.Value.now == null)
                .Select(t => new ClashProxyModel { Name = t.Key, Type = t.Value.type })
                .ToList();
        }
        await Task.WhenAll(proxies.Select(async item =>
        {
            var url = AppManager.Instance.Config.DiagnosticItem.PingUrl;
            var result = await GetAsync($"/proxies/{Uri.EscapeDataString(item.Name ?? "")}/delay?timeout={DelayTimeout}&url={Uri.EscapeDataString(url)}");
            await onResult(item, result);
        }));
    }

    private async Task<string?> GetAsync(string path)
    {
        try
        {
            // Error answers carry a message in their body, so the body is handed on whatever the status.
            using var response = await _http.GetAsync($"{ApiUrl}{path}");
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logging.SaveLog($"Clash API {path}", ex);
            return null;
        }
    }
}
