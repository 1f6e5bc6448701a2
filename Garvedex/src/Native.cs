/*
 * Declares the Win32 structures, constants and entry points the program reaches through platform
 * invoke, and wraps one shell call in a helper. The structs use sequential layout so their fields
 * line up with the native ones. Callers fill the size fields and free the returned handles
 * themselves. Only Recycle builds its argument here, turning a list of paths into one shell
 * request that sends them to the Recycle Bin.
 */
using System.Runtime.InteropServices;

namespace Garvedex;

/// <summary>The Win32 calls the program makes: GDI, cursor, hooks, window styles, hotkeys, the
/// desktop's windows, DWM, the shell and the Recycle Bin.</summary>
public static class Native
{
    /// <summary>
    /// Edges are in pixels, and Right and Bottom lie just past the area, so Left 10 and Right 30
    /// give a Width of 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        /// <summary>
        /// biSize must hold the header's own size, which is 40 bytes here: nine ints and two
        /// shorts. A negative biHeight asks for a top-down bitmap whose first row is the top one.
        /// </summary>
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    /// <summary>
    /// cbSize has to be set to the struct's size before GetCursorInfo reads into it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO { public int cbSize, flags; public nint hCursor; public POINT ptScreenPos; }

    /// <summary>
    /// GetIconInfo creates the bitmaps it returns here, so the caller owns hbmMask and hbmColor and
    /// frees them with DeleteObject. hbmColor is zero for a monochrome cursor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO { public bool fIcon; public int xHotspot, yHotspot; public nint hbmMask, hbmColor; }

    /// <summary>
    /// cbSize must be set before GetMonitorInfo. The device name is a fixed block of 32 UTF-16
    /// characters in the native struct, marshalled to a string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public int dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    /// <summary>
    /// Native code keeps only a pointer to these delegates. Whoever passes one must hold a
    /// reference to it for as long as the hook or enumeration can call it, or the garbage collector
    /// may free it first.
    /// </summary>
    public delegate nint HookProc(int code, nint message, nint data);
    public delegate bool MonitorEnumProc(nint monitor, nint dc, ref RECT rect, nint data);
    public delegate bool EnumWindowsProc(nint hwnd, nint data);

    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000, WS_EX_LAYERED = 0x80000;
    public const int SW_HIDE = 0, SW_SHOW = 5;
    /// <summary>
    /// MOD_NOREPEAT stops a held hotkey from firing again through key repeat.
    /// </summary>
    public const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000;
    public const int WM_HOTKEY = 0x0312;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    public const uint SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_NOSIZE = 0x1;
    /// <summary>
    /// Leaves a window out of screen captures while it still shows on screen.
    /// </summary>
    public const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
    /// <summary>
    /// Extended frame bounds give a window's visible rectangle without its invisible resize border.
    /// </summary>
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9, DWMWA_CLOAKED = 14;
    public const uint GA_ROOTOWNER = 3;

    // GDI
    [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] public static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] public static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] public static extern bool BitBlt(nint dc, int x, int y, int w, int h, nint source, int sx, int sy, uint op);
    [DllImport("user32.dll")] public static extern bool PrintWindow(nint hwnd, nint dc, uint flags);

    // Cursor
    [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO info);
    [DllImport("user32.dll")] public static extern bool GetIconInfo(nint icon, out ICONINFO info);
    [DllImport("user32.dll")] public static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int w, int h, uint step, nint brush, uint flags);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);

    // Hooks
    [DllImport("user32.dll", SetLastError = true)] public static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    /// <summary>
    /// A null name returns the handle of the running executable.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);

    // Windows
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] public static extern int SetWindowLong(nint hwnd, int index, int value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint FindWindow(string? className, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint FindWindowEx(nint parent, nint after, string? className, string? title);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int command);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int w, int h, uint flags);
    [DllImport("user32.dll")] public static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    /// <summary>
    /// max counts the terminating null, so a buffer sized from GetWindowTextLength needs one more
    /// slot.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(nint hwnd, char[] text, int max);
    [DllImport("user32.dll")] public static extern int GetWindowTextLength(nint hwnd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(nint hwnd, out uint process);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, nint data);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] public static extern bool IsIconic(nint hwnd);

    // Hotkeys
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(nint hwnd, int id);

    // Displays
    [DllImport("user32.dll")] public static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc proc, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);
    [DllImport("user32.dll")] public static extern nint MonitorFromPoint(POINT p, uint flags);
    /// <summary>
    /// Returns an HRESULT, zero on success, and fills the DPI for both axes.
    /// </summary>
    [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    // DWM
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// size must match the out type: 16 bytes for a RECT, 4 for an int.
    /// </summary>
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);
    [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    // Shell
    [DllImport("shell32.dll")] public static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public nint hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        /// <summary>
        /// The shell sets this when the user cancels part of the operation.
        /// </summary>
        public bool fAnyOperationsAborted;
        public nint hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    /// <summary>Sends files and folders to the Recycle Bin, without asking; false when the shell
    /// refused or the user stopped it.</summary>
    public static bool Recycle(IEnumerable<string> paths)
    {
        const uint FO_DELETE = 3;
        // ALLOWUNDO turns the delete into a move to the Recycle Bin. The other flags hide the
        // progress window, the confirmation and any error dialog.
        const ushort FOF_SILENT = 0x4, FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_NOERRORUI = 0x400;
        // The list is double-null terminated: each path ends in a null, and one more ends the list.
        var from = string.Concat(paths.Select(p => p + '\0')) + '\0';
        // For the paths a and b, the list reads a, null, b, null, null. hwnd stays zero, so the
        // operation has no owner window.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE, pFrom = from,
            fFlags = FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI,
        };
        // A zero return alone can still hide a cancelled operation, so the abort flag is checked
        // as well.
        return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted;
    }
}
