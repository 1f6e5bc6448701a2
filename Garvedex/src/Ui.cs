/*
 * Builds the app's WPF controls in code instead of XAML. The private Flat factory turns a set of
 * brushes into a Style: a rounded Border template plus hover, press, checked and disabled
 * triggers. The shared styles are built once from Flat when the class is first used, and each
 * button factory applies one of them and forwards Click to the caller's Action. Switch and Tabs
 * make their own template or selection state. FloatingBar wraps content in a borderless topmost
 * window, and PlaceBottomCenter hands a deferred position to Screens.PlaceOn.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Shape = System.Windows.Shapes.Shape;

// the tiny shared pieces every page uses, so no screen re-draws its own buttons
namespace Garvedex;

public static class Ui
{
    /// <summary>
    /// The template Border binds Background and Padding to the templated control, so the style's
    /// Background setters and triggers actually show; a fixed colour here would ignore every
    /// trigger below.
    /// </summary>
    static Style Flat(Type type, Brush rest, Brush text, Brush hover, Brush pressed, Brush? chosen = null, Brush? chosenText = null,
                      HorizontalAlignment content = HorizontalAlignment.Center, double radius = 9)
    {
        var face = new FrameworkElementFactory(typeof(Border));
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        face.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        face.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, content);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        face.AppendChild(presenter);

        var style = new Style(type);
        style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(type) { VisualTree = face }));
        style.Setters.Add(new Setter(Control.BackgroundProperty, rest));
        style.Setters.Add(new Setter(Control.ForegroundProperty, text));
        // Clearing the focus visual removes the dashed keyboard-focus rectangle drawn around the
        // border.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        style.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true,
            Setters = { new Setter(Control.BackgroundProperty, hover) } });
        // Added after the hover trigger because, when several triggers match, the later one wins,
        // so a press while hovering shows the pressed tone.
        style.Triggers.Add(new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true,
            Setters = { new Setter(Control.BackgroundProperty, pressed) } });
        // Only toggle styles get a checked state, and it comes after hover and press, so a checked
        // toggle keeps its chosen colour under the mouse; a null chosen or chosenText falls back
        // to Theme.Accent and Theme.OnAccent.
        if (type == typeof(ToggleButton))
            style.Triggers.Add(new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true,
                Setters = { new Setter(Control.BackgroundProperty, chosen ?? Theme.Accent),
                            new Setter(Control.ForegroundProperty, chosenText ?? Theme.OnAccent) } });
        // a disabled control reads as off — the same dimming everywhere, not a guess per button
        style.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false,
            Setters = { new Setter(UIElement.OpacityProperty, 0.38) } });
        return style;
    }
    /// <summary>
    /// These styles are built once when the type initialises and shared by every control that uses
    /// them, so the Theme brushes must already hold their values by then.
    /// </summary>
    static readonly Style ToolStyle = Flat(typeof(Button), Brushes.Transparent, Theme.Text, Theme.Hover, Theme.Pressed, radius: 9);
    public static readonly Style ToolToggleStyle = Flat(typeof(ToggleButton), Brushes.Transparent, Theme.Text, Theme.Hover, Theme.Pressed, radius: 9);
    static readonly Style CommandStyle = Flat(typeof(Button), Theme.Group, Theme.Text, Theme.Hover, Theme.Pressed);
    static readonly Style AccentStyle = Flat(typeof(Button), Theme.Accent, Theme.OnAccent, Theme.AccentHover, Theme.AccentPressed);
    static readonly Style BarAccentStyle = Flat(typeof(Button), Theme.BarAccent, Theme.BarText, Theme.BarAccentHover, Theme.BarAccent);
    /// <summary>
    /// Hover and press are transparent, so a tab changes only its text colour when checked; the
    /// underline built in Tabs carries the rest of the selection look.
    /// </summary>
    static readonly Style TabStyle = Flat(typeof(ToggleButton), Brushes.Transparent, Theme.TextSecondary,
        Brushes.Transparent, Brushes.Transparent, Brushes.Transparent, Theme.Text, radius: 0);
    static readonly Style NavStyle = Flat(typeof(ToggleButton), Brushes.Transparent, Theme.Text, Theme.Hover, Theme.Pressed,
        Theme.NavSelected, Theme.Text, HorizontalAlignment.Left);
    static readonly Style CardStyle = Flat(typeof(Button), Theme.Card, Theme.Text, Theme.Hover, Theme.Pressed,
        content: HorizontalAlignment.Stretch, radius: 12);

    public static Button IconButton(string icon, string tip, Action click, double size = 20)
        => ContentButton(Icons.Make(icon, size), tip, click);

    public static Button ContentButton(UIElement content, string tip, Action click)
    {
        // Focusable false means a click does not pull keyboard focus away from whatever had it.
        var b = new Button { Style = ToolStyle, Content = content, ToolTip = tip, Padding = new Thickness(6), Margin = new Thickness(1), Focusable = false };
        b.Click += (_, _) => click();
        return b;
    }

    public static ToggleButton IconToggle(string icon, string tip, Action click, double size = 20)
    {
        var b = new ToggleButton { Style = ToolToggleStyle, Content = Icons.Make(icon, size), ToolTip = tip, Padding = new Thickness(6), Margin = new Thickness(1), Focusable = false };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button ColorDot(Brush color, Action click, double size = 26)
    {
        // A new style is built on every call because the colour differs per dot. A radius of half
        // the size makes it round, for example 26 gives 13. With hover and press set to the same
        // colour, only the disabled dimming ever changes its look.
        var b = new Button { Style = Flat(typeof(Button), color, Theme.Text, color, color, radius: size / 2), Width = size, Height = size, Margin = new Thickness(2), Focusable = false };
        b.Click += (_, _) => click();
        return b;
    }

    public static ToggleButton WordToggle(string text, string tip, Action click)
    {
        var b = new ToggleButton { Style = ToolToggleStyle, Content = text, ToolTip = tip, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(1), Focusable = false, FontWeight = FontWeights.Medium };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button TextButton(string text, Action click, bool accent = false)
    {
        var b = new Button { Style = accent ? AccentStyle : CommandStyle, Content = text, Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(4), FontWeight = accent ? FontWeights.Medium : FontWeights.Normal };
        b.Click += (_, _) => click();
        return b;
    }

    // a control that sits on the floating bar — same hover/press behaviour, the bar's own colours
    public static Button BarIconButton(string icon, string tip, Action click, double size = 20, Brush? brush = null)
    {
        var b = new Button { Style = BarStyle, Content = Icons.Make(icon, size, brush), ToolTip = tip, Padding = new Thickness(7), Margin = new Thickness(1), Focusable = false };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button BarTextButton(string text, Action click, bool accent = false)
    {
        var b = new Button { Style = accent ? BarAccentStyle : BarStyle, Content = text, Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(2), Focusable = false, FontWeight = accent ? FontWeights.Medium : FontWeights.Normal };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// The upper-casing follows the current culture, so letters are cased by the rules of the UI
    /// language.
    /// </summary>
    public static TextBlock Caps(string text) => new()
    {
        Text = text.ToUpper(CultureInfo.CurrentCulture), FontSize = 11, FontWeight = FontWeights.SemiBold,
        Foreground = Theme.TextSecondary,
    };

    public static TextBlock PageTitle(string text) => new()
    {
        Text = text, FontSize = 26, FontWeight = FontWeights.SemiBold,
    };

    // the on/off switch — used everywhere a setting is just on or off
    public static ToggleButton Switch(bool value, Action<bool> set)
    {
        // The knob and track are named so the checked trigger can reach them through TargetName.
        // The knob's 16 px fills the track's height exactly: 22 minus 3 of padding top and bottom
        // leaves 16.
        var knob = new FrameworkElementFactory(typeof(Ellipse), "knob");
        knob.SetValue(FrameworkElement.WidthProperty, 16.0);
        knob.SetValue(FrameworkElement.HeightProperty, 16.0);
        knob.SetValue(Shape.FillProperty, Brushes.White);
        knob.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        var track = new FrameworkElementFactory(typeof(Border), "track");
        track.SetValue(FrameworkElement.WidthProperty, 40.0);
        track.SetValue(FrameworkElement.HeightProperty, 22.0);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        track.SetValue(Border.PaddingProperty, new Thickness(3));
        track.SetValue(Border.BackgroundProperty, Theme.SwitchOff);
        track.AppendChild(knob);
        var template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = track };
        template.Triggers.Add(new Trigger
        {
            Property = ToggleButton.IsCheckedProperty, Value = true,
            Setters =
            {
                new Setter(Border.BackgroundProperty, Theme.Accent, "track"),
                new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "knob"),
            }
        });

        var b = new ToggleButton { Template = template, IsChecked = value, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
        // The ToggleButton flips IsChecked before it raises Click, so set receives the new state.
        // The value argument only seeds the switch, and setting IsChecked from code later does not
        // call set.
        b.Click += (_, _) => set(b.IsChecked == true);
        return b;
    }

    // the big page tabs — one checked at a time, the caller shows its panel
    public static UIElement Tabs(string[] titles, Action<int> pick)
    {
        // An empty titles array makes tabs[0] below throw, so at least one title is required.
        var list = new StackPanel { Orientation = Orientation.Horizontal };
        var tabs = new List<ToggleButton>();
        for (int i = 0; i < titles.Length; i++)
        {
            // A per-iteration copy, because a for-loop variable is shared by every lambda that
            // captures it, and all tabs would otherwise report titles.Length.
            int index = i;
            // Hidden rather than Collapsed keeps the underline's height reserved, so the text does
            // not jump when a tab is selected. The -1 bottom margin lets it sit over the outer
            // Border's 1 px line.
            var underline = new Border { Height = 2, Background = Theme.Text, Visibility = Visibility.Hidden,
                                         Margin = new Thickness(0, 9, 0, -1) };
            var tab = new ToggleButton { Style = TabStyle, Margin = new Thickness(0, 0, 26, 0), Focusable = false, Cursor = Cursors.Hand,
                                         Content = new StackPanel { Children =
                                         {
                                             new TextBlock { Text = titles[i], FontWeight = FontWeights.Medium, FontSize = 14 },
                                             underline,
                                         } } };
            tab.Checked += (_, _) => underline.Visibility = Visibility.Visible;
            tab.Unchecked += (_, _) => underline.Visibility = Visibility.Hidden;
            tab.Click += (_, _) =>
            {
                // A click has already toggled this tab, so clicking the selected tab would uncheck
                // it; the loop sets it back to checked and clears every other tab. pick then runs
                // again even when the same tab is clicked twice.
                foreach (var t in tabs) t.IsChecked = t == tab;
                pick(index);
            };
            tabs.Add(tab);
            list.Children.Add(tab);
        }
        // pick(0) runs before the returned Border is placed anywhere, so the caller's pick must
        // cope with being called while the tabs are not yet on screen.
        tabs[0].IsChecked = true;
        pick(0);
        return new Border { BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = list };
    }

    // one row in the left-hand navigation — checked means selected
    public static ToggleButton NavItem(string icon, string title, Action click)
    {
        // The click toggles only this row's IsChecked; nothing here unchecks other rows, so
        // keeping a single selection is left to the click action.
        var b = new ToggleButton { Style = NavStyle, Padding = new Thickness(10, 9, 10, 9),
                                   Margin = new Thickness(0, 1, 0, 1), Focusable = false, FontWeight = FontWeights.Medium,
                                   Content = new StackPanel { Orientation = Orientation.Horizontal, Children =
                                   {
                                       Icons.Make(icon, 18),
                                       new TextBlock { Text = title, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
                                   } } };
        b.Click += (_, _) => click();
        return b;
    }

    // a whole card that is the button itself — hover gives it the raised tone
    public static Button CardButton(UIElement content, Action click)
    {
        // HorizontalContentAlignment Stretch, together with the style's stretched presenter, lets
        // the card's content fill the full width.
        var b = new Button { Style = CardStyle, Content = content, Padding = new Thickness(16), BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        b.Click += (_, _) => click();
        return b;
    }

    // controls sat flush against one another with no gap — grouped on one shared tone
    public static Border Group(params UIElement[] items)
    {
        // The items are added in the order given and share the Border's Group tone and 2 px inset.
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in items) strip.Children.Add(item);
        return new Border { CornerRadius = new CornerRadius(12), Background = Theme.Group, Padding = new Thickness(2),
                            Margin = new Thickness(4, 0, 4, 0), Child = strip, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// It is declared after the other styles, but no field initializer reads it, only the methods,
    /// and those run after the type has finished initialising.
    /// </summary>
    public static readonly Style BarStyle = Flat(typeof(Button), Brushes.Transparent, Theme.BarText, Theme.BarHover, Theme.BarPressed);

    // A pill floating over everything. Non-activating unless asked, and it keeps itself out of screenshots.
    public static System.Windows.Window FloatingBar(UIElement content, bool activates = false)
    {
        // AllowsTransparency needs WindowStyle None, and with a transparent window background only
        // the pill's rounded shape is visible.
        var pill = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(8, 6, 8, 6),
                                BorderThickness = new Thickness(1), Background = Theme.BarBack, BorderBrush = Theme.BarStroke, Child = content };
        var window = new System.Windows.Window
        {
            WindowStyle = WindowStyle.None, Background = Brushes.Transparent, AllowsTransparency = true,
            Topmost = true, ShowInTaskbar = false, ShowActivated = activates, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, Content = pill, FontFamily = Theme.Font
        };
        // the window handle exists from here on, so the floating and capture settings go on now
        window.SourceInitialized += (_, _) => { Screens.MakeFloating(window, avoidFocus: !activates); Screens.ExcludeFromCapture(window); };
        // log where the bar ended up once it is drawn
        window.ContentRendered += (_, _) => Screens.LogPlace("Bar", window);
        // Dragging starts from any press on the pill whose original source is not a Button.
        // DragMove throws InvalidOperationException when the left button is no longer down, and
        // that case is ignored.
        pill.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is not Button) { try { window.DragMove(); } catch (InvalidOperationException) { } } };
        return window;
    }

    // bottom-centre of a display's work area
    public static void PlaceBottomCenter(System.Windows.Window window, Display d, double fromBottom = 60)
        => Screens.PlaceOn(window, () => Core.WindowPlacement.BottomCenter(d.WorkBox, window.ActualWidth, window.ActualHeight, d.Scale, fromBottom));
}
