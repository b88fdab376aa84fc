/*
 * Turns a server's remarks string into a country code plus a display name, titles with captions,
 * and a cached 24×24 round icon drawn from vector shapes. Split is the single parser that every
 * public method calls first, so all of them agree on what counts as a flag. For builds a cache
 * key, then draws a bolt for auto entries, a striped flag for known codes, or a letter badge, and
 * keeps the result for later calls. Flag and Letters both finish through WithRing, while the bolt
 * icon has no ring.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace v2rayN.Desktop.Yak
{
    /// <summary>
    /// Флаг страны как иконка, без картинок: remarks начинается с emoji-флага
    /// из двух региональных букв. Страны без нарисованного флага и имена без
    /// флага - плашка с буквами.
    /// </summary>
    public static class YakFlags
    {
        public const string BypassCode = "FM";

        /// <summary>
        /// Returns a two-letter code only when the first text element is exactly two surrogate
        /// pairs, both regional indicator letters; otherwise the code is null.
        /// </summary>
        public static (string? Cc, string Name) Split(string remarks)
        {
            var t = (remarks ?? "").Trim();
            var elements = StringInfo.GetTextElementEnumerator(t);
            if (elements.MoveNext())
            {
                var te = (string) elements.Current;
                if (te.Length == 4 && char.IsSurrogatePair(te, 0) && char.IsSurrogatePair(te, 2))
                {
                    // Each regional indicator is offset from the base into 0..25 and mapped to
                    // A..Z, so a leading German flag gives "DE" and the rest of the string,
                    // trimmed, becomes the name.
                    var a = char.ConvertToUtf32(te, 0) - 0x1F1E6;
                    var b = char.ConvertToUtf32(te, 2) - 0x1F1E6;
                    if (a >= 0 && a < 26 && b >= 0 && b < 26)
                        return ((char) ('A' + a) + "" + (char) ('A' + b), t[te.Length..].Trim());
                }
            }

            // With no flag, the listed leading characters and spaces are stripped, so a
            // bolt-prefixed auto entry still reaches IsAuto as plain text.
            return (null, t.TrimStart('⚡', '️', ' '));
        }

        /// <summary>Имя без флага; если в имени нет "·", к нему добавляется
        /// город по коду страны.</summary>
        public static string DisplayName(string? remarks)
        {
            var t = (remarks ?? "").Trim();
            var (cc, name) = Split(t);
            // For example, a German flag followed by "Node" becomes "Node · Франкфурт"; a name
            // that already has "·", or a code missing from Cities, is returned unchanged.
            return cc is not null && !name.Contains('·') && Cities.TryGetValue(cc, out var city)
                ? $"{name} · {city}"
                : name;
        }

        /// <summary>Заголовок и подпись под ним. "Нидерланды · M247"
        /// -> ("Нидерланды", "M247"); без подписи или с "XHTTP" подписью
        /// становится город страны; "Авто" -> "Авто · Лучший сервер"; FM - канал
        /// обхода, не страна.</summary>
        public static (string Title, string? Sub) Title(string? remarks)
        {
            var (cc, name) = Split((remarks ?? "").Trim());
            // This check runs before the bypass check, so an auto name wins even behind the bypass
            // flag.
            if (IsAuto(name))
                return ("Авто · Лучший сервер", null);
            if (cc == BypassCode)
            {
                // Only the text after the first "·" is kept as the caption, and an auto caption
                // shrinks to "Авто".
                var tail = name.Contains('·') ? name[(name.IndexOf('·') + 1)..].Trim() : "";
                return ("Обход LTE", tail.Length == 0 ? null : IsAuto(tail) ? "Авто" : tail);
            }

            var i = name.IndexOf('·');
            var title = (i >= 0 ? name[..i] : name).Trim();
            var sub = i >= 0 ? name[(i + 1)..].Trim() : null;
            // An empty or "XHTTP" caption is replaced by the country's city, so a Netherlands flag
            // with "Нидерланды · XHTTP" gives ("Нидерланды", "Амстердам"); with no city the
            // caption becomes null.
            if (string.IsNullOrEmpty(sub) || sub.Equals("XHTTP", StringComparison.OrdinalIgnoreCase))
                sub = cc is not null && Cities.TryGetValue(cc, out var city) ? city : null;
            // A flag with no name would give an empty title, so a dash is shown instead.
            return (title.Length == 0 ? "—" : title, sub);
        }

        public static bool IsBypass(string? remarks) => Split(remarks).Cc == BypassCode;
        /// <summary>
        /// The parameter is reassigned to its lower-cased form, so any name starting with "авто" or
        /// "auto", such as "Automatic", counts.
        /// </summary>
        public static bool IsAuto(string name) =>
            (name = name.Trim().ToLowerInvariant()).StartsWith("авто") || name.StartsWith("auto");

        /// <summary>
        /// Holds one image per key for the process lifetime; nothing removes entries.
        /// </summary>
        private static readonly Dictionary<string, IImage> Cache = [];

        public static IImage For(string? remarks)
        {
            var (cc, name) = Split((remarks ?? "").Trim());
            // Badge keys get a "?" prefix so a name like "DE" without a flag cannot collide with
            // the real "DE" flag entry.
            var key = IsAuto(name) ? "*auto" : cc ?? "?" + name;
            if (Cache.TryGetValue(key, out var img)) return img;
            var drawing = key == "*auto" ? Auto() : cc is not null ? Flag(cc) : Letters(name);
            Cache[key] = drawing;
            return drawing;
        }

        private static DrawingImage Flag(string cc)
        {
            // Every shape is clipped to the 24×24 circle, so square bands show as a round flag.
            var g = new DrawingGroup { ClipGeometry = new EllipseGeometry(new Rect(0, 0, 24, 24)) };
            var w = Colors.White;
            switch (cc)
            {
                case "DE": Horizontal([C(0x000000), C(0xDD0000), C(0xFFCE00)], g); break;
                case "NL": Horizontal([C(0xAE1C28), w, C(0x21468B)], g); break;
                case "EE": Horizontal([C(0x0072CE), C(0x000000), w], g); break;
                case "PL": Horizontal([w, C(0xDC143C)], g); break;
                case "RU": Horizontal([w, C(0x0039A6), C(0xD52B1E)], g); break;
                case "AT": Horizontal([C(0xED2939), w, C(0xED2939)], g); break;
                case "LV": Horizontal([C(0x9E3039), C(0x9E3039), w, C(0x9E3039), C(0x9E3039)], g); break;
                case "LT": Horizontal([C(0xFDB913), C(0x006A44), C(0xC1272D)], g); break;
                case "FR":
                    Rect(0, 0, 8, 24, C(0x0055A4), g);
                    Rect(8, 0, 8, 24, w, g);
                    Rect(16, 0, 8, 24, C(0xEF4135), g);
                    break;
                case "IT":
                    Rect(0, 0, 8, 24, C(0x009246), g);
                    Rect(8, 0, 8, 24, w, g);
                    Rect(16, 0, 8, 24, C(0xCE2B37), g);
                    break;
                case "FI": Nordic(w, C(0x002F6C), null, g); break;
                case "SE": Nordic(C(0x006AA7), C(0xFECC00), null, g); break;
                case "NO": Nordic(C(0xBA0C2F), w, C(0x00205B), g); break;
                case "DK": Nordic(C(0xC8102E), w, null, g); break;
                case "GB":
                    Rect(0, 0, 24, 24, C(0x012169), g);
                    Rect(9, 0, 6, 24, w, g);
                    Rect(0, 9, 24, 6, w, g);
                    Rect(10.2, 0, 3.6, 24, C(0xC8102E), g);
                    Rect(0, 10.2, 24, 3.6, C(0xC8102E), g);
                    break;
                case "US":
                    for (var i = 0; i < 13; i++)
                        Rect(0, i * 24.0 / 13, 24, 24.0 / 13 + 0.05, i % 2 == 0 ? C(0xB22234) : w, g);
                    // The canton covers the top seven stripes and is drawn last so it sits over
                    // them.
                    Rect(0, 0, 11, 24.0 / 13 * 7, C(0x3C3B6E), g);
                    break;
                // Returning here skips the ring below, but Letters adds its own.
                default: return Letters(cc);
            }

            return WithRing(g);
        }

        private static DrawingImage Letters(string text)
        {
            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing { Brush = Brown, Geometry = new EllipseGeometry(new Rect(0, 0, 24, 24)) });
            // Only the first two characters are shown, upper-cased, for example "Mo" gives "MO".
            var ft = new FormattedText(text.Length > 2 ? text[..2].ToUpperInvariant() : text.ToUpperInvariant(),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, weight: FontWeight.SemiBold, stretch: FontStretch.Normal),
                9, Brushes.White);
            // The text geometry is placed by its measured size so its centre lands on (12, 12).
            var geo = ft.BuildGeometry(new Point(12 - ft.Width / 2, 12 - ft.Height / 2));
            // If no geometry is produced, the badge is just the brown circle and ring.
            if (geo is not null)
                g.Children.Add(new GeometryDrawing { Brush = Brushes.White, Geometry = geo });
            return WithRing(g);
        }

        private static DrawingImage Auto()
        {
            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing { Brush = Brown, Geometry = new EllipseGeometry(new Rect(0, 0, 24, 24)) });
            var bolt = Geometry.Parse("M4,14a1,1 0 0 1 -0.78,-1.63l9.9,-10.2a0.5,0.5 0 0 1 0.86,0.46l-1.92,6.02A1,1 0 0 0 13,10h7a1,1 0 0 1 0.78,1.63l-9.9,10.2a0.5,0.5 0 0 1 -0.86,-0.46l1.92,-6.02A1,1 0 0 0 11,14z");
            // Scaling by 0.55 and shifting by 5.4 maps point 12 of the path onto 12 of the icon,
            // keeping the bolt centred.
            bolt.Transform = new MatrixTransform(new Matrix(0.55, 0, 0, 0.55, 5.4, 5.4));
            g.Children.Add(new GeometryDrawing
            {
                Pen = new Pen(Amber, 1.9, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round),
                Geometry = bolt
            });
            return new DrawingImage(g);
        }

        /// <summary>Ровный тонкий контур поверх значка.</summary>
        private static DrawingImage WithRing(DrawingGroup inner)
        {
            var g = new DrawingGroup();
            g.Children.Add(inner);
            // The ring is added after the inner drawing so it paints on top.
            g.Children.Add(new GeometryDrawing
            {
                Pen = new Pen(Ring, 1.2, lineJoin: PenLineJoin.Bevel),
                Geometry = new EllipseGeometry(new Rect(0.6, 0.6, 22.8, 22.8))
            });
            return new DrawingImage(g);
        }

        /// <summary>
        /// Appends to the group, so drawing order is call order and later rectangles cover earlier
        /// ones.
        /// </summary>
        private static void Rect(double x, double y, double w, double h, Color c, DrawingGroup g) =>
            g.Children.Add(new GeometryDrawing
            {
                Brush = new ImmutableSolidColorBrush(c),
                Geometry = new RectangleGeometry(new Rect(x, y, w, h))
            });

        private static void Horizontal(Color[] cs, DrawingGroup g)
        {
            // Bands share the height equally; five bands with white in the middle give a 2:1:2
            // split.
            var h = 24.0 / cs.Length;
            for (var i = 0; i < cs.Length; i++) Rect(0, i * h, 24, h + 0.05, cs[i], g);
        }

        /// <summary>Нордический крест; inner - узкий крест внутри основного.</summary>
        private static void Nordic(Color bg, Color cross, Color? inner, DrawingGroup g)
        {
            Rect(0, 0, 24, 24, bg, g);
            // The vertical bar spans 6.5..11.5 and the horizontal bar 9.5..14.5, putting the cross
            // off-centre toward the hoist.
            Rect(6.5, 0, 5, 24, cross, g);
            Rect(0, 9.5, 24, 5, cross, g);
            if (inner is { } iv)
            {
                // The inner bars are 2.5 wide and centred on the outer ones (9 and 12), and they
                // are drawn after them so they stay visible.
                Rect(7.75, 0, 2.5, 24, iv, g);
                Rect(0, 10.75, 24, 2.5, iv, g);
            }
        }

        /// <summary>
        /// Alpha 85 of 255 keeps the outline faint against any flag.
        /// </summary>
        private static readonly IBrush Ring =
            new ImmutableSolidColorBrush(Color.FromArgb(85, 0xF6, 0xEF, 0xE6));

        private static readonly IBrush Amber = new ImmutableSolidColorBrush(Color.FromRgb(0xE9, 0xA2, 0x3B));
        private static readonly IBrush Brown = new ImmutableSolidColorBrush(Color.FromRgb(0x37, 0x2D, 0x21));

        /// <summary>
        /// Only these seven codes have a city; DisplayName and Title leave other countries without
        /// one.
        /// </summary>
        private static readonly Dictionary<string, string> Cities = new()
        {
            ["DE"] = "Франкфурт", ["NL"] = "Амстердам", ["FI"] = "Хельсинки",
            ["EE"] = "Таллин", ["PL"] = "Варшава", ["US"] = "Нью-Йорк", ["SE"] = "Стокгольм"
        };

        /// <summary>
        /// The byte casts keep only the low eight bits of each shift, so 0xDD0000 yields red 0xDD,
        /// green 0 and blue 0.
        /// </summary>
        private static Color C(int rgb) => Color.FromRgb((byte) (rgb >> 16), (byte) (rgb >> 8), (byte) rgb);
    }
}
