using System.Windows.Input;
using Garvedex.Core;

namespace Garvedex;

/// <summary>
/// The result of the overlay — it is not just an area, but what the user has chosen:
/// a region of screen (Area) or a specific window (Picked). Callers tell them apart
/// with type patterns.
/// </summary>
public abstract record OverlayResult
{
    /// <summary>Selected rectangular area (physical pixels).</summary>
    public sealed record Area(Box Rect, DisplaySnapshot Snapshot) : OverlayResult;

    /// <summary>Specific window is selected.</summary>
    public sealed record Picked(WindowInfo Window) : OverlayResult;

    /// <summary>Selection cancelled.</summary>
    public sealed record Cancelled : OverlayResult;
}

/// <summary>
/// Frame selection controller (in physical pixels).
/// Modes: Area — "rubber band"; Window — windows are highlighted, click selects one.
/// Space while dragging moves the selection, otherwise switches mode; A — proportions; Tab — next display;
/// Shift — 1:1; Alt from center; arrow keys — move the cursor (with Shift - 10 px); Enter — full screen; Esc — cancel.
/// </summary>
public sealed class OverlayController
{
    // Fixed proportions; A cycles Free → 1:1 → 4:3 → 3:2 → 16:9 → 5:4 → 4:5 → 3:4 → 9:16, then again to free. Shift always gives 1:1.
    static readonly (double, double)?[] Aspects =
        [null, (1, 1), (4, 3), (3, 2), (16, 9), (5, 4), (4, 5), (3, 4), (9, 16)];
    readonly List<WindowInfo> _pickable;
    int _aspect;

    public OverlayMode Mode { get; private set; }
    public Box? Selection => _selection;
    public WindowInfo? Hovered { get; private set; }
    public Pt Cursor { get; private set; }
    public bool ShowCrosshair => _settings.ShowCrosshair;
    public bool ShowMagnifier => _settings.ShowMagnifier;

    readonly List<OverlayWindow> _windows = new();
    readonly TaskCompletionSource<OverlayResult> _done = new();
    readonly Garvedex.Core.Settings _settings = AppSettings.Current;

    // Drag
    Pt? _start;
    Pt _last;
    bool _moving;
    Box? _selection;
    int _displayIndex;
    bool _finished;

    public OverlayController(List<DisplaySnapshot> snapshots, List<WindowInfo> windows, OverlayMode mode)
    {
        _pickable = windows;
        Mode = mode;
        foreach (var snapshot in snapshots) _windows.Add(new OverlayWindow(this, snapshot));
    }

    /// <summary>Shows on all displays and returns the chosen region/window, or Cancelled.</summary>
    public Task<OverlayResult> Run()
    {
        // Cursor is read before showing so that focus and the first hover match where the pointer
        // already is.
        Cursor = Screens.Cursor();
        foreach (var w in _windows) w.Show();
        (_windows.FirstOrDefault(w => w.Snapshot.Display.Box.Contains(Cursor)) ?? _windows[0]).TakeFocus();
        UpdateHover();
        Redraw();
        return _done.Task;
    }

    void Redraw() { foreach (var w in _windows) w.Redraw(); }

    void UpdateHover()
    {
        // The first listed window containing the pointer wins, so list order decides between
        // overlapping windows. Outside Window mode nothing is hovered.
        Hovered = Mode == OverlayMode.Window ? _pickable.FirstOrDefault(w => w.Frame.Contains(Cursor)) : null;
    }

    DisplaySnapshot? SnapshotAt(Pt p) => _windows.Select(w => w.Snapshot).FirstOrDefault(s => s.Display.Box.Contains(p));

    public void MouseDown(Pt p, bool isRight)
    {
        // Right button cancels at any time, even mid-drag.
        if (isRight) { Finish(new OverlayResult.Cancelled()); return; }
        Cursor = p;
        if (Mode == OverlayMode.Window)
        {
            UpdateHover();
            // A click where no window is hovered does nothing and keeps the overlay open.
            if (Hovered is { } w) Finish(new OverlayResult.Picked(w));
            return;
        }
        _start = p;
        _selection = null;
        Redraw();
    }

    public void MouseMove(Pt p, bool shift, bool alt)
    {
        // Delta must be taken from the previous Cursor before it is overwritten.
        var delta = new Pt(p.X - Cursor.X, p.Y - Cursor.Y);
        Cursor = p;
        if (_start is { } start)
        {
            if (_moving && _selection is { } cur)
            {
                // Hold Space: drag the whole frame, keeping its size.
                _selection = cur.Offset(delta.X, delta.Y);
                // The anchor moves with the frame, so after Space is released, reshaping continues
                // from the shifted corner.
                _start = new Pt(start.X + delta.X, start.Y + delta.Y);
            }
            else _selection = Shaped(start, p, shift, alt);
        }
        _last = p;
        UpdateHover();
        Redraw();
    }

