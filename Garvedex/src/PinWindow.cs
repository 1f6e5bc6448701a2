/*
 * Shows one pinned capture as a borderless, topmost window with no taskbar entry. The window is
 * drawn at the image's pixel size divided by the display scale, times a zoom factor. The mouse
 * drags, closes on double-click, zooms, or sets opacity with Ctrl+wheel. Arrow keys nudge the
 * window, and Ctrl+C copies it. Locking makes the window click-through through native extended
 * styles, and only SetLocked(false) from outside undoes it. Finish raises ClosedByUser before
 * closing, so the owner can drop the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garvedex.Core;

namespace Garvedex;

public sealed class PinWindow : Window
{
    readonly Image _image = new Image { Stretch = Stretch.Fill };
    readonly BitmapSource _source;
    /// <summary>
    /// The zoom factor stays between 0.1 and 8 on every path that changes it, and 1 means actual
    /// pixel size.
    /// </summary>
    double _zoom = 1;
    readonly double _screenScale;
    bool _locked;

    public CaptureItem Item { get; }
    public event Action<PinWindow>? ClosedByUser;

    public PinWindow(CaptureItem item, BitmapSource image, Box? near)
    {
        Item = item;
        _source = image;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = true;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        _image.Source = image;
        Border frame = new Border { BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(90, 128, 128, 128)), Child = _image };
        Content = frame;
        Display onto = Screens.UnderCursor();
        _screenScale = onto.Scale;
        Resize();
        Pt c = Screens.Cursor();
        (double x, double y) = near is { } b ? (b.X, b.Y) : (c.X - Width * onto.Scale / 2, c.Y - Height * onto.Scale / 2);
        Screens.PlaceOn(this, () => (x, y));

        SourceInitialized += (_, _) => Screens.MakeFloating(this);
        MouseLeftButtonDown += (_, e) =>
        {
            // A double-click closes the pin, while a single press starts a window drag.
            if (e.ClickCount == 2)
                Finish();
            else DragMove();
        };
        MouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                Opacity = Math.Clamp(Opacity + (e.Delta > 0 ? 0.1 : -0.1), 0.2, 1);
            else
            {
                // Each wheel notch multiplies or divides the zoom by 1.1, so zooming in and then
                // out returns to the same size.
                _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), 0.1, 8);
                Resize();
            }
        };
        KeyDown += (_, e) =>
        {
            // Holding Shift makes the arrow keys move ten units instead of one.
            int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
            switch (e.Key)
            {
                case Key.Escape:
                    Finish();
                    break;
                case Key.Left:
                    Left -= step;
                    break;
                case Key.Right:
                    Left += step;
                    break;
                case Key.Up:
                    Top -= step;
                    break;
                case Key.Down:
                    Top += step;
                    break;
                case Key.C when Keyboard.Modifiers.HasFlag(ModifierKeys.Control):
                    // This copies the full-resolution source bitmap, whatever the current zoom.
                    ClipboardHelper.SetImage(_source);
                    Toast.Show(L.T("Copied", "Скопировано"));
                    break;
                case Key.OemPlus or Key.Add:
                    _zoom = Math.Min(_zoom * 1.1, 8);
                    Resize();
                    break;
                case Key.OemMinus or Key.Subtract:
                    _zoom = Math.Max(_zoom / 1.1, 0.1);
                    Resize();
                    break;
            }
        };

        ContextMenu = new ContextMenu();
        // This local helper builds a context-menu item that runs the given action on click.
        void Mi(string title, Action click)
        {
            MenuItem mi = new MenuItem { Header = title };
            mi.Click += (_, _) => click();
            ContextMenu.Items.Add(mi);
        }
        Mi(L.T("Copy", "Копировать"), () => ClipboardHelper.SetImage(_source));
        Mi(L.T("Actual size", "Настоящий размер"), () => { _zoom = 1; Resize(); });
        // Once locked, the window receives no clicks, so this menu cannot unlock it again.
        Mi(L.T("Lock: clicks pass through", "Закрепить намертво: клики проходят насквозь"), () => SetLocked(true));
        ContextMenu.Items.Add(new Separator());
        Mi(L.T("Close", "Закрыть"), Finish);
    }

    void Resize()
    {
        // For example, a 1200×800 image on a 1.5-scale display at zoom 1 gives 800 × 533.3. The
        // Max calls prevent division by zero.
        Width = _source.PixelWidth / Math.Max(_screenScale, 0.1) * _zoom;
        Height = Width * _source.PixelHeight / Math.Max(_source.PixelWidth, 1);
    }

    public void SetLocked(bool locked)
    {
        _locked = locked;
        // SetLocked needs the native handle, so it only has an effect after the window has been
        // created.
        nint h = new WindowInteropHelper(this).Handle;
        int es = Native.GetWindowLong(h, Native.GWL_EXSTYLE);
        es = locked
            ? es | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED
            : es & ~Native.WS_EX_TRANSPARENT;
        Native.SetWindowLong(h, Native.GWL_EXSTYLE, es);
        if (locked)
            Toast.Show(L.T("Locked: unlock from the tray menu", "Закреплено: снять можно в меню в трее"));
    }

    public bool IsLocked => _locked;

    void Finish()
    {
        ClosedByUser?.Invoke(this);
        Close();
    }
}
