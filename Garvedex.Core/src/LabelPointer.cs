namespace Garvedex.Core;

/// <summary>A labelled shape's own pointer: a line from the shape's edge to its tip (a counter's from
/// its centre), so it's its own item rather than a separate arrow.</summary>
public static class LabelPointer
{
    /// <summary>What a pointer holds onto: a counter's or a text's label bounds; nothing for any
    /// other shape.</summary>
    public static Box? Anchor(Annotation a) => a.Shape is Shape.Counter or Shape.Text ? Hit.LabelBounds(a) : null;

    /// <summary>Where a line from <paramref name="box"/>'s centre to <paramref name="tip"/> leaves
    /// the box — so a label's pointer starts at its plate's edge, not in the middle of it.</summary>
    public static Pt ExitPoint(Box box, Pt tip)
    {
        var dx = tip.X - box.MidX;
        var dy = tip.Y - box.MidY;
        // A tip at the centre gives no direction, and the division below would be by zero.
        if (dx == 0 && dy == 0) return box.Center;
        // One of these is ∞: a straight-into-one-edge aim leaves through that edge, or through the
        // corner when both legs' ratios tie.
        var tx = dx == 0 ? double.PositiveInfinity : box.W / 2 / Math.Abs(dx);
        var ty = dy == 0 ? double.PositiveInfinity : box.H / 2 / Math.Abs(dy);
        // The smaller ratio is the edge the ray meets first. For example, a 100×40 box with d
        // (100, 10) gives tx 0.5 and ty 2, so it exits the right edge at (+50, +5).
        var t = Math.Min(tx, ty);
        return new Pt(box.MidX + dx * t, box.MidY + dy * t);
    }

    /// <summary>The pull handle a labelled shape's pointer is dragged from: a gap past the right edge
    /// at its middle, or for a counter that gap out from its circle towards the bottom right.</summary>
    public static Pt? PullHandle(Annotation a)
    {
        if (Anchor(a) is not { } box) return null;
        // The gap is 1.5 line widths, but at least 6.
        var gap = Math.Max(a.LineWidth * 1.5, 6);
        // Scaling by √½ on both axes puts the counter's handle at 45°, a distance of radius + gap
        // from the centre. For example, W 30 and gap 6 give about 14.85 each way.
        var diagonal = (box.W / 2 + gap) * Math.Sqrt(0.5);
        return a.Shape is Shape.Counter
            ? new Pt(box.MidX + diagonal, box.MidY + diagonal)
            : new Pt(box.Right + gap, box.MidY);
    }

    /// <summary>The pointer's line from its label to its tip; <c>null</c> without a pointer, without
    /// an anchor, or while the tip sits inside the label.</summary>
    public static (Pt From, Pt To)? Line(Annotation a)
    {
        // A tip inside the label leaves nothing to draw outside it.
        if (a.Pointer?.Tip is not { } tip || Anchor(a) is not { } box || box.Contains(tip)) return null;
        if (a.Shape is Shape.Counter) return (box.Center, tip);
        if (a.Shape is Shape.Text text && TextStyles.HasPlate(text.Style))
        {
            // Start just inside the plate's edge so the line meets the plate without a gap.
            var edge = ExitPoint(box, tip);
            var dx = edge.X - box.MidX;
            var dy = edge.Y - box.MidY;
            var length = Math.Sqrt(dx * dx + dy * dy);
            // A zero length only comes from a tip at a degenerate box's centre; it guards the
            // division below.
            if (length == 0) return (box.Center, tip);
            // The start is pulled back 3 towards the centre, never past it. For example, an edge
            // 50 out scales by 47/50.
            var scale = Math.Max(length - 3, 0) / length;
            return (new Pt(box.MidX + dx * scale, box.MidY + dy * scale), tip);
        }
        // Text without a plate starts at the box inset by -2, rather than at its edge.
        return (ExitPoint(box.Inset(-2, -2), tip), tip);
    }

    /// <summary>The outline of a speech-bubble tail from a label to <paramref name="tip"/>: for a
    /// counter a wedge off its circle closed through its centre, otherwise a triangle whose base
    /// sits inside the box.</summary>
    public static List<Pt> Tail(Annotation a, Box box, Pt tip)
    {
        var angle = Math.Atan2(tip.Y - box.MidY, tip.X - box.MidX);
        if (a.Shape is Shape.Counter)
        {
            var radius = box.W / 2;
            // The wedge spans 0.62 rad either side of the aim, about 71° of the circle.
            const double spread = 0.62;
            return
            [
                new Pt(box.MidX + radius * Math.Cos(angle - spread), box.MidY + radius * Math.Sin(angle - spread)),
                tip,
                new Pt(box.MidX + radius * Math.Cos(angle + spread), box.MidY + radius * Math.Sin(angle + spread)),
                box.Center,
            ];
        }
        var edge = ExitPoint(box, tip);
        var halfBase = box.H * 0.4;
        var inward = new Pt(box.MidX - edge.X, box.MidY - edge.Y);
        // The 1e-6 floors here and below keep the divisions finite when points coincide.
        var inwardLength = Math.Max(Math.Sqrt(inward.X * inward.X + inward.Y * inward.Y), 1e-6);
        // The base sinks in by at most 0.45 of the height and at most half the way to the centre,
        // so it stays inside the box. For example, H 40 with the edge 50 out gives a depth of 18.
        var depth = Math.Min(box.H * 0.45, inwardLength * 0.5);
        var root = new Pt(edge.X + inward.X / inwardLength * depth, edge.Y + inward.Y / inwardLength * depth);
        var dx = tip.X - root.X;
        var dy = tip.Y - root.Y;
        var length = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-6);
        // The normal is perpendicular to the root-to-tip line, so the base is 0.8 of the box
        // height wide and straddles the aim.
        var normal = new Pt(-dy / length * halfBase, dx / length * halfBase);
        return [new Pt(root.X + normal.X, root.Y + normal.Y), tip, new Pt(root.X - normal.X, root.Y - normal.Y)];
    }
}
