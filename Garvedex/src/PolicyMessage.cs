using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

// A refusal that needs an answer is not a toast sliding in at the corner — it is a card on the
// floating bar that stays until it is dismissed.
namespace Garvedex;

public static class PolicyMessage
{
    static Window? _current;

    public static void Show(string text)
    {
        // Only one card is open at a time; a new refusal replaces the old one.
        _current?.Close();
        // Declared before the button so its handler closes this card once the window exists.
        Window? window = null;
        var panel = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
        panel.Children.Add(new TextBlock { Text = "Garvedex", FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        panel.Children.Add(new TextBlock { Text = text, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new Thickness(0, 4, 0, 8) });
        var ok = Ui.TextButton(L.T("Got it", "Понятно"), () => window?.Close());
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(ok);
        window = Ui.FloatingBar(panel);
        Ui.PlaceBottomCenter(window, Screens.UnderCursor(), 48);
        _current = window;
        window.Show();
    }
}
