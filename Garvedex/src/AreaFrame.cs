using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Garvedex;

// The thin line around the captured area, drawn outside of it so that it never ends up in the
// photo. WS_EX_TRANSPARENT lets the clicks behind pass through, and the capture is told to skip
// the window entirely.
public static class AreaFrame
{
    const double FrameWidth = 2;

    public static Window Show(Box rect, Display display)
    {
        double s = display.Scale;
        var screen = display.Box;
        // Device pixels to window DIPs, relative to the display's corner. At scale 1.5, a left
        // edge 300 px into the display lands at 200.
        var area = new Rect((rect.X - screen.X) / s, (rect.Y - screen.Y) / s, rect.W / s, rect.H / s);

        // The whole display dimmed except the selection: the even-odd fill leaves the area as a hole.
        var field = new GeometryGroup { FillRule = FillRule.EvenOdd };
        field.Children.Add(new RectangleGeometry(new Rect(0, 0, screen.W / s, screen.H / s)));
        field.Children.Add(new RectangleGeometry(area));
        field.Freeze();

        // A WPF stroke is drawn inside the shape's bounds. Growing the shape by FrameWidth on each
        // side and shifting it out puts the whole line just outside the area.
        var border = new Rectangle { Width = area.Width + FrameWidth * 2, Height = area.Height + FrameWidth * 2, Stroke = new SolidColorBrush(Theme.FrameColor), StrokeThickness = FrameWidth };
        Canvas.SetLeft(border, area.X - FrameWidth);
        Canvas.SetTop(border, area.Y - FrameWidth);

        var w = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, Topmost = true, ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize, Width = screen.W / s, Height = screen.H / s };
        var canvas = new Canvas();
        // Alpha 0x70 is 112 of 255, so the rest of the display is darkened by about 44%.
        canvas.Children.Add(new Path { Data = field, Fill = new SolidColorBrush(Color.FromArgb(0x70, 0, 0, 0)) });
        canvas.Children.Add(border);
        w.Content = canvas;
        Screens.PlaceOn(w, () => (screen.X, screen.Y));
        // These window styles need the HWND, which exists only from SourceInitialized on.
        w.SourceInitialized += (_, _) =>
        {
            Screens.MakeFloating(w, true);
            Screens.ExcludeFromCapture(w);
            // Click-through window: layered and transparent, so every click reaches what is beneath.
            nint hwnd = new WindowInteropHelper(w).Handle;
            Native.SetWindowLong(hwnd, Native.GWL_EXSTYLE, Native.GetWindowLong(hwnd, Native.GWL_EXSTYLE) | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED);
        };
        w.ContentRendered += (_, _) => Screens.LogPlace("Area frame", w);
        w.Show();
        return w;
    }
}
