/*
 * One borderless, topmost window per display shows that display's snapshot surface and forwards
 * all mouse and key input to the shared controller, which holds every piece of selection state.
 * Mouse positions are turned into screen points first, so the controller works in one global
 * coordinate space across displays. The controller later calls TakeFocus on a single window to
 * receive keys, and Redraw to repaint.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Garvedex.Core;

namespace Garvedex;

sealed class OverlayWindow : Window
{
    readonly OverlayController _controller;
    readonly OverlaySurface _surface;
    public DisplaySnapshot Snapshot { get; }

    public OverlayWindow(OverlayController controller, DisplaySnapshot snapshot)
    {
        _controller = controller;
        Snapshot = snapshot;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // Showing does not activate, so windows appearing on every display do not fight for focus.
        ShowActivated = false;
        Background = Brushes.Black;
        Cursor = Cursors.Cross;
        _surface = new OverlaySurface(controller, snapshot);
        Content = _surface;
        SourceInitialized += (_, _) =>
        {
            Screens.MakeFloating(this, false);
            Screens.Place(this, snapshot.Display.Bounds);
        };
        Loaded += (_, _) => Screens.Place(this, snapshot.Display.Bounds);
        MouseDown += (_, e) =>
        {
            // Capture keeps move and release events coming here while a drag crosses onto another
            // display.
            CaptureMouse();
            controller.MouseDown(ToScreen(e), e.ChangedButton == MouseButton.Right);
        };
        MouseMove += (_, e) =>
            controller.MouseMove(ToScreen(e), (Keyboard.Modifiers & ModifierKeys.Shift) != 0, (Keyboard.Modifiers & ModifierKeys.Alt) != 0);
        MouseUp += (_, e) =>
        {
            ReleaseMouseCapture();
            // Only a left release ends a drag, because a right press already cancels in MouseDown.
            if (e.ChangedButton == MouseButton.Left) controller.MouseUp(ToScreen(e));
        };
        PreviewKeyDown += (_, e) => controller.KeyDown(e);
        PreviewKeyUp += (_, e) => controller.KeyUp(e);
    }

    /// <summary>
    /// PointToScreen yields device pixels, matching the physical pixels the controller uses.
    /// </summary>
    Pt ToScreen(MouseEventArgs e) { var p = PointToScreen(e.GetPosition(this)); return new(p.X, p.Y); }

    public void TakeFocus()
    {
        Activate();
        Focus();
        Keyboard.Focus(this);
    }

    public void Redraw() => _surface.InvalidateVisual();
}
