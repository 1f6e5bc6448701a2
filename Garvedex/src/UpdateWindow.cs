/*
 * Leads the user through one update in stages that reuse a single footer. First it shows the offer
 * (skip, later or update), then a download with progress and a cancel button, then a prompt to
 * start the installer. Each stage replaces the button row through Buttons and the status line
 * through Say. The caller supplies isBusy to block installing during a capture, withdrawn to learn
 * that the version was skipped, and quit to exit once the installer has started. Closing the
 * window cancels any download in flight.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zentanix.Updates;

namespace Garvedex;

/// <summary>
/// Offers a new version and, when the user says so, downloads and installs it.
/// </summary>
public sealed class UpdateWindow : Window
{
    readonly UpdateItem _update;
    readonly UpdateClient _client;
    readonly Func<bool> _isBusy;
    readonly Action _withdrawn;
    readonly Action _quit;
    readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    readonly ProgressBar _progress = new() { Height = 4, Maximum = 1, Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
    readonly TextBlock _status = new()
    {
        Foreground = Theme.TextSecondary, TextWrapping = TextWrapping.Wrap,
        FontSize = 13, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Replaced by each Download call and cancelled when the window closes.
    /// </summary>
    CancellationTokenSource? _cancel;
    /// <summary>
    /// The downloaded installer path, set only after a download returns without an exception.
    /// </summary>
    string? _file;

    public UpdateWindow(UpdateItem update, UpdateClient client, Func<bool> isBusy, Action withdrawn, Action quit)
    {
        _update = update;
        _client = client;
        _isBusy = isBusy;
        _withdrawn = withdrawn;
        _quit = quit;

        Title = L.T("Garvedex update", "Обновление Garvedex");
        Theme.Dress(this, Theme.Surface);
        Width = 560; Height = 480; MinWidth = 420; MinHeight = 320;
        ShowActivated = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var header = new StackPanel { Margin = new Thickness(28, 24, 28, 14) };
        header.Children.Add(Ui.PageTitle(L.T("A new version is available", "Доступна новая версия")));
        header.Children.Add(new TextBlock
        {
            Text = AppUpdates.Version + " → " + update.Version,
            Foreground = Theme.TextSecondary, Margin = new Thickness(0, 6, 0, 0)
        });

        var notes = new StackPanel { Margin = new Thickness(28, 0, 28, 8) };
        bool russian = L.IsRussian;
        foreach (var line in UpdateNotes.ToLines(update.NotesIn(russian ? "ru" : "en")))
            notes.Children.Add(new TextBlock
            {
                Text = line, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2), LineHeight = 21
            });

        var footer = new StackPanel { Margin = new Thickness(28, 6, 24, 20) };
        footer.Children.Add(_progress);
        footer.Children.Add(_status);
        footer.Children.Add(_buttons);

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer { Content = notes, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Closing mid-download signals the token, so the download is asked to stop rather than run
        // on after the window is gone.
        Closed += (_, _) => _cancel?.Cancel();
        ShowOffer();
    }

    /// <summary>
    /// Replaces the whole row, so the buttons of each stage never mix with those of the previous
    /// one; argument order is left-to-right order.
    /// </summary>
    void Buttons(params UIElement[] items)
    {
        _buttons.Children.Clear();
        foreach (var item in items) _buttons.Children.Add(item);
    }

    /// <summary>
    /// Null hides the status line, while any string, even an empty one, shows it.
    /// </summary>
    void Say(string? text)
    {
        _status.Text = text ?? "";
        _status.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    void ShowOffer()
    {
        Buttons(
            Ui.TextButton(L.T("Skip this version", "Пропустить эту версию"), () =>
            {
                // The skip is recorded with the client first, then the caller is told through
                // withdrawn, and only then does the window close.
                _client.Skip(_update.Version);
                _withdrawn();
                Close();
            }, false),
            Ui.TextButton(L.T("Later", "Позже"), Close, false),
            Ui.TextButton(L.T("Update", "Обновить"), () => Download().Forget(), true));
    }

    async Task Download()
    {
        // A fresh source for each attempt, so Try again after a cancel does not start with a token
        // that is already cancelled.
        _cancel = new CancellationTokenSource();
        Buttons(Ui.TextButton(L.T("Cancel", "Отмена"), () => _cancel.Cancel(), false));
        _progress.Visibility = Visibility.Visible;
        _progress.Value = 0;
        Say(L.T("Downloading and checking", "Скачивание и проверка"));

        try
        {
            // The bar's Maximum is 1, so a reported value of 0.5 fills half of it.
            _file = await _client.DownloadInstallerAsync(_update,
                progress: p => _progress.Value = p, cancel: _cancel.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancel, from the button or from closing the window, silently returns to the
            // original offer.
            _progress.Visibility = Visibility.Collapsed;
            ShowOffer();
            return;
        }
        catch (Exception ex) when (ex is UpdateException || ex is System.Net.Http.HttpRequestException
            || ex is IOException || ex is TimeoutException)
        {
            // Only these expected failure types are caught here, and any other exception is not
            // handled in this method.
            Log.Error("The update did not download", ex);
            _progress.Visibility = Visibility.Collapsed;
            Say(L.T("The update could not be downloaded. Nothing was changed.",
                    "Не удалось скачать обновление. Ничего не изменилось."));
            Buttons(
                Ui.TextButton(L.T("Try again", "Попробовать ещё раз"), () => Download().Forget(), true),
                Ui.TextButton(L.T("Close", "Закрыть"), Close, false));
            return;
        }

        _progress.IsIndeterminate = true;
        _progress.Visibility = Visibility.Collapsed;
        Say(L.T("The installer will now replace Garvedex and restart it. Nothing is changed until you agree to that.",
                "Установщик теперь заменит Garvedex и запустит его заново. Ничего не меняется, пока ты не согласишься."));
        Buttons(
            Ui.TextButton(L.T("Update and restart", "Обновить и перезапустить"), () => Install().Forget(), true),
            Ui.TextButton(L.T("Not now", "Не сейчас"), Close, false));
        // The window was shown without activation and the download may end while the user is
        // elsewhere, so it is brought forward for the install prompt.
        Activate();
    }

    async Task Install()
    {
        // Install does nothing unless a download has completed and set the path.
        var file = _file;
        if (file == null) return;
        if (_isBusy())
        {
            // Replacing the binary while a capture is writing it would trade an update for lost work.
            Say(L.T("A capture or a recording is in progress. Finish it, then press this again.",
                    "Идёт снимок или запись. Закончи их и нажми ещё раз."));
            return;
        }
        // Off while the installer starts, so a second press does not start it twice.
        _buttons.IsEnabled = false;
        try
        {
            await _client.StartInstallerAsync(file, _update);
        }
        catch (Exception ex) when (ex is UpdateException || ex is IOException
            || ex is UnauthorizedAccessException || ex is System.ComponentModel.Win32Exception)
        {
            Log.Error("The installer did not start", ex);
            // The buttons stay, and work again, so the user can press Update and restart again.
            _buttons.IsEnabled = true;
            Say(L.T("The installer did not start. Nothing was changed.", "Установщик не запустился. Ничего не изменилось."));
            return;
        }
        // Reached only when the installer started without one of the caught exceptions.
        _quit();
    }
}
