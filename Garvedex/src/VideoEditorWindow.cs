/*
 * Plays a capture's history file in a trim editor with position, start and end sliders, a volume
 * slider, mute and smaller-file boxes, and a thumbnail filmstrip. Once the media opens, OnOpened
 * sets the duration and slider ranges and starts loading the strip. TogglePlay and Pause drive
 * playback, while a 100 ms timer mirrors the player position into the position slider and stops at
 * the end mark. Each save button goes through Run, which blocks overlapping work, holds whatever
 * BeginExport returns, disables the window and shows progress. Replace exports to a temporary
 * folder, closes the player, swaps the recording and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Garvedex.Core;

namespace Garvedex;

/// <summary>A small trim and mute editor. It plays the clip back, with a filmstrip to cut by,
/// and cuts it for real.</summary>
public sealed class VideoEditorWindow : Window
{
    private readonly CaptureLibrary _library;
    private CaptureItem _item;
    /// <summary>
    /// Manual loaded and unloaded behaviour means the element only plays, pauses or closes on
    /// explicit calls, and ScrubbingEnabled lets a position change show its frame while paused.
    /// </summary>
    private readonly MediaElement _player = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Stretch = System.Windows.Media.Stretch.Uniform, ScrubbingEnabled = true };
    /// <summary>
    /// Until OnOpened sets Maximum to the clip duration, these three sliders keep their default
    /// range.
    /// </summary>
    private readonly Slider _position = new() { Minimum = 0, Margin = new Thickness(8, 0, 8, 0), Focusable = false };
    private readonly Slider _start = new() { Minimum = 0, Margin = new Thickness(8, 0, 8, 0), Focusable = false };
    private readonly Slider _end = new() { Minimum = 0, Margin = new Thickness(8, 0, 8, 0), Focusable = false };
    /// <summary>
    /// The slider reaches MaxGain, but preview volume is clamped to 1, so a gain above 1 is only
    /// heard in the export.
    /// </summary>
    private readonly Slider _gain = new() { Minimum = 0, Maximum = VideoEdit.MaxGain, Value = 1, Width = 140, Focusable = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly CheckBox _mute = new() { Content = L.T("No sound", "Без звука"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
    private readonly CheckBox _smaller = new() { Content = L.T("Smaller file", "Файл поменьше"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
    private readonly TextBlock _times = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
    private readonly ProgressBar _progress = new() { Visibility = Visibility.Collapsed, Height = 4, Maximum = 1 };
    private readonly System.Windows.Controls.Primitives.UniformGrid _strip = new() { Rows = 1, Height = 44, Margin = new Thickness(16, 4, 16, 0) };
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// _seeking is set while the timer writes the position slider, so its handler does not seek the
    /// player to the value just read; _working keeps Run to one job at a time.
    /// </summary>
    private bool _playing, _working, _seeking;
    /// <summary>
    /// Clip length in seconds, or 0 when neither the media nor the record gives one.
    /// </summary>
    private double _duration;

    public VideoEditorWindow(CaptureItem item, CaptureLibrary library)
    {
        _item = item;
        _library = library;
        Title = L.T("Trim Video", "Обрезка видео");
        Theme.Dress(this);
        Width = 900; Height = 660;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new DockPanel();

        var bar = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
        bar.Children.Add(_progress);
        bar.Children.Add(_strip);
        bar.Children.Add(Row(L.T("Position", "Позиция"), _position));
        bar.Children.Add(Row(L.T("Start", "Начало"), _start));
        bar.Children.Add(Row(L.T("End", "Конец"), _end));

        var controls = new DockPanel { Margin = new Thickness(4, 6, 4, 0), LastChildFill = false };
        var left = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        left.Children.Add(Ui.Group(Ui.IconButton("play", L.T("Play or pause (Space)", "Пуск или пауза (Пробел)"), TogglePlay)));
        left.Children.Add(_times);
        left.Children.Add(new TextBlock { Text = L.T("Volume", "Громкость"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0) });
        left.Children.Add(_gain);
        left.Children.Add(_mute);
        left.Children.Add(_smaller);
        DockPanel.SetDock(left, Dock.Left);
        controls.Children.Add(left);

        var save = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        save.Children.Add(Ui.TextButton(L.T("Save as new…", "Сохранить как новый…"), () => SaveNew().Forget()));
        save.Children.Add(Ui.TextButton(L.T("Save GIF…", "Сохранить GIF…"), () => SaveGif().Forget()));
        save.Children.Add(Ui.TextButton(L.T("Replace", "Заменить"), () => Replace().Forget(), accent: true));
        DockPanel.SetDock(save, Dock.Right);
        controls.Children.Add(save);

        bar.Children.Add(controls);
        var barBorder = new Border { Background = Theme.Surface, Child = bar };
        DockPanel.SetDock(barBorder, Dock.Bottom);
        root.Children.Add(barBorder);

        root.Children.Add(new Border { Background = Theme.CanvasBack, Child = _player });
        Content = root;

        _player.MediaOpened += OnOpened;
        _player.MediaEnded += (_, _) => Pause();
        _player.Source = new Uri(item.HistoryPath);
        // Play followed at once by Pause opens the source without leaving it playing; _playing
        // stays false and the timer stays off.
        _player.Play();
        _player.Pause();
        _position.ValueChanged += (_, e) => { if (_seeking) return; _player.Position = TimeSpan.FromSeconds(e.NewValue); UpdateTimes(); };
        // Start is pushed back to leave MinimumLength before End, never below 0: with End at 5.0,
        // dragging Start to 4.9 gives 4.7. The clamped assignment re-enters this handler and then
        // passes, and the player seeks to show the cut frame.
        _start.ValueChanged += (_, e) => { if (_start.Value > _end.Value - VideoEdit.MinimumLength) _start.Value = Math.Max(_end.Value - VideoEdit.MinimumLength, 0); _player.Position = TimeSpan.FromSeconds(_start.Value); UpdateTimes(); };
        // End is held at least MinimumLength after Start, capped at the duration: with Start at
        // 2.0, dragging End to 2.1 gives 2.3.
        _end.ValueChanged += (_, e) => { if (_end.Value < _start.Value + VideoEdit.MinimumLength) _end.Value = Math.Min(_start.Value + VideoEdit.MinimumLength, _duration); _player.Position = TimeSpan.FromSeconds(_end.Value); UpdateTimes(); };
        _gain.ValueChanged += (_, e) => _player.Volume = Math.Min(e.NewValue, 1);
        // Muting only affects preview here; CurrentEdit reads the same box to drop audio from the
        // export.
        _mute.Click += (_, _) => _player.IsMuted = _mute.IsChecked == true;
        _tick.Tick += (_, _) =>
        {
            var now = _player.Position.TotalSeconds;
            _seeking = true;
            _position.Value = now;
            _seeking = false;
            UpdateTimes();
            // Playback stops once it reaches the end mark, so preview covers only the kept range,
            // within one 100 ms tick.
            if (_playing && now >= _end.Value) Pause();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Space) { TogglePlay(); e.Handled = true; }
            if (e.Key == System.Windows.Input.Key.Escape) Close();
        };
        // Stopping the timer and closing the player on close releases the media file.
        Closed += (_, _) => { _tick.Stop(); _player.Close(); };
    }

    private static UIElement Row(string title, UIElement slider)
    {
        var row = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
        var label = new TextBlock { Text = title, Width = 76, Foreground = Theme.TextSecondary, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        row.Children.Add(slider);
        return row;
    }

    private void OnOpened(object? sender, RoutedEventArgs e)
    {
        // Media duration comes first, then the record's duration, then 0.
        _duration = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan.TotalSeconds : _item.Record.Duration ?? 0;
        foreach (var slider in new[] { _position, _start, _end }) slider.Maximum = _duration;
        // Setting End fires its handler, which seeks the player to the end, so the next line
        // returns it to the start.
        _end.Value = _duration;
        _player.Position = TimeSpan.Zero;
        UpdateTimes();
        // The strip loads without blocking the window; a failure is logged and the strip stays
        // empty.
        LoadStrip().Forget();
    }

    private async Task LoadStrip()
    {
        try
        {
            var frames = await VideoTools.Strip(_item.HistoryPath, count: 14, height: 44);
            // Old thumbnails are cleared before the new frames are added.
            _strip.Children.Clear();
            foreach (var frame in frames)
                _strip.Children.Add(new Image { Source = frame, Stretch = System.Windows.Media.Stretch.UniformToFill });
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            Log.Error("Video strip failed", ex);
        }
    }

    private void TogglePlay()
    {
        if (_playing) { Pause(); return; }
        // Playback restarts from Start when the position is before Start or within 0.05 s of End:
        // with Start 1.0 and End 6.0, position 5.97 jumps to 1.0.
        if (_player.Position.TotalSeconds >= _end.Value - 0.05 || _player.Position.TotalSeconds < _start.Value)
            _player.Position = TimeSpan.FromSeconds(_start.Value);
        _player.Play();
        _playing = true;
        _tick.Start();
    }

    private void Pause()
    {
        _player.Pause();
        _playing = false;
        _tick.Stop();
    }

    private static string Time(double seconds)
    {
        var span = TimeSpan.FromSeconds(seconds);
        // Tenths of a second are shown, and the hour only from 3600 s: 75.25 gives "1:15.2" and
        // 3725.5 gives "1:02:05.5".
        return seconds >= 3600 ? span.ToString(@"h\:mm\:ss\.f") : span.ToString(@"m\:ss\.f");
    }

    /// <summary>
    /// The second time is the kept length, not the full clip: Start 2 and End 7.5 show "/ 0:05.5".
    /// </summary>
    private void UpdateTimes() => _times.Text = Time(_player.Position.TotalSeconds) + " / " + Time(Math.Max(_end.Value - _start.Value, 0));

    /// <summary>
    /// Audio is kept unless the mute box is checked.
    /// </summary>
    private VideoEdit CurrentEdit() => new(_start.Value, _end.Value, _gain.Value, _mute.IsChecked != true);

    // One place for working, so the buttons cannot both run at once.
    private async Task Run(Func<IProgress<double>, Task> work, string done, string failed)
    {
        // A click while work is running is ignored without a message.
        if (_working) return;
        _working = true;
        // The result may be null, and it is disposed only after the work and cleanup end, whether
        // or not they fail.
        var exporting = _library.BeginExport();
        try
        {
            Pause();
            _progress.Visibility = Visibility.Visible;
            IsEnabled = false;
            try
            {
                // Progress is created on the UI thread, so its callback updates the bar there; the
                // bar's Maximum of 1 expects values from 0 to 1.
                await work(new Progress<double>(p => _progress.Value = p));
                Toast.Show(done);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException)
            {
                // Only the listed exception types become a failure toast; any other propagates out
                // of Run.
                Toast.Failed(failed, ex);
            }
            finally
            {
                // The busy flag and enabled state are reset in every outcome, so the window is
                // usable again after a failure.
                _working = false;
                IsEnabled = true;
                _progress.Visibility = Visibility.Collapsed;
            }
        }
        finally { exporting?.Dispose(); }
    }

    private async Task Replace()
    {
        // Each replace gets its own temporary folder, and the edit and compression are read before
        // Run starts.
        var folder = System.IO.Path.Combine(AppPaths.Temporary, "Edit " + Guid.NewGuid().ToString("N"));
        var edit = CurrentEdit();
        var compress = _smaller.IsChecked == true ? VideoCompress.Smaller : VideoCompress.Original;
        await Run(async progress =>
        {
            // The edited file keeps the source's extension.
            var edited = System.IO.Path.Combine(folder, "edited" + System.IO.Path.GetExtension(_item.HistoryPath));
            try
            {
                await VideoTools.Export(_item.HistoryPath, edited, edit, compress, progress);
                // Let go of the file first, so the swap can take it.
                _player.Close();
                await Task.Delay(100);
                // _item takes the replaced item returned by the library.
                _item = await _library.ReplaceRecording(_item, edited);
            }
            finally
            {
                // The temporary folder is removed whether export or swap succeeded; a failed
                // delete is ignored.
                try { if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true); }
                catch (IOException) { }
            }
            // The window closes only after a successful swap; an exception skips this and Run
            // reports the failure.
            Close();
        }, L.T("Recording replaced", "Запись заменена"), L.T("Could not edit the video", "Не удалось обработать видео"));
    }

    private async Task SaveNew()
    {
        var dialog = new SaveFileDialog
        {
            FileName = _library.SuggestedFileName(_item),
            InitialDirectory = AppSettings.SaveFolder,
            Filter = "MP4|*.mp4",
            DefaultExt = ".mp4",
        };
        // A cancelled dialog returns before Run, so nothing is paused or disabled.
        if (dialog.ShowDialog(this) != true) return;
        var edit = CurrentEdit();
        var compress = _smaller.IsChecked == true ? VideoCompress.Smaller : VideoCompress.Original;
        var target = dialog.FileName;
        await Run(progress => VideoTools.Export(_item.HistoryPath, target, edit, compress, progress),
            L.T("Saved", "Сохранено"), L.T("Could not edit the video", "Не удалось обработать видео"));
    }

    private async Task SaveGif()
    {
        var dialog = new SaveFileDialog
        {
            FileName = System.IO.Path.ChangeExtension(_library.SuggestedFileName(_item), ".gif"),
            InitialDirectory = AppSettings.SaveFolder,
            Filter = "GIF|*.gif",
            DefaultExt = ".gif",
        };
        if (dialog.ShowDialog(this) != true) return;
        var from = _start.Value;
        var to = _end.Value;
        var target = dialog.FileName;
        // A GIF uses only the start and end marks; gain, mute and the smaller-file box do not
        // apply, and the progress reporter is ignored, so the bar does not advance.
        await Run(_ => VideoTools.ExportGif(_item.HistoryPath, target, from, to),
            L.T("GIF saved", "GIF сохранён"), L.T("Could not make the GIF", "Не удалось сделать GIF"));
    }
}
