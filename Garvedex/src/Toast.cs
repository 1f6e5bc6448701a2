namespace Garvedex;

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>What a toast tells of: an error wears the danger colour round its edge.</summary>
public enum ToastKind { Info, Error }

/// <summary>
/// A small floating message for moments when the preview isn't on screen —
/// a save still writing, a clip ready, an error — drawn to match the app.
/// </summary>
public static class Toast
{
    static Window? _current;

    public static void Show(string title, string? detail = null, ToastKind kind = ToastKind.Info)
    {
        // Only one toast shows at a time. A new one replaces the previous.
        _current?.Close();
        var stack = new StackPanel { Margin = new Thickness(16, 10, 16, 10) };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
        });
        if (!string.IsNullOrEmpty(detail))
            stack.Children.Add(new TextBlock
            {
                Text = detail,
                Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                Margin = new Thickness(0, 2, 0, 0),
            });

        var toast = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            FontFamily = Theme.Font,
            Content = new Border
            {
                Background = Theme.BarBack,
                BorderBrush = kind == ToastKind.Error ? Theme.Danger : Theme.BarStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Child = stack,
            },
        };
        // The window handle first exists at SourceInitialized, and both calls need it. That is why
        // the handler is attached before Show.
        toast.SourceInitialized += (_, _) =>
        {
            Screens.MakeFloating(toast, true);
            Screens.ExcludeFromCapture(toast);
        };
        Ui.PlaceBottomCenter(toast, Screens.UnderCursor(), 48);
        _current = toast;
        toast.Show();

        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(detail == null ? 2.2 : 4),
        };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            toast.Close();
            // A replaced toast's timer still fires later. The check keeps it from clearing the
            // toast that replaced it.
            if (_current == toast) _current = null;
        };
        timer.Start();
    }

    /// <summary>
    /// The standard way to say "this didn't work": log it, and tell the
    /// person — the one place that classifies a failure, so callers don't
    /// each decide what is "technical" in whatever their catch heard
    /// </summary>
    public static void Failed(
        string message,
        Exception? e = null,
        string? action = null)
    {
        // When an action label is given, the log uses it; the toast always shows the message.
        Log.Error(action ?? message, e);
        var detail =
            e is IOException or UnauthorizedAccessException
                ? CaptureLibrary.Describe(e)
                : e?.Message;
        Show(message, detail, ToastKind.Error);
    }

    /// <summary>
    /// Runs what a later launch asked for. It comes from no window, so a failure is said here
    /// rather than lost with the listener that received it.
    /// </summary>
    public static void Run(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            Failed(L.T("Could not do what Garvedex was asked", "Не удалось выполнить запрос к Garvedex"), e);
        }
    }
}
