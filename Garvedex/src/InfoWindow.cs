/*
 * Builds a themed report window with a fixed title bar. The passed title shows only as a wrapping
 * heading, followed by one wrapping text block for each supplied line, all inside a scroll viewer,
 * and an OK button that closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Garvedex;

/// <summary>A short report, read-only and scrollable, with an OK at the bottom.</summary>
public sealed class InfoWindow : Window
{
    public InfoWindow(string title, IEnumerable<string> lines)
    {
        Title = "Garvedex";
        Theme.Dress(this, Theme.Surface);
        Width = 560; Height = 460;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var body = new StackPanel { Margin = new Thickness(28, 24, 28, 8) };
        var heading = Ui.PageTitle(title);
        heading.TextWrapping = TextWrapping.Wrap;
        heading.Margin = new Thickness(0, 0, 0, 14);
        body.Children.Add(heading);
        foreach (var line in lines)
            body.Children.Add(new TextBlock
            {
                Text = line, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2), LineHeight = 21
            });

        var footer = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 24, 18)
        };
        footer.Children.Add(Ui.TextButton("OK", Close, true));

        var root = new DockPanel();
        // The footer is added before the scroll viewer and docked to the bottom, so the scroll
        // viewer, as the last child, fills the rest and OK stays visible however long the report.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
}
