using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace v2rayN.Desktop.Yak;

/// <summary>
/// A line icon of the Yak controls, drawn from a small vector path on a 24×24 grid and scaled to
/// the control's size. <see cref="Kind"/> names the picture, <see cref="Brush"/> colours its lines.
/// </summary>
public class YakIcon : Control
{
    public static readonly StyledProperty<string> KindProperty =
        AvaloniaProperty.Register<YakIcon, string>(nameof(Kind), "");

    public static readonly StyledProperty<IBrush?> BrushProperty =
        AvaloniaProperty.Register<YakIcon, IBrush?>(nameof(Brush));

    // One path per kind the Yak controls ask for; an unknown kind draws nothing.
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["home"] = "M3,11 L12,3 L21,11 M5,9.5 V21 H19 V9.5",
        ["card"] = "M3,6 H21 V18 H3 Z M3,10 H21 M6,14.5 H10",
        ["settings"] = "M4,7 H20 M4,17 H20 M9,4 V10 M15,14 V20",
        ["plus"] = "M12,5 V19 M5,12 H19",
        ["refresh"] = "M20,12 A8,8 0 1 1 17.7,6.3 M20,3.5 V8.5 H15",
        ["speed"] = "M4,17 A8,8 0 1 1 20,17 M12,15 L16.5,9.5",
        ["zap"] = "M13,2 L4,14 H12 L11,22 L20,10 H12 Z",
        ["smartphone"] = "M7,2 H17 V22 H7 Z M11,18 H13",
        ["copy"] = "M9,9 H20 V20 H9 Z M15,9 V4 H4 V15 H9",
        ["chevron"] = "M9,5 L16,12 L9,19",
        ["power"] = "M12,3 V12 M6.3,6.3 A8,8 0 1 0 17.7,6.3",
        ["user"] = "M12,12 A4,4 0 1 0 12,4 A4,4 0 1 0 12,12 M4,21 C4,16 8,14 12,14 C16,14 20,16 20,21",
        ["support"] = "M4,5 H20 V16 H10 L5,20 V16 H4 Z",
        ["download"] = "M12,3 V15 M7,10 L12,15 L17,10 M4,20 H20",
        ["info"] = "M12,3 A9,9 0 1 0 12,21 A9,9 0 1 0 12,3 M12,11 V17 M12,7 V7.5",
        ["wrench"] = "M14.5,4 A5,5 0 0 0 20,9.5 L10,19.5 A2.1,2.1 0 0 1 4.5,14 L14.5,4",
        ["logout"] = "M10,4 H4 V20 H10 M14,8 L18,12 L14,16 M18,12 H9",
        ["moon"] = "M20,14.5 A8,8 0 1 1 9.5,4 A6.5,6.5 0 0 0 20,14.5 Z",
        ["qr"] = "M3,3 H10 V10 H3 Z M14,3 H21 V10 H14 Z M3,14 H10 V21 H3 Z M14,14 H17 V17 H14 Z M18,18 H21 V21 H18 Z",
        ["share"] = "M12,3 V15 M7,8 L12,3 L17,8 M5,12 V21 H19 V12",
        ["monitor"] = "M3,4 H21 V16 H3 Z M8,21 H16 M12,16 V21",
        ["telegram"] = "M21,4 L3,11 L10,13.5 L12.5,20.5 Z M10,13.5 L21,4",
    };

    private static readonly Dictionary<string, Geometry> Cache = [];

    static YakIcon()
    {
        AffectsRender<YakIcon>(KindProperty, BrushProperty);
    }

    public string Kind
    {
        get => GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public IBrush? Brush
    {
        get => GetValue(BrushProperty);
        set => SetValue(BrushProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        if (Brush == null || !Paths.TryGetValue(Kind, out var data))
        {
            return;
        }
        if (!Cache.TryGetValue(Kind, out var geometry))
        {
            geometry = Cache[Kind] = Geometry.Parse(data);
        }
        var size = Math.Min(Bounds.Width, Bounds.Height);
        var scale = size / 24;
        var pen = new Pen(Brush, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        // Centred in the control, so a non-square box keeps the picture round.
        using (context.PushTransform(Matrix.CreateScale(scale, scale)
                   * Matrix.CreateTranslation((Bounds.Width - size) / 2, (Bounds.Height - size) / 2)))
        {
            context.DrawGeometry(null, pen, geometry);
        }
    }
}
