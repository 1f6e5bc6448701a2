using Garvedex.Core;

namespace Garvedex;

/// <summary>One drag on the crop screen.</summary>
/// <remarks>
/// <para>A pure state machine — a gesture and a pointer go in, the rectangle and the
/// gesture to continue with come out, and nothing here knows how the rectangle is drawn.</para>
/// <para>Coordinates and the rectangle are in whatever space you drive it in.</para>
/// </remarks>
internal abstract record CropGesture
{
    /// <summary>The gesture to start at <paramref name="p"/> over the current crop.</summary>
    /// <remarks>A handle under the point grabs that handle; a point inside the rectangle
    /// moves it; anywhere else draws a new one.</remarks>
    public static CropGesture Begin(Pt p, Box? crop, double tolerance)
    {
        if (crop is not { } c) return new New(p);

        // Handles are tried before the interior, so a grab near an edge resizes rather than moves.
        // The first handle within tolerance wins.
        foreach (var (h, hp) in Handles.RectHandles(c))
            if (hp.DistanceTo(p) <= tolerance) return new Handled(h, c);

        return c.Contains(p) ? new Move(p, c) : new New(p);
    }

    /// <summary>Stretch the drag from <paramref name="anchor"/> to <paramref name="p"/> out to the ratio.</summary>
    /// <remarks>Ratio is width over height: 2 is twice as wide as tall. The side that is
    /// longer for the ratio sets the size; the rectangle grows away from the anchor.</remarks>
    public static Box Keep(double? ratio, Pt anchor, Pt p)
    {
        var dx = p.X - anchor.X;
        var dy = p.Y - anchor.Y;
        if (ratio is > 0)
        {
            var w = Math.Abs(dx);
            var h = Math.Abs(dy);
            // The h == 0 test avoids dividing by zero. For example, with ratio 2, dx 100 and dy
            // -30, 100/30 > 2, so h becomes 50 and the box runs from the anchor to (+100, -50). A
            // null or non-positive ratio leaves the drag free.
            if (h == 0 || w / h > ratio) h = w / ratio.Value;
            else w = h * ratio.Value;
            dx = dx < 0 ? -w : w;
            dy = dy < 0 ? -h : h;
        }
        return Box.FromPoints(anchor, new Pt(anchor.X + dx, anchor.Y + dy));
    }

    /// <summary>Fit a kept-ratio rectangle back inside <paramref name="bounds"/>.</summary>
    /// <remarks>
    /// Shrinking it, never the aspect. The shrink runs <i>about the anchor</i> (clamped
    /// into the bounds), so the fitted rectangle keeps both its ratio and its anchor.
    /// </remarks>
    public static Box Fitted(Box r, Pt anchor, Box bounds)
    {
        var inBounds = new Pt(
            Math.Clamp(anchor.X, bounds.X, bounds.Right),
            Math.Clamp(anchor.Y, bounds.Y, bounds.Bottom));

        // Each edge that sticks out limits the shrink; the tightest one wins.
        var f = 1.0;
        // Only an edge that is both past the wall and beyond the clamped anchor counts, which
        // keeps each denominator positive. For example, anchor X 100, r.Right 300 and bounds.Right
        // 200 give f = 100/200 = 0.5.
        if (r.Right > bounds.Right && r.Right > inBounds.X)
            f = Math.Min(f, (bounds.Right - inBounds.X) / (r.Right - inBounds.X));
        if (r.X < bounds.X && r.X < inBounds.X)
            f = Math.Min(f, (inBounds.X - bounds.X) / (inBounds.X - r.X));
        if (r.Bottom > bounds.Bottom && r.Bottom > inBounds.Y)
            f = Math.Min(f, (bounds.Bottom - inBounds.Y) / (r.Bottom - inBounds.Y));
        if (r.Y < bounds.Y && r.Y < inBounds.Y)
            f = Math.Min(f, (inBounds.Y - bounds.Y) / (inBounds.Y - r.Y));
        f = Math.Max(f, 0);

        // Scaling runs about the clamped anchor, so every point moves toward it by the same
        // factor.
        var fitted = new Box(
            inBounds.X + (r.X - inBounds.X) * f,
            inBounds.Y + (r.Y - inBounds.Y) * f,
            r.W * f,
            r.H * f);

        // Float error at the walls can leave it a hair outside: trim it to the bounds.
        return fitted.Intersect(bounds) ?? fitted;
    }

    /// <summary>The corner or edge mid-point opposite <paramref name="h"/>.</summary>
    private static Pt Anchor(Box r, Handle h) => h switch
    {
        Handle.TopLeft => new Pt(r.Right, r.Bottom),
        Handle.TopRight => new Pt(r.X, r.Bottom),
        Handle.BottomLeft => new Pt(r.Right, r.Y),
        Handle.BottomRight => new Pt(r.X, r.Y),
        Handle.Top => new Pt(r.MidX, r.Bottom),
        Handle.Bottom => new Pt(r.MidX, r.Y),
        Handle.Left => new Pt(r.Right, r.MidY),
        Handle.Right => new Pt(r.X, r.MidY),
        _ => r.Center
    };

