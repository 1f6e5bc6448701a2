namespace Garvedex.Core;

/// <summary>
/// The pencil's line: the outline wobbled as a hand would draw it, then inked as a
/// ribbon whose width swells and trembles along its length — never a plain stroke
/// around a path, which from a distance reads as crisp vector geometry.
/// </summary>
public static class PencilPaths
{
    /// <summary>Distance between samples along a line.</summary>
    public const double Spacing = 3;

    /// <summary>How far past one lap the ellipse keeps going, as a share of the lap,
    /// so its two ends overlap.</summary>
    public const double OvalOverlap = 0.12;

    /// <summary>The ellipse drifts outward across its lap so the overlapping ends do
    /// not sit on each other: a share of the width, capped by the shorter
    /// side.</summary>
    private const double OvalDrift = 0.6, OvalDriftMaxShare = 0.03;
    private const double SlowSwell = 0.05, FastSwell = 0.025;
    private const double EdgeTremble = 0.022;
    private const int PieceLength = 40;

    // — rectangle —

    public static List<List<Pt>> Rectangle(Box r, double w, ref SeededRandom random) =>
        ClosedInk(RectangleLine(r, w, ref random), w, ref random);

    /// <summary>The same rectangle, seeded from a shape's id.</summary>
    public static List<List<Pt>> Rectangle(Box r, double w, Guid id)
    {
        SeededRandom random = new(id);
        return Rectangle(r, w, ref random);
    }

    public static List<Sample> RectangleLine(Box r, double w, ref SeededRandom random)
    {
        double shorter = Math.Min(r.W, r.H);
        // Draw order from random: the corner pattern here, then three in Drawn, then six in
        // InkWidth. Reordering them changes how every saved annotation looks.
        var radii = PencilCorners.Radii(PencilCorners.Pattern(ref random), PencilCorners.Size(w, shorter));
        var loop = PencilCorners.Perimeter(r, radii);

        // The line begins partway along the top edge rather than at a corner,
        // where the joint hides best.
        double right = Math.Max(r.W - radii[3].X - radii[0].X, 0);
        // Rotates the start a quarter of the way along the top straight, which the loop ends with.
        int upper = Math.Max(loop.Count - (int)(right * 0.75 / Spacing), 0);
        // Passing the full count as lap makes the wobble's whole cycles close exactly where the
        // loop does.
        return Drawn([.. loop.Skip(upper).Concat(loop.Take(upper))], loop.Count, shorter, w, ref random);
    }

    // — ellipse —

    public static List<List<Pt>> Ellipse(Box r, double w, ref SeededRandom random) =>
        Ink(EllipseLine(r, w, ref random), w, 1, ref random);

    /// <summary>The same ellipse, seeded from a shape's id.</summary>
    public static List<List<Pt>> Ellipse(Box r, double w, Guid id)
    {
        SeededRandom random = new(id);
        return Ellipse(r, w, ref random);
    }

    public static List<Sample> EllipseLine(Box r, double w, ref SeededRandom random)
    {
        // Where the loop starts moves a little from one shape to the next: one
        // settled vertex on every ellipse stops reading as a stroke.
        double phase = -Math.PI * 0.8 + random.Next(-0.1, 0.1);
        // Approximate perimeter over Spacing, at least 48: a 100 by 60 box gives π·80 / 3, so 83
        // samples.
        int lap = Math.Max((int)(Math.PI * (r.W + r.H) / 2 / Spacing), 48);
        double shorter = Math.Min(r.W, r.H);
        // Width 2 gives max(1.2, 1.5) = 1.5, kept unless the shorter side is under 50.
        double drift = Math.Min(Math.Max(w * OvalDrift, 1.5), shorter * OvalDriftMaxShare);

        var loop = new List<Sample>();
        int samples = (int)(lap * (1 + OvalOverlap));
        for (int i = 0; i < samples; i++)
        {
            double fraction = i / (double)lap;
            double angle = phase + 2 * Math.PI * fraction;
            var on = new Pt(r.MidX + Math.Cos(angle) * r.W / 2, r.MidY + Math.Sin(angle) * r.H / 2);
            var gradient = new Pt(Math.Cos(angle) / Math.Max(r.W, 1), Math.Sin(angle) / Math.Max(r.H, 1));
            double length = Math.Max(Math.Sqrt(gradient.X * gradient.X + gradient.Y * gradient.Y), double.Epsilon);
            var s = new Sample(on, new(gradient.X / length, gradient.Y / length));

            // The offset grows from −drift/2 at the start to about +0.6·drift at the end, so the
            // overlapping tail rides just outside the head.
            loop.Add(new(s.Offset(drift * (fraction - 0.5)), s.N));
        }

        // lap, not loop.Count: with whole wobble cycles, samples i and i + lap wobble alike, so
        // the overlapping ends differ only by drift.
        return Drawn(loop, lap, shorter, w, ref random);
    }

