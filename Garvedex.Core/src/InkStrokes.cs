namespace Garvedex.Core;

/// <summary>
/// What a marker draws for a segment. The flick bows the end of a drawn
/// line; an arrow's head is two rays out of the tip.
/// </summary>
public static class InkStrokes
{
    /// <summary>
    /// The flick bends the end of a drawn line only. Every step below draws from this one generator
    /// in turn, through ref, so call order decides each draw.
    /// </summary>
    private const double LineTremble = 0.4;
    /// <summary>
    /// The share of the length at the end of a line over which the flick rises.
    /// </summary>
    private const double FlickShare = 0.15;
    private const double FlickLength = 0.035;
    private const double FlickLift = 1.5;
    private const int CurveSteps = 8;

    /// <summary>
    /// The ink strokes for one pencil annotation: its line, arrow or
    /// freehand path, with the hand seeded from the id. Null for
    /// anything it has no path for.
    /// </summary>
    public static List<List<Pt>>? Path(Annotation a)
    {
        if (!a.IsPencil) return null;
        SeededRandom r = new(a.Id);
        double w = a.LineWidth;
        switch (a.Shape)
        {
            case Shape.Line l:
                // Hand resamples the two ends every 3 pt; the flick then bends the end of the
                // trembling line.
                return PencilPaths.Ink(Flick(Hand([l.From, l.To], w, ref r), w),
                    w, LineTremble, ref r);
            case Shape.Arrow arr:
                return Arrow(arr.From, arr.To, arr.Control, w, ref r);
            case Shape.Freehand f:
                return PencilPaths.Ink(
                    Samples(PathSmoothing.Flatten(f.Points, a.Smoothing ?? StrokeSmoothing.Normal, w)),
                    w, LineTremble, ref r);
            default:
                return null;
        }
    }

    /// <summary>
    /// An arrow's ink: the shaft sampled along its curve and two rays from
    /// the tip toward the arrow head's barb points, each reaching between
    /// 0.85 and 1.05 of the way. The head points back from the control
    /// point, when there is one, otherwise from the start.
    /// </summary>
    public static List<List<Pt>> Arrow(Pt from, Pt to, Pt? control, double w, ref SeededRandom random)
    {
        List<Pt> points = [];
        for (int i = 0; i <= 64; i++) points.Add(ShapePaths.CurvePoint(from, to, control, i / 64.0));
        var shaft = PencilPaths.Ink(Hand(points, w, ref random), w, LineTremble, ref random);
        if (shaft.Count == 0) return [];
        var ink = new List<List<Pt>>(shaft);
        var (barb1, barb2) = ShapePaths.ArrowHead(to, control ?? from, w);
        foreach (Pt barb in new[] { barb1, barb2 })
        {
            double reach = random.Next(0.85, 1.05);
            Pt end = new(to.X + (barb.X - to.X) * reach, to.Y + (barb.Y - to.Y) * reach);
            ink.AddRange(PencilPaths.Ink(Samples(new[] { to, end }), w, LineTremble, ref random));
        }
        return ink;
    }

    /// <summary>
    /// One trembling pass along a path: a bend over the whole length and
    /// a wobble on top of it, as samples that keep their normals.
    /// </summary>
    public static List<Sample> Hand(IReadOnlyList<Pt> points, double w, ref SeededRandom random)
    {
        var path = Samples(points);
        double segments = Math.Max(path.Count - 1, 1);
        double length = segments * PencilPaths.Spacing;
        // Samples lie 3 pt apart, so length is in pt; a 200 pt path bends up to 2.4 pt either way.
        double contour = random.Next(-1, 1) * Math.Min(length * 0.012, 4);
        double wobble = Math.Min(length * 0.003, 1) + w * 0.06;
        double phase = random.Next(0, Math.PI * 2);
        double rate = random.Next(1.2, 2.2);
        var trembled = new List<Sample>(path.Count);
        for (int i = 0; i < path.Count; i++)
        {
            // Runs 0 to π along the path, so the bend is zero at both ends; the wobble makes 1.2
            // to 2.2 cycles.
            double angle = Math.PI * i / segments;
            double bend = contour * Math.Sin(angle)
                        + wobble * Math.Sin(angle * 2 * rate + phase);
            trembled.Add(new Sample(path[i].Offset(bend), path[i].N));
        }
        return trembled;
    }

    /// <summary>
    /// The lift on a straight stroke's end: zero through the first 85
    /// percent, then rising quadratically, capped by the length and the
    /// width.
    /// </summary>
    public static List<Sample> Flick(List<Sample> line, double w)
    {
        // Lines of 8 samples or fewer, about 24 pt, stay unbent.
        if (line.Count <= 8) return line;
        double segments = line.Count - 1;
        // A 300 pt line at width 2 lifts min(10.5, 3) = 3 pt.
        double lift = Math.Min(segments * PencilPaths.Spacing * FlickLength, w * FlickLift);
        // The sign is set against the middle normal, so the flick turns the same way on screen
        // whichever end the line starts from.
        double direction = line[line.Count / 2].N.Y > 0 ? -1 : 1;
        var flicked = new List<Sample>(line.Count);
        for (int i = 0; i < line.Count; i++)
        {
            // Zero until 85 percent of the way, then 0 to 1 at the last sample.
            double rise = Math.Max(i / segments - 0.85, 0) / FlickShare;
            flicked.Add(new Sample(line[i].Offset(direction * lift * rise * rise), line[i].N));
        }
        return flicked;
    }

    /// <summary>
    /// A path as evenly spaced points (every 3 pt of length) paired
    /// with unit normals.
    /// </summary>
    public static List<Sample> Samples(IReadOnlyList<Pt> points)
    {
        const double Pitch = PencilPaths.Spacing;
        double phase = 0;
        var walk = new List<Pt>();
        for (int i = 0; i + 1 < points.Count; i++)
        {
            Pt a = points[i], b = points[i + 1];
            double length = a.DistanceTo(b);
            if (length <= 0.01) continue;
            if (walk.Count == 0) walk.Add(a);
            // The leftover carries across joins: after a 7 pt segment (points at 3 and 6) the next
            // point lands 2 pt in.
            double next = Pitch - phase;
            while (next <= length)
            {
                walk.Add(new Pt(a.X + (b.X - a.X) * next / length,
                                a.Y + (b.Y - a.Y) * next / length));
                next += Pitch;
            }
            phase = length - (next - Pitch);
        }
        if (points.Count > 0 && walk.Count > 0
            && points[^1].DistanceTo(walk[^1]) > 0.5)
            walk.Add(points[^1]);

        var samples = new List<Sample>(walk.Count);
        for (int i = 0; i < walk.Count; i++)
        {
            // A lone point gets a zero normal; the epsilon only keeps the division finite.
            Pt a = walk[Math.Max(i - 1, 0)], b = walk[Math.Min(i + 1, walk.Count - 1)];
            double length = Math.Max(a.DistanceTo(b), double.Epsilon);
            samples.Add(new Sample(walk[i], new Pt(-(b.Y - a.Y) / length, (b.X - a.X) / length)));
        }
        return samples;
    }
}
