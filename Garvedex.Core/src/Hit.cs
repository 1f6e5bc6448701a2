namespace Garvedex.Core;

/// <summary>Picking: where a shape is hit, and how it is moved. Pure geometry.</summary>
public static class Hit
{
    /// <summary>Distance from a point to the nearest point on a segment.</summary>
    public static double DistanceToSegment(Pt p, Pt a, Pt b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y;
        double len2 = vx * vx + vy * vy;
        // A zero-length segment is a single point; returning early also keeps the division below
        // from dividing by zero.
        if (len2 <= 0) return p.DistanceTo(a);
        // t projects p onto the segment and is clamped to 0..1, so the nearest point stays between
        // a and b. For a=(0,0), b=(10,0), p=(15,3): t=1.5 clamps to 1, and the distance is to
        // (10,0), about 5.83.
        double t = Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2, 0, 1);
        return p.DistanceTo(new Pt(a.X + t * vx, a.Y + t * vy));
    }

    public static double DistanceToPolyline(Pt p, IReadOnlyList<Pt> line)
    {
        // An empty line is infinitely far away, so it never passes a tolerance check.
        if (line.Count == 0) return double.PositiveInfinity;
        if (line.Count == 1) return p.DistanceTo(line[0]);
        double best = double.PositiveInfinity;
        for (int i = 0; i + 1 < line.Count; i++) best = Math.Min(best, DistanceToSegment(p, line[i], line[i + 1]));
        return best;
    }

    /// <summary>The points an arrow's line runs through, from tail to tip: the two ends, or, with a control
    /// point, the curve through it sampled in 32 segments by <c>ShapePaths.CurvePoint</c>.</summary>
    public static List<Pt> ArrowLine(Pt from, Pt to, Pt? control)
    {
        if (control is not { } mid) return [from, to];
        var line = new List<Pt>();
        // i/32 runs from 0 to 1 inclusive, giving 33 points with both ends included.
        for (int i = 0; i <= 32; i++) line.Add(ShapePaths.CurvePoint(from, to, mid, i / 32d));
        return line;
    }

    /// <summary>The box a label occupies: a text label's typeset box, a counter's box, any other shape's bounds.</summary>
    public static Box LabelBounds(Annotation a) => a.Shape switch
    {
        Shape.Text t => TextBox(t),
        Shape.Counter c => CounterBox(a, c),
        _ => Bounds(a),
    };

    /// <summary>The box a counter occupies: its radius, plus the frame a pencil counter reserves around it.</summary>
    private static Box CounterBox(Annotation a, Shape.Counter c)
    {
        double r = ShapePaths.CounterRadius(a.LineWidth);
        return Box.Around(c.Center, r + (a.IsPencil ? ShapePaths.CounterFrame(r) : 0));
    }

    /// <summary>Bounding box of a set of points, padded on every side; empty when there are no points.</summary>
    private static Box BoundsOf(IEnumerable<Pt> points, double pad)
    {
        // Starting at the extremes lets the first point set both bounds. With no points minX stays
        // above maxX, which is how the empty case is detected.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in points)
        {
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        // For points (0,0) and (10,4) with pad 2, this gives Box(-2, -2, 14, 8).
        return minX > maxX ? default : new Box(minX - pad, minY - pad, maxX - minX + 2 * pad, maxY - minY + 2 * pad);
    }

    /// <summary>Bounding box of an object's geometry, widened where the pencil hand draws past it.</summary>
    public static Box Bounds(Annotation a)
    {
        // A negative inset grows the box outward on every side.
        Box Pencilled(Box box, double extra) => a.IsPencil ? box.Inset(-extra, -extra) : box;
        // Half the stroke lies outside the geometry. An arrow is padded by its head length
        // instead, Redact and Spotlight are not padded, and any unlisted shape gets an empty box.
        double pad = a.LineWidth / 2;
        return a.Shape switch
        {
            Shape.Arrow(var f, var t, var c) => BoundsOf(ArrowLine(f, t, c), ShapePaths.ArrowHeadLength(a.LineWidth)),
            Shape.Line(var f, var t) => Pencilled(BoundsOf([f, t], pad), a.LineWidth * 2),
            Shape.Rectangle(var r, _) => Pencilled(r.Inset(-pad, -pad), a.LineWidth),
            Shape.Ellipse(var r) => Pencilled(r.Inset(-pad, -pad), a.LineWidth * 2),
            Shape.Redact(var r, _) => r,
            Shape.Spotlight(var r) => r,
            Shape.Freehand(var pts) => BoundsOf(pts, pad),
            Shape.Highlighter(var pts) => BoundsOf(pts, ShapePaths.HighlighterWidth(a.LineWidth) / 2),
            Shape.Text t => TextBox(t),
            Shape.Counter c => CounterBox(a, c),
            Shape.Magnifier(var source, var lens) => source.Union(lens).Inset(-pad, -pad),
            _ => default,
        };
    }

    /// <summary>The typeset box of a text label, placed at its origin.</summary>
    public static Box TextBox(Shape.Text t)
    {
        var (width, height) = TextLayout.Size(t.String, t.FontSize, style: t.Style, width: t.Width);
        return new Box(t.Origin.X, t.Origin.Y, width, height);
    }

    /// <summary>Hit: is the point on this object, within the tolerance? A label's pointer line counts too.</summary>
    public static bool Test(Annotation a, Pt p, double tolerance)
    {
        // The pointer line is tested first and counts as at least 2 wide, whatever the object's
        // line width.
        if (LabelPointer.Line(a) is var (labelFrom, labelTo)
            && DistanceToSegment(p, labelFrom, labelTo) <= Math.Max(a.LineWidth, 2) / 2 + tolerance) return true;
        // Half the stroke is added, so the tolerance is measured from the stroke's edge rather
        // than its centre.
        double tol = a.LineWidth / 2 + tolerance;
        // Pencil ink pieces use the bare tolerance, and a filled rectangle likewise grows by the
        // tolerance alone. The ellipse is sampled as 72 points and closed by repeating the first.
        // Magnifier boxes are treated as circles of radius W/2. Anything else, text included,
        // falls back to its padded bounds.
        return a.Shape switch
        {
            // The line the head hangs off, bowed where the arrow has a control point.
            Shape.Arrow(var f, var t, var c) => DistanceToPolyline(p, ArrowLine(f, t, c)) <= tol,

            // Pencil ink pieces answer one by one, by their area or their line; otherwise the segment itself.
            Shape.Line(var f, var t) =>
                InkStrokes.Path(a) is { Count: > 0 } paths
                && paths.Any(piece => Inside(piece, p) || DistanceToPolyline(p, piece) <= tolerance)
                || DistanceToSegment(p, f, t) <= tol,

            // Filled → the whole rectangle. Stroke → the whole outline.
            Shape.Rectangle(var r, true) => r.Inset(-tolerance, -tolerance).Contains(p),
            Shape.Rectangle(var r, false) => DistanceToPolyline(p, [new Pt(r.X, r.Y), new Pt(r.Right, r.Y), new Pt(r.Right, r.Bottom), new Pt(r.X, r.Bottom), new Pt(r.X, r.Y)]) <= tol,
            // An ellipse — its outline, as a closed loop.
            Shape.Ellipse(var r) => HandDrawn.EllipseLoop(r, 72) is var loop && DistanceToPolyline(p, [.. loop, loop[0]]) <= tol,
            Shape.Freehand(var pts) => DistanceToPolyline(p, pts) <= tol,
            Shape.Highlighter(var pts) => DistanceToPolyline(p, pts) <= ShapePaths.HighlighterWidth(a.LineWidth) / 2 + tolerance,
            // A counter's hit area is its disc.
            Shape.Counter c => p.DistanceTo(c.Center) <= ShapePaths.CounterRadius(a.LineWidth) + tolerance,
            // The lens and the source each answer within their own circle.
            Shape.Magnifier(var src, var lens) =>
                p.DistanceTo(lens.Center) <= lens.W / 2 + tolerance || p.DistanceTo(src.Center) <= src.W / 2 + tolerance,
            _ => Bounds(a).Inset(-tolerance, -tolerance).Contains(p),
        };
    }

    /// <summary>Is the point inside the polygon, its last point joined back to the first? Crossing-number test.</summary>
    public static bool Inside(IReadOnlyList<Pt> polygon, Pt p)
    {
        bool inside = false;
        // j trails i and starts at the last point, so the closing edge from last back to first is
        // tested too. An empty polygon is never inside.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            // The first condition requires a.Y and b.Y to differ, so the division only runs on
            // edges that are not horizontal.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>What does a click at p grab: counters first, then the other objects, each group from the last
    /// drawn down — the first whose test passes.</summary>
    /// <param name="tolerance">how far a point may sit from the object's shape and still count</param>
    /// <returns>the object grabbed, or <see langword="null"/> over empty canvas.</returns>
    public static Annotation? Topmost(AnnotationDocument d, Pt p, double tolerance)
        => d.Annotations.Where(a => a.Shape is not Shape.Counter).Concat(d.Annotations.Where(a => a.Shape is Shape.Counter))
            .Reverse().FirstOrDefault(a => Test(a, p, tolerance));

    /// <summary>Move an object by (dx, dy) — every point of its geometry, and its pointer's tip unless that is kept where it is.</summary>
    /// <param name="keepingPointer">the pointer's tip stays where it is rather than moving with the object</param>
    /// <returns>the moved <see cref="Annotation"/>.</returns>
    public static Annotation Translated(Annotation a, double dx, double dy, bool keepingPointer = false)
    {
        Pt movePt(Pt p) => new(p.X + dx, p.Y + dy);
        Box moveBox(Box b) => b.Offset(dx, dy);

        // A missing control point stays null, and an unlisted shape is returned unchanged.
        var shape = a.Shape switch
        {
            Shape.Arrow(var f, var t, var c) => new Shape.Arrow(movePt(f), movePt(t), c is { } k ? movePt(k) : null),
            Shape.Line(var f, var t) => new Shape.Line(movePt(f), movePt(t)),
            Shape.Rectangle(var r, var fl) => new Shape.Rectangle(moveBox(r), fl),
            Shape.Ellipse(var r) => new Shape.Ellipse(moveBox(r)),
            Shape.Freehand(var pts) => new Shape.Freehand([.. pts.Select(movePt)]),
            Shape.Highlighter(var pts) => new Shape.Highlighter([.. pts.Select(movePt)]),
            Shape.Text t => t with { Origin = movePt(t.Origin) },
            Shape.Counter c => c with { Center = movePt(c.Center) },
            Shape.Redact(var r, var mode) => new Shape.Redact(moveBox(r), mode),
            Shape.Spotlight(var r) => new Shape.Spotlight(moveBox(r)),
            Shape.Magnifier(var src, var lens) => new Shape.Magnifier(moveBox(src), moveBox(lens)),
            _ => a.Shape,
        };
        // With no pointer, Pointer stays null whatever keepingPointer says.
        return a with
        {
            Shape = shape,
            Pointer = a.Pointer is { } ptr && !keepingPointer ? ptr with { Tip = movePt(ptr.Tip) } : a.Pointer,
        };
    }
}
