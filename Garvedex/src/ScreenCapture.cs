using Frame = Garvedex.Core.Frame;
using System.Runtime.InteropServices;
using Garvedex.Core;
using static Garvedex.Native;

namespace Garvedex;

// Still pictures cropped out of what's on screen right now, for one-shot uses rather than for a recording.
public static class ScreenCapture
{
	// From the desktop's screen, whatever's on top of it at that spot; the cursor is drawn in when asked for.
	public static Frame Rect(int x, int y, int w, int h, bool showCursor = false)
	{
		var screen = GetDC(0);
		try
		{
			return Into(screen, w, h, dc =>
			{
				BitBlt(dc, 0, 0, w, h, screen, x, y, 0x40CC0020 /* SRCCOPY | CAPTUREBLT */);
				// The cursor is offset by the capture's origin, so it lands where it is on screen.
				if (showCursor) DrawCursor(dc, x, y);
			});
		}
		finally { ReleaseDC(0, screen); }
	}

	// A whole display.
	public static Frame Display(Display d, bool showCursor) => Rect(d.Bounds.Left, d.Bounds.Top, d.Bounds.Width, d.Bounds.Height, showCursor);

	// From the window's own picture of itself rather than off the screen, so a window something else is partly in front of comes out whole. Null when there is nothing to take.
	public static Frame? Window(IntPtr hwnd)
	{
		var space = Screens.FrameOf(hwnd);
		// Null when the window's rectangle can't be read or the app has no frame for it.
		if (!GetWindowRect(hwnd, out var r) || space.IsEmpty) return null;
		int w = r.Width, h = r.Height;
		if (w <= 0 || h <= 0) return null;
		// The flag asks for everything the window draws, including content the default leaves out.
		var screen = GetDC(0);
		try
		{
			var ok = false;
			var frame = Into(screen, w, h, dc => ok = PrintWindow(hwnd, dc, 2 /* PW_RENDERFULLCONTENT */)); // some programs refuse
			if (!ok) return null;
			// Back to where and how big the app's frame says, so the shadow around it and what's under it at a corner don't ride along.
			var x = Math.Clamp((int)space.X - r.Left, 0, w - 1);
			var y = Math.Clamp((int)space.Y - r.Top, 0, h - 1);
			return Images.Crop(frame, x, y, Math.Min((int)space.W, w - x), Math.Min((int)space.H, h - y));
		}
		finally { ReleaseDC(0, screen); }
	}

	[DllImport("user32.dll")] static extern bool GetWindowRect(nint hwnd, out RECT rect);

	// Drawn into a top-down 32-bit picture of its own, then read back with every pixel made opaque.
	static Frame Into(nint reference, int w, int h, Action<nint> draw)
	{
		var mem = CreateCompatibleDC(reference);
		// A negative height makes the rows top-down, so the first row in memory is the top of the
		// picture.
		var info = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
		var bitmap = CreateDIBSection(mem, ref info, 0, out var bits, 0, 0);
		if (bitmap == 0) { DeleteDC(mem); throw new InvalidOperationException("No bitmap for the capture"); } // rather than drawing into where the picture would have gone if there were one
		var previous = SelectObject(mem, bitmap);
		try
		{
			draw(mem);
			// 4 bytes per pixel. Example: 1920×1080 = 8,294,400 bytes.
			var px = new byte[w * h * 4];
			Marshal.Copy(bits, px, 0, px.Length);
			for (var i = 3; i < px.Length; i += 4) px[i] = 255; // GDI leaves the alpha byte empty
			return new(w, h, px);
		}
		finally { SelectObject(mem, previous); DeleteObject(bitmap); DeleteDC(mem); }
	}

	static void DrawCursor(nint dc, int originX, int originY)
	{
		var info = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
		if (!GetCursorInfo(ref info) || (info.flags & 1 /* CURSOR_SHOWING */) == 0 || !GetIconInfo(info.hCursor, out var shape)) return;
		// Subtracting the hotspot puts the cursor's tip, not its corner, at the pointer.
		DrawIconEx(dc, info.ptScreenPos.X - shape.xHotspot - originX, info.ptScreenPos.Y - shape.yHotspot - originY, info.hCursor, 0, 0, 0, 0, 3 /* DI_NORMAL */);
		// GetIconInfo hands back bitmaps that the caller has to delete.
		if (shape.hbmMask != 0) DeleteObject(shape.hbmMask);
		if (shape.hbmColor != 0) DeleteObject(shape.hbmColor);
	}

	// The same off the thread the interface runs on.
	public static Task<Frame> RectAsync(int x, int y, int w, int h, bool cursor = false) => Task.Run(() => Rect(x, y, w, h, cursor));
}
