/*
 * Shows the capture history as tiles grouped by local day, with the newest day first, narrowed by
 * a tab filter and a search box. Reload reads the history from the library in the background and
 * keeps only the newest result, and Build then recreates every tile from that cached list. A
 * filter change or a keystroke rebuilds from the cache without reading the disk. Library change
 * events restart a short timer, so a burst of changes produces a single reload. Each tile loads
 * its thumbnail when it is loaded and handles its own clicks and context menu, while a Ctrl
 * multi-selection is kept by id and repainted through Mark.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Garvedex;

/// <summary>
/// Full list of captures, last first, with a filter and a search line. Starts empty and fills in
/// asynchronously, so the window opens at once even over a large history.
/// </summary>
public sealed partial class HistoryWindow : Window {

    readonly CaptureLibrary _library;
    readonly ICardActions _actions;
    /// <summary>Shows the capture's thumbnail card.</summary>
    readonly Action<CaptureItem> _showCard;
    /// <summary>
    /// Holds alternating day captions and wrap panels of tiles; Build clears it and fills it again.
    /// </summary>
    readonly StackPanel _days = new();
    readonly TextBox _search = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                                       VerticalContentAlignment = System.Windows.VerticalAlignment.Center, MinHeight = 0,
                                       Padding = new Thickness(0), Foreground = Theme.Text };

    /// <summary>
    /// Index of the selected tab, cast to Filter in Visible, so the tab order must match the enum
    /// order: All, Screenshots, Recordings, Opened.
    /// </summary>
    int _filter;
    // Reloading shortly after processing, copying or deleting must not hammer the disk: requests
    // spaced within the interval coalesce into one.
    readonly DispatcherTimer _reload = new() { Interval = TimeSpan.FromMilliseconds(200) };
    // Selection of a multi-selection by Ctrl, by id; it survives a reload.
    readonly HashSet<Guid> _selection = [];
    /// <summary>
    /// Maps ids to the tiles of the current build only; Build clears it, so Mark never repaints a
    /// detached tile.
    /// </summary>
    readonly Dictionary<Guid, Border> _tiles = [];
    /// <summary>
    /// The last history read that won the reload race; Visible filters it, and deleting the
    /// selection draws its items from it.
    /// </summary>
    List<CaptureItem> _items = [];
    /// <summary>Requests to reload; a disk read that finished a reload ago must not overwrite a fresher result.</summary>
    int _reloads;

    public HistoryWindow(CaptureLibrary library, ICardActions actions, Action<CaptureItem> showCard) {
        _library = library; _actions = actions; _showCard = showCard;
        Title = L.T("Capture History", "История снимков");
        Width = 980; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Theme.Dress(this, null);

        // Every keystroke rebuilds all tiles from the cached list, with no disk read.
        _search.TextChanged += (_, _) => Build();
        var hint = new TextBlock { Text = L.T("Search by name and text", "Поиск по имени и тексту"),
                                   Foreground = Theme.TextSecondary, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                   IsHitTestVisible = false };
        // The hint shares a grid cell with the text box, drawn behind it, and is not hit-testable,
        // so clicks on it reach the box.
        _search.TextChanged += (_, _) => hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Grid field = new() { Children = { hint, _search }, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(field, 1);
        // The icon sits in the auto-width column and the text field in the star column 1.
        Grid search = new() { Children = { Icons.Make("search", 16, Theme.TextSecondary), field } };
        search.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        search.ColumnDefinitions.Add(new());
        Border frame = new() { Width = 280, Height = 38, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(10),
                               Background = Theme.Card, BorderBrush = Theme.CardStroke, BorderThickness = new Thickness(1),
                               Child = search, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };

        Grid head = new() { Children = { Ui.PageTitle(L.T("History", "История")), frame }, Margin = new Thickness(0, 0, 0, 18) };
        // Choosing a tab stores its index and rebuilds at once.
        StackPanel header = new() { Margin = new Thickness(32, 26, 32, 0),
                                    Children = { head, Ui.Tabs([L.T("All", "Все"), L.T("Screenshots", "Снимки"), L.T("Recordings", "Записи"), L.T("Opened", "Открытые")],
                                                               i => { _filter = i; Build(); }) } };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel body = new();
        body.Children.Add(header);
        _days.Margin = new Thickness(32, 4, 32, 24);
        body.Children.Add(new ScrollViewer { Content = _days, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Content = new Border { Background = Theme.Surface, CornerRadius = new CornerRadius(16, 16, 0, 0), Margin = new Thickness(12, 0, 12, 0), Child = body };
        // Stopping inside Tick makes the timer fire once per burst of requests.
        _reload.Tick += (_, _) => { _reload.Stop(); Reload().Forget(); };
        // Each history change pushes the tick another 200 ms away; changes at 0, 150 and 300 ms
        // yield one reload at about 500 ms.
        void markReloadPending() { _reload.Stop(); _reload.Start(); }
        library.HistoryChanged += markReloadPending;
        // Unsubscribing on close stops the library from calling into a closed window and from
        // holding a reference to it.
        Closed += (_, _) => { library.HistoryChanged -= markReloadPending; _reload.Stop(); };
        KeyDown += OnKey;
        // Until this first read completes, Build has not run and the list area stays empty.
        Reload().Forget();
    }

    async Task Reload() {
        // Each call takes a ticket. If reloads 1 and 2 overlap and 1 finishes last, its ticket no
        // longer equals the counter of 2, so its result is dropped.
        int mine = ++_reloads;
        List<CaptureItem> items = await _library.History();
        if (mine != _reloads) return;                                  // a newer reload has started since
        _items = items;
        // Entries removed from history leave the selection too.
        _selection.IntersectWith(items.Select(i => i.Id));
        Build();
    }

    IEnumerable<CaptureItem> Visible() {
        Filter filter = (Filter)_filter;
        // Trimming makes a query of only spaces match everything.
        string q = _search.Text.Trim();
        // An imported recording passes both the Recordings and the Opened filters, while
        // Screenshots excludes imported items as well as recordings.
        return _items.Where(i => filter switch {
                         Filter.Screenshots => !i.Record.IsImported && !i.IsRecording,
                         Filter.Recordings => i.IsRecording,
                         Filter.Opened => i.Record.IsImported,
                         _ => true,
                     })
                     .Where(i => q.Length == 0 || new[] { i.Record.Title, i.Record.AppName, i.Record.WindowTitle, i.Record.SourceName }
                         .Any(t => t?.Contains(q, StringComparison.CurrentCultureIgnoreCase) == true));
    }

    void Build() {
        // Both the panel and the tile map are reset, so a rebuild starts from nothing.
        _days.Children.Clear(); _tiles.Clear();
        List<CaptureItem> visible = [.. Visible()];
        if (visible.Count == 0)
            _days.Children.Add(new TextBlock { Text = L.T("Nothing here yet", "Пока ничего нет"), Margin = new Thickness(0, 40, 0, 0),
                                                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = Theme.TextSecondary, Opacity = 0.7 });
        // Groups by the calendar day in local time and orders the groups from the newest day down;
        // within a day, items keep their order in _items.
        foreach (var group in visible.GroupBy(i => i.Record.Date.ToLocalTime().Date).OrderByDescending(g => g.Key)) {
            var caption = Ui.Caps(DayTitle(group.Key));
            caption.Margin = new Thickness(0, 20, 0, 12);
            _days.Children.Add(caption);
            WrapPanel wrap = new();
            foreach (var item in group)
                wrap.Children.Add(Tile(item));
            _days.Children.Add(wrap);
        }
    }

    static string DayTitle(DateTime day) {
        // The group keys carry no time of day, so plain equality with Today works; the labels are
        // fixed when Build runs.
        if (day == DateTime.Today) return L.T("Today", "Сегодня");
        if (day == DateTime.Today.AddDays(-1)) return L.T("Yesterday", "Вчера");
        // Older days use the long date pattern of the UI culture.
        return day.ToString("D", CultureInfo.CurrentUICulture);
    }

    Border Tile(CaptureItem item) {
        Border picture = new() { Height = 118, CornerRadius = new CornerRadius(10, 10, 0, 0),
                                 Background = Theme.Group };
        Func<BitmapSource>? thumbnail = null;
        // The name falls back through the title, window title, app name and source name, and
        // finally to the local capture time in short form.
        string name = item.Record.Title ?? item.Record.WindowTitle ?? item.Record.AppName
                      ?? item.Record.SourceName ?? item.Record.Date.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        string kind = item.IsRecording ? L.T("Video", "Видео") : item.Record.AppName ?? L.T("Screenshot", "Снимок");
        StackPanel text = new() {
            Margin = new Thickness(12, 10, 12, 12),
            Children = { new TextBlock { Text = name, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis },
                         new TextBlock { Text = $"{kind} · {item.Record.PixelWidth} × {item.Record.PixelHeight}",
                                        FontSize = 12, Foreground = Theme.TextSecondary, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis } },
        };

        Grid media = new() { Children = { picture } };
        // The video's length on the picture, only where it is known.
        if (item.IsRecording && item.Record.Duration is { } seconds) {
            TimeSpan length = TimeSpan.FromSeconds(seconds);
            media.Children.Add(new Border {
                Background = Theme.BarBack, CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(8), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Child = new TextBlock { Text = length.ToString(length.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture),
                                        Foreground = Theme.BarText, FontSize = 11, FontWeight = FontWeights.Medium },
            });
        }

        Border tile = new() { Width = 222, Margin = new Thickness(0, 0, 14, 14), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(2),
                              Background = Theme.Card,
                              Child = new StackPanel { Children = { media, text } } };
        // The tile is registered before Mark, so a selection that survived a reload is drawn on
        // the new tile.
        _tiles[item.Id] = tile;
        Mark(item.Id);
        // Loaded can fire again when the tile re-enters the visual tree.
        tile.Loaded += async (_, _) => {
            // The picture is already there from an earlier load.
            if (picture.Background is ImageBrush) return;
            // A video thumbnail comes from VideoTools, while an image thumbnail is decoded on a
            // pool thread; a null result keeps the plain placeholder.
            BitmapSource? shot = item.IsRecording ? await VideoTools.Thumbnail(item.HistoryPath, 444)
                : await Task.Run(thumbnail ??= () => Images.Thumbnail(item.HistoryPath, 444));
            if (shot is not null) picture.Background = new ImageBrush(shot) { Stretch = Stretch.UniformToFill, AlignmentY = System.Windows.Media.AlignmentY.Top };
        };
        tile.MouseLeftButtonDown += (_, e) => {
            // A double click opens the trimmer or the editor and leaves the selection as it is;
            // its first click has already gone through the selection logic below.
            if (e.ClickCount == 2) { if (item.IsRecording) _actions.TrimVideo(item); else _actions.Edit(item); return; }
            // A click without Ctrl first clears the old selection and repaints those tiles.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 && _selection.Count > 0) {
                var before = _selection.ToList();
                _selection.Clear();
                foreach (Guid id in before) Mark(id);
            }
            // Toggles the tile. After a plain click the set is empty, so the tile always ends up
            // selected, while a Ctrl-click on a selected tile removes it.
            if (!_selection.Add(item.Id)) _selection.Remove(item.Id);
            Mark(item.Id);
            Focus();                        // so Delete applies to the selection, not to the open search
        };
        tile.ContextMenu = Menu(item);
        return tile;
    }

    void Mark(Guid id) {
        // Ids that have no tile in the current build are skipped.
        if (_tiles.TryGetValue(id, out Border? tile))
            tile.BorderBrush = _selection.Contains(id) ? Theme.Accent : Theme.CardStroke;
    }

    /// <summary>Right-click menu: actions by kind plus copying and deleting.</summary>
    ContextMenu Menu(CaptureItem item) {
        ContextMenu menu = new();
        // Adds a menu entry that runs the given action on click.
        void add(string title, Action click) {
            MenuItem entry = new() { Header = title };
            entry.Click += (_, _) => click();
            menu.Items.Add(entry);
        }
        if (item.IsRecording) {
            add(L.T("Play", "Воспроизвести"), () => Play(item).Forget());
            add(L.T("Trim", "Обрезать"), () => _actions.TrimVideo(item));
            add(L.T("Save as GIF…", "Сохранить как GIF…"), () => Gif(item).Forget());
        } else {
            add(L.T("Edit", "Редактировать"), () => _actions.Edit(item));
            add(L.T("Pin", "Закрепить"), () => _actions.Pin(item));
        }
        add(L.T("Show thumbnail", "Показать миниатюру"), () => _showCard(item));
        add(L.T("Copy", "Копировать"), () => Copy(item).Forget());
        add(L.T("Show in Explorer", "Показать в Проводнике"), () => ShowInExplorer(item).Forget());
        add(L.T("Save as…", "Сохранить как…"), () => SaveAs(item).Forget());
        menu.Items.Add(new Separator());
        // If the right-clicked tile is selected, every selected item goes, in history order;
        // otherwise only this item goes and the selection is untouched.
        add(L.T("Move to the Recycle Bin", "В Корзину"), () => Remove(_selection.Contains(item.Id)
            ? [.. _items.Where(i => _selection.Contains(i.Id))] : [item]).Forget());
        return menu;
    }

    void OnKey(object sender, KeyEventArgs e) {
        // Delete is ignored while the search box has focus, so that it edits the text instead.
        if (e.Key != Key.Delete || _selection.Count == 0 || _search.IsKeyboardFocusWithin) return;
        Remove([.. _items.Where(i => _selection.Contains(i.Id))]).Forget();
        e.Handled = true;
    }

    async Task Play(CaptureItem item) {
        string file = await _library.ShareableFile(item);
        // Opens the file returned by ShareableFile through the shell, in its default application.
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }

    async Task Gif(CaptureItem item) {
        // Starts from the library's suggested name with the extension changed to .gif.
        SaveFileDialog dialog = new() {
            FileName = Path.ChangeExtension(_library.SuggestedFileName(item), ".gif"),
            InitialDirectory = AppSettings.SaveFolder,
            Filter = "GIF|*.gif",
            DefaultExt = ".gif",
        };
        // The export runs only when the dialog is confirmed.
        if (dialog.ShowDialog(this) == true)
            await ThumbnailCard.MakingGif(() => VideoTools.ExportGif(item.HistoryPath, dialog.FileName));
    }

    async Task Copy(CaptureItem item) {
        // Only IO, access and COM errors end in a failure toast; any other exception escapes the
        // task.
        try { await _library.Copy(item); Toast.Show(L.T("Copied", "Скопировано")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
        { Toast.Failed(L.T("Could not copy the screenshot", "Не удалось скопировать снимок"), ex); }
    }

    async Task SaveAs(CaptureItem item) {
        string suggested = _library.SuggestedFileName(item);
        string extension = Path.GetExtension(suggested);
        SaveFileDialog dialog = new() {
            FileName = suggested,
            InitialDirectory = AppSettings.SaveFolder,
            Filter = item.IsRecording ? $"{extension.TrimStart('.').ToUpperInvariant()}|*{extension}" : "PNG|*.png|JPEG|*.jpg",
            DefaultExt = extension,
        };
        // The save folder is created before the dialog opens, so its initial directory exists.
        Directory.CreateDirectory(AppSettings.SaveFolder);
        if (dialog.ShowDialog(this) != true) return;
        try { await _library.SaveAs(item, dialog.FileName); }
        // A full disk or a permission error.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Toast.Failed(L.T("Could not save the screenshot", "Не удалось сохранить снимок"), ex); }
    }

    async Task Remove(List<CaptureItem> items) {
        // Full-disk and permission errors become a toast instead of escaping the task.
        try { await _library.RemoveFromHistory(items); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Toast.Failed(L.T("Could not move the screenshot to the Recycle Bin", "Не удалось переместить снимок в Корзину"), ex); }
    }

    /// <summary>
    /// The order must match the tab captions, because the tab index is cast straight to this enum.
    /// </summary>
    enum Filter { All, Screenshots, Recordings, Opened }
}
