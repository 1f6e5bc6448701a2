using System;
using System.Threading.Tasks;
using System.Windows.Media;
using Garvedex.Core;

namespace Garvedex;

/// <summary>The big number over the picked display before a still, counting down.</summary>
public static class Countdown
{
    /// <returns>false when the user cancelled with Escape.</returns>
    public static async Task<bool> Run(Display d, int seconds)
    {
        // Zero or a negative count shows nothing, waits nothing and counts as not cancelled.
        if (seconds <= 0) return true;

        // Escape cancels the snap.
        var number = new System.Windows.Controls.TextBlock
        {
            FontSize = 72, FontWeight = System.Windows.FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        var hint = new System.Windows.Controls.TextBlock
        {
            Text = L.T("Esc cancels", "Esc — отмена"),
            Foreground = Brushes.White,
            Opacity = 0.7,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        // The number sits in a small pill of the bar's own colour: on a white page a bare white numeral
        // is gone, and the pill makes it read as the app's own mark rather than a stray glyph.
        var window = new System.Windows.Window
        {
            WindowStyle = System.Windows.WindowStyle.None, AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, ResizeMode = System.Windows.ResizeMode.NoResize,
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
            FontFamily = Theme.Font,
            Content = new System.Windows.Controls.Border
            {
                Background = Theme.BarBack, CornerRadius = new System.Windows.CornerRadius(20),
                Padding = new System.Windows.Thickness(44, 18, 44, 18),
                Child = new System.Windows.Controls.StackPanel { Children = { number, hint } }
            }
        };
        // Set only by Escape. The loop reads it once per tick, so Run returns when the current
        // one-second wait ends, not at the keypress.
        var cancelled = false;
        window.KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Escape) return;
            cancelled = true;
            window.Close();
        };
        // The countdown itself stays out of the capture.
        window.SourceInitialized += (_, _) => Screens.ExcludeFromCapture(window);
        // The number over the snapped display, not over the whole virtual desktop.
        Screens.PlaceOn(window, () => WindowPlacement.Center(d.Box, window.ActualWidth, window.ActualHeight, d.Scale));
        // PlaceOn is handed a function, not a position, because ActualWidth and ActualHeight stay
        // zero until the window has been laid out.
        window.Show();
        // The keydown goes to whatever owns the keyboard, so this window has to hold focus for Escape
        // to reach it.
        window.Activate();

        // Shows seconds down to 1, each for one second: 3 shows 3, 2, 1 over about three seconds.
        for (var i = seconds; i > 0 && !cancelled; i--)
        {
            // Invariant culture keeps the digits the same whatever the user's locale.
            number.Text = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            await Task.Delay(1000);
        }
        // After Escape the key handler has already closed the window.
        if (!cancelled) window.Close();
        // A short pause after closing, on both paths, before the caller goes on.
        await Task.Delay(80);
        return !cancelled;
    }
}
