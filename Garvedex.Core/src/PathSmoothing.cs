namespace Garvedex.Core;

/// <summary>Evens out the jitter of a stroke drawn by hand.</summary>
public static class PathSmoothing
{
    /// <summary>The points to draw for a stroke: points closer than a fraction of the line width
    /// are dropped, then corners are cut (Chaikin) once for Normal and three times for Strong. The
    /// ends stay where they were drawn.</summary>
    public static List<Pt> Flatten(IReadOnlyList<Pt> points, StrokeSmoothing smoothing, double lineWidth)
    {
        if (points.Count < 3 || smoothing == StrokeSmoothing.None) return [.. points];
        var spacing = Math.Max(lineWidth * 0.25, 1);
        var path = new List<Pt> { points[0] };
        for (var i = 1; i < points.Count - 1; i++)
            if (points[i].DistanceTo(path[^1]) >= spacing) path.Add(points[i]);
        path.Add(points[^1]);
        for (var pass = smoothing == StrokeSmoothing.Strong ? 3 : 1; pass > 0 && path.Count > 2; pass--)
        {
            var cut = new List<Pt>(path.Count * 2) { path[0] };
            for (var i = 0; i + 1 < path.Count; i++)
            {
                Pt a = path[i], b = path[i + 1];
                if (i > 0) cut.Add(new Pt(a.X * 0.75 + b.X * 0.25, a.Y * 0.75 + b.Y * 0.25));
                if (i + 2 < path.Count) cut.Add(new Pt(a.X * 0.25 + b.X * 0.75, a.Y * 0.25 + b.Y * 0.75));
            }
            cut.Add(path[^1]);
            path = cut;
        }
        return path;
    }
}
