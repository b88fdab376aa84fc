namespace ServiceLib.Services;

/// <summary>The main window's size range, in device-independent units.</summary>
public readonly record struct GalvimexWindowLimits(double MinWidth, double MinHeight, double MaxWidth, double MaxHeight);

/// <summary>Fits the main window's preferred size range into a screen's working area.</summary>
public static class GalvimexWindowBounds
{
    /// <summary>The preferred size range, used as it is where no screen is known.</summary>
    public static readonly GalvimexWindowLimits Preferred = new(780, 600, 1100, 800);

    /// <summary>
    /// The working area comes in pixels; divided by the scaling and less the window chrome it is the
    /// room for the client area. Nothing may exceed that room, and the minimum never the maximum.
    /// </summary>
    public static GalvimexWindowLimits ForWorkingArea(int workingWidthPx, int workingHeightPx, double scaling, double chromeWidth, double chromeHeight)
    {
        var scale = scaling > 0 ? scaling : 1;
        var roomWidth = Math.Max(1, workingWidthPx / scale - chromeWidth);
        var roomHeight = Math.Max(1, workingHeightPx / scale - chromeHeight);
        var maxWidth = Math.Min(Preferred.MaxWidth, roomWidth);
        var maxHeight = Math.Min(Preferred.MaxHeight, roomHeight);
        return new GalvimexWindowLimits(Math.Min(Preferred.MinWidth, maxWidth), Math.Min(Preferred.MinHeight, maxHeight), maxWidth, maxHeight);
    }
}
