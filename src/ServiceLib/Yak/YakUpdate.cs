using ServiceLib.Common;

namespace ServiceLib.Yak;

/// <summary>Newer releases announced by the VPN Pay service, and which one the user was asked about.</summary>
public static class YakUpdate
{
    public class Release
    {
        public string Version { get; set; } = string.Empty;
        public string? Notes { get; set; }

        /// <summary>Where the release is downloaded.</summary>
        public string Url { get; set; } = string.Empty;
    }

    /// <summary>The announced release when it is newer than this one; null when not, or on no answer.</summary>
    public static async Task<Release?> CheckAsync()
    {
        try
        {
            var platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";
            var release = await YakPay.ReleaseAsync(platform);
            return release != null
                   && Version.TryParse(release.Version.TrimStart('v'), out var announced)
                   && Version.TryParse(YakSettings.AppVersion, out var current)
                   && announced > current
                ? release
                : null;
        }
        catch (Exception ex)
        {
            // Callers show "up to date" on null; a failed check must not break the settings tab.
            Logging.SaveLog("YakUpdate", ex);
            return null;
        }
    }

    public static bool WasAsked(string version)
    {
        return YakSettings.Instance.AskedVersion == version;
    }

    public static void MarkAsked(string version)
    {
        YakSettings.Instance.AskedVersion = version;
        YakSettings.Instance.Save();
    }
}