    Box Shaped(Pt start, Pt p, bool shift, bool alt)
    {
        double dx = p.X - start.X, dy = p.Y - start.Y;
        var aspect = shift ? ((double, double)?)(1, 1) : Aspects[_aspect];
        // The guard keeps ay from being zero in the division and Sign from collapsing a side to
        // zero.
        if (aspect is (double rw, double rh) && dx != 0 && dy != 0)
        {
            var r = rw / rh;
            double ax = Math.Abs(dx), ay = Math.Abs(dy);
            // The shorter side is stretched to the ratio. E.g. 4:3 with dx=100, dy=50: 100/50 = 2
            // > 1.33, so ay = 100/1.33 = 75, giving 100×75.
            if (ax / ay > r) ay = ax / r; else ax = ay * r;
            dx = Math.Sign(dx) * ax; dy = Math.Sign(dy) * ay;
        }
        // With Alt, start is the centre, so each extent is doubled.
        if (alt)
            return new Box(start.X - Math.Abs(dx), start.Y - Math.Abs(dy), Math.Abs(dx) * 2, Math.Abs(dy) * 2);
        return Box.FromPoints(start, new Pt(start.X + dx, start.Y + dy));
    }

    public void MouseUp(Pt p)
    {
        if (_start is null) return;
        _start = null;
        _moving = false;
        // Anything under 3 px on either side counts as a click and is discarded.
        if (_selection is { } s && s.W >= 3 && s.H >= 3)
            FinishArea(s);
        else { _selection = null; Redraw(); }
    }

    void FinishArea(Box s)
    {
        // Rounded before clipping, so the result is whole pixels.
        var whole = s.Integral();
        // The display with the largest share of the frame area is the "owner"; it yields the final frame.
        var snap = _windows.Select(w => w.Snapshot)
            .OrderByDescending(x => x.Display.Box.Intersect(whole) is { } o ? o.W * o.H : 0)
            .First();
        // Clipped to the owning display. With no overlap at all, the result is Cancelled.
        if (snap.Display.Box.Intersect(whole) is { } b)
            Finish(new OverlayResult.Area(b, snap));
        else
            Finish(new OverlayResult.Cancelled());
    }

    public void KeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Finish(new OverlayResult.Cancelled());
                break;
            case Key.Enter:
                // Enter finishes the current frame even mid-drag. Without one it takes the whole
                // display under the pointer, or does nothing.
                if (_selection is { } s) FinishArea(s);
                else if (SnapshotAt(Cursor) is { } snap) Finish(new OverlayResult.Area(snap.Display.Box, snap));
                break;
            case Key.Space:
                if (_start is not null) _moving = true;
                else if (!e.IsRepeat) { Mode = Mode == OverlayMode.Area ? OverlayMode.Window : OverlayMode.Area; UpdateHover(); Redraw(); }
                break;
            case Key.A:
                if (Mode == OverlayMode.Area && !e.IsRepeat)
                {
                    _aspect = (_aspect + 1) % Aspects.Length;
                    Toast.Show(Aspects[_aspect] is (double rw, double rh) ? $"{rw:0}:{rh:0}" : L.T("Free proportions", "Свободные пропорции"));
                    Redraw();
                }
                break;
            case Key.Tab:
                if (_start is null && !e.IsRepeat) NextDisplay();
                break;
            // Arrow keys nudge the cursor; Shift makes the step 10 px.
            case Key.Left or Key.Up or Key.Right or Key.Down:
            {
                // Only the system pointer moves here. Cursor and the selection follow through the
                // next MouseMove.
                int step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 10 : 1;
                double dx = e.Key == Key.Left ? -step : e.Key == Key.Right ? step : 0;
                double dy = e.Key == Key.Up ? -step : e.Key == Key.Down ? step : 0;
                Native.SetCursorPos((int)(Cursor.X + dx), (int)(Cursor.Y + dy));
                break;
            }
        }
        // Every key is marked handled, so Tab, arrows and Enter never reach WPF's own handling.
        e.Handled = true;
    }

    public void KeyUp(KeyEventArgs e)
    {
        if (e.Key == Key.Space) _moving = false;
    }

    void NextDisplay()
    {
        if (_windows.Count < 2) return;
        // The index starts at 0, so the first Tab goes to the second display whatever had focus.
        _displayIndex = (_displayIndex + 1) % _windows.Count;
        var w = _windows[_displayIndex];
        var b = w.Snapshot.Display.Box;
        Native.SetCursorPos((int)b.MidX, (int)b.MidY);
        w.TakeFocus();
    }

    void Finish(OverlayResult result)
    {
        // Only the first result counts. Later input, e.g. events raised while the windows close,
        // is ignored.
        if (_finished) return;
        _finished = true;
        foreach (var w in _windows) w.Close();
        _done.TrySetResult(result);
    }
}
