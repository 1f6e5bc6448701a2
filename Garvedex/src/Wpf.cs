/*
 * Converts the Core colour and geometry types (Rgba, Pt, Box) into WPF colours, brushes, pens and
 * stream geometries, and measures text for the ITextMeasurer contract by formatting it through
 * TextMarks. Colour channels are 0–1 doubles scaled to bytes. Each brush, pen and geometry is
 * frozen before it is returned.
 */
namespace Garvedex;
using System.Windows;
using System.Windows.Media;
using Garvedex.Core;
using Mc = System.Windows.Media.Color;
static class Wpf
{
    public static Mc Color(Rgba c)
        => Mc.FromArgb(B(c.A), B(c.R), B(c.G), B(c.B));

    /// <summary>
    /// Scales and rounds one channel, e.g. 0.5 → 127.5 → 128; inputs outside 0–1 clamp to 0 or 255.
    /// </summary>
    private static Byte B(Double v)
        => (Byte)Math.Clamp(Math.Round(v * 255), 0d, 255d);

    public static Brush Brush(Rgba c)
    {
        var b = new SolidColorBrush(Color(c));

        // A frozen brush is immutable and can be shared across threads.
        b.Freeze();

        return b;
    }

    public static Point P(Pt p) => new(p.X, p.Y);
    /// <summary>
    /// Negative width or height becomes zero because WPF's Rect rejects negative sizes.
    /// </summary>
    public static Rect R(Box b) => new(b.X, b.Y, Math.Max(b.W, 0), Math.Max(b.H, 0));
    public static Box Box(Rect r) => new(r.X, r.Y, r.Width, r.Height);

    public static Pen Pen(Rgba c, Double width, Boolean round = true, DashStyle? dash = null)
    {
        var p = new Pen(Brush(c), width)
        {
            StartLineCap = round ? PenLineCap.Round : PenLineCap.Square,
            EndLineCap = round ? PenLineCap.Round : PenLineCap.Square,
            LineJoin = PenLineJoin.Round
        };

        // Dashed pens use flat dash caps, whatever the round setting for line ends.
        if (dash is not null)
        {
            p.DashStyle = dash;
            p.DashCap = PenLineCap.Flat;
        }

        p.Freeze();

        return p;
    }

    // Nonzero fill, so overlapped/re-traced loops paint solid.
    public static Geometry Polygons(IEnumerable<IReadOnlyList<Pt>> loops)
    {
        var g = new StreamGeometry { FillRule = FillRule.Nonzero };

        using (var ctx = g.Open())
            foreach (var loop in loops)
                if (loop.Count != 0)
                {
                    // Each non-empty loop becomes its own closed, filled figure.
                    ctx.BeginFigure(P(loop[0]), true, true);
                    ctx.PolyLineTo(loop.Skip(1).Select(P).ToList(), true, true);
                }

        g.Freeze();

        return g;
    }

    public static Geometry Polyline(IReadOnlyList<Pt> points)
    {
        var g = new StreamGeometry();

        using (var ctx = g.Open())
            if (points.Count > 0)
            {
                // The figure stays open and unfilled so the points draw as a stroke only.
                ctx.BeginFigure(P(points[0]), false, false);
                ctx.PolyLineTo(points.Skip(1).Select(P).ToList(), true, true);
            }

        g.Freeze();

        return g;
    }
}
sealed class WpfTextMeasurer : ITextMeasurer
{
    // FormattedText construction is costly, so memoize.
    private readonly Dictionary <(String, Double, Double?), (Double, Double)> _sizes = new();

    public (Double Width, Double Height) Measure(String text, Double fontSize, Double? lineWidth = null)
    {
        // The lock guards the shared dictionary, so concurrent callers don't corrupt it.
        lock (_sizes)
        {
            if (_sizes.TryGetValue((text, fontSize, lineWidth), out var cached))
                return cached;

            var ft = TextMarks.Format(text, fontSize, Brushes.Black, lineWidth);
            // Unwrapped text counts trailing spaces in its width; wrapped text uses Width. Both
            // dimensions round up to whole pixels.
            var size = (Math.Ceiling(lineWidth is null ? ft.WidthIncludingTrailingWhitespace : ft.Width), Math.Ceiling(ft.Height));

            // Past 512 entries the whole cache is dropped rather than evicting single entries.
            if (_sizes.Count > 512) _sizes.Clear();

            _sizes[(text, fontSize, lineWidth)] = size;

            return size;
        }
    }

    public (Double Width, Double Height) Measure(PixelText t)
    {
        // An appended space gives an empty string or an empty final line something to measure.
        var s = t.String.Length == 0 || t.String.EndsWith('\n') ? t.String + ' ' : t.String;
        var ft = TextMarks.FormatPixel(t, s);

        // Formatted size is multiplied by the text's Scale before rounding up.
        return (Math.Ceiling(ft.WidthIncludingTrailingWhitespace * t.Scale), Math.Ceiling(ft.Height * t.Scale));
    }
}