    /// <summary>Drag <paramref name="h"/> to <paramref name="p"/>, holding the aspect.</summary>
    /// <remarks>Corners and sides both: a corner stretches the rectangle to the ratio
    /// from its opposite corner, and a side sets the length across it while the other
    /// length follows the ratio, centred on the rectangle's middle line.</remarks>
    private static Box ResizeKeeping(Box r, Handle h, Pt p, double ratio) => h switch
    {
        Handle.TopLeft or Handle.TopRight or Handle.BottomRight or Handle.BottomLeft =>
            Keep(ratio, Anchor(r, h), p),
        Handle.Top or Handle.Bottom => Vertical(r, h, p, ratio),
        Handle.Right or Handle.Left => Horizontal(r, h, p, ratio),
        _ => r
    };

    /// <summary>Resize the rectangle's height to the drag, width following the ratio.</summary>
    private static Box Vertical(Box r, Handle h, Pt p, double ratio)
    {
        // The ratio is width over height, so the width follows the dragged height.
        var height = h == Handle.Top ? Math.Abs(r.Bottom - p.Y) : Math.Abs(p.Y - r.Y);
        var width = height * ratio;
        // Centring can push the sides past the bounds. Update passes the result through Fitted
        // afterwards.
        var x = r.MidX - width / 2;
        // Pinned to the edge that stays, or to the pointer once it has crossed that edge.
        var y = h == Handle.Top ? Math.Min(p.Y, r.Bottom) : Math.Min(p.Y, r.Y);
        return new Box(x, y, width, height);
    }

    /// <summary>Resize the rectangle's width to the drag, height following the ratio.</summary>
    private static Box Horizontal(Box r, Handle h, Pt p, double ratio)
    {
        var width = h == Handle.Left ? Math.Abs(r.Right - p.X) : Math.Abs(p.X - r.X);
        var height = width / ratio;
        var x = h == Handle.Left ? Math.Min(p.X, r.Right) : Math.Min(p.X, r.X);
        return new Box(x, r.MidY - height / 2, width, height);
    }

    /// <summary>The gesture's rectangle for a pointer at <paramref name="point"/>, and the gesture continued.</summary>
    /// <remarks>Clamped to <paramref name="bounds"/>: the point and the rectangle stay
    /// inside them. Pass the new gesture back next time.</remarks>
    public (CropGesture Next, Box Rect) Update(Pt point, Box bounds, double? ratio)
    {
        // The pointer is clamped first, so every rectangle and anchor built from it starts inside
        // the bounds.
        var p = new Pt(Math.Clamp(point.X, bounds.X, bounds.Right), Math.Clamp(point.Y, bounds.Y, bounds.Bottom));

        switch (this)
        {
            case New g:
                // A new drag keeps returning the same gesture, so the start corner never moves.
                var fresh = Keep(ratio, g.Start, p);
                // Fitted about the corner it was drawn from.
                return (this, ratio is not null
                    ? Fitted(fresh, g.Start, bounds)
                    : fresh.Intersect(bounds) ?? new Box(p.X, p.Y, 0, 0));

            case Handled g:
                // Each frame resizes from the original rectangle rather than the last result, so
                // small errors do not build up over a drag.
                return ratio is { } kept
                    ? (this, Fitted(ResizeKeeping(g.Original, g.Handle, p, kept), Anchor(g.Original, g.Handle), bounds))
                    : (this, Handles.Resize(g.Original, g.Handle, p, square: false).Intersect(bounds) ?? g.Original);

            case Move g:
                // The step is measured from the last clamped pointer. Once the pointer turns back,
                // the rectangle follows at once, even after being held at a wall.
                var moved = g.Rect.Offset(p.X - g.Last.X, p.Y - g.Last.Y);
                // Math.Clamp throws when min exceeds max. The Math.Max keeps the upper limit at or
                // above bounds.X even when the rectangle is wider than the bounds.
                moved = moved with { X = Math.Clamp(moved.X, bounds.X, Math.Max(bounds.Right - moved.W, bounds.X)) };
                moved = moved with { Y = Math.Clamp(moved.Y, bounds.Y, Math.Max(bounds.Bottom - moved.H, bounds.Y)) };
                return (new Move(p, moved), moved);

            default:
                // Any other gesture yields the whole bounds.
                return (this, bounds);
        }
    }

    /// <summary>Drawing a new rectangle: the corner where the drag began.</summary>
    public sealed record New(Pt Start) : CropGesture;

    /// <summary>Dragging one of the rectangle's handles: which, and the rectangle it started from.</summary>
    public sealed record Handled(Handle Handle, Box Original) : CropGesture;

    /// <summary>Dragging the rectangle by its middle: the last point it reached, and the rectangle then.</summary>
    public sealed record Move(Pt Last, Box Rect) : CropGesture;
}