    // — lifting a line — shared

    /// <summary>The line as a hand would draw it: every sample pushed along its normal
    /// by two slow sine waves over each lap.</summary>
    private static List<Sample> Drawn(List<Sample> loop, int lap, double shorter, double w, ref SeededRandom random)
    {
        double amplitude = Math.Min(Math.Max(shorter * 0.005, 0.4), 1.6) + w * 0.04;
        double phase = random.Next(0, 2 * Math.PI);
        double phase2 = random.Next(0, 2 * Math.PI);
        // Floor leaves 2 or 3 whole cycles, so the wobble returns to its start after each lap.
        double cycles = Math.Floor(random.Next(2.0, 3.99));

        var updated = new List<Sample>(loop.Count);
        for (int i = 0; i < loop.Count; i++)
        {
            double angle = i / (double)Math.Max(lap, 1) * Math.PI * 2;
            double wobble = 0.85 * Math.Sin(angle * cycles + phase) + 0.15 * Math.Sin(angle * (cycles + 1) + phase2);
            updated.Add(new(loop[i].Offset(amplitude * wobble), loop[i].N));
        }

        return updated;
    }

    /// <summary>An open line inked as ribbon pieces of at most
    /// <see cref="PieceLength"/> samples, each closed on itself, with round caps at the
    /// line's two ends.</summary>
    public static List<List<Pt>> Ink(List<Sample> line, double w, double tremble, ref SeededRandom random)
    {
        // The caps read the second sample from each end; three samples or fewer give no ink.
        if (line.Count <= 3)
            return [];

        var width = new InkWidth(w, tremble, ref random);
        var (outer, inner) = Edges(line, width);
        // The end cap runs outer to inner and the start cap inner to outer, matching how each
        // piece walks around.
        var endCap = Cap(line[^1], line[^2].P, outer[^1], inner[^1], true);
        var startCap = Cap(line[0], line[1].P, inner[0], outer[0], false);

        var pieces = new List<List<Pt>>();
        int last = line.Count - 1;
        // Neighbouring pieces share their boundary sample, so no gap opens between them: 100
        // samples give 0–40, 40–80, 80–99.
        for (int from = 0; from < last; from += PieceLength)
        {
            int to = Math.Min(from + PieceLength, last);
            var piece = new List<Pt>();
            for (int k = from; k <= to; k++)
                piece.Add(outer[k]);

            if (to == last)
                piece.AddRange(endCap);

            for (int k = to; k >= from; k--)
                piece.Add(inner[k]);

            if (from == 0)
                piece.AddRange(startCap);

            pieces.Add(piece);
        }

        return pieces;
    }

    /// <summary>A closed loop inked as its two edges, the inner one reversed, with the
    /// width's waves fitted to the loop's length so they meet where it closes.</summary>
    public static List<List<Pt>> ClosedInk(List<Sample> loop, double w, ref SeededRandom random)
    {
        if (loop.Count <= 3)
            return [];

        var width = new InkWidth(w, 1, ref random);
        double perimeter = 0;
        for (int i = 0; i < loop.Count; i++)
            perimeter += loop[i].P.DistanceTo(loop[(i + 1) % loop.Count].P);

        width.Fit(perimeter);
        var (outer, inner) = Edges(loop, width);
        // Opposite winding, so a nonzero fill of both loops paints only the ring between them.
        inner.Reverse();
        return [outer, inner];
    }

