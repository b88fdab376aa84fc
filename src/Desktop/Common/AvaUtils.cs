using Avalonia.Input.Platform;
using ServiceLib.Enums;

namespace v2rayN.Desktop.Common;

internal static class AvaUtils
{
    public static async Task SetClipboardData(Visual? owner, string text)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(text);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("AvaUtils.SetClipboardData", ex);
        }
    }

    /// <summary>The clipboard's text, or null when it holds none or cannot be read.</summary>
    public static async Task<string?> GetClipboardData(Visual? owner)
    {
        try
        {
            var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
            return clipboard == null ? null : await clipboard.TryGetTextAsync();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("AvaUtils.GetClipboardData", ex);
            return null;
        }
    }

    /// <summary>The program's icon for a proxy state: the second icon while the system proxy is set.</summary>
    public static WindowIcon GetAppIcon(ESysProxyType sysProxyType)
    {
        var name = sysProxyType == ESysProxyType.ForcedChange ? "NotifyIcon2.ico" : "NotifyIcon1.ico";
        return new WindowIcon(AssetLoader.Open(new Uri($"avares://v2rayN/Assets/{name}")));
    }
}
