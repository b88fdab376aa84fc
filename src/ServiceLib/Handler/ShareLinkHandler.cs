using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler;

/// <summary>Reads share links and subscription contents into profiles.</summary>
public static class ShareLinkHandler
{
    private const string VlessScheme = "vless://";

    /// <summary>
    /// The profile a share link describes (vless://uuid@host:port?params#remarks); null, logged, for an
    /// unknown scheme or a malformed link. The link's parameters are not kept: the core config needs none.
    /// </summary>
    public static ProfileItem? ParseLink(string link)
    {
        link = link.Trim();
        if (!link.StartsWith(VlessScheme, StringComparison.OrdinalIgnoreCase))
        {
            // Only the scheme is logged: the rest of a link is the user's credentials.
            var scheme = link.Contains("://") ? link[..link.IndexOf("://", StringComparison.Ordinal)] : "none";
            Logging.SaveLog($"Share link: unknown scheme '{scheme}'");
            return null;
        }
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri) || uri.UserInfo.IsNullOrEmpty() || uri.Host.IsNullOrEmpty() || uri.Port <= 0)
        {
            Logging.SaveLog("Share link: malformed vless link");
            return null;
        }
        var address = uri.Host.Trim('[', ']');
        var remarks = Uri.UnescapeDataString(uri.Fragment.TrimStart('#')).Trim();
        return new ProfileItem
        {
            ConfigType = EConfigType.VLESS,
            Address = address,
            Port = uri.Port,
            Id = Uri.UnescapeDataString(uri.UserInfo),
            Remarks = remarks.IsNullOrEmpty() ? $"{address}:{uri.Port}" : remarks,
        };
    }

    /// <summary>
    /// The profiles in a subscription's content: base64 of share links, one a line. Null when the content
    /// is not base64; lines that are no known link are skipped.
    /// </summary>
    public static List<ProfileItem>? ParseSubscription(string content)
    {
        var text = Utils.Base64Decode(content);
        if (text == null)
        {
            Logging.SaveLog("Subscription content is not base64");
            return null;
        }
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseLink)
            .OfType<ProfileItem>()
            .ToList();
    }
}
