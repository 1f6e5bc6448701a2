using Frame = Garvedex.Core.Frame;
using System.Runtime.InteropServices;
using static Garvedex.Native;

namespace Garvedex;

/// <summary>One monitor, in physical pixels of the virtual desktop.</summary>
public sealed class Display(nint handle, RECT bounds, RECT work, double scale)
{
    /// <summary>The monitor's handle, which a screen recording asks for its capture item.</summary>
    public nint Handle { get; } = handle;
    public RECT Bounds { get; } = bounds;
    public RECT Work { get; } = work;
    /// <summary>The effective DPI over 96: 1.5 on a display set to 150%.</summary>
    public double Scale { get; } = scale;
    public Box Box => new(Bounds.Left, Bounds.Top, Bounds.Width, Bounds.Height);
    public Box WorkBox => new(Work.Left, Work.Top, Work.Width, Work.Height);
}

/// <summary>A display as it looked when a selection began, frozen under the overlay.</summary>
public sealed record DisplaySnapshot(Display Display, Frame Frame, BitmapSource Image);

/// <summary>A top-level window that can be picked, its frame in physical pixels.</summary>
public sealed record WindowInfo(nint Handle, Box Frame, string App, string Title);

/// <summary>The displays, the windows on them, and placing the program's own windows in
/// physical pixels.</summary>
public static class Screens
{
    /// <summary>The foreground window's app and title, either of them "" when unknown.</summary>
    public static (string App, string Window) Foreground()
    {
        var hwnd = GetForegroundWindow();
        return hwnd == 0 ? ("", "") : (AppOf(hwnd), TitleOf(hwnd));
    }

    public static List<Display> All()
    {
        var displays = new List<Display>();
        EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref RECT _, nint _) =>
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                // MDT_EFFECTIVE_DPI; a display that won't say counts as 100%.
                var scale = GetDpiForMonitor(monitor, 0, out var dpi, out _) == 0 ? dpi / 96.0 : 1.0;
                displays.Add(new Display(monitor, info.rcMonitor, info.rcWork, scale));
            }
            return true;
        }, 0);
        return displays;
    }

    public static Display UnderCursor()
    {
        GetCursorPos(out var p);
        var monitor = MonitorFromPoint(p, MONITOR_DEFAULTTONEAREST);
        var all = All();
        return all.FirstOrDefault(d => d.Handle == monitor) ?? all[0];
    }

    /// <summary>Every display, the one under the cursor first.</summary>
    public static List<Display> CursorFirst()
    {
        var first = UnderCursor();
        return [.. All().OrderBy(d => d.Handle == first.Handle ? 0 : 1)];
    }

    public static Pt Cursor()
    {
        GetCursorPos(out var p);
        return new Pt(p.X, p.Y);
    }

    /// <summary>Visible top-level windows, top of the Z-order first, without cloaked or minimised
    /// ones or the program's own.</summary>
    public static List<WindowInfo> Windows()
    {
        var own = (uint)Environment.ProcessId;
        var windows = new List<WindowInfo>();
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var process);
            if (process == own || !IsWindowVisible(hwnd) || IsIconic(hwnd)) return true;
            if (DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0) return true;
            var frame = FrameOf(hwnd);
            if (!frame.IsEmpty) windows.Add(new WindowInfo(hwnd, frame, AppOf(hwnd), TitleOf(hwnd)));
            return true;
        }, 0);
        return windows;
    }

    /// <summary>The window's frame as DWM draws it, without the invisible resize borders; empty
    /// when it can't be read.</summary>
    public static Box FrameOf(nint hwnd) =>
        DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT r, Marshal.SizeOf<RECT>()) == 0
            ? new Box(r.Left, r.Top, r.Width, r.Height)
            : default;

    /// <summary>Puts the window's top-left where <paramref name="where"/> says, in physical
    /// pixels, asked again whenever its size settles or changes until it is first shown laid out;
    /// from then on it stays where the user puts it.</summary>
    public static void PlaceOn(Window window, Func<(double Left, double Top)> where)
    {
        void Put()
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == 0) return;
            var (x, y) = where();
            SetWindowPos(hwnd, 0, (int)Math.Round(x), (int)Math.Round(y), 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
        }
        void Resized(object sender, SizeChangedEventArgs e) => Put();
        window.SourceInitialized += (_, _) => Put();
        window.SizeChanged += Resized;
        window.ContentRendered += (_, _) => window.SizeChanged -= Resized;
        Put();
    }

    /// <summary>Puts the window exactly over <paramref name="rect"/>, in physical pixels.</summary>
    public static void Place(Window window, RECT rect)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == 0) { window.SourceInitialized += (_, _) => Place(window, rect); return; }
        SetWindowPos(hwnd, 0, rect.Left, rect.Top, rect.Width, rect.Height, SWP_NOZORDER | SWP_NOACTIVATE);
    }

    public static void MoveTo(Window window, double x, double y)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd != 0) SetWindowPos(hwnd, 0, (int)Math.Round(x), (int)Math.Round(y), 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    /// <summary>Keeps the window out of Alt+Tab and, when asked, from taking the focus.</summary>
    public static void MakeFloating(Window window, bool avoidFocus = false)
    {
        var hwnd = new WindowInteropHelper(window).EnsureHandle();
        var style = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW;
        SetWindowLong(hwnd, GWL_EXSTYLE, avoidFocus ? style | WS_EX_NOACTIVATE : style);
    }

    /// <summary>Leaves the window out of screenshots and recordings, its own included.</summary>
    public static void ExcludeFromCapture(Window window) =>
        SetWindowDisplayAffinity(new WindowInteropHelper(window).EnsureHandle(), WDA_EXCLUDEFROMCAPTURE);

    public static void LogPlace(string name, Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        Log.Info($"{name} at {FrameOf(hwnd)}, {window.ActualWidth}x{window.ActualHeight} DIP");
    }

    static string TitleOf(nint hwnd)
    {
        var text = new char[GetWindowTextLength(hwnd) + 1];
        var length = GetWindowText(hwnd, text, text.Length);
        return new string(text, 0, Math.Max(length, 0));
    }

    static string AppOf(nint hwnd)
    {
        GetWindowThreadProcessId(hwnd, out var id);
        try
        {
            using var process = Process.GetProcessById((int)id);
            var file = process.MainModule?.FileVersionInfo;
            return string.IsNullOrWhiteSpace(file?.FileDescription) ? process.ProcessName : file.FileDescription;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return "";
        }
    }
}
