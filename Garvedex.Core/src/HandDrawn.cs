namespace Garvedex.Core;

/// <summary>
/// The hand the image shapes are drawn with: a contour that bends both
/// ways along an outline and wobbles at three rates at once.
/// </summary>
public static class HandDrawn
{
    // Wavelengths along the edge, in pt, and the fine chatter's share
    // of the ripple's amplitude.
    private const double RippleLength = 23;
    private const double FineLength = 14;
    private const double FineShare = 0.6;

    /// <summary>
    /// Each loop traced by hand: every point along the outline wobbles at
    /// three rates at once, two or three whole bends around the loop, a
    /// ripple about every 23 pt and a finer chatter about every 14 pt.
    /// Loops too short to trace pass through as drawn.
    /// </summary>
    public static List<List<Pt>> Shape(IEnumerable<IReadOnlyList<Pt>> loops, ref SeededRandom random)
    {
        var traced = new List<List<Pt>>();
        foreach (IReadOnlyList<Pt> loop in loops)
        {
            List<Pt>? edge = Edge(loop, ref random);
            // A loop too short to trace is copied as drawn.
            traced.Add(edge ?? [.. loop]);
        }
        return traced;
    }

    /// <summary>
    /// The same hand, seeded from a shape's id.
    /// </summary>
    public static List<List<Pt>> Shape(IEnumerable<IReadOnlyList<Pt>> loops, Guid id)
    {
        SeededRandom random = new(id);
        return Shape(loops, ref random);
    }

    private static List<Pt>? Edge(IReadOnlyList<Pt> points, ref SeededRandom random)
    {
        // Two points or fewer enclose nothing.
        if (points.Count <= 2) return null;
        // The start is repeated so the closing edge is sampled too.
        var path = InkStrokes.Samples([.. points, points[0]]).ToList();
        // The closing sample repeats the start.
        if (path.Count > 1) path.RemoveAt(path.Count - 1);
        if (path.Count <= 3) return null;
        double fit = Math.Min(points.Max(p => p.X) - points.Min(p => p.X),
                              points.Max(p => p.Y) - points.Min(p => p.Y));
        // 1 percent of the box's smaller side, kept within 0.4 to 1.5 pt: an 80 pt side bends 0.8
        // pt.
        double bendAmplitude = Math.Min(Math.Max(fit * 0.01, 0.4), 1.5);
        double rippleAmplitude = Math.Min(Math.Max(fit * 0.002, 0.15), 0.4);
        double bendPhase = random.Next(0, Math.PI * 2);
        double ripplePhase = random.Next(0, Math.PI * 2);
        double finePhase = random.Next(0, Math.PI * 2);
        // Whole bends, so the contour is a closed figure (otherwise
        // the last point would have a bend of its own and drift off
        // the start).
        double bends = Math.Floor(random.Next(2.0, 3.99));
        double length = path.Count * PencilPaths.Spacing;
        // Whole cycles, so ripple and chatter also close: 69 samples (207 pt) give 9 ripples and
        // 15 chatters.
        double ripples = Math.Max(Math.Round(length / RippleLength), 1);
        double chatters = Math.Max(Math.Round(length / FineLength), 1);
        var traced = new List<Pt>(path.Count);
        for (int i = 0; i < path.Count; i++)
        {
            // Divided by the count, so the angle stops short of 2π and the last point doesn't
            // repeat the first.
            double angle = (double)i / path.Count * Math.PI * 2;
            double offset = bendAmplitude * Math.Sin(angle * bends + bendPhase)
                          + rippleAmplitude * Math.Sin(angle * ripples + ripplePhase)
                          + rippleAmplitude * FineShare * Math.Sin(angle * chatters + finePhase);
            traced.Add(path[i].Offset(offset));
        }
        return traced;
    }

    /// <summary>
    /// The ellipse filling a box, as a loop of points at evenly spaced
    /// angles starting from the right.
    /// </summary>
    public static List<Pt> EllipseLoop(Box r, int steps = 72)
    {
        // Zero steps give an empty loop; a negative count throws from the list capacity.
        var loop = new List<Pt>(steps);
        for (int i = 0; i < steps; i++)
        {
            double angle = 2 * Math.PI * i / steps;
            loop.Add(new Pt(r.MidX + Math.Cos(angle) * r.W / 2,
                            r.MidY + Math.Sin(angle) * r.H / 2));
        }
        return loop;
    }
}
