/*
 * Every call to the remote service goes through SendAsync and comes back as a TerResult. SendAsync
 * builds the address from the configured base URL, adds the stored session token as a Bearer
 * header and sends any body as web-style JSON. If the service cannot be reached or times out, the
 * result is Offline. A non-success status becomes an Error holding the service's message or the
 * status code. A success body that fails to parse becomes an Error holding the parser's message.
 * SendAsync and DownloadAsync share one HttpClient with a 15-second timeout, and the device id is
 * created on first read and stored in the config.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;

namespace ServiceLib.Services;

/// <summary>An answer of the TER service: a value, a refusal with the service's reason, or no answer at all.</summary>
public record TerResult<T>(T? Value, bool Offline, string? Error)
{
    /// <summary>
    /// Both checks are needed because an Offline result has a null Error, so testing Error alone
    /// would count an unreachable service as success; Value can still be null when Ok is true if
    /// the success body was empty.
    /// </summary>
    public bool Ok => !Offline && Error == null;
}

/// <summary>
/// The client of the TER service behind the Galvimex shell: sign-in, account, support, payments,
/// reports and releases. The base address is the config's Galvimex.TerUrl; the session token and
/// the device id are kept in the config too.
/// </summary>
public static class TerService
{
    /// <summary>
    /// A request that runs past the 15-second Timeout throws TaskCanceledException, which both
    /// SendAsync and DownloadAsync treat as an unreachable service.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// With web defaults, request bodies are written in camelCase and response properties are
    /// matched without regard to case; error bodies are parsed separately through JsonUtils.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    /// <summary>This device's id at the service, made and saved on first use.</summary>
    public static string DeviceId
    {
        get
        {
            var item = AppManager.Instance.Config.Galvimex;
            // The id is filled only while it is null, so the first read creates it and later reads
            // return the stored value; an empty string is not replaced.
            item.DeviceId ??= Utils.GetGuid();
            return item.DeviceId;
        }
    }

    /// <summary>
    /// This only checks that a non-empty token is stored; the service may still refuse the token.
    /// </summary>
    public static bool SignedIn => AppManager.Instance.Config.Galvimex.Token.IsNotEmpty();

    public static Task<TerResult<TerLoginStart>> StartTelegramLoginAsync() =>
        SendAsync<TerLoginStart>(HttpMethod.Post, "login/telegram", new { deviceId = DeviceId, deviceName = Environment.MachineName });

    /// <summary>
    /// Escaping keeps an id that contains "/" or "?" inside a single path segment.
    /// </summary>
    public static Task<TerResult<TerLoginState>> GetLoginStateAsync(string loginId) =>
        SendAsync<TerLoginState>(HttpMethod.Get, $"login/telegram/{Uri.EscapeDataString(loginId)}");

    public static Task<TerResult<TerToken>> StartTrialAsync() =>
        SendAsync<TerToken>(HttpMethod.Post, "trial", new { deviceId = DeviceId, deviceName = Environment.MachineName });

    public static Task<TerResult<TerLinks>> GetLinksAsync() => SendAsync<TerLinks>(HttpMethod.Get, "links");

    /// <summary>
    /// JsonElement is the type for answers whose body is not used; an empty success body gives the
    /// default value.
    /// </summary>
    public static Task<TerResult<JsonElement>> LogoutAsync() => SendAsync<JsonElement>(HttpMethod.Post, "logout");

    public static Task<TerResult<TerAccount>> GetAccountAsync() => SendAsync<TerAccount>(HttpMethod.Get, "account");

    public static Task<TerResult<List<TerDevice>>> GetDevicesAsync() => SendAsync<List<TerDevice>>(HttpMethod.Get, "devices");

    /// <summary>
    /// Renaming and removing both answer with the whole device list after the change.
    /// </summary>
    public static Task<TerResult<List<TerDevice>>> RenameDeviceAsync(string id, string name) =>
        SendAsync<List<TerDevice>>(HttpMethod.Put, $"devices/{Uri.EscapeDataString(id)}", new { name });

    public static Task<TerResult<List<TerDevice>>> RemoveDeviceAsync(string id) =>
        SendAsync<List<TerDevice>>(HttpMethod.Delete, $"devices/{Uri.EscapeDataString(id)}");

    public static Task<TerResult<TerAccount>> RotateLinkAsync() => SendAsync<TerAccount>(HttpMethod.Post, "account/rotate");

    public static Task<TerResult<TerAccount>> ClaimRewardAsync() => SendAsync<TerAccount>(HttpMethod.Post, "reward");

    public static Task<TerResult<List<TerPayment>>> GetPaymentsAsync() => SendAsync<List<TerPayment>>(HttpMethod.Get, "payments");

    public static Task<TerResult<List<TerChatMessage>>> GetSupportAsync() => SendAsync<List<TerChatMessage>>(HttpMethod.Get, "support");

    public static Task<TerResult<List<TerChatMessage>>> SendSupportAsync(string text) =>
        SendAsync<List<TerChatMessage>>(HttpMethod.Post, "support", new { text });

    public static Task<TerResult<TerPlans>> GetPlansAsync() => SendAsync<TerPlans>(HttpMethod.Get, "pay/plans");

    public static Task<TerResult<TerPayment>> StartPaymentAsync(string planId, string methodId) =>
        SendAsync<TerPayment>(HttpMethod.Post, "pay", new { planId, methodId });

    public static Task<TerResult<TerPayment>> GetPaymentAsync(string id) =>
        SendAsync<TerPayment>(HttpMethod.Get, $"pay/{Uri.EscapeDataString(id)}");

    public static Task<TerResult<JsonElement>> SendReportAsync(string topics, string text, string body) =>
        SendAsync<JsonElement>(HttpMethod.Post, "report", new { deviceId = DeviceId, topics, text, body });

    /// <summary>
    /// The name of the Platform enum value, such as "Win32NT" or "Unix", is sent as the os query
    /// value.
    /// </summary>
    public static Task<TerResult<TerRelease>> GetReleaseAsync() =>
        SendAsync<TerRelease>(HttpMethod.Get, $"release?os={Uri.EscapeDataString(Environment.OSVersion.Platform.ToString())}");

    /// <summary>The bytes at an absolute address on the service (or any address), for downloads; null when it fails.</summary>
    public static async Task<byte[]?> DownloadAsync(string url, CancellationToken ct = default)
    {
        try
        {
            // GetByteArrayAsync throws HttpRequestException on a non-success status and
            // TaskCanceledException when ct is cancelled or the timeout passes, so each of these
            // cases also returns null.
            return await _http.GetByteArrayAsync(url, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Logging.SaveLog($"TER: download failed ({ex.Message})");
            return null;
        }
    }

    /// <summary>An address relative to the service's base.</summary>
    public static string Url(string path)
    {
        // Trailing slashes are trimmed so that exactly one slash joins the base and the path: a
        // base ending in "/api/" plus "links" gives ".../api/links".
        return $"{AppManager.Instance.Config.Galvimex.TerUrl.TrimEnd('/')}/{path}";
    }

    private static async Task<TerResult<T>> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, Url(path));
        var token = AppManager.Instance.Config.Galvimex.Token;
        // With no token the request is sent without authentication, as the login and trial calls
        // are before any session exists.
        if (token.IsNotEmpty())
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body != null)
        {
            // Anonymous objects are serialized with _json, so a member such as deviceId is sent
            // under that camelCase name.
            request.Content = JsonContent.Create(body, options: _json);
        }
        try
        {
            using var response = await _http.SendAsync(request);
            // The body is read before the status is checked so that the error message of a refused
            // request can be parsed.
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // The service says why in {"error": "..."}; a bare status still counts as a refusal.
                var error = JsonUtils.Deserialize<TerError>(text)?.Error;
                // For example, a 403 whose body is {"error":"expired"} gives Error "expired",
                // while a 502 with an empty body gives "HTTP 502"; Offline stays false because the
                // service did answer.
                return new TerResult<T>(default, false, error.IsNullOrEmpty() ? $"HTTP {(int)response.StatusCode}" : error);
            }
            // An empty success body gives default (null for reference types) with Ok true, which
            // is why callers check Value rather than Ok.
            var value = text.IsNullOrEmpty() ? default : JsonSerializer.Deserialize<T>(text, _json);
            return new TerResult<T>(value, false, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A transport failure or timeout is logged and reported as Offline with no Error.
            Logging.SaveLog($"TER: {method} {path} unreachable ({ex.Message})");
            return new TerResult<T>(default, true, null);
        }
        catch (JsonException ex)
        {
            // A body that cannot be parsed is reported as a refusal carrying the parser's message,
            // not as an unreachable service.
            Logging.SaveLog($"TER: {method} {path} answered no JSON ({ex.Message})");
            return new TerResult<T>(default, false, ex.Message);
        }
    }
}
