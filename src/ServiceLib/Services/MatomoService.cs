using ServiceLib.Common;
using ServiceLib.Manager;

namespace ServiceLib.Services;

/// <summary>Sends named user-interface events to the analytics service at <c>Config.MatomoItem.Url</c>.</summary>
public static class MatomoService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Records one event; a failure is only logged, since no user action waits on it.</summary>
    public static async Task Track(string eventName)
    {
        var url = $"{AppManager.Instance.Config.MatomoItem.Url.TrimEnd('/')}/matomo.php"
            + $"?idsite=1&rec=1&e_c=app&e_a={Uri.EscapeDataString(eventName)}";
        try
        {
            using var response = await _http.PostAsync(url, null);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"MatomoService.Track {eventName}", ex);
        }
    }
}
