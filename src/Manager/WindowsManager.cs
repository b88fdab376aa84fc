using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace v2rayN.Manager;

/// <summary>Window-level resources of the WPF program.</summary>
public sealed class WindowsManager
{
    private static readonly Lazy<WindowsManager> _instance = new(() => new());
    public static WindowsManager Instance => _instance.Value;

    /// <summary>
    /// The window icon: a round badge, blue while the system proxy is set and grey otherwise. It is
    /// drawn here, so the program ships no icon file.
    /// </summary>
    public ImageSource GetAppIcon(Config config)
    {
        var brush = config.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange
            ? Brushes.DodgerBlue
            : Brushes.Gray;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawEllipse(brush, null, new Point(16, 16), 15, 15);
        }

        // Window.Icon wants a bitmap frame, so the drawing is rendered once.
        var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return BitmapFrame.Create(bitmap);
    }
}
