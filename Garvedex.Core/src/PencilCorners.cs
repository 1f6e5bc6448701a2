using System.Collections.Immutable;

namespace Garvedex.Core;

/// <summary>
/// The corner radii under a pencil rectangle. Every corner gets its own pair (x, y),
/// so each corner is an elliptical quarter arc rather than a circular one.
/// </summary>
public static class PencilCorners
{
    /// <summary>The most of the shorter side the corners may take: anything beyond a
    /// quarter and the straights would vanish.</summary>
    public const double MaxShare = 0.25;

    /// <summary>
    /// Per-corner radii ordered top-right, bottom-right, bottom-left, top-left, as in Perimeter; 14
    /// is the largest value, which Radii divides by.
    /// </summary>
    private static readonly (double X, double Y)[][] Patterns =
    [
        [(4, 13), (14, 4), (5, 11), (12, 5)],
        [(11, 4), (4, 10), (13, 5), (6, 12)],
        [(6, 9), (9, 13), (4, 7), (14, 4)],
    ];

    /// <summary>The radius a rectangle's corners start from: five stroke widths, at
    /// least 10, capped at a quarter of the shorter side.</summary>
    public static double Size(double w, double shorter) => Math.Min(Math.Max(w * 5, 10), shorter * MaxShare);

    /// <summary>One of the fixed corner patterns, scaled so that its largest radius of
    /// 14 maps to <paramref name="size"/>.</summary>
    public static (double X, double Y)[] Radii(int pattern, double size)
    {
        // Negative sizes become 0, and Perimeter then floors every radius at 0.01. Size 7 gives
        // scale 0.5, so (4, 13) becomes (2, 6.5).
        double scale = Math.Max(size, 0) / 14;
        return [.. Patterns[Math.Abs(pattern) % Patterns.Length].Select(r => (r.X * scale, r.Y * scale))];
    }

    /// <summary>Which pattern an annotation's corners start from, held for its whole
    /// life.</summary>
    public static int Pattern(Guid id)
    {
        var random = new SeededRandom(id);
        return Pattern(ref random);
    }

    /// <summary>
    /// Consumes exactly one draw from random, which shifts every later draw from it. The clamp
    /// keeps a draw rounded up to the bound in range.
    /// </summary>
    public static int Pattern(ref SeededRandom random) => Math.Min((int)random.Next(0, Patterns.Length), Patterns.Length - 1);

    /// <summary>Just the outline's points, without their normals.</summary>
    public static List<Pt> Loop(Box r, (double X, double Y)[] radii) =>
        [.. Perimeter(r, radii).Select(s => s.P)];

    /// <summary>The whole outline as samples about <see cref="PencilPaths.Spacing"/>
    /// apart: each corner's arc, then the straight run to the next corner.</summary>
    public static List<Sample> Perimeter(Box r, (double X, double Y)[] radiiIn)
    {
        var radii = radiiIn.Select(x => (X: Math.Max(x.X, 0.01), Y: Math.Max(x.Y, 0.01))).ToArray();
        var rim = new[]
        {
            new Pt(r.Right - radii[0].X, r.Y + radii[0].Y), new Pt(r.Right - radii[1].X, r.Bottom - radii[1].Y),
            new Pt(r.X + radii[2].X, r.Bottom - radii[2].Y), new Pt(r.X + radii[3].X, r.Y + radii[3].Y),
        };

        var loop = new List<Sample>();
        for (int i = 0; i < 4; i++)
        {
            // Corner i sweeps a quarter turn from a1: the top-right corner runs from straight up
            // to straight right.
            double a1 = -Math.PI / 2 + i * Math.PI / 2;
            var rd = radii[i];
            // A quarter of the larger radius's circumference over Spacing, at least 4: radius 10
            // gives 15.7 / 3, so 5 steps.
            int arc = Math.Max((int)(Math.Max(rd.X, rd.Y) * Math.PI / 2 / PencilPaths.Spacing), 4);
            for (int k = 0; k <= arc; k++)
            {
                loop.Add(Arc(rim[i], rd, a1 + k / (double)arc * (Math.PI / 2)));
            }

            // The straight to the next corner, which starts at the next entry:
            // nothing on it may be the arc's last point, or the drawn line would
            // fold back on itself for the width of the normal there.
            int next = (i + 1) % 4;
            double a2 = a1 + Math.PI / 2;
            var start = Arc(rim[i], rd, a2).P;
            // The straight runs from this arc's end to the next arc's start, both taken at angle
            // a2, so its normal is constant.
            var end = Arc(rim[next], radii[next], a2).P;
            var n = new Pt(Math.Cos(a2), Math.Sin(a2));
            // Interior points only; at least 2 pieces still adds a midpoint to a zero-length
            // straight.
            int pieces = Math.Max((int)(start.DistanceTo(end) / PencilPaths.Spacing), 2);
            for (int k = 1; k < pieces; k++)
            {
                double t = k / (double)pieces;
                loop.Add(new(new(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t), n));
            }
        }

        return loop;
    }

    /// <summary>One sample on a corner's arc, with its outward normal: the angle's
    /// scaling inverted, which for unequal radii is the gradient of an ellipse rather
    /// than the radial direction.</summary>
    private static Sample Arc(Pt c, (double X, double Y) radius, double angle)
    {
        var p = new Pt(c.X + Math.Cos(angle) * radius.X, c.Y + Math.Sin(angle) * radius.Y);
        var normal = new Pt(Math.Cos(angle) / radius.X, Math.Sin(angle) / radius.Y);
        double length = Math.Max(Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y), double.Epsilon);
        return new(p, new(normal.X / length, normal.Y / length));
    }
}

/// <summary>A sample on the drawn line and the way it leans across it: its point and
/// its unit normal.</summary>
public readonly record struct Sample(Pt P, Pt N)
{
    /// <summary>The line's edge out to the normal's side; negative swings it the
    /// other way.</summary>
    public Pt Offset(double d) => new(P.X + N.X * d, P.Y + N.Y * d);
}
