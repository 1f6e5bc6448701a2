namespace Garvedex.Core;

/// <summary>Where a label goes, how it's padded, and what colours hold over its plate.</summary>
public static class TextLayout
{
    /// <summary>The fraction of a picture's width that a new label's far edge stops short of the
    /// picture's far edge.</summary>
    private const double EdgeGap = 0.02;

    /// <summary>Starts as the rough fall-back; the app swaps in the measurer it draws with.</summary>
    public static ITextMeasurer Measurer { get; set; } = new RoughMeasurer();

    /// <summary>The inset (horizontal, vertical) between a label's ink and its plate's edge.</summary>
    public static (double X, double Y) Padding(double fontSize, TextStyle style) => style switch
    {
        TextStyle.Pill => (fontSize * 0.75, fontSize * 0.28),
        TextStyle.Background or TextStyle.Light or TextStyle.Framed => (fontSize * 0.55, fontSize * 0.28),
        _ => (fontSize * 0.08, fontSize * 0.08), // a shadow is the glyph's own weight
    };

    /// <summary>A framed label's stroke weight, a fraction of its font size and at least 1.5.</summary>
    public static double FrameWidth(double fontSize) => Math.Max(fontSize * 0.08, 1.5);

    /// <summary>A label's drawn size: its own ink plus the plate's padding each side. With a
    /// <paramref name="width"/> it wraps inside that much less the padding; without, it's as wide as
    /// it has to be.</summary>
    public static (double Width, double Height) Size(string text, double fontSize, TextStyle style,
        double? width = null)
    {
        // Empty text is measured as one space so a fresh label still has a width and one line's
        // height.
        var (w, h) = Measurer.Measure(text.Length == 0 ? " " : text, fontSize, LineWidth(fontSize, style, width));
        var (px, py) = Padding(fontSize, style);
        // The padding goes on both sides of each axis, matching what LineWidth takes off.
        return (w + px * 2, h + py * 2);
    }

    /// <summary>What <see cref="Size"/> leaves for the words themselves: the width less the padding
    /// each side, but at least two font sizes. <c>null</c> for a width that hasn't been settled
    /// yet.</summary>
    public static double? LineWidth(double fontSize, TextStyle style, double? width) =>
        width is { } w ? Math.Max(w - Padding(fontSize, style).X * 2, fontSize * 2) : null;

    /// <summary>The width a label gets when it's first made at its left edge: out to the picture's
    /// own far edge, less a small gap, but at least a third of the picture's width.</summary>
    public static double NewMarkWidth(double x, Box picture) =>
        Math.Max(picture.X + picture.W - picture.W * EdgeGap - x, picture.W / 3);

    /// <summary>The words' own colour: a plate takes the colour that reads against it; a light label
    /// turns black over a pale colour; anything else keeps the colour as it is.</summary>
    public static Rgba TextColor(TextStyle style, Rgba color) => style switch
    {
        TextStyle.Background or TextStyle.Pill => color.ContrastingText,
        TextStyle.Light when color.Luminance > 0.65 => Rgba.Black, // the one that read against light
        _ => color,
    };

    /// <summary>A framed label's fill: a near-black at 90% behind a pale frame, otherwise white at
    /// 95%.</summary>
    public static Rgba FrameFill(Rgba color) =>
        color.Luminance > 0.65 ? new Rgba(0.1, 0.1, 0.1, 0.9) : new Rgba(1, 1, 1, 0.95);

    /// <summary>A plate's corner radius: a pill's half its height, otherwise the smaller of half the
    /// height and half the font size.</summary>
    public static double PlateRadius(Box box, double fontSize, TextStyle style) =>
        style == TextStyle.Pill ? box.H / 2 : Math.Min(fontSize * 0.5, box.H / 2);

    /// <summary>Fixed glyph metrics: each letter 0.6 of the font size wide, each line 1.2 font sizes
    /// tall, and lines wrapped by width when a line width is given.</summary>
    private sealed class RoughMeasurer : ITextMeasurer
    {
        public (double Width, double Height) Measure(string text, double fontSize, double? lineWidth = null)
        {
            var letter = fontSize * 0.6;
            // Split always yields at least one element, so Max below never meets an empty list.
            var lines = (from l in text.Split('\n') select l.Length * letter).ToList();
            if (lineWidth is not { } limit) return (lines.Max(), lines.Count * fontSize * 1.2);
            // Each hard line wraps into ceil(width / limit) rows, with a blank line still taking
            // one. For example, font 20 gives letters 12, so 25 letters are 300 wide and a limit
            // of 100 makes 3 rows.
            var rows = lines.Sum(w => Math.Max(1, (int)Math.Ceiling(w / limit)));
            // A wrapped label is never reported wider than its line width.
            return (Math.Min(lines.Max(), limit), rows * fontSize * 1.2);
        }

        /// <summary>
        /// This overload passes no line width, so the text is measured unwrapped.
        /// </summary>
        public (double Width, double Height) Measure(PixelText t) => Measure(t.String, t.FontSize);
    }
}