    /// <summary>The nib's width along the line: a slow swell and a faster one over the
    /// whole length, then each edge's own tremble.</summary>
    private sealed class InkWidth
    {
        private readonly double _width;
        private readonly double _tremble;

        private readonly double[] _lengths;
        private readonly double[] _phases;

        public InkWidth(double w, double tremble, ref SeededRandom random)
        {
            _width = w;
            _tremble = tremble;

            double revolution = Math.Max(w * 25, 120) * random.Next(0.8, 1.2);
            double cross = Math.Max(w * 2.5, 14) * random.Next(0.8, 1.2);
            _lengths = [revolution, revolution * 0.37, cross, cross * 0.61];
            _phases = new double[4];
            for (int i = 0; i < 4; i++)
            {
                _phases[i] = random.Next(0, 2 * Math.PI);
            }
        }

        /// <summary>Rounds every wave to a whole number of cycles, so the waves
        /// meet seamlessly where an arc length loops back on itself.</summary>
        public void Fit(double perimeter)
        {
            for (int i = 0; i < 4; i++)
            {
                // Perimeter 500, length 120: 4.17 rounds to 4, so 125. At least one cycle, so
                // length 300 on perimeter 100 becomes 100.
                _lengths[i] = perimeter / Math.Max(Math.Round(_lengths[i] > 0 ? perimeter / _lengths[i] : 1), 1);
            }
        }

        /// <returns>
        /// The half widths on either side of the line at arc length <paramref name="s"/>.
        /// </returns>
        public (double Start, double End) Halves(double s)
        {
            double Wave(int i) => Math.Sin(s * Math.PI * 2 / _lengths[i] + _phases[i]);

            double main = _width / 2 * (1 + SlowSwell * Wave(0) + FastSwell * Wave(1));
            double margin = _width * EdgeTremble * _tremble; // scales with _width so small brushes stay crisp
            return (main + margin * Wave(2), main + margin * Wave(3));
        }
    }

    /// <summary>Both edges of the ribbon: each sample pushed out by its half width on
    /// the normal's side and in by the other half width on the opposite side.</summary>
    private static (List<Pt> Outer, List<Pt> Inner) Edges(List<Sample> line, InkWidth thickness)
    {
        var outer = new List<Pt>(line.Count);
        var inner = new List<Pt>(line.Count);
        double perimeter = 0;
        for (int i = 0; i < line.Count; i++)
        {
            if (i > 0)
                perimeter += line[i - 1].P.DistanceTo(line[i].P);

            var (start, end) = thickness.Halves(perimeter);
            outer.Add(line[i].Offset(start));
            inner.Add(line[i].Offset(-end));
        }

        return (outer, inner);
    }

    /// <summary>The half circle that rounds an open stroke's end, swept around the
    /// midpoint of the end's two edge points from one edge to the other.</summary>
    private static List<Pt> Cap(Sample end, Pt neighbour, Pt a, Pt b, bool ending)
    {
        const int steps = 8;

        var centre = new Pt((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        double flat = a.DistanceTo(b) / 2;

        // Pointing out of the stroke at its end.
        double dx = end.P.X - neighbour.X, dy = end.P.Y - neighbour.Y;
        double distance = Math.Max(Math.Sqrt(dx * dx + dy * dy), double.Epsilon);
        var running = new Pt(dx / distance, dy / distance);
        // a is the outer edge at the end but the inner one at the start; flipping the normal keeps
        // angle 0 on a.
        var normal = ending ? end.N : new Pt(-end.N.X, -end.N.Y);

        var drawn = new List<Pt>();
        // Angles 0 and π land on a and b, already in the piece, so only the 7 points between are
        // added.
        for (int i = 1; i < steps; i++)
        {
            double angle = i / (double)steps * Math.PI;
            drawn.Add(new(
                centre.X + flat * (normal.X * Math.Cos(angle) + running.X * Math.Sin(angle)),
                centre.Y + flat * (normal.Y * Math.Cos(angle) + running.Y * Math.Sin(angle))));
        }

        return drawn;
    }
}
