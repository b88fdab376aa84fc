/*
 * Builds the app's Avalonia controls in code, such as text, cards, buttons, grids, badges and
 * traffic bars, styled from named theme resources rather than fixed colours. Most helpers route
 * colours through Dyn, so a resource key, not a brush, is what callers pass. Larger pieces are
 * assembled from smaller ones: Block wraps its content in Card, SettingsRow sits on IconTile and
 * Clickable, and Group stacks such rows with dividers. Toast only raises a static event on the UI
 * thread, so showing the message is left to whoever subscribes.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace v2rayN.Desktop.Yak;

public static class YakUi
{
    /// <summary>Bind a property to a theme resource so it follows theme switches.</summary>
    public static T Dyn<T>(this T c, AvaloniaProperty p, string key) where T : StyledElement
    {
        // The binding follows the resource observable, so a theme switch that replaces the
        // resource restyles the control without rebuilding it; returning the same control lets
        // calls chain inside expressions.
        c.Bind(p, c.GetResourceObservable(key));
        return c;
    }

    /// <summary>
    /// The resource is looked up on the application each call and cast to ControlTheme, so the key
    /// must name a control theme there.
    /// </summary>
    public static ControlTheme Theme(string key)
        => (ControlTheme)Application.Current!.FindResource(key);

    /// <summary>
    /// Both fonts are fetched from application resources on every access rather than cached.
    /// </summary>
    public static FontFamily Head => (FontFamily)Application.Current!.FindResource("YakHeadFont")!;
    public static FontFamily Mono => (FontFamily)Application.Current!.FindResource("YakMonoFont")!;

    public static TextBlock Text(string text, double size = 14, FontWeight weight = FontWeight.Normal,
        string color = "YakCreamBrush", bool wrap = true, FontFamily? font = null)
    {
        // With wrapping on, text flows to new lines and is never trimmed; with it off, text stays
        // on one line and ends in an ellipsis when it does not fit.
        var t = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        // A null font leaves FontFamily unset, so the inherited or theme font applies.
        if (font != null) t.FontFamily = font;
        return t.Dyn(TextBlock.ForegroundProperty, color);
    }

    public static TextBlock Muted(string text, double size = 13)
        => Text(text, size, FontWeight.Normal, "YakDustBrush");

    /// Traffic bar: used part coloured by fill level, label over both halves. Click to reveal detail.
    public static Control TrafficBar(string label, double frac, bool unlimited, string detail)
    {
        // Clamping keeps both star widths below non-negative, e.g. 1.4 becomes 1 and -0.2 becomes
        // 0.
        frac = Math.Clamp(frac, 0, 1);
        var track = new Border { Height = 38, CornerRadius = new CornerRadius(19), BorderThickness = new Thickness(1), ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand) }.Dyn(Border.BorderBrushProperty, "YakLineBrush");
        var used = new Border { Opacity = unlimited ? 0.22 : 0.65 };
        // Colour is chosen by fill level only for limited plans: 0.9 and above uses the bad brush,
        // 0.75 up to 0.9 a fixed colour, anything lower the amber brush; an unlimited plan is
        // always amber at 0.22 opacity.
        if (!unlimited && frac >= 0.9) used.Dyn(Border.BackgroundProperty, "YakBadBrush");
        else if (!unlimited && frac >= 0.75) used.Background = new SolidColorBrush(Color.Parse("#F2994A"));
        else used.Dyn(Border.BackgroundProperty, "YakAmberBrush");
        var name = Text(label, 16, FontWeight.ExtraBold, "YakCreamBrush", false);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.VerticalAlignment = VerticalAlignment.Center;
        // Invariant culture keeps the decimal point a dot inside the column string; for frac 0.3
        // it reads "0.3*,0.7*", so the used part takes 30% of the width and the empty column the
        // rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{frac.ToString(System.Globalization.CultureInfo.InvariantCulture)}*,{(1 - frac).ToString(System.Globalization.CultureInfo.InvariantCulture)}*") };
        grid.Children.Add(used);
        grid.Children.Add(name);
        // The label spans both columns so it stays centred over the whole bar, not just the used
        // part.
        Grid.SetColumnSpan(name, 2);
        track.Child = grid;
        var info = Muted(detail, 12);
        info.Margin = new Thickness(14, 6, 0, 0);
        info.IsVisible = false;
        // Each press on the track flips the hidden detail line between shown and hidden.
        track.PointerPressed += (_, _) => info.IsVisible = !info.IsVisible;
        var panel = new StackPanel();
        panel.Children.Add(track);
        panel.Children.Add(info);
        return panel;
    }

    public static TextBlock Title(string text)
        => Text(text, 23, FontWeight.Bold, "YakCreamBrush", font: Head);

    public static Border Block(string title, Control content, string? trailing = null)
    {
        var stack = new StackPanel();
        // Without a title no header row is built, and only the content goes into the card.
        if (title != null)
        {
            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            // The trailing text is added before the title because the DockPanel's last child fills
            // what is left, so the title takes the remaining width to the left of it.
            if (trailing != null)
            {
                var t = Muted(trailing, 13);
                t.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(t, Dock.Right);
                head.Children.Add(t);
            }
            head.Children.Add(Text(title, 16, FontWeight.Bold, "YakCreamBrush", font: Head));
            stack.Children.Add(head);
        }
        stack.Children.Add(content);
        // The card uses 18 padding here instead of Card's default 16.
        return Card(stack, new Thickness(18));
    }

    public static Border Card(Control child, Thickness? padding = null)
    {
        var b = new Border { Child = child, CornerRadius = new CornerRadius(18), Padding = padding ?? new Thickness(16) };
        return b.Dyn(Border.BackgroundProperty, "YakCardBrush");
    }

    public static Border Tile(Control child, Thickness? padding = null, double radius = 12)
    {
        var b = new Border { Child = child, CornerRadius = new CornerRadius(radius), Padding = padding ?? new Thickness(12) };
        return b.Dyn(Border.BackgroundProperty, "YakBrownBrush");
    }

    public static YakIcon Icon(string kind, double size = 18, string color = "YakAmberBrush")
        => new YakIcon { Kind = kind, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center }
            .Dyn(YakIcon.BrushProperty, color);

    public static Border IconTile(string kind, double size = 38)
    {
        var b = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(12),
            Child = Icon(kind, 20),
            VerticalAlignment = VerticalAlignment.Center,
        };
        return b.Dyn(Border.BackgroundProperty, "YakBrownBrush");
    }

    /// <summary>
    /// The label text is always the panel's last child; LinkBox relies on that to relabel the
    /// button after a copy.
    /// </summary>
    public static Button Ghost(string text, string? icon = null, Action? onClick = null, bool stretch = false, double height = 38)
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 6 };
        if (icon != null) inner.Children.Add(Icon(icon, 16, "YakAmberBrush"));
        inner.Children.Add(Text(text, 14, FontWeight.Bold, "YakCreamBrush", false));
        var b = new Button { Content = inner, Theme = Theme("YakSmallGhostButton"), Height = height, Padding = new Thickness(14, 0), HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The handler is attached only when an action is given, so the button can be wired up
        // later by the caller.
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    public static Button Big(string text, Action? onClick = null, double height = 48)
    {
        var b = new Button { Content = text, Theme = Theme("YakBigButton"), Height = height, Margin = new Thickness(0) };
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    /// Two controls side by side sharing the width.
    public static Grid Pair(Control a, Control b, double gap = 10)
    {
        // The middle column is a fixed gap, so the two star columns split the width left over
        // equally; a stays in column 0.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions($"*,{gap},*") };
        a.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetColumn(b, 2);
        g.Children.Add(a);
        g.Children.Add(b);
        return g;
    }

    public static Grid Columns(double gap, params Control[] items)
    {
        // For three items and gap 8 the definitions read "*,8,*,8,*", and item i goes into column
        // 2i (0, 2, 4), leaving the odd columns as gaps.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", items.Select((_, i) => i == 0 ? "*" : $"{gap},*"))) };
        for (int i = 0; i < items.Length; i++)
        {
            items[i].HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(items[i], i * 2);
            g.Children.Add(items[i]);
        }
        return g;
    }

    public static Border Stat(string value, string label)
    {
        var s = new StackPanel();
        s.Children.Add(Text(value, 17, FontWeight.ExtraBold, "YakCreamBrush", false, Head));
        s.Children.Add(Muted(label, 12));
        return Tile(s, null, 12);
    }

    /// A URL in a dark box with a copy button.
    public static Border LinkBox(string value, Func<string, System.Threading.Tasks.Task> copy)
    {
        var dock = new DockPanel();
        // The button is declared first so the click lambda can reach it; the handler only runs
        // after the assignment has finished.
        Button? btn = null;
        btn = Ghost("Копировать", "copy", async () =>
        {
            await copy(value);
            Toast("Скопировано");
            // After the copy finishes, a toast is raised and the button's last text block is
            // changed to the copied label, which stays until the control is rebuilt.
            if (btn?.Content is StackPanel p && p.Children.LastOrDefault() is TextBlock t) t.Text = "Скопировано";
        }, height: 38);
        btn.Margin = new Thickness(8, 0, 0, 0);
        // The button is docked right and added before the text, so the text fills the remaining
        // width and is cut with an ellipsis when it is too long.
        DockPanel.SetDock(btn, Dock.Right);
        dock.Children.Add(btn);
        var txt = Text(value, 13, FontWeight.Normal, "YakDustBrush", false, Mono);
        txt.VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(txt);
        return Tile(dock, new Thickness(12, 6, 6, 6));
    }

    public static Border Badge(string text, string dotKey, string bg = "YakBrownBrush", double size = 14)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        // Both the dot fill and the background come from resource keys, so callers pass keys such
        // as a status brush name, not colours.
        content.Children.Add(dot.Dyn(Shape.FillProperty, dotKey));
        content.Children.Add(Text(text, size, FontWeight.Bold, "YakCreamBrush", false));
        var b = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        return b.Dyn(Border.BackgroundProperty, bg);
    }

    /// A clickable panel with no button chrome (icon tiles, rows).
    public static Button Clickable(Control content, Action onClick, Thickness? padding = null)
    {
        var b = new Button { Content = content, Theme = Theme("YakPlainButton"), Padding = padding ?? new Thickness(0) };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// Settings row: icon tile, label/sub, chevron or value on the right.
    public static Button SettingsRow(string icon, string label, string sub, Action onClick,
        string? value = null, Control? trailing = null)
    {
        var dock = new DockPanel();
        // A trailing control replaces the chevron and the value entirely, so value is ignored
        // whenever trailing is given.
        if (trailing != null)
        {
            DockPanel.SetDock(trailing, Dock.Right);
            dock.Children.Add(trailing);
        }
        else
        {
            var chev = Icon("chevron", 18, "YakDustBrush");
            chev.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(chev, Dock.Right);
            dock.Children.Add(chev);
            // The value is added after the chevron, so it sits to the chevron's left, with the
            // chevron at the far right edge.
            if (value != null)
            {
                var v = Muted(value, 14);
                v.VerticalAlignment = VerticalAlignment.Center;
                v.Margin = new Thickness(8, 0, 0, 0);
                DockPanel.SetDock(v, Dock.Right);
                dock.Children.Add(v);
            }
        }
        var tile = IconTile(icon);
        DockPanel.SetDock(tile, Dock.Left);
        dock.Children.Add(tile);
        // This panel is added last and fills the space between the icon tile and the right-hand
        // items.
        var text = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Text(label, 16, FontWeight.SemiBold, "YakCreamBrush"));
        if (sub != null) text.Children.Add(Muted(sub, 13));
        dock.Children.Add(text);
        // The 16 padding plus the 38 icon tile plus this 14 margin add up to the 68 left margin of
        // Group's dividers, so a divider starts under the label, not under the icon.
        return Clickable(dock, onClick, new Thickness(16, 12));
    }

    /// A list of rows in one card, hairline between them.
    public static Border Group(params Control[] rows)
    {
        var stack = new StackPanel();
        for (int i = 0; i < rows.Length; i++)
        {
            // A divider goes only between rows: none before the first, none after the last.
            if (i > 0)
            {
                var line = new Border { Height = 1, Margin = new Thickness(68, 0, 0, 0) };
                stack.Children.Add(line.Dyn(Border.BackgroundProperty, "YakLineBrush"));
            }
            stack.Children.Add(rows[i]);
        }
        // Clipping keeps the rows' pressed and hover backgrounds inside the rounded corners.
        var b = new Border { Child = stack, CornerRadius = new CornerRadius(18), ClipToBounds = true };
        return b.Dyn(Border.BackgroundProperty, "YakCardBrush");
    }

    /// Server badge: the flag image in a ring, a phone tile for bypass entries, or a zap tile for the auto group.
    public static Control ServerBadge(string remarks, bool selected = false)
    {
        // The auto check runs on the name part that YakFlags.Split returns, and it comes before
        // the bypass check, so an auto entry never gets the phone tile; its ring ignores selected.
        if (YakFlags.IsAuto(YakFlags.Split(remarks).Name))
        {
            var auto = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(2),
                Child = Icon("zap", 18),
                VerticalAlignment = VerticalAlignment.Center,
            };
            return auto.Dyn(Border.BorderBrushProperty, "YakLineBrush")
                .Dyn(Border.BackgroundProperty, "YakBrownBrush");
        }
        // Bypass is tested on the full remarks string.
        if (YakFlags.IsBypass(remarks))
        {
            var mobile = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(2),
                Child = Icon("smartphone", 18),
                VerticalAlignment = VerticalAlignment.Center,
            };
            return mobile.Dyn(Border.BorderBrushProperty, selected ? "YakAmberBrush" : "YakLineBrush")
                .Dyn(Border.BackgroundProperty, "YakBrownBrush");
        }
        // A 2 border and 2 padding on each side leave 36 - 8 = 28 for the flag image.
        var b = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(2),
            Padding = new Thickness(2),
            Child = new Image { Source = YakFlags.For(remarks), Width = 28, Height = 28 },
            VerticalAlignment = VerticalAlignment.Center,
        };
        return b.Dyn(Border.BorderBrushProperty, selected ? "YakAmberBrush" : "YakLineBrush");
    }

    public static event Action<string>? ToastRequested;

    /// <summary>
    /// Posting to the UI thread lets callers raise a toast from any thread; when nothing has
    /// subscribed, the post runs and does nothing.
    /// </summary>
    public static void Toast(string text)
        => Dispatcher.UIThread.Post(() => ToastRequested?.Invoke(text));

    /// The Russian word for counts: «один канал», «два канала», «пять каналов».
    public static string Plural(int n, string one, string few, string many)
    {
        // For 21 the last digit is 1 and the last two are 21, giving one; for 11 the teen check
        // gives many; for 22 few; for 12 and 112 the last two digits 12 push it to many.
        var lastDigit = n % 10;
        var lastTwoDigits = n % 100;
        if (lastDigit == 1 && lastTwoDigits != 11) return one;
        // The or pattern applies only to lastTwoDigits, so this reads as last digit 2 to 4 and
        // last two digits outside 12–14.
        if (lastDigit is >= 2 and <= 4 && lastTwoDigits is < 12 or > 14) return few;
        // Negative counts give negative remainders in C#, so they always fall through to many.
        return many;
    }
}
