/*
 * Builds the settings window entirely in code: a left column of toggle buttons picks a section
 * builder, and Show runs that builder again each time to fill the single scrolling page on the
 * right. Each control takes its starting value from AppSettings.Current and writes changes back to
 * it. Several controls call AppSettings.Save themselves after a change. The three callbacks given
 * to the constructor let the owner react to changed hotkeys, a changed drawing style or a request
 * to replay the tour. For the window's lifetime it also listens to the license service, so the
 * About page can be redrawn when the license state changes.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Zentanix.Licensing;

namespace Garvedex;

/// <summary>
/// The settings window: a column of sections on the left and the page of
/// the chosen section on the right.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Evaluated on every use rather than stored in a field, so every lambda below writes to
    /// whatever object AppSettings.Current returns at the moment it runs.
    /// </summary>
    private static Core.Settings S => AppSettings.Current;

    /// <summary>
    /// The one scroll host for all sections: Show replaces its Content, so only one section's
    /// controls exist at a time.
    /// </summary>
    private readonly ScrollViewer _page = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    // hotkeysChanged reregisters the keys after they changed;
    // drawingChanged makes the freehand mark on already-open images follow the new style;
    // restartOnboarding shows the first-run tour again.
    private readonly Action _hotkeysChanged;
    private readonly Action _drawingChanged;
    private readonly Action _restartOnboarding;
    /// <summary>
    /// Source of the update client whose last-check time and automatic flag appear on the About
    /// page, and of the Check now action.
    /// </summary>
    private readonly AppUpdates _updates;
    /// <summary>
    /// The builder whose result is on screen now. OnLicenseChanged compares it with the About
    /// builder to decide whether a redraw is needed; it is null only until the first Show in the
    /// constructor.
    /// </summary>
    private Func<UIElement>? _shown;

    public SettingsWindow(Action hotkeysChanged, Action drawingChanged, Action restartOnboarding, AppUpdates updates)
    {
        _hotkeysChanged = hotkeysChanged;
        _drawingChanged = drawingChanged;
        _restartOnboarding = restartOnboarding;
        _updates = updates;
        Title = L.T("Garvedex Settings", "Настройки Garvedex");
        Width = 1040;
        Height = 700;
        MinWidth = 820;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.Dress(this, null);

        // The navigation: a short column of sections on the translucent pane,
        // and the page of the chosen one on the light surface to the right.
        (string key, string name, Func<UIElement> build)[] sections =
        [
            ("settings", L.T("General", "Общие"), General),
            ("camera", L.T("Screenshots", "Снимки"), Screenshots),
            ("video", L.T("Recording", "Запись"), Recording),
            ("stack", L.T("Quick Access", "Быстрый доступ"), QuickAccess),
            ("history", L.T("History", "История"), History),
            ("keyboard", L.T("Shortcuts", "Сочетания клавиш"), Shortcuts),
            ("info", L.T("About", "О программе"), About),
        ];

        // The order of sections matters. Index 0 is the page shown on open, and OnLicenseChanged
        // finds the About page as sections[6]. Reordering or inserting sections means updating
        // both places.
        var nav = new StackPanel { Width = 224, Margin = new Thickness(12, 0, 12, 16) };
        // A pack application URI, so the logo must be built into the application as a resource; a
        // loose file next to the exe is not found this way.
        var logo = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
            Width = 26,
            Height = 26
        };
        nav.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(10, 6, 0, 18),
            Children =
            {
                logo,
                new TextBlock
                {
                    Text = "Garvedex",
                    FontSize = 19,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        });

        // Filled in the loop below; each click handler walks the whole list, so it has to hold
        // every nav button.
        var items = new List<ToggleButton>();
        foreach (var (key, name, build) in sections)
        {
            // Declared as null first so the click lambda can capture the variable before
            // Ui.NavItem has returned the button. The lambda only runs on a click, by which time
            // item is assigned. Each loop pass has its own item and build, so every closure keeps
            // its own pair.
            ToggleButton? item = null;
            item = Ui.NavItem(key, name, () =>
            {
                // Radio behaviour by hand: after a click the clicked button is checked and every
                // other one is unchecked, so only one section stays highlighted.
                foreach (var other in items) other.IsChecked = other == item;
                // Even a click on the section already showing rebuilds its page and scrolls it
                // back to the top.
                Show(build);
            });
            items.Add(item);
            nav.Children.Add(item);
        }

        // The page area: _page sits on the surface brush, rounded only in the top-left corner
        // where it meets the navigation column.
        var navHost = new Border
        {
            Background = Theme.Surface,
            CornerRadius = new CornerRadius(16, 0, 0, 0),
            Child = _page
        };

        // The nav column is docked left and added first. The page area, as the last child, fills
        // the remaining space because a DockPanel's LastChildFill is true by default.
        var root = new DockPanel();
        DockPanel.SetDock(nav, Dock.Left);
        root.Children.Add(nav);
        root.Children.Add(navHost);
        Content = root;

        // Starts on the first section, with its button checked to match, since no click has
        // happened yet.
        items[0].IsChecked = true;
        Show(sections[0].build);

        // Redraws the About page after a license change, unless a text field
        // with text in it has the focus: a rebuilt page would throw away what
        // is being typed there.
        void OnLicenseChanged()
        {
            // Only the About page shows license state, so other pages are left alone.
            if (_shown == sections[6].build)
            {
                // When the focus is not on a TextBox, box is null, box?.Text is null and the page
                // is redrawn. It is kept only while a TextBox holding text has the focus, such as
                // a half-typed license key.
                var box = Keyboard.FocusedElement as TextBox;
                if (string.IsNullOrEmpty(box?.Text)) Show(_shown!);
            }
        }

        // The service's Changed event would otherwise keep holding this handler, and with it the
        // window, after it closes. So the handler is removed in Closed.
        AppLicense.Service.Changed += OnLicenseChanged;
        Closed += (_, _) => AppLicense.Service.Changed -= OnLicenseChanged;
    }

    /// <summary>
    /// Keeps the builder rather than the built page, so the same section can be rebuilt later, as
    /// OnLicenseChanged does.
    /// </summary>
    private void Show(Func<UIElement> page)
    {
        _shown = page;
        _page.Content = page();
        // Without this a fresh page would open at the scroll offset left by the previous, possibly
        // longer, one.
        _page.ScrollToTop();
    }

    /// <summary>
    /// The settings that a click replaces in place: the current value in big
    /// type above the sentence, the options in a menu that opens under the
    /// card.
    /// </summary>
    private static UIElement ChoiceCard<T>(string caption,
        (T value, string name, string hint)[] options, T current, Action<T> set)
    {
        // Big line showing the name of the chosen option; the hint line below it shows that
        // option's hint.
        var value = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 10),
            TextWrapping = TextWrapping.Wrap
        };
        var hint = new TextBlock
        {
            FontSize = 13,
            Foreground = Theme.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19
        };
        // Inside this static method, Show means this local function, not the window's Show. It
        // fills both text blocks from the matching option.
        void Show(T v)
        {
            // Matches by Equals on the value, so current and every value passed to Show must be
            // one of the option values. With no match, First throws InvalidOperationException.
            var (_, name, text) = options.First(x => x.value!.Equals(v));
            value.Text = name;
            hint.Text = text;
        }
        Show(current);

        var menu = new ContextMenu();
        foreach (var (v, name, _) in options)
        {
            var item = new MenuItem { Header = name };
            // A choice is stored through set and saved, then the card text is refreshed. The menu
            // lists the options in the order they were given.
            item.Click += (_, _) =>
            {
                set(v);
                AppSettings.Save();
                Show(v);
            };
            menu.Items.Add(item);
        }

        // Declared first so the click lambda can use the button as the menu's placement target. It
        // runs only on a click, after the assignment inside the initializer.
        Button? card = null;
        return new Border
        {
            Margin = new Thickness(0, 0, 14, 0),
            BorderBrush = Theme.CardStroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = card = Ui.CardButton(new StackPanel { Children = { Ui.Caps(caption), value, hint } }, () =>
            {
                // A plain click opens the context menu, anchored under the card rather than at the
                // pointer.
                menu.PlacementTarget = card;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = true;
            })
        };
    }

    /// <summary>
    /// A section whose options are split into tabs: the title above them,
    /// the tab strip, and the page of the chosen tab below.
    /// </summary>
    private static UIElement WithTabs(string title,
        (string title, Func<UIElement> build)[] tabs)
    {
        // Holds the chosen tab's page. Each tab selection calls that tab's builder again, so a tab
        // page is rebuilt on every switch to it.
        var host = new ContentControl();
        var heading = Ui.PageTitle(title);
        heading.Margin = new Thickness(40, 32, 40, 22);
        var tab = Ui.Tabs(tabs.Select(t => t.title).ToArray(), i => host.Content = tabs[i].build());
        // The margin is only applied when Ui.Tabs returns a FrameworkElement. Its 40 on each side
        // lines the strip up with the heading and with Tab pages.
        if (tab is FrameworkElement fe) fe.Margin = new Thickness(40, 0, 40, 0);
        // Tabbed sections have a fixed 800-wide column, kept at the left edge of the page area.
        var stack = new StackPanel { Width = 800, HorizontalAlignment = HorizontalAlignment.Left };
        stack.Children.Add(heading);
        stack.Children.Add(tab);
        stack.Children.Add(host);
        return stack;
    }

    /// <summary>
    /// A tab page: a sheet without a title and with the tab spacing.
    /// </summary>
    private static Sheet Tab()
    {
        // No title because WithTabs already shows one above the strip. The top margin of 22 sets
        // the page off from the strip, and the side margins of 40 match it.
        var sheet = new Sheet(null);
        sheet.Root.Margin = new Thickness(40, 22, 40, 32);
        return sheet;
    }

    private UIElement General()
    {
        var p = new Sheet(L.T("General", "Общие"));
        // Besides storing the flag, the switch calls Startup.Apply with the new value, so the
        // change takes effect right away.
        p.Switch(L.T("Start with Windows", "Запускать вместе с Windows"),
            L.T("The app waits in the tray, next to the clock",
                "Приложение ждёт в трее, рядом с часами"),
            S.StartWithWindows, v => { S.StartWithWindows = v; Startup.Apply(v); });

        p.Heading(L.T("Marks", "Пометки"));
        // The style is stored and saved before _drawingChanged runs, so the callback reads the new
        // value from the settings.
        p.Choice(L.T("Style of marks", "Стиль пометок"),
            L.T("Hand-drawn or even lines", "От руки или ровными линиями"),
            [
                (Core.DrawingStyle.Pencil, L.T("Pencil", "Карандаш")),
                (Core.DrawingStyle.Classic, L.T("Classic", "Классический"))
            ],
            S.DrawingStyle, v => { S.DrawingStyle = v; AppSettings.Save(); _drawingChanged(); });
        p.Switch(L.T("Esc closes the editor", "Esc закрывает редактор"),
            L.T("When nothing is selected", "Когда ничего не выделено"),
            S.EscapeClosesEditor, v => S.EscapeClosesEditor = v);

        return p.Root;
    }

    /// <summary>
    /// The four tab builders are passed as method groups, so a tab page is only built when WithTabs
    /// selects it.
    /// </summary>
    private UIElement Screenshots() => WithTabs(L.T("Screenshots", "Снимки"), [
        (L.T("After a capture", "После снимка"), AfterCapturePage),
        (L.T("Files", "Файлы"), FilesPage),
        (L.T("Names", "Имена"), NamesPage),
        (L.T("Selecting", "Выбор области"), SelectingPage),
    ]);

    private static UIElement AfterCapturePage()
    {
        var page = Tab();
        // Three cards per row. The right margin of -14 cancels the 14 to the right of each
        // ChoiceCard border, so the last card ends flush with the other rows.
        var cards = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, -14, 14) };
        cards.Children.Add(ChoiceCard(L.T("Show", "Показать"),
            [
                (Core.AfterCapture.QuickAccess, L.T("Thumbnail", "Миниатюру"),
                    L.T("Appears in the corner: copy and drag from there",
                        "Появляется в углу экрана, оттуда копируй и перетаскивай")),
                (Core.AfterCapture.OpenEditor, L.T("Editor", "Редактор"),
                    L.T("The capture opens straight away for marks", "Снимок сразу открывается для пометок")),
                (Core.AfterCapture.Nothing, L.T("Nothing", "Ничего"),
                    L.T("The capture only goes where set next to this",
                        "Снимок просто уходит туда, куда указано рядом"))
            ], S.AfterCapture, v => S.AfterCapture = v));
        cards.Children.Add(ChoiceCard<bool>(L.T("Clipboard", "Буфер обмена"),
            [
                (true, L.T("Copy", "Копировать"), L.T("Paste the capture into any app at once",
                    "Снимок сразу можно вставить в любое приложение")),
                (false, L.T("Do not copy", "Не копировать"), L.T("What was copied before stays in place",
                    "То, что было скопировано раньше, остаётся"))
            ], S.CopyToClipboard, v => S.CopyToClipboard = v));
        cards.Children.Add(ChoiceCard<bool>(L.T("Folder", "Папка"),
            [
                (true, L.T("Save", "Сохранять"), L.T("Every capture becomes a file in your folder",
                    "Каждый снимок становится файлом в твоей папке")),
                (false, L.T("Do not save", "Не сохранять"), L.T("It stays in history; save a file with the button",
                    "Снимок останется в истории, файл создашь по кнопке"))
            ], S.SaveToFile, v => S.SaveToFile = v));
        page.Add(cards);
        page.Switch(L.T("Capture sound", "Звук снимка"), L.T("A short click when the capture is ready",
            "Короткий щелчок, когда снимок готов"), S.PlaySound, v => S.PlaySound = v);
        page.Switch(L.T("Mouse pointer on captures", "Курсор на снимках"), L.T("The pointer gets into the picture",
            "Указатель мыши попадает на картинку"), S.ShowCursor, v => S.ShowCursor = v);
        page.Switch(L.T("Scale down to 100 %", "Уменьшать до масштаба 100 %"), L.T("For scaled screens: the file gets smaller",
            "Для экранов с увеличением: файл будет меньше"), S.ScaleTo1x, v => S.ScaleTo1x = v);
        return page.Root;
    }

    private UIElement FilesPage()
    {
        var page = Tab();
        // Long paths are cut with an ellipsis at 240 units wide. The label changes only after a
        // folder is chosen.
        var folder = new TextBlock
        {
            Text = AppSettings.SaveFolder,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240,
            Foreground = Theme.TextSecondary
        };
        // This is why FilesPage is not static: the dialog is shown with this window as its owner.
        var browse = Ui.TextButton(L.T("Choose…", "Выбрать…"), () =>
        {
            var dialog = new OpenFolderDialog { InitialDirectory = AppSettings.SaveFolder };
            // ShowDialog returns null or false when cancelled. In both cases the folder setting
            // and the label stay as they were.
            if (dialog.ShowDialog(this) != true) return;
            S.SaveFolder = dialog.FolderName;
            AppSettings.Save();
            folder.Text = dialog.FolderName;
        }, accent: false);
        page.Row(L.T("Folder", "Папка"), null, new StackPanel { Orientation = Orientation.Horizontal, Children = { folder, browse } });

        page.Switch(L.T("Ask where to save", "Спрашивать, куда сохранять"),
            L.T("Save in the editor opens a dialog to pick the folder and the name",
                "Кнопка «Сохранить» в редакторе открывает окно выбора папки и имени"),
            S.AskFileName, v => S.AskFileName = v);

        page.Choice(L.T("Format", "Формат"), null,
            [
                (Core.ImageFormat.Png, "PNG"),
                (Core.ImageFormat.Jpeg, "JPEG")
            ],
            S.Format, v => S.Format = v);

        // Every move of the slider is saved at once; JPEGs are saved with the value afterwards.
        var quality = new Slider { Minimum = 0.3, Maximum = 1.0, Value = S.Quality, Width = 170, VerticalAlignment = VerticalAlignment.Center };
        // The slider keeps values between 0.3 and 1.0, so the stored quality is a fraction in that
        // range.
        quality.ValueChanged += (_, e) => { S.Quality = e.NewValue; AppSettings.Save(); };
        page.Row(L.T("JPEG quality", "Качество JPEG"), null, quality);

        page.Switch(L.T("Add @2x to the name", "Добавлять @2x к имени"),
            L.T("For files from a 200 % screen", "Для файлов с экрана 200 %"),
            S.AddScaleSuffix, v => S.AddScaleSuffix = v);

        return page.Root;
    }

    private static UIElement NamesPage()
    {
        var page = Tab();

        // The returned box lets the switch below rewrite the template. The switch never writes
        // S.FileNameTemplate itself: setting template.Text fires the box's TextChanged handler,
        // which stores and saves the template and refreshes the preview.
        var template = FileNameEditor(page);
        // Lists every token the template understands, separated by single spaces.
        page.Hint(string.Join(' ', Core.FileNameTemplate.Tokens));

        // Names taken from what the capture shows, and optionally asked from Claude.
        page.Heading(L.T("Names by content", "Имена по содержимому"));
        // Example: with "Shot {date}", switching on gives "{title} Shot {date}". With "Shot
        // {title} {date}", switching off removes "{title}" to give "Shot  {date}", and splitting
        // on spaces and dropping empty pieces gives "Shot {date}". The default template swaps for
        // its counterpart exactly.
        page.Row(L.T("Name files by what they show", "Называть файлы по содержимому"), null,
            Ui.Switch(Core.FileNameTemplate.NamesByContent(S.FileNameTemplate),
                on =>
                {
                    // Soft landing: the token joins at the front, or is taken
                    // off again, and what stays of the name stays as it is.
                    template.Text = on
                        ? S.FileNameTemplate == "Screenshot {date} at {time}"
                            ? "{title} {date} at {time}"
                            : "{title} " + S.FileNameTemplate
                        : S.FileNameTemplate == "{title} {date} at {time}"
                            ? "Screenshot {date} at {time}"
                            : string.Join(' ', S.FileNameTemplate.Replace("{title}", "", StringComparison.Ordinal)
                                .Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }));
        page.Switch(L.T("Ask Claude for the name", "Спрашивать имя у Claude"),
            L.T("With your own Anthropic key; the capture, made small, goes to Anthropic",
                "По твоему ключу Anthropic; уменьшенный снимок уходит в Anthropic"),
            S.CloudNaming, v => S.CloudNaming = v);

        // Placed after the naming switch: the Anthropic key field and its status line end the tab.
        AddKeyField(page);
        return page.Root;
    }

    /// <summary>
    /// The file name field with a preview of a name made from it with sample
    /// values, refreshed whenever the field changes.
    /// </summary>
    private static TextBox FileNameEditor(Sheet page)
    {
        var box = new TextBox { Text = S.FileNameTemplate, Width = 300, VerticalAlignment = VerticalAlignment.Center };
        var preview = new TextBlock
        {
            Foreground = Theme.TextSecondary,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 8, 0, 0)
        };
        // Renders the live template with fixed sample values and a counter one past S.FileCounter,
        // so the preview shows the number the next file would get.
        void Refresh() => preview.Text = Core.FileNameTemplate.Render(box.Text,
            new Core.FileNameTemplate.Context(DateTimeOffset.Now, TimeZoneInfo.Local,
                "Notepad", L.T("Notes", "Заметки"), L.T("meeting-notes", "заметки-со-встречи"),
                S.FileCounter + 1));
        // Each keystroke stores and saves the template, partial or empty ones included.
        box.TextChanged += (_, _) => { S.FileNameTemplate = box.Text; AppSettings.Save(); Refresh(); };
        page.Row(L.T("File name", "Имя файла"), null, box);
        page.Add(preview);
        // Needed once by hand: Text was set in the initializer before this TextChanged handler
        // existed, so no event fired for it.
        Refresh();
        return box;
    }

    private static UIElement SelectingPage()
    {
        var page = Tab();
        page.Switch(L.T("Crosshair", "Перекрестие"), L.T("Lines through the pointer", "Линии через указатель"),
            S.ShowCrosshair, v => S.ShowCrosshair = v);
        page.Switch(L.T("Magnifier", "Лупа"), L.T("Select an area to the pixel", "Помогает выделить область до пикселя"),
            S.ShowMagnifier, v => S.ShowMagnifier = v);

        // Written with the invariant culture so the box shows plain digits whatever the user's
        // locale.
        var timer = new TextBox { Text = S.TimerSeconds.ToString(CultureInfo.InvariantCulture), Width = 70, VerticalAlignment = VerticalAlignment.Center };
        timer.TextChanged += (_, _) =>
        {
            // Only whole numbers from 1 to 60 are stored. Anything else, such as "", "0", "61" or
            // "abc", leaves the last valid value in the settings, while the box keeps showing what
            // was typed. Typing "1" then "5" saves 1 and then 15.
            if (int.TryParse(timer.Text, out var seconds) && seconds is >= 1 and <= 60)
            {
                S.TimerSeconds = seconds;
                AppSettings.Save();
            }
        };
        page.Row(L.T("Timer, seconds", "Задержка, секунд"), null, timer);

        page.Heading(L.T("Recognized text", "Распознанный текст"));
        page.Switch(L.T("Keep line breaks", "Сохранять переносы строк"), null,
            S.OcrKeepLineBreaks, v => S.OcrKeepLineBreaks = v);
        return page.Root;
    }

    private static void AddKeyField(Sheet p)
    {
        // Password is set in the initializer before the PasswordChanged handler is attached, so
        // loading the stored key does not mark the field as edited.
        var box = new PasswordBox { Width = 220, Password = KeyStore.Read() ?? "", VerticalAlignment = VerticalAlignment.Center };
        var state = new TextBlock { FontSize = 13, Margin = new Thickness(2, 8, 0, 6), TextWrapping = TextWrapping.Wrap, Foreground = Theme.TextSecondary };
        var edited = false;

        // Any keystroke, paste or delete is a change; the key is saved when
        // the field loses focus or when "Check" is used — and nothing else,
        // so arriving here never writes the key back over and over.
        box.PasswordChanged += (_, _) => edited = true;

        // async void because it only updates the status line and nobody awaits it.
        async void Check()
        {
            var key = box.Password;
            // An empty key returns before any await, so the no-key message appears synchronously.
            if (key.Length == 0)
            {
                state.Text = L.T("No key yet: names come from the app and window",
                    "Ключа нет: имена берутся из приложения и окна");
                state.Foreground = Theme.TextSecondary;
                return;
            }
            state.Text = L.T("Checking…", "Проверяю…");
            state.Foreground = Theme.TextSecondary;
            var answer = await Claude.Check(key);

            // If the key changed while the answer was on its way, the newer check decides.
            if (box.Password != key) return;
            // From these lines, Claude.Check returns null when the key works and a message
            // otherwise: null shows the connected text in the accent colour, and a message is
            // shown as is in the danger colour.
            state.Text = answer ?? L.T("Connected: Claude names the files", "Подключено: файлы называет Claude");
            state.Foreground = answer == null ? Theme.Accent : Theme.Danger;
        }

        // The key is stored the moment it leaves the box, not when the
        // window closes — a crash must not lose it.
        void Save()
        {
            // When saving fails, edited stays true. The next focus loss or Check then tries again,
            // and the error stays on the status line meanwhile.
            if (!edited) return;
            if (!KeyStore.Save(box.Password))
            {
                state.Text = L.T("The key could not be saved", "Не удалось сохранить ключ");
                state.Foreground = Theme.Danger;
                return;
            }
            edited = false;
        }
        box.LostFocus += (_, _) => Save();
        p.Row(L.T("Anthropic API key", "Ключ Anthropic API"), null,
            new StackPanel { Orientation = Orientation.Horizontal, Children = { box,
                Ui.TextButton(L.T("Check", "Проверить"), () => { Save(); if (!edited) Check(); }, accent: false) } });
        p.Add(state);

        // A saved key waits for "Check"; without one, say so at once.
        if (box.Password.Length > 0) state.Text = L.T("Key saved. Press Check to test it",
            "Ключ сохранён. «Проверить» — проверка");
        else Check();
    }

    private UIElement Recording()
    {
        // Each Choice takes value and label pairs; the values are what is stored in the settings.
        var p = new Sheet(L.T("Recording", "Запись"));
        p.Switch(L.T("System sound", "Звук системы"), L.T("What plays on the computer", "То, что играет на компьютере"),
            S.RecordSystemAudio, v => S.RecordSystemAudio = v);
        p.Switch(L.T("Microphone", "Микрофон"), L.T("Your voice", "Твой голос"),
            S.RecordMicrophone, v => S.RecordMicrophone = v);

        p.Heading(L.T("Video", "Видео"));
        p.Choice(L.T("Frames per second", "Кадров в секунду"), null,
            [(15, "15"), (30, "30"), (60, "60")], S.RecordFps, v => S.RecordFps = v);
        p.Choice(L.T("Quality", "Качество"), null,
            [
                (Core.RecordQuality.Low, L.T("Low", "Низкое")),
                (Core.RecordQuality.Medium, L.T("Medium", "Среднее")),
                (Core.RecordQuality.High, L.T("High", "Высокое"))
            ],
            S.RecordQuality, v => S.RecordQuality = v);
        p.Switch(L.T("Show the mouse pointer", "Показывать курсор"), null,
            S.RecordCursor, v => S.RecordCursor = v);
        p.Switch(L.T("Highlight clicks", "Подсвечивать клики"), null,
            S.RecordClicks, v => S.RecordClicks = v);
        // 0 is the value for no countdown; the others are shown as plain numbers.
        p.Choice(L.T("Countdown", "Обратный отсчёт"), null,
            [(0, L.T("None", "Нет")), (3, "3"), (5, "5"), (10, "10")], S.RecordCountdown, v => S.RecordCountdown = v);
        p.Switch(L.T("Hide desktop icons", "Скрывать значки рабочего стола"), L.T("While recording", "На время записи"),
            S.RecordHideDesktopIcons, v => S.RecordHideDesktopIcons = v);

        p.Heading("GIF");
        p.Choice(L.T("Frames per second", "Кадров в секунду"), null,
            [(8, "8"), (12, "12"), (15, "15"), (24, "24")], S.GifFps, v => S.GifFps = v);
        p.Choice(L.T("Largest width", "Наибольшая ширина"), null,
            [(480, "480"), (800, "800"), (1200, "1200"), (1920, "1920")], S.GifMaxWidth, v => S.GifMaxWidth = v);
        return p.Root;
    }

    private UIElement QuickAccess()
    {
        var p = new Sheet(L.T("Quick Access", "Быстрый доступ"));
        p.Choice(L.T("Corner", "Угол экрана"), null,
            [
                (Core.QuickAccessCorner.BottomRight, L.T("Bottom right", "Справа внизу")),
                (Core.QuickAccessCorner.BottomLeft, L.T("Bottom left", "Слева внизу"))
            ],
            S.QuickAccessCorner, v => S.QuickAccessCorner = v);
        p.Switch(L.T("Large thumbnails", "Большие миниатюры"), null,
            S.QuickAccessLarge, v => S.QuickAccessLarge = v);
        // Values are seconds, labelled for reading, for example 300 as "5 min". 0 is labelled
        // Never.
        p.Choice(L.T("Close by itself after", "Закрывать сама через"), null,
            [(0, L.T("Never", "Никогда")), (5, "5 s"), (15, "15 s"), (60, "1 min"), (300, "5 min")],
            S.QuickAccessAutoCloseSeconds, v => S.QuickAccessAutoCloseSeconds = v);
        return p.Root;
    }

    private UIElement History()
    {
        var p = new Sheet(L.T("History", "История"));
        // 0 is the value labelled Forever.
        p.Choice(L.T("Keep captures for", "Хранить снимки"),
            L.T("Files you saved stay where they are", "Файлы, которые ты сохранил, остаются на месте"),
            [
                (1, L.T("1 day", "1 день")), (7, L.T("1 week", "1 неделю")), (30, L.T("1 month", "1 месяц")),
                (365, L.T("1 year", "1 год")), (0, L.T("Forever", "Всегда"))
            ],
            S.HistoryRetentionDays, v => S.HistoryRetentionDays = v);
        p.Row(L.T("History folder", "Папка истории"), null,
            Ui.TextButton(L.T("Show", "Показать"), () =>
            {
                // Creates the folder first so opening it cannot fail on a missing folder;
                // CreateDirectory does nothing when it already exists.
                Directory.CreateDirectory(AppPaths.History);
                // UseShellExecute is needed to open a folder path through the shell, because in
                // .NET (Core) it defaults to false.
                Process.Start(new ProcessStartInfo(AppPaths.History) { UseShellExecute = true });
            }, accent: false));
        return p.Root;
    }

    private UIElement Shortcuts()
    {
        var p = new Sheet(L.T("Shortcuts", "Сочетания клавиш"));
        p.Hint(L.T("Click a field and press the keys. Backspace clears it.",
            "Нажми на поле и нажми клавиши. Backspace очищает."));

        // One row per HotkeyManager.Table entry, labelled with its English and Russian text; the
        // fourth field is not used here.
        foreach (var (action, english, russian, _) in HotkeyManager.Table)
        {
            // Read-only, so typed characters never enter the text; the combination is read in
            // PreviewKeyDown instead.
            var box = new TextBox { Text = HotkeyManager.KeysFor(action), Width = 170, IsReadOnly = true, VerticalAlignment = VerticalAlignment.Center };
            box.PreviewKeyDown += (_, e) =>
            {
                // Combinations with Alt arrive as Key.System, with the real key in SystemKey.
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                // A bare Tab passes through, so focus can still move between the fields; Tab with
                // modifiers is recorded like any other key.
                if (key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None) return;
                // Marks every other key as handled, so it does not go on to the box or any later
                // key handling.
                e.Handled = true;
                // Backspace or Delete stores an empty string, which is what clears that shortcut.
                if (key is Key.Back or Key.Delete) { Set(box, action, ""); return; }
                var recorded = HotkeyManager.Describe(key, Keyboard.Modifiers);
                // When Describe returns null, nothing is stored and the field keeps its previous
                // text.
                if (recorded != null) Set(box, action, recorded);
            };
            p.Row(L.T(english, russian), null, box);
        }
        return p.Root;
    }

    /// <summary>
    /// Stores the keys under the action's enum name, so renaming an AppAction member leaves its
    /// saved shortcut behind. The save comes before _hotkeysChanged, so the keys are registered
    /// again from stored values.
    /// </summary>
    private void Set(TextBox box, AppAction action, string keys)
    {
        box.Text = keys;
        S.Hotkeys[action.ToString()] = keys;
        AppSettings.Save();
        _hotkeysChanged();
    }

    private UIElement About()
    {
        var p = new Sheet("Garvedex");
        p.Add(new TextBlock
        {
            Text = L.T("Version ", "Версия ") + $"{AppUpdates.Version} ({AppUpdates.Build})",
            Foreground = Theme.TextSecondary,
            Margin = new Thickness(0, -14, 0, 4)
        });

        // Updates: look now, last look, and — only in an installed copy —
        // the automatic-check switch.
        p.Heading(L.T("Updates", "Обновления"));
        // The row's hint shows the last check time only when one exists.
        p.Row(L.T("Check for updates", "Проверить обновления"),
            _updates.Client.LastCheck is { } last
                ? L.T("Last checked: ", "Последняя проверка: ") + AppLicense.Date(last)
                : null,
            Ui.TextButton(L.T("Check now", "Проверить"), () => _updates.CheckNow().Forget(false), accent: false));
        // The automatic check switch only appears when AppUpdates.IsInstalled is true.
        if (AppUpdates.IsInstalled)
        {
            p.Switch(L.T("Check automatically", "Проверять автоматически"),
                L.T("Once a day; an update is installed only when you press the button",
                    "Раз в день; ставится только по твоей кнопке"),
                _updates.Client.Automatic, v => _updates.Client.Automatic = v);
        }

        // The license stands between the version and the support: whether the
        // app is paid for, what the key is, or where to buy one.
        p.Heading(L.T("License", "Лицензия"));
        AddLicense(p);

        // The row is only offered when the notices file exists on disk.
        if (File.Exists(AppLicense.NoticesPath))
        {
            p.Row(L.T("Component licenses", "Лицензии компонентов"),
                L.T("Open-source parts inside the app and their license texts.",
                    "Чужие компоненты внутри приложения и тексты их лицензий."),
                Ui.TextButton(L.T("Show", "Показать"),
                    () => Process.Start(new ProcessStartInfo(AppLicense.NoticesPath) { UseShellExecute = true }),
                    accent: false));
        }

        p.Heading(L.T("Help", "Помощь"));

        // Changing the switch also counts as having answered the question about reports.
        p.Switch(L.T("Send error reports", "Отправлять отчёты об ошибках"),
            L.T("The app and Windows versions and what happened before the error; never your captures, texts or file names",
                "Версии приложения и Windows и что происходило перед ошибкой; твоих снимков, текстов и имён файлов там нет"),
            S.SendErrorReports, v => { S.SendErrorReports = v; S.ErrorReportsAsked = true; AppSettings.Save(); });
        p.Row(L.T("Welcome tour", "Знакомство"), null,
            Ui.TextButton(L.T("Show again", "Показать заново"), _restartOnboarding, accent: false));
        p.Row(L.T("Log", "Журнал"), L.T("Send it along when reporting a problem",
            "Пришли его, когда сообщаешь о проблеме"),
            Ui.TextButton(L.T("Open folder", "Открыть папку"), () =>
            {
                // The folder comes from the log file's path, and the ! assumes that path has a
                // directory part. It is created first so Explorer has something to open.
                var folder = Path.GetDirectoryName(AppPaths.LogFile)!;
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }, accent: false));
        return p.Root;
    }

    /// <summary>
    /// The license strip of the info page: short verdict next to the state,
    /// then either the active key and removal, or how to buy and how to enter
    /// one. Problems are said as hints under the strip, no balloon.
    /// </summary>
    private void AddLicense(Sheet p)
    {
        var service = AppLicense.Service;
        // Verdict and note fill the first row. An empty Border stands in for the control, since
        // this row has nothing to click.
        var (verdict, note) = AppLicense.Status();

        void Warning(string text)
        {
            p.Hint(text);
        }

        p.Row(verdict, note, new Border());

        // The service's own message and the update advice get their own lines.
        var message = service.Message;
        if (message != null) Warning(message);
        if (service.UpdateRecommended)
            Warning(L.T("A newer version is out — please update.", "Вышла более новая версия — обнови приложение."));

        var key = service.License;
        // The key and its removal are offered only when access is Licensed and a key object
        // exists. Any other state takes the buy and enter path.
        if (service.Access.Kind == AccessKind.Licensed && key != null)
        {
            p.Row(L.T("License key", "Лицензионный ключ"), key.Id, Ui.TextButton(
                L.T("Remove key", "Убрать ключ"), service.Deactivate, accent: false));
            AddKeyEntry(p, L.T("Replace key", "Заменить ключ"));
        }
        else
        {
            if (service.Issue != LicenseIssue.None) Warning(AppLicense.IssueText(service.Issue));
            // The Buy row appears only when BuyUrl parses as an absolute https address; otherwise
            // it is left out.
            if (Uri.TryCreate(service.BuyUrl, UriKind.Absolute, out var buy) && buy.Scheme == Uri.UriSchemeHttps)
            {
                p.Row(L.T("Buy a license", "Купить лицензию"),
                    L.T("The key comes by email; the link in it activates the app by itself.",
                        "Ключ придёт на почту; ссылка из письма сама активирует приложение."),
                    Ui.TextButton(L.T("Buy", "Купить"),
                        () => Process.Start(new ProcessStartInfo(buy.AbsoluteUri) { UseShellExecute = true }),
                        accent: true));
            }
            AddKeyEntry(p, L.T("License key", "Лицензионный ключ"));

            // Keys that do not fit any more are kept, and so is
            // the way to remove them.
            if (key != null || service.Issue == LicenseIssue.Unverified)
                p.Row(L.T("Saved key", "Сохранённый ключ"), key?.Id, Ui.TextButton(
                    L.T("Remove key", "Убрать ключ"), service.Deactivate, accent: false));
        }

        // Only added when the service reports a first-seen date.
        if (service.FirstSeen is { } since)
            p.Hint(L.T("With us since ", "С нами с ") + AppLicense.Date(since) + ".");
    }

    /// <summary>
    /// Field for a new key: the answer to a wrong one is said under the field
    /// like everywhere in the app, not in a balloon.
    /// </summary>
    private void AddKeyEntry(Sheet p, string title)
    {
        var box = new TextBox { Width = 220, VerticalAlignment = VerticalAlignment.Center };
        var problem = new TextBlock { Foreground = Theme.Danger, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0), Visibility = Visibility.Collapsed };
        // Any edit hides the previous error, so a stale message never sits under a changed key.
        box.TextChanged += (_, _) => problem.Visibility = Visibility.Collapsed;
        p.Row(title, null, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { box, Ui.TextButton(L.T("Activate", "Активировать"), () =>
            {
                // Blank or whitespace-only input is ignored, but Activate receives the text
                // untrimmed.
                if (box.Text.Trim().Length == 0) return;
                // On success nothing changes here: the field and any hidden error stay as they
                // are.
                if (AppLicense.Service.Activate(box.Text)) return;
                problem.Text = AppLicense.KeyDoesNotFit;
                problem.Visibility = Visibility.Visible;
            }, accent: false) }
        });
        p.Add(problem);
    }
}
