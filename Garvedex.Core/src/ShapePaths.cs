namespace Garvedex.Core;

/// <summary>The sizes and curves every shape is drawn and hit-tested with, from its line width.</summary>
public static class ShapePaths
{
    /// <summary>The point at <paramref name="t"/> (0 to 1) along a quadratic Bézier through the
    /// control point, or along the straight line without one.</summary>
    public static Pt CurvePoint(Pt from, Pt to, Pt? control, double t)
    {
        if (control is not { } c) return new Pt(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t);
        var u = 1 - t;
        return new Pt(u * u * from.X + 2 * u * t * c.X + t * t * to.X,
                      u * u * from.Y + 2 * u * t * c.Y + t * t * to.Y);
    }

    /// <summary>How far an arrow's head reaches back from its tip.</summary>
    public static double ArrowHeadLength(double w) => Math.Max(w * 4, 10);

    /// <summary>The two barb points of an arrow head at <paramref name="tip"/>, pointing away from
    /// <paramref name="tail"/>.</summary>
    public static (Pt Left, Pt Right) ArrowHead(Pt tip, Pt tail, double w)
    {
        var (dx, dy) = Direction(tip, tail);
        var length = ArrowHeadLength(w);
        var half = length * 0.5;
        var baseX = tip.X + dx * length;
        var baseY = tip.Y + dy * length;
        return (new Pt(baseX - dy * half, baseY + dx * half), new Pt(baseX + dy * half, baseY - dx * half));
    }

    /// <summary>Where the shaft stops under the head at <paramref name="tip"/>, so the line's cap
    /// doesn't show through the point; never past <paramref name="tail"/>.</summary>
    public static Pt ShaftEnd(Pt tip, Pt tail, double w)
    {
        var (dx, dy) = Direction(tip, tail);
        var back = Math.Min(ArrowHeadLength(w) * 0.6, tip.DistanceTo(tail));
        return new Pt(tip.X + dx * back, tip.Y + dy * back);
    }

    /// <summary>A rectangle's corner radius.</summary>
    public static double CornerRadius(double w) => w * 1.5;

    /// <summary>A counter disc's radius.</summary>
    public static double CounterRadius(double w) => 10 + w * 2;

    /// <summary>The frame a hand-drawn counter draws around its disc.</summary>
    public static double CounterFrame(double radius) => Math.Max(radius * 0.12, 1.5);

    /// <summary>A highlighter band's width.</summary>
    public static double HighlighterWidth(double w) => Math.Max(w * 6, 12);

    /// <summary>Dash and gap lengths of a dashed line, in units.</summary>
    public static IEnumerable<double> DashPattern(double w) => [w * 3, w * 2];

    /// <summary>The unit vector from <paramref name="from"/> toward <paramref name="to"/>; pointing
    /// left when the two coincide.</summary>
    private static (double X, double Y) Direction(Pt from, Pt to)
    {
        var length = from.DistanceTo(to);
        return length <= 0 ? (-1, 0) : ((to.X - from.X) / length, (to.Y - from.Y) / length);
    }
}
