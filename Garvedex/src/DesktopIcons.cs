namespace Garvedex;

/// <summary>The desktop icons' host — the SysListView32 window.</summary>
/// <remarks>To hide the icons we hide that window, and no more: the wallpaper and the
/// taskbar are other windows, and they stay dressed. The icons' host sits under Progman
/// or under one of the WorkerW windows, so we look in both before giving up.</remarks>
public static class DesktopIcons
{
    private static nint ListView()
    {
        var holder = Native.FindWindowEx(Native.FindWindow("Progman", null), nint.Zero, "SHELLDLL_DefView", null);
        if (holder == nint.Zero)
        {
            // Walks the top-level WorkerW windows in order. It stops at the first one holding
            // SHELLDLL_DefView, or when FindWindowEx runs out and returns zero.
            for (var worker = nint.Zero; holder == nint.Zero && (worker = Native.FindWindowEx(nint.Zero, worker, "WorkerW", null)) != nint.Zero;)
                holder = Native.FindWindowEx(worker, nint.Zero, "SHELLDLL_DefView", null);
        }
        // Zero means no host was found. Callers treat that as "nothing to act on".
        return holder == nint.Zero
            ? nint.Zero
            : Native.FindWindowEx(holder, nint.Zero, "SysListView32", null);
    }

    public static bool AreHidden
    {
        // With no list view found, the icons count as shown.
        get { var w = ListView(); return w != nint.Zero && !Native.IsWindowVisible(w); }
    }

    public static void SetHidden(bool hidden)
    {
        var list = ListView();
        // With no list view found, this does nothing.
        if (list != nint.Zero)
            Native.ShowWindow(list, hidden ? Native.SW_HIDE : Native.SW_SHOW);
    }
}
