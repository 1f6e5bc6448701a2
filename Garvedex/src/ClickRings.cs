using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Native = Garvedex.Native;
using Screens = Garvedex.Screens;

namespace Garvedex;

// A short ring where the mouse is clicked, left or right, growing out of sight as it fades.
public sealed class ClickRings : IDisposable
{
	const int WH_MOUSE_LL = 14, WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204;
	/// <summary>
	/// The delegate is held in a field so it isn't collected while the native hook still calls it.
	/// </summary>
	readonly Native.HookProc _proc; readonly nint _hook;

	ClickRings()
	{
		_proc = OnMouse;
		// Thread 0 makes the hook see clicks anywhere on the desktop.
		_hook = Native.SetWindowsHookEx(WH_MOUSE_LL, _proc, Native.GetModuleHandle(null), 0);
		if (_hook == 0) Log.Error("The click hook was refused");
	}

	/// <summary>
	/// Returns an instance even when the hook was refused. Dispose then skips the unhook.
	/// </summary>
	public static ClickRings? Start() => new();

	nint OnMouse(int code, nint message, nint data)
	{
		if (code >= 0 && (message == WM_LBUTTONDOWN || message == WM_RBUTTONDOWN)) // the data is an MSLLHOOKSTRUCT, which starts with the point
		{
			var at = Marshal.PtrToStructure<Native.POINT>(data);
			// Queued rather than drawn here, so the hook returns quickly and clicks aren't held
			// up.
			Application.Current.Dispatcher.BeginInvoke(() => Ring(at.X, at.Y));
		}
		// Every message is passed on, so clicks are only observed, never swallowed.
		return Native.CallNextHookEx(_hook, code, message, data);
	}

	// A small topmost window around the click, with the ring fading out.
	static void Ring(int x, int y)
	{
		var ring = new System.Windows.Shapes.Ellipse { Stroke = new SolidColorBrush(Color.FromArgb(220, 255, 170, 0)), StrokeThickness = 3 };
		var window = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, Content = ring, Left = -10000, Top = -10000, Width = 1, Height = 1 }; // parks for a moment before being placed, so it doesn't flash at the screen's top-left corner
		window.SourceInitialized += (_, _) => // once the window has a handle, before it's shown
		{
			Screens.MakeFloating(window, true);
			var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
			Native.SetWindowLong(handle, Native.GWL_EXSTYLE, Native.GetWindowLong(handle, Native.GWL_EXSTYLE) | Native.WS_EX_TRANSPARENT); // clicks pass through
		};
		window.Show();
		// A 56×56 box centred on the click, 28 pixels to each side.
		Screens.Place(window, new() { Left = x - 28, Top = y - 28, Right = x + 28, Bottom = y + 28 });
		var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(450));
		// Closing at the end of the fade keeps finished rings from piling up.
		fade.Completed += (_, _) => window.Close();
		ring.BeginAnimation(UIElement.OpacityProperty, fade);
	}

	public void Dispose() { if (_hook != 0) Native.UnhookWindowsHookEx(_hook); }
}
