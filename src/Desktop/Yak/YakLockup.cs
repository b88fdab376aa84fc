using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace v2rayN.Desktop.Yak;

/// <summary>
/// The Yak VPN logo with its name: a round accent mark and the word «Yak VPN», sized by the
/// control's height.
/// </summary>
public class YakLockup : Control
{
    public static readonly StyledProperty<IBrush?> TextBrushProperty =
        AvaloniaProperty.Register<YakLockup, IBrush?>(nameof(TextBrush));

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<YakLockup, IBrush?>(nameof(AccentBrush));

    static YakLockup()
    {
        AffectsRender<YakLockup>(TextBrushProperty, AccentBrushProperty);
    }

    public IBrush? TextBrush
    {
        get => GetValue(TextBrushProperty);
        set => SetValue(TextBrushProperty, value);
    }

    public IBrush? AccentBrush
    {
        get => GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    private double H => double.IsNaN(Height) ? 30 : Height;

    private FormattedText Label(IBrush? brush) =>
        new("Yak VPN", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold), H * 0.75, brush);

    protected override Size MeasureOverride(Size availableSize) => new(H * 1.3 + Label(null).Width, H);

    public override void Render(DrawingContext context)
    {
        var h = H;
        context.DrawEllipse(AccentBrush, null, new Rect(0, 0, h, h));
        // The mark's «Y» stays dark on the accent in both themes.
        var mark = new FormattedText("Y", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Black), h * 0.62, Brushes.Black);
        context.DrawText(mark, new Point((h - mark.Width) / 2, (h - mark.Height) / 2));
        var name = Label(TextBrush);
        context.DrawText(name, new Point(h * 1.3, (h - name.Height) / 2));
    }
}
