namespace Garvedex.Core;

/// <summary>What Shift does while drawing: angles snap, boxes turn square.</summary>
public static class Constraints
{
    /// <summary><paramref name="p"/> turned about <paramref name="anchor"/> to the nearest 45°,
    /// at the same distance.</summary>
    public static Pt SnapAngle(Pt anchor, Pt p)
    {
        var step = Math.PI / 4;
        var angle = Math.Round(Math.Atan2(p.Y - anchor.Y, p.X - anchor.X) / step) * step;
        var length = anchor.DistanceTo(p);
        return new Pt(anchor.X + Math.Cos(angle) * length, anchor.Y + Math.Sin(angle) * length);
    }

    /// <summary>The box from <paramref name="a"/> to <paramref name="b"/>; a square one, grown from
    /// <paramref name="a"/> toward <paramref name="b"/> by the longer side, when asked.</summary>
    public static Box Rect(Pt a, Pt b, bool square)
    {
        if (!square) return Box.FromPoints(a, b);
        var side = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        return Box.FromPoints(a, new Pt(a.X + (b.X < a.X ? -side : side), a.Y + (b.Y < a.Y ? -side : side)));
    }
}
