/*
 * Builds a vertical settings page by appending an optional title, headings, hints and setting rows
 * to Root in the order they are called. Consecutive rows share one bordered card held in _card.
 * Add, and so Heading and Hint too, clears _card, so the next Row opens a new card below that
 * element. Switch and Choice wrap a control in a row, and on each user change they call the given
 * setter and then AppSettings.Save.
 */
using System.Windows;
using System.Windows.Controls;

namespace Garvedex;

/// <summary>
/// Мастера и экраны настроек.
/// </summary>
internal sealed class Sheet
{
    public StackPanel Root { get; } = new()
    {
        Margin = new Thickness(40, 32, 40, 32),
        MaxWidth = 720,
        HorizontalAlignment = HorizontalAlignment.Left,
        Width = 720
    };

    public Sheet(string? title = null)
    {
        // A null title leaves Root empty, with no title block and no top spacing.
        if (title is null)
        {
            return;
        }
        var pageTitle = Ui.PageTitle(title);
        pageTitle.Margin = new Thickness(0, 0, 0, 22);
        Root.Children.Add(pageTitle);
    }

    public void Add(UIElement element)
    {
        // Clearing the card ends the current group, so rows added after this element go into a
        // fresh card below it instead of the earlier one.
        _card = null;
        Root.Children.Add(element);
    }

    public void Heading(string text)
    {
        var label = Ui.Caps(text);
        label.Margin = new Thickness(0, 22, 0, 10);
        Add(label);
    }

    public void Hint(string text)
    {
        Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Theme.TextSecondary,
            FontSize = 13,
            Margin = new Thickness(2, 8, 0, 4)
        });
    }

    public void Row(string title, string? hint, UIElement control)
    {
        // The card is created on the first row after construction or after any Add. It is added
        // straight to Root.Children so that this does not reset _card.
        if (_card is null)
        {
            _card = new StackPanel();
            Root.Children.Add(new Border
            {
                BorderBrush = Theme.CardStroke,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Child = _card
            });
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap });
        if (hint is not null)
        {
            text.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 13,
                Foreground = Theme.TextSecondary,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The first column takes the remaining width for the wrapping text, and the second column
        // sizes itself to the control.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(text);
        grid.Children.Add(control);
        Grid.SetColumn(control, 1);
        // A row gets a top divider only if the card already has a child, so the first row has none
        // and, for example, the second and third rows each get a 1-pixel line above them.
        _card.Children.Add(new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            BorderBrush = Theme.CardStroke,
            BorderThickness = new Thickness(0, _card.Children.Count != 0 ? 1 : 0, 0, 0),
            Child = grid
        });
    }

    public void Switch(string title, string? hint, bool value, Action<bool> set)
    {
        // Every toggle is saved at once, so no separate apply step is needed.
        Row(title, hint, Ui.Switch(value, v =>
        {
            set(v);
            AppSettings.Save();
        }));
    }

    public void Choice<T>(string title, string? hint, (T Value, string Label)[] options, T current, Action<T> set)
    {
        var combo = new ComboBox { MinWidth = 170, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (_, label) in options)
        {
            combo.Items.Add(label);
        }
        // When current matches no option, FindIndex returns -1 and Math.Max turns it into 0, which
        // shows the first option. Setting the index before the handler is attached means this
        // initial selection calls neither set nor Save.
        combo.SelectedIndex = Math.Max(Array.FindIndex(options, o => o.Value!.Equals(current)), 0);
        combo.SelectionChanged += (_, _) =>
        {
            set(options[combo.SelectedIndex].Value);
            AppSettings.Save();
        };
        Row(title, hint, combo);
    }
    private StackPanel? _card;
}
