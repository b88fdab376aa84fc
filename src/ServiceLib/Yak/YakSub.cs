using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Dto;
using ServiceLib.Services;

namespace ServiceLib.Yak;

/// <summary>The Yak view of the servers and of the subscription's traffic and expiry.</summary>
public static class YakSub
{
    private const int PingTimeoutMs = 3000;

    // Russian figures use a decimal comma, whatever the machine's culture.
    private static readonly System.Globalization.NumberFormatInfo _ruNumbers = new() { NumberDecimalSeparator = "," };

    /// <summary>Traffic and expiry of a subscription, as its server announced them.</summary>
    public class UserInfo
    {
        /// <summary>Bytes used, up and down together.</summary>
        public long Used { get; set; }
        public long Total { get; set; }
        public bool Unlimited { get; set; }

        /// <summary>UTC; null when the subscription has no end.</summary>
        public DateTime? ExpireAt { get; set; }
    }

    /// <summary>
    /// Traffic and expiry of the stored subscription with this URL, as its last update brought them
    /// in the subscription-userinfo header; null when there is none.
    /// </summary>
    public static UserInfo? LoadUserInfo(string? subUrl)
    {
        if (subUrl.IsNullOrEmpty())
        {
            return null;
        }
        var info = AppManager.Instance.Subs.FirstOrDefault(s => s.Url.TrimEx() == subUrl.Trim())?.UserInfo;
        if (info == null)
        {
            return null;
        }
        return new UserInfo
        {
            Used = info.Upload + info.Download,
            Total = info.Total,
            Unlimited = info.Total <= 0,
            ExpireAt = info.Expire > 0 ? DateTimeOffset.FromUnixTimeSeconds(info.Expire).UtcDateTime : null,
        };
    }

    /// <summary>
    /// Milliseconds to open a TCP connection to the server; -1 when it does not answer or the
    /// service reports it out of order.
    /// </summary>
    public static async Task<int> PingAsync(ProfileItemModel m, YakPay.ServerStatus status)
    {
        if (IsSeparator(m) || m.Address.IsNullOrEmpty()
            || status.Offline.Contains(m.Address, StringComparer.OrdinalIgnoreCase))
        {
            return -1;
        }
        return await GalvimexProbe.TcpPingAsync(m.Address, m.Port, PingTimeoutMs);
    }

    /// <summary>Bytes as a short Russian figure, e.g. "1,5 ГБ".</summary>
    public static string FormatBytes(long bytes)
    {
        return Utils.HumanFy(bytes, ["Б", "КБ", "МБ", "ГБ", "ТБ"], _ruNumbers);
    }

    /// <summary>
    /// A subscription line that only heads or divides the list: it names no server to connect to
    /// (groups, which hold other profiles, are not separators).
    /// </summary>
    public static bool IsSeparator(ProfileItemModel m)
    {
        return !m.ConfigType.IsComplexType() && (m.Address.IsNullOrEmpty() || m.Address == "0.0.0.0" || m.Port <= 0);
    }
}
