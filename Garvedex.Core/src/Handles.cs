using System.Collections.Generic;

namespace Garvedex.Core;

/// <summary>Move / resize a single annotation by one of its handles, and the handles to show for
/// one.</summary>
public static class Handles
{
    /// <summary>The handles a selected annotation offers, with their on-picture positions.</summary>
    public static List<(Handle Handle, Pt At)> For(Annotation a)
    {
        // Each case lists the handles that Apply below knows how to act on for that shape.
        switch (a.Shape)
        {
            // The control handle sits on the curve's midpoint, not at the control point itself;
            // Move's Control case inverts this, so the curve keeps passing under the cursor.
            case Shape.Arrow(var from, var to, var control):
                return
                [
                    (Handle.Start, from),
                    (Handle.End, to),
                    (Handle.Control, ShapePaths.CurvePoint(from, to, control, 0.5)),
                ];
            case Shape.Line(var from, var to):
                return [(Handle.Start, from), (Handle.End, to)];
            case Shape.Rectangle(var rect, _): return RectHandles(rect);
            case Shape.Ellipse(var rect): return RectHandles(rect);
            case Shape.Redact(var rect, _): return RectHandles(rect);
            case Shape.Spotlight(var rect): return RectHandles(rect);
            case Shape.Counter or Shape.Text:
                // A label with no pointer yet offers its pull handle; once it has one, the tip. No
                // anchor means no handle.
                return (a.Pointer is null ? LabelPointer.PullHandle(a) : a.Pointer.Tip) is { } at
                    ? [(Handle.End, at)]
                    : [];
            case Shape.Magnifier(var source, var lens):
                // Only the source's corners are offered, because Handle.Right on a magnifier
                // always means the lens in Apply.
                var handles = RectHandles(source)
                    .Where(h => h.Handle is Handle.TopLeft or Handle.TopRight or Handle.BottomRight or Handle.BottomLeft)
                    .ToList();
                // The lens's one handle is its right-hand middle; Apply reads it as a radius drag.
                handles.Add((Handle.Right, new Pt(lens.Right, lens.MidY)));
                return handles;
            default: return [];
        }
    }

    /// <summary>What the selected annotation looks like after one handle has been dragged to
    /// <paramref name="p"/>. <paramref name="square"/> keeps a rectangle's proportions, or snaps
    /// an arrow's handle to eighths of the circle.</summary>
    public static Annotation Apply(Handle h, Pt p, Annotation a, bool square)
    {
        switch (a.Shape)
        {
            case Shape.Arrow(var from, var to, var control):
                var (f, t, c) = Move(from, to, control, h, p, square);
                return a with { Shape = new Shape.Arrow(f, t, c) };
            case Shape.Line(var from, var to):
                var (f2, t2, _) = Move(from, to, null, h, p, square);
                return a with { Shape = new Shape.Line(f2, t2) };
            case Shape.Rectangle rectangle: return a with { Shape = rectangle with { Rect = Resize(rectangle.Rect, h, p, square) } };
            case Shape.Ellipse ellipse: return a with { Shape = ellipse with { Rect = Resize(ellipse.Rect, h, p, square) } };
            case Shape.Redact redact: return a with { Shape = redact with { Rect = Resize(redact.Rect, h, p, square) } };
            case Shape.Spotlight spotlight: return a with { Shape = spotlight with { Rect = Resize(spotlight.Rect, h, p, square) } };
            case Shape.Counter or Shape.Text:
                // Every handle but End leaves a label as it is. A first pull makes an arrow
                // pointer; later drags keep the kind already chosen.
                return h == Handle.End ? a with { Pointer = new Pointer(p, a.Pointer?.Kind ?? PointerKind.Arrow) } : a;
            case Shape.Magnifier magnifier:
                var lens = magnifier.Lens;
                var source = magnifier.Source;
                if (h == Handle.Right) // the lens is a circle
                {
                    // The radius never drops below half the source's width. For example, source W
                    // 40 dragged to 10 from the centre gives radius 20.
                    var radius = Math.Max(p.DistanceTo(lens.Center), source.W / 2);
                    return a with { Shape = magnifier with { Lens = Box.Around(lens.Center, radius) } };
                }
                // Any corner resizes the source evenly about its centre, by the larger of the two
                // offsets and at least 4. For example, an offset of (10, -25) gives 25.
                var side = Math.Max(Math.Max(Math.Abs(p.X - source.MidX), Math.Abs(p.Y - source.MidY)), 4);
                return a with { Shape = magnifier with { Source = Box.Around(source.Center, side) } };
            default: return a;
        }
    }

    /// <summary>
    /// When snapping, the angle pivots on the endpoint that isn't being dragged. A line passes a
    /// null control through untouched.
    /// </summary>
    private static (Pt From, Pt To, Pt? Control) Move(Pt from, Pt to, Pt? control, Handle h, Pt p, bool snap) => h switch
    {
        Handle.Start => (snap ? Constraints.SnapAngle(to, p) : p, to, control),
        Handle.End => (from, snap ? Constraints.SnapAngle(from, p) : p, control),
        // What sits on the curve should follow where it's dragged: hold the middle of the curve
        // still and move the control point so the curve passes through the cursor.
        Handle.Control => (from, to, new Pt(2 * p.X - (from.X + to.X) / 2, 2 * p.Y - (from.Y + to.Y) / 2)),
        _ => (from, to, control),
    };

    /// <summary>The eight handles of a selection rectangle, clockwise from its top-left.</summary>
    public static List<(Handle Handle, Pt At)> RectHandles(Box r) =>
    [
        (Handle.TopLeft, new Pt(r.X, r.Y)), (Handle.Top, new Pt(r.MidX, r.Y)),
        (Handle.TopRight, new Pt(r.Right, r.Y)), (Handle.Right, new Pt(r.Right, r.MidY)),
        (Handle.BottomRight, new Pt(r.Right, r.Bottom)), (Handle.Bottom, new Pt(r.MidX, r.Bottom)),
        (Handle.BottomLeft, new Pt(r.X, r.Bottom)), (Handle.Left, new Pt(r.X, r.MidY)),
    ];

    /// <summary>Resize a rectangle by dragging one handle to <paramref name="p"/>; dragging past the
    /// opposite edge mirrors it.</summary>
    public static Box Resize(Box r, Handle h, Pt p, bool square) => h switch
    {
        Handle.TopLeft => Constraints.Rect(new Pt(r.Right, r.Bottom), p, square),
        Handle.TopRight => Constraints.Rect(new Pt(r.X, r.Bottom), p, square),
        Handle.BottomLeft => Constraints.Rect(new Pt(r.Right, r.Y), p, square),
        Handle.BottomRight => Constraints.Rect(new Pt(r.X, r.Y), p, square),
        Handle.Top => new Box(r.X, Math.Min(p.Y, r.Bottom), r.W, Math.Abs(r.Bottom - p.Y)),
        Handle.Bottom => new Box(r.X, Math.Min(p.Y, r.Y), r.W, Math.Abs(p.Y - r.Y)),
        Handle.Left => new Box(Math.Min(p.X, r.Right), r.Y, Math.Abs(r.Right - p.X), r.H),
        Handle.Right => new Box(Math.Min(p.X, r.X), r.Y, Math.Abs(p.X - r.X), r.H),
        _ => r,
    };
}
