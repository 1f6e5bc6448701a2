using System.Runtime.InteropServices;
using Frame = Garvedex.Core.Frame;

namespace Garvedex;

public sealed partial class ScrollingSession
{
    // Grabs to wait for a still picture: few right after auto-scroll has moved the page and waited
    // for it, more when the page is left to settle on its own.
    const int FramesMoving = 2;
    const int FramesSettling = 5;

    // The Auto-scroll button: the loop scrolls after each frame from now on, until the end of the
    // page, a lost place, or a button.
    void StartAuto()
    {
        if (!_running || _auto) return;
        _auto = true;
        _quiet = 0;
        _lost = 0;
        if (_autoButton != null) _autoButton.IsEnabled = false;
        SetStatus(L.T("Scrolling…", "Прокручиваю…"));
    }
}

/// <summary>Photographs a scrolling capture's area.</summary>
public static class CaptureGrab
{
    /// <summary>
    /// Grabs the area up to <paramref name="frames"/> times, 16 ms apart, and returns the first
    /// grab that matches the one before it, or the last grab when the page never held still. Null
    /// when the screen could not be photographed.
    /// </summary>
    public static async Task<Frame?> GrabSettledAsync(Box area, int frames)
    {
        Frame? previous = null;
        FrameRows? previousRows = null;
        for (var i = 0; i < Math.Max(frames, 1); i++)
        {
            if (i > 0) await Task.Delay(16);
            Frame frame;
            try { frame = await ScreenCapture.RectAsync((int)area.X, (int)area.Y, (int)area.W, (int)area.H); }
            catch (InvalidOperationException e)
            {
                Log.Error("Scrolling capture: no picture", e);
                return null;
            }
            var rows = new FrameRows(frame);
            if (previousRows is not null && ScrollMatcher.IsStill(previousRows, rows)) return frame;
            previous = frame;
            previousRows = rows;
        }
        return previous;
    }
}

/// <summary>Scrolls the window under a scrolling capture's area with wheel input, without moving
/// the cursor.</summary>
public static class AutoScroll
{
    const int WM_MOUSEWHEEL = 0x020A, WheelDelta = 120;
    // Most programs move about 100 pixels for one notch of the wheel.
    const double PixelsPerNotch = 100;

    static nint _window;
    static Box _area;

    [DllImport("user32.dll")] static extern nint WindowFromPoint(Native.POINT p);
    [DllImport("user32.dll")] static extern bool PostMessage(nint hwnd, int message, nint wParam, nint lParam);

    static nint WindowUnder(Box area) =>
        WindowFromPoint(new Native.POINT { X = (int)area.MidX, Y = (int)area.MidY });

    /// <summary>Whether there is a window under the area for the wheel to move; false when what
    /// was there has gone.</summary>
    public static bool StepTo(Box area) => WindowUnder(area) != 0;

    /// <summary>One step begins: the wheel goes to the window under the area's middle.</summary>
    public static void Start(Box area)
    {
        _area = area;
        _window = WindowUnder(area);
    }

    /// <summary>Turns the wheel down by about <paramref name="pixels"/>, then gives the page a
    /// moment to draw.</summary>
    public static async Task PageDown(int pixels)
    {
        if (_window == 0) return;
        var delta = -(int)Math.Max(Math.Round(pixels / PixelsPerNotch * WheelDelta), 1);
        var wParam = (nint)(delta << 16);
        var lParam = (nint)(((int)_area.MidY << 16) | ((int)_area.MidX & 0xFFFF));
        PostMessage(_window, WM_MOUSEWHEEL, wParam, lParam);
        await Task.Delay(15);
    }
}
