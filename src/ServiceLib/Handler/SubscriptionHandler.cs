using System.Globalization;
using System.Net;
using ReactiveUI.Primitives;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Resx;

namespace ServiceLib.Handler;

/// <summary>
/// Fetches subscriptions and replaces their profiles. Answers AppEvents.SubscriptionsUpdateRequested,
/// the request behind every shell's "update subscriptions".
/// </summary>
public static class SubscriptionHandler
{
    private const string UserInfoHeader = "subscription-userinfo";

    // One update at a time: each rewrites the shared profile list.
    private static readonly SemaphoreSlim _lock = new(1, 1);

    internal static void Start()
    {
        AppEvents.SubscriptionsUpdateRequested.AsObservable().Subscribe(viaProxy => _ = UpdateAll(viaProxy));
    }

    /// <summary>Updates every subscription, then asks the views to read the lists again.</summary>
    public static async Task UpdateAll(bool viaProxy)
    {
        foreach (var sub in await AppManager.Instance.SubItems() ?? [])
        {
            await UpdateOne(sub.Id, viaProxy);
        }
        AppEvents.ProfilesRefreshRequested.Publish();
    }

    /// <summary>
    /// Updates one subscription; true when its profiles were replaced. A failure is logged and noticed,
    /// and the old profiles stay.
    /// </summary>
    public static async Task<bool> UpdateSubscription(string subId, bool viaProxy = false)
    {
        var ok = await UpdateOne(subId, viaProxy);
        if (ok)
        {
            AppEvents.ProfilesRefreshRequested.Publish();
        }
        return ok;
    }

    private static async Task<bool> UpdateOne(string subId, bool viaProxy)
    {
        await _lock.WaitAsync();
        try
        {
            var sub = AppManager.Instance.Subs.FirstOrDefault(t => t.Id == subId);
            if (sub == null)
            {
                return false;
            }

            string content;
            string? userInfo;
            try
            {
                using var client = CreateClient(viaProxy);
                using var response = await client.GetAsync(sub.Url.TrimEx());
                response.EnsureSuccessStatusCode();
                content = await response.Content.ReadAsStringAsync();
                userInfo = response.Headers.TryGetValues(UserInfoHeader, out var values) ? values.FirstOrDefault() : null;
            }
            catch (Exception ex)
            {
                return Fail(sub, ex.Message);
            }

            // An empty subscription (e.g. an expired one) lists zero servers: no error.
            var empty = content.IsNullOrEmpty();
            var profiles = empty ? [] : ShareLinkHandler.ParseSubscription(content);
            if (profiles == null)
            {
                return Fail(sub, ResUI.MsgSubNotBase64);
            }
            if (profiles.Count == 0 && !empty)
            {
                return Fail(sub, ResUI.MsgSubNoServers);
            }

            Replace(sub, profiles);
            sub.UserInfo = ParseUserInfo(userInfo);
            await ConfigHandler.SaveProfiles();
            await ConfigHandler.SaveSubs();
            Logging.SaveLog($"Subscription {sub.Remarks}: {profiles.Count} servers");
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static bool Fail(SubItem sub, string reason)
    {
        NoticeManager.Instance.Enqueue($"{ResUI.MsgSubUpdateFailed}: {sub.Remarks} ({reason})");
        return false;
    }

    private static HttpClient CreateClient(bool viaProxy)
    {
        // Without viaProxy the fetch goes direct, even when the system proxy points at our own core.
        var handler = new HttpClientHandler { UseProxy = viaProxy };
        if (viaProxy)
        {
            var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
            handler.Proxy = new WebProxy($"{Global.HttpProtocol}{Global.Loopback}:{port}");
        }
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Puts the new profiles in place of the subscription's old ones.</summary>
    private static void Replace(SubItem sub, List<ProfileItem> profiles)
    {
        var all = AppManager.Instance.Profiles;
        var old = all.Where(t => t.Subid == sub.Id).ToList();
        foreach (var item in profiles)
        {
            item.Subid = sub.Id;
            // The same server (address, port, name) keeps its IndexId, so the default server and its
            // measured delay survive the update, also of a new link with another user id.
            var same = old.FirstOrDefault(t => t.Address == item.Address && t.Port == item.Port && t.Remarks == item.Remarks);
            item.IndexId = same?.IndexId ?? Utils.GetGuid();
            if (same != null)
            {
                old.Remove(same);
            }
        }
        all.RemoveAll(t => t.Subid == sub.Id);
        all.AddRange(profiles);
    }

    /// <summary>Reads "upload=1; download=2; total=3; expire=4"; null when there is no header.</summary>
    private static SubUserInfo? ParseUserInfo(string? header)
    {
        if (header.IsNullOrEmpty())
        {
            return null;
        }
        var info = new SubUserInfo();
        foreach (var part in header.Split(';'))
        {
            var pair = part.Split('=', 2, StringSplitOptions.TrimEntries);
            // Some servers write figures as decimals (e.g. 1.5E+11), so they are read as double.
            if (pair.Length != 2 || !double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                continue;
            }
            switch (pair[0].ToLowerInvariant())
            {
                case "upload":
                    info.Upload = (long)value;
                    break;
                case "download":
                    info.Download = (long)value;
                    break;
                case "total":
                    info.Total = (long)value;
                    break;
                case "expire":
                    info.Expire = (long)value;
                    break;
            }
        }
        return info;
    }
}
