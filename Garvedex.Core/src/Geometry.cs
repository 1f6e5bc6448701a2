/*
 * Plain geometry with no framework types: Pt serves as both point and offset, and Box is an
 * axis-aligned rectangle kept as top-left corner plus size, from which its edges and centre
 * derive.
 */
namespace Garvedex.Core;

/// <summary>A point with no framework type behind it.</summary>
public readonly record struct Pt(double X, double Y)
{
    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    public double DistanceTo(Pt o) => System.Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
}

public readonly record struct Box(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    public double MidX => X + W / 2;
    public double MidY => Y + H / 2;
    public Pt Center => new(MidX, MidY);
    public bool IsEmpty => W <= 0 || H <= 0;

    public bool Contains(Pt p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;
    public Box Offset(double dx, double dy) => this with { X = X + dx, Y = Y + dy };
    /// <summary>
    /// Takes dx off each side, so a negative dx grows the box and a dx beyond half the width leaves
    /// it empty.
    /// </summary>
    public Box Inset(double dx, double dy) => new(X + dx, Y + dy, W - 2 * dx, H - 2 * dy);

    public static Box Around(Pt c, double r) => new(c.X - r, c.Y - r, 2 * r, 2 * r);
    /// <summary>
    /// Corners may come in any order: (5,1) and (2,4) give Box(2,1,3,3).
    /// </summary>
    public static Box FromPoints(Pt a, Pt b) => new(System.Math.Min(a.X, b.X), System.Math.Min(a.Y, b.Y),
        System.Math.Abs(a.X - b.X), System.Math.Abs(a.Y - b.Y));

    public Box Union(Box o)
    {
        var x = System.Math.Min(X, o.X); var y = System.Math.Min(Y, o.Y);
        return new(x, y, System.Math.Max(Right, o.Right) - x, System.Math.Max(Bottom, o.Bottom) - y);
    }

    public Box? Intersect(Box o)
    {
        var x = System.Math.Max(X, o.X); var y = System.Math.Max(Y, o.Y);
        var r = System.Math.Min(Right, o.Right); var b = System.Math.Min(Bottom, o.Bottom);
        // Touching or disjoint boxes, and NaN edges, give null rather than a zero-size box.
        return !(r > x) || !(b > y) ? null : new Box(x, y, r - x, b - y);
    }

    /// <summary>Snap to whole pixels, growing outward so the box stays covered.</summary>
    public Box Integral()
    {
        var x = System.Math.Floor(X); var y = System.Math.Floor(Y);
        // With X=1.5 and W=2, Right is 3.5, so x=1 and the width is ceil(3.5)-1=3.
        return new Box(x, y, System.Math.Ceiling(Right) - x, System.Math.Ceiling(Bottom) - y);
    }
}
