using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Garvedex.Core;
using SavingDialog = Microsoft.Win32.SaveFileDialog;

namespace Garvedex;

/// <summary>
/// One floating card per capture. Item is replaced after every save or change to the picture, so
/// handlers must read Item when they run rather than capture it early.
/// </summary>
public sealed class ThumbnailCard : Window
{
    private readonly QuickAccessController _controller;
    private readonly CaptureLibrary _library;
    private readonly ICardActions _actions;
    private readonly Image _image;
    private readonly Grid _buttons;
    private readonly TextBlock _badge;
    private readonly Border _badgeBox;
    private DispatcherTimer? _autoClose;
    private Button? _saveButton;
    private Point? _pressed;
    private (double X, double Y) _place;
    private bool _followsScale;

    /// <summary>The item as it is right now — after a save or a change to the picture it is a new one.</summary>
    public CaptureItem Item { get; private set; }

    /// <summary>The picture, scaled down to fit — what a transform starts from.</summary>
    public BitmapSource Thumbnail { get; private set; }

    public ThumbnailCard(QuickAccessController controller, CaptureLibrary library, ICardActions actions,
        CaptureItem item, BitmapSource thumbnail)
    {
        _controller = controller;
        _library = library;
        _actions = actions;
        Item = item;
        Thumbnail = thumbnail;

        WindowStyle = WindowStyle.None;
        // WPF only allows a transparent window when WindowStyle is None, which is set just above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        // Showing without activation leaves keyboard focus wherever the user was working when the
        // card appears.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Width = QuickAccessController.CardWidth();
        Height = QuickAccessController.CardHeight();

        _image = new Image { Stretch = Stretch.Uniform };
        _image.Source = thumbnail;

        _badge = new TextBlock { Foreground = Brushes.White, FontSize = 12, Margin = new Thickness(6, 3, 6, 3) };
        _badgeBox = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xAA, 0, 0, 0)),
            CornerRadius = new CornerRadius(4),
            Child = _badge,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(6),
        };

        // Hidden rather than Collapsed keeps the strip's layout, so it appears on hover without
        // the card reflowing.
        _buttons = new Grid { Visibility = Visibility.Hidden };
        // The buttons must exist before Update runs below, or the save button would keep its
        // initial icon and tooltip.
        BuildButtons();

        // Later children draw on top: the buttons cover the badge, and the badge covers the
        // picture.
        var grid = new Grid();
        grid.Children.Add(_image);
        grid.Children.Add(_badgeBox);
        grid.Children.Add(_buttons);

        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x78, 0x80, 0x80, 0x80)),
            Child = grid,
            Background = Theme.Panel,
        };

        Content = card;
        ContextMenu = BuildMenu();
        // Sets the badge and the save button's state for the first item.
        Update(item);

        // Floating — it stays where it was put, even over a full-screen game — and
        // excluded from capture, or every "screenshot" of the desktop would have
        // Garvedex's own UI in it.
        SourceInitialized += delegate { Screens.MakeFloating(this, true); Screens.ExcludeFromCapture(this); };
        // Hovering pauses the auto-close countdown and leaving restarts it. _autoClose stays null
        // until StartAutoClose is called, so neither does anything before then.
        MouseEnter += delegate { _buttons.Visibility = Visibility.Visible; _autoClose?.Stop(); };
        // Dropping the press on leave keeps a press that ended outside the card from starting a
        // drag later.
        MouseLeave += delegate { _buttons.Visibility = Visibility.Hidden; _autoClose?.Start(); _pressed = null; };
        MouseLeftButtonDown += (_, e) => _pressed = e.GetPosition(this);
        MouseLeftButtonUp += (_, _) => _pressed = null;
        MouseMove += OnDragMove;

        // It fades in as it lands — a card that just pops would ask to be noticed.
        Opacity = 0;
        Loaded += delegate { BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140))); };
    }

    private void BuildButtons()
    {
        // One dark backing for the whole strip so the white icons do not sit on
        // the picture bare.
        _buttons.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x78, 0, 0, 0)),
        });

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        Button Add(string icon, string tip, Action click)
        {
            var b = Ui.BarIconButton(icon, tip, click, 20, Brushes.White);
            row.Children.Add(b);
            return b;
        }

        // Alt is read at click time: holding it copies and keeps the card open.
        Add("copy", L.T("Copy (Alt: keep open)", "Копировать (Alt: не закрывать)"),
            () => Copy((Keyboard.Modifiers & ModifierKeys.Alt) != 0).Forget(false));
        _saveButton = Add("save", L.T("Save", "Сохранить"), () => SaveOrReveal().Forget(false));
        // Which buttons appear is decided once, from the item the card was built with.
        if (Item.IsRecording)
            Add("edit", L.T("Trim", "Обрезать"), () => _actions.TrimVideo(Item));
        else
        {
            // Edit and Pin hand the item on and close without saving.
            Add("edit", L.T("Edit", "Редактировать"), () => { _actions.Edit(Item); _controller.Close(this, false); });
            Add("pin", L.T("Pin", "Закрепить"), () => { _actions.Pin(Item); _controller.Close(this, false); });
        }
        _buttons.Children.Add(row);

        // Close sits on top of the thumbnail, so it keeps its own chrome ring
        // instead of joining the row — one click less than opening the menu.
        var close = new Button
        {
            Style = Ui.BarStyle,
            Content = Icons.Make("close", 14, Brushes.White),
            Padding = new Thickness(4),
            Margin = new Thickness(4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Focusable = false,
            Background = new SolidColorBrush(Color.FromArgb(0x78, 0, 0, 0)),
            BorderThickness = new Thickness(0),
            ToolTip = L.T("Close", "Закрыть"),
        };
        close.Click += delegate { _controller.Close(this, true); };
        _buttons.Children.Add(close);
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        MenuItem Add(string title, Action click)
        {
            var m = new MenuItem { Header = title };
            m.Click += delegate { click(); };
            menu.Items.Add(m);
            return m;
        }

        Add(L.T("Copy and keep open", "Копировать, не закрывая"), () => Copy(true).Forget(false));
        Add(L.T("Save as…", "Сохранить как…"), () => SaveAs().Forget(false));
        Add(L.T("Save all", "Сохранить все"), _controller.SaveAll);

        // A recording has no Edit surface — the picture is the video, and only its
        // ends can be cut off.
        if (Item.IsRecording)
        {
            Add(L.T("Save as GIF…", "Сохранить как GIF…"), () => ExportGif().Forget(false));
            Add(L.T("Play", "Воспроизвести"), () => Open().Forget(false));
        }
        else
        {
            // With a scale above 1 the picture shrinks by 1/scale and is stored at scale 1. For
            // example, 2000 px wide at scale 2 becomes 1000 px. Otherwise the same image and scale
            // go back unchanged.
            Add(L.T("Scale to 1x", "Уменьшить до 1x"), () => Transform(image =>
                Item.Record.Scale > 1 ? (Images.Scaled(image, 1.0 / Item.Record.Scale), 1) : (image, Item.Record.Scale)).Forget(false));
            Add(L.T("Flip horizontally", "Отразить по горизонтали"), () => Transform(image => (Images.Flipped(image, true), Item.Record.Scale)).Forget(false));
            Add(L.T("Flip vertically", "Отразить по вертикали"), () => Transform(image => (Images.Flipped(image, false), Item.Record.Scale)).Forget(false));
            Add(L.T("Open with…", "Открыть с помощью…"), () => OpenWith().Forget(false));
        }
        menu.Items.Add(new Separator());
        Add(L.T("Move to the Recycle Bin", "В Корзину"), () => Trash().Forget(false));
        Add(L.T("Close all", "Закрыть все"), _controller.CloseAll);
        return menu;
    }

    public void Update(CaptureItem item)
    {
        Item = item;
        _badgeBox.Visibility = item.IsRecording ? Visibility.Visible : Visibility.Collapsed;
        // A missing duration shows as 0:00. Hours appear only from 3600 s up: 125 s shows "2:05"
        // and 3725 s shows "1:02:05".
        if (item.IsRecording)
            _badge.Text = TimeSpan.FromSeconds(item.Record!.Duration ?? 0)
                .ToString(item.Record.Duration >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
        // The second button says what happens next — save, or a folder once the
        // file is already one, since clicking again then shows it in Explorer.
        if (_saveButton is not null)
        {
            _saveButton.Content = Icons.Make(item.SavedPath is null ? "save" : "folder", 20, Brushes.White);
            _saveButton.ToolTip = item.SavedPath is null ? L.T("Save", "Сохранить") : L.T("Show in Explorer", "Показать в Проводнике");
        }
    }

    /// <summary>Where the card sits — remembered, so it can follow the screen's scale.</summary>
    public void MoveTo(double x, double y)
    {
        _place = (x, y);
        Screens.MoveTo(this, x, y);

        // The handler is attached only once. Later calls just update _place, which the handler
        // reads when it fires.
        if (_followsScale) return;
        _followsScale = true;
        // Moving it to a screen of another scale raises this, and the card has to
        // be put back where it was asked to be — only now it is sized in that
        // screen's own units, so the same place means a different point.
        DpiChanged += delegate { Screens.MoveTo(this, _place.X, _place.Y); };
    }

    public void StartAutoClose(int seconds)
    {
        _autoClose = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // The timer is stopped first so it cannot tick again. An auto-close saves.
        _autoClose.Tick += delegate { _autoClose!.Stop(); _controller.Close(this, remember: true); };
        _autoClose.Start();
    }

    // ---- the drag ----

    private async void OnDragMove(object sender, MouseEventArgs e)
    {
        // A drag needs a press that began on this card and a button still held.
        if (_pressed is not { } from || e.LeftButton != MouseButtonState.Pressed) return;
        var now = e.GetPosition(this);
        // The pointer must move at least 6 units on one axis, so an ordinary click never becomes a
        // drag.
        if (Math.Abs(now.X - from.X) < 6 && Math.Abs(now.Y - from.Y) < 6) return;
        // Cleared before the await so the mouse moves that arrive meanwhile cannot start a second
        // drag.
        _pressed = null;

        // The file goes out first so the drag carries an absolute path, and the
        // file stays on disk whether or not the drop lands — a failed drag loses
        // nothing. Only a completed drag dismisses the card: a user who cancelled
        // still has the thumbnail to try again with.
        try
        {
            var file = await _library.ShareableFile(Item);
            // DoDragDrop returns only when the drop finishes or is cancelled.
            var result = DragDrop.DoDragDrop(this,
                new System.Windows.DataObject(DataFormats.FileDrop, new[] { file }), DragDropEffects.Copy);
            if (result != DragDropEffects.None) _controller.Close(this, remember: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { Toast.Failed(L.T("Could not prepare the file", "Не удалось подготовить файл"), exception); }
    }

    // ---- the actions a button, a key and the menu all run ----

    private async Task Copy(bool keepOpen)
    {
        try
        {
            await _library.Copy(Item);
            if (!keepOpen) _controller.Close(this, remember: true);
            else Toast.Show(L.T("Copied", "Скопировано"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or COMException)
            { Toast.Failed(L.T("Could not copy the screenshot", "Не удалось скопировать снимок"), exception); }
    }

    /// <summary>Reveals the saved file in Explorer, or saves it if there is none — the second
    /// button changes meaning once the file exists.</summary>
    private async Task SaveOrReveal()
    {
        // A saved path can go stale if the file was moved or deleted. In that case the item is
        // saved again.
        if (Item.SavedPath is { } path && await CaptureLibrary.Exists(path)) Reveal(path);
        else await Save();
    }

    public static void Reveal(string path) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });

    public async Task Save()
    {
        try { Update(await _library.Save(Item)); Toast.Show(L.T("Saved", "Сохранено")); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { Toast.Failed(L.T("Could not save the screenshot", "Не удалось сохранить снимок"), exception); }
    }

    private async Task SaveAs()
    {
        var name = _library.SuggestedFileName(Item);
        var extension = Path.GetExtension(name);
        var dialog = new SavingDialog
        {
            FileName = name,
            InitialDirectory = AppSettings.SaveFolder,
            Filter = Item.IsRecording ? extension.TrimStart('.').ToUpperInvariant() + "|*" + extension
                                       : "PNG|*.png|JPEG|*.jpg",
            DefaultExt = extension,
        };
        // The save folder is created first so the dialog can open in it.
        Directory.CreateDirectory(AppSettings.SaveFolder);
        if (dialog.ShowDialog() != true) return;
        try { Update(await _library.SaveAs(Item, dialog.FileName)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { Toast.Failed(L.T("Could not save the screenshot", "Не удалось сохранить снимок"), exception); }
    }

    /// <summary>Reads the full-size snapshot, changes it, and puts it back as a new item.</summary>
    private async Task Transform(Func<BitmapSource, (BitmapSource image, double scale)> change)
    {
        try
        {
            // This reads the full-size snapshot, not the thumbnail, off the UI thread.
            var bytes = await Task.Run(() => File.ReadAllBytes(Item.HistoryPath));
            var (transformed, scale) = change(Images.Load(bytes));
            // One frame, not a Drawing each: ReplaceImage needs the picture detached
            // from this thread, and a Drawing is pinned to the one it was built on.
            var frozen = Images.ToBitmap(Images.ToFrame(transformed));
            Update(await _library.ReplaceImage(Item, frozen, scale));
            // The thumbnail is rebuilt from the new picture, capped at 800.
            _image.Source = Thumbnail = Images.Thumbnail(frozen, 800);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            { Toast.Failed(L.T("Could not change the picture", "Не удалось изменить картинку"), exception); }
    }

    /// <summary>Asks where the GIF goes, then makes it from the recording.</summary>
    private async Task ExportGif()
    {
        var name = Path.ChangeExtension(_library.SuggestedFileName(Item), ".gif");
        var dialog = new SavingDialog
        {
            FileName = name, InitialDirectory = AppSettings.SaveFolder, Filter = "GIF|*.gif",
            DefaultExt = ".gif",
        };
        if (dialog.ShowDialog() != true) return;

        await MakingGif(() => VideoTools.ExportGif(Item.HistoryPath, dialog.FileName));
    }

    /// <summary>The part of a GIF everyone makes is the same, so it lives in one place.</summary>
    public static async Task MakingGif(Func<Task> work)
    {
        Toast.Show(L.T("Making the GIF…", "Делаю GIF…"));
        try { await work(); Toast.Show(L.T("GIF saved", "GIF сохранён")); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException
            or COMException or ArgumentException)
            { Toast.Failed(L.T("Could not make the GIF", "Не удалось сделать GIF"), exception); }
    }

    private async Task Open()
    {
        var file = await _library.ShareableFile(Item);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
    }

    private async Task OpenWith()
    {
        var file = await _library.ShareableFile(Item);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rundll32.exe", $"shell32.dll,OpenAs_RunDLL {file}")
            { UseShellExecute = true });
    }

    private async Task Trash()
    {
        // Once the file is in the Recycle Bin there is nothing to save, so the card closes with
        // save false.
        try { await _library.Trash(Item); _controller.Close(this, remember: false); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { Toast.Failed(L.T("Could not move the screenshot to the Recycle Bin", "Не удалось переместить снимок в Корзину"), exception); }
    }
}
