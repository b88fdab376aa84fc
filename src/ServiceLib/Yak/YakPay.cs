using System.Net.Http.Headers;
using System.Text;
using ServiceLib.Common;
using ServiceLib.Manager;

namespace ServiceLib.Yak;

/// <summary>
/// Client of the "VPN Pay" service behind the Yak controls: the account and its session on this
/// device, the device state and trial, the offer with its tariffs, payments, devices and the
/// Telegram link. Every call throws <see cref="HttpError"/> when the service refuses it.
/// </summary>
public static class YakPay
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static YakSettings Settings => YakSettings.Instance;

    /// <summary>A refusal from the service: the HTTP status and the reason it names, if any.</summary>
    public class HttpError(int code, string? detail) : Exception($"VPN Pay answered {code} {detail}")
    {
        public int Code { get; } = code;
        public string? Detail { get; } = detail;
    }

    /// <summary>Who pays: the subscription (none for a first purchase) and this device.</summary>
    public record Caller(string? SubUrl, string Hwid);

    public class DeviceState
    {
        public bool EmailRequired { get; set; }
        public string? SubscriptionUrl { get; set; }
        public bool TrialAvailable { get; set; }
        public int TrialDays { get; set; }
    }

    public class Offer
    {
        public List<Tariff> Tariffs { get; set; } = [];
        public string? CurrentCode { get; set; }
        public string? CurrentTariff { get; set; }
        public int? DeviceLimit { get; set; }
        public List<string> Providers { get; set; } = [];
        public int BalanceRub { get; set; }
        public bool IsNew { get; set; }
        public string? ExpireAt { get; set; }
        public bool Free { get; set; }
        public bool IsTrial { get; set; }
    }

    public class Tariff
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public int Days { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Period { get; set; } = string.Empty;
        public int PriceRub { get; set; }
        public int? Stars { get; set; }
        public bool Configurable { get; set; }
        public List<int> DeviceOptions { get; set; } = [];

        /// <summary>Surcharge per device above the smallest option.</summary>
        public int ExtraDeviceRub { get; set; }
        public int ExtraDeviceStars { get; set; }

        /// <summary>
        /// The device count this tariff sells for the wish: the largest option not above it, or the
        /// smallest option; null for a tariff without a device choice.
        /// </summary>
        public int? ClampDevices(int? devices)
        {
            if (!Configurable || DeviceOptions.Count == 0)
            {
                return null;
            }
            var fit = DeviceOptions.Where(o => o <= (devices ?? 0)).ToList();
            return fit.Count > 0 ? fit.Max() : DeviceOptions.Min();
        }

        public int PriceFor(int? devices) => PriceRub + ExtraDeviceRub * Extra(devices);

        public int? StarsFor(int? devices) => Stars + ExtraDeviceStars * Extra(devices);

        private int Extra(int? devices) => ClampDevices(devices) is int n ? n - DeviceOptions.Min() : 0;
    }

    public class SubPublic
    {
        public string? ExpireAt { get; set; }
        public bool Free { get; set; }
        public int? DeviceLimit { get; set; }
        public string? EmailMasked { get; set; }
    }

    public class DevicesOffer
    {
        public bool Available { get; set; }

        /// <summary>Why devices cannot be added: "trial", "max_devices" or "expires_soon".</summary>
        public string? Reason { get; set; }
        public List<Option> Options { get; set; } = [];
        public int DaysLeft { get; set; }
        public int Current { get; set; }

        /// <summary>A total device count on offer and its surcharge for the days left.</summary>
        public class Option
        {
            public int Total { get; set; }
            public int PriceRub { get; set; }
            public int? Stars { get; set; }
        }
    }

    public class Created
    {
        public string Id { get; set; } = string.Empty;

        /// <summary>Paid at once (from the balance); otherwise <see cref="PayUrl"/> opens the payment.</summary>
        public bool Applied { get; set; }
        public string? PayUrl { get; set; }
    }

    public class PaymentStatus
    {
        /// <summary>"renewed" or "canceled" when settled; anything else is still pending.</summary>
        public string State { get; set; } = string.Empty;
        public string? ExpireAt { get; set; }

        /// <summary>The new device count, for a payment that added devices.</summary>
        public int? DeviceLimit { get; set; }
        public string? SubscriptionUrl { get; set; }
    }

    public class Profile
    {
        public List<int> ReferralLevels { get; set; } = [];
        public int Invited { get; set; }
        public int EarnedRub { get; set; }
        public int BalanceRub { get; set; }
        public string ReferralLink { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? YakIdDisplay { get; set; }
        public bool HasPassword { get; set; }
        public string? TelegramName { get; set; }
    }

    public class Device
    {
        public string Hwid { get; set; } = string.Empty;
        public string? Platform { get; set; }
        public string? Model { get; set; }
    }

    /// <summary>Servers the service reports as out of order, by address.</summary>
    public class ServerStatus
    {
        public List<string> Offline { get; set; } = [];
    }

    private class SessionReply
    {
        public string Token { get; set; } = string.Empty;
        public bool Registered { get; set; }
    }

    private class UrlReply
    {
        public string Url { get; set; } = string.Empty;
    }

    private class ErrorReply
    {
        public string? Detail { get; set; }
    }

    // ----------------------------------------------------------------- session

    public static bool HasSession => Settings.Session.IsNotEmpty();

    public static void ForgetSession()
    {
        Settings.Session = null;
        Settings.Save();
    }

    /// <summary>Ends the session on the service and on this device; never throws.</summary>
    public static async Task SignOutAsync()
    {
        try
        {
            if (HasSession)
            {
                await SendAsync(HttpMethod.Post, "/auth/signout");
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakPay sign-out", ex);
        }
        await KeepSessionAsync(null);
    }

    /// <summary>False when the service no longer knows the session; null without a session or an answer.</summary>
    public static async Task<bool?> SessionAliveAsync()
    {
        if (!HasSession)
        {
            return null;
        }
        try
        {
            await SendAsync(HttpMethod.Get, "/session");
            return true;
        }
        catch (HttpError ex) when (ex.Code is 401 or 403)
        {
            return false;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakPay session", ex);
            return null;
        }
    }

    public static async Task<Caller> CallerAsync()
    {
        return new Caller(await SubscriptionUrlAsync(), YakIdentity.Hwid);
    }

    /// <summary>Whether the URL is a subscription the service issued.</summary>
    public static bool IsYakSub(string url)
    {
        return url.TrimEx().StartsWith(Settings.SubUrl, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The stored subscription the service issued, if any.</summary>
    public static async Task<string?> SubscriptionUrlAsync()
    {
        var subs = await AppManager.Instance.SubItems() ?? [];
        return subs.Select(s => s.Url.TrimEx()).FirstOrDefault(IsYakSub);
    }

    // ----------------------------------------------------------------- account

    public static async Task PasswordLoginAsync(string email, string password)
    {
        var reply = await SendAsync<SessionReply>(HttpMethod.Post, "/auth/login", new { email, password, Device = ThisDevice() });
        await KeepSessionAsync(reply.Token);
    }

    /// <summary>Mails a code: for "register" or "reset", or, with link, to bind the e-mail to the account.</summary>
    public static Task SendCodeAsync(string email, bool link, string? flow)
    {
        return SendAsync(HttpMethod.Post, "/auth/code", new { email, link, flow });
    }

    public static Task CheckCodeAsync(string email, string code, string flow)
    {
        return SendAsync(HttpMethod.Post, "/auth/check", new { email, code, flow });
    }

    /// <summary>Sets the password with the mailed code and signs in; true for a new account.</summary>
    public static async Task<bool> VerifyCodeAsync(string email, string code, string flow, string password)
    {
        var reply = await SendAsync<SessionReply>(HttpMethod.Post, "/auth/verify", new { email, code, flow, password, Device = ThisDevice() });
        await KeepSessionAsync(reply.Token);
        return reply.Registered;
    }

    public static Task VerifyLinkAsync(string email, string code)
    {
        return SendAsync(HttpMethod.Post, "/auth/link", new { email, code });
    }

    /// <summary>Changes the password; a null old password sets the first one.</summary>
    public static Task ChangePasswordAsync(string? oldPassword, string newPassword)
    {
        return SendAsync(HttpMethod.Post, "/password", new { oldPassword, newPassword });
    }

    public static Task<DeviceState> DeviceAsync()
    {
        return SendAsync<DeviceState>(HttpMethod.Get, "/device");
    }

    /// <summary>Starts the account's one trial; returns its subscription URL.</summary>
    public static async Task<string> ActivateTrialAsync()
    {
        return (await SendAsync<UrlReply>(HttpMethod.Post, "/trial")).Url;
    }

    public static Task<Profile> ProfileAsync()
    {
        return SendAsync<Profile>(HttpMethod.Get, "/profile");
    }

    public static Task<List<Device>> DevicesAsync()
    {
        return SendAsync<List<Device>>(HttpMethod.Get, "/devices");
    }

    public static Task UnlinkDeviceAsync(string hwid)
    {
        return SendAsync(HttpMethod.Delete, "/devices/" + Uri.EscapeDataString(hwid));
    }

    /// <summary>The page that binds a Telegram account to this one.</summary>
    public static async Task<string> LinkTelegramUrlAsync()
    {
        return (await SendAsync<UrlReply>(HttpMethod.Post, "/telegram/link")).Url;
    }

    // ----------------------------------------------------------------- offer and payments

    public static Task<Offer> LoadOfferAsync(Caller who)
    {
        return SendAsync<Offer>(HttpMethod.Get, "/offer" + Query(who));
    }

    /// <summary>What anyone holding the link may see of a subscription.</summary>
    public static Task<SubPublic> SubPublicAsync(string subUrl)
    {
        return SendAsync<SubPublic>(HttpMethod.Get, "/sub?subUrl=" + Uri.EscapeDataString(subUrl));
    }

    public static Task<DevicesOffer> DevicesOfferAsync()
    {
        return SendAsync<DevicesOffer>(HttpMethod.Get, "/devices/offer");
    }

    public static async Task<Created> CreatePaymentAsync(Caller who, Tariff t, int? devices, string provider)
    {
        var created = await SendAsync<Created>(HttpMethod.Post, "/payments",
            new { who.SubUrl, who.Hwid, TariffId = t.Id, devices, provider });
        return await RememberAsync(created, who);
    }

    public static async Task<Created> CreateDevicesPaymentAsync(Caller who, int totalDevices, string provider)
    {
        var created = await SendAsync<Created>(HttpMethod.Post, "/payments/devices",
            new { who.SubUrl, who.Hwid, Total = totalDevices, provider });
        return await RememberAsync(created, who);
    }

    public static Task<PaymentStatus> CheckStatusAsync(Caller who, string paymentId)
    {
        return SendAsync<PaymentStatus>(HttpMethod.Get, "/payments/" + Uri.EscapeDataString(paymentId) + Query(who));
    }

    /// <summary>Servers reported down; empty when the service does not answer, so pings still run.</summary>
    public static async Task<ServerStatus> ServerStatusAsync()
    {
        try
        {
            return await SendAsync<ServerStatus>(HttpMethod.Get, "/servers/status");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakPay server status", ex);
            return new ServerStatus();
        }
    }

    /// <summary>The latest release for this platform; null when the service announces none.</summary>
    internal static async Task<YakUpdate.Release?> ReleaseAsync(string platform)
    {
        try
        {
            return await SendAsync<YakUpdate.Release>(HttpMethod.Get, "/release?platform=" + platform);
        }
        catch (HttpError ex) when (ex.Code == 404)
        {
            return null;
        }
    }

    // ----------------------------------------------------------------- transport

    private static async Task<Created> RememberAsync(Created created, Caller who)
    {
        // A payment paid in the browser is settled later: the view polls it through
        // YakSettings.Pending, also after a restart.
        if (!created.Applied)
        {
            await Settings.SetPendingAsync(created.Id, who);
        }
        return created;
    }

    private static Task KeepSessionAsync(string? token)
    {
        Settings.Session = token;
        return Settings.SaveAsync();
    }

    private static object ThisDevice()
    {
        var os = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
        return new { YakIdentity.Hwid, Platform = $"{os} {Environment.OSVersion.Version}", Model = Environment.MachineName };
    }

    private static string Query(Caller who)
    {
        return $"?subUrl={Uri.EscapeDataString(who.SubUrl ?? "")}&hwid={Uri.EscapeDataString(who.Hwid)}";
    }

    private static async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        var text = await SendAsync(method, path, body);
        return JsonUtils.Deserialize<T>(text) ?? throw new HttpError(502, "bad_reply");
    }

    private static async Task<string> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, Settings.PayUrl.TrimEnd('/') + path);
        if (HasSession)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Settings.Session);
        }
        request.Headers.Add("X-Hwid", YakIdentity.Hwid);
        if (body != null)
        {
            request.Content = new StringContent(JsonUtils.Serialize(body), Encoding.UTF8, "application/json");
        }
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var detail = text.TrimStart().StartsWith('{') ? JsonUtils.Deserialize<ErrorReply>(text)?.Detail : null;
            throw new HttpError((int)response.StatusCode, detail);
        }
        return text;
    }
}
