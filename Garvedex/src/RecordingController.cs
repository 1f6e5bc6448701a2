/*
 * Drives one screen recording from countdown to a kept or deleted file, with Phase as the shared
 * state that every entry point checks first. Start shows a frame for area targets, runs the
 * countdown, may hide desktop icons, gets a file path from the library, and builds and starts a
 * ScreenStream off the UI thread under a time limit before showing a floating bar with a clock.
 * The bar's buttons call Pause, Restart and Finish. During Starting or Restarting, Finish only
 * sets cancelled, which Start and Restart check once the stream is up; during Finishing it hands
 * back the finish already running. Each way back to Idle closes the frame and shows the icons
 * again if this controller hid them.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Zentanix.Diagnostics;
using Garvedex.Core;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Garvedex;

/// <summary>Runs one recording from the countdown to the moment the file is kept.</summary>
public sealed class RecordingController
{
    /// <summary>A recording starts fast, or not at all.</summary>
    private static readonly TimeSpan StartLimit = TimeSpan.FromSeconds(15);

    /// <summary>The longest wait for a stream to be freed.</summary>
    private static readonly TimeSpan DisposeLimit = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Supplies new file paths and receives delivered recordings, recoveries and GIF requests.
    /// </summary>
    private readonly CaptureLibrary library;

    /// <summary>
    /// Set only after a stream started successfully, and cleared by StopStream, so Pause and
    /// Restart do nothing without a live stream.
    /// </summary>
    private ScreenStream? recorder;
    private ClickRings? clicks;
    /// <summary>
    /// Kept so that Restart can rebuild the same stream and Store can read the window's app and
    /// title.
    /// </summary>
    private RecordTarget? target;

    // What is on screen while it runs.
    private Window? panel;
    private Window? frame;
    private TextBlock? clock;
    private Button? pauseButton;
    private DispatcherTimer? timer;
    /// <summary>
    /// Time from earlier running spans; runningSince is null while paused. After 10 s recorded, a
    /// pause and 5 s since resuming, the clock shows 0:15.
    /// </summary>
    private TimeSpan banked;
    private DateTime? runningSince;

    private string? file;
    private bool makesGif;
    /// <summary>
    /// True only when this controller hid the icons, so Uncover never shows icons that were already
    /// hidden before recording.
    /// </summary>
    private bool coveredIcons;
    /// <summary>
    /// Set by Finish or by a stream interruption during Starting or Restarting; read after the
    /// countdown and after the stream comes up.
    /// </summary>
    private bool cancelled;

    // How the stream failed on its own, if it did.
    private string? failure;

    // The finish already under way. One click sends several.
    private Task? finishing;

    public RecordingController(CaptureLibrary library)
    {
        this.library = library;
    }

    /// <summary>Where the recording is.</summary>
    public RecordPhase Phase { get; private set; }

    /// <summary>True while there is a recording to end.</summary>
    public bool IsActive => Phase != RecordPhase.Idle;

    /// <summary>A recording is kept. The item and a frame of it, delivered. Raised once per kept recording.</summary>
    public event Action<CaptureItem, BitmapSource>? Finished;

    /// <summary>The phase changed.</summary>
    public event Action? PhaseChanged;

    /// <summary>
    /// PhaseChanged is raised on every call, even when the phase is unchanged.
    /// </summary>
    private void SetPhase(RecordPhase phase)
    {
        Phase = phase;
        PhaseChanged?.Invoke();
    }

    /// <summary>Counts down, then starts.</summary>
    public async Task Start(RecordTarget target, bool gif)
    {
        // A second Start in any phase other than Idle is ignored.
        if (IsActive) return;

        this.target = target;
        makesGif = gif;
        cancelled = false;
        SetPhase(RecordPhase.Starting);

        Display display = DisplayOf(target);

        // Only area targets get an outline frame; CloseFrame is a no-op for the others.
        if (target is RecordTarget.Area area)
        {
            frame = AreaFrame.Show(area.Rect, display);
        }

        // A false result means the countdown was called off, and nothing else has been set up yet,
        // so closing the frame is enough.
        bool go = await Countdown.Run(display, AppSettings.Current.RecordCountdown);
        if (!go || cancelled)
        {
            CloseFrame();
            SetPhase(RecordPhase.Idle);
            return;
        }

        // Icons are hidden only when the setting asks for it and they are not hidden already.
        if (AppSettings.Current.RecordHideDesktopIcons && !DesktopIcons.AreHidden)
        {
            DesktopIcons.SetHidden(true);
            coveredIcons = true;
        }

        // The path exists before the stream does, so every failure path below deletes it.
        file = library.NewRecordingFile();

        try
        {
            await StartStream(target, file);
        }
        catch (Exception ex)
        {
            Toast.Failed(L.T("Could not start recording", "Не удалось начать запись"), ex);
            DeleteQuietly(file);
            file = null;
            Uncover();
            CloseFrame();
            SetPhase(RecordPhase.Idle);
            return;
        }

        // The countdown or the start was cancelled while the stream was coming up.
        if (cancelled)
        {
            // The stream did start, so it is stopped and freed before its file is deleted; Cleanup
            // then restores icons and the frame.
            await StopStream();
            DeleteQuietly(file);
            await Cleanup();
            return;
        }

        SetPhase(RecordPhase.Recording);

        // The clock starts from zero when recording begins, so the countdown is not counted.
        banked = TimeSpan.Zero;
        runningSince = DateTime.UtcNow;

        ShowPanel(display);
    }

    /// <summary>Frees a stream on the thread pool. The task ends when it is freed, or after DisposeLimit.</summary>
    private static Task DisposeInBackground(ScreenStream stream)
    {
        // WhenAny completes when the dispose finishes or DisposeLimit passes, whichever comes
        // first, so a caller waits at most 5 s; a hung dispose keeps running on the pool.
        Task freeing = Task.Run(stream.Dispose);
        freeing.Forget(true);
        return Task.WhenAny(freeing, Task.Delay(DisposeLimit));
    }

    /// <summary>
    /// For a window target, the display whose box contains the window frame's center; if none does,
    /// the display under the cursor.
    /// </summary>
    private static Display DisplayOf(RecordTarget target)
    {
        return target switch
        {
            RecordTarget.WholeDisplay w => w.Display,
            RecordTarget.Area a => a.Display,
            RecordTarget.OneWindow w => Screens.All().FirstOrDefault(d => d.Box.Contains(w.Window.Frame.Center))
                                        ?? Screens.UnderCursor(),
            _ => Screens.UnderCursor()
        };
    }

    /// <summary>Builds the stream for the target and the settings, and puts it on.</summary>
    private async Task StartStream(RecordTarget target, string file)
    {
        Garvedex.Core.Settings s = AppSettings.Current;

        // Low gives 0.05, Medium 0.10, and any other quality 0.18, passed as the second stream
        // option.
        double scale = s.RecordQuality switch
        {
            RecordQuality.Low => 0.05,
            RecordQuality.Medium => 0.10,
            _ => 0.18
        };

        var options = new ScreenStream.Options(s.RecordFps, scale, s.RecordCursor,
            s.RecordSystemAudio, s.RecordMicrophone);

        Log.Info("Recording: creating the stream");

        // Building it is slow, so it does not run on the UI thread.
        var stream = await Task.Run<ScreenStream>(() => target switch
        {
            RecordTarget.OneWindow w => ScreenStream.ForWindow(w.Window.Handle, file, options),
            RecordTarget.Area a => ScreenStream.ForArea(a.Display,
                new Garvedex.Core.Box(a.Rect.X - a.Display.Box.X, a.Rect.Y - a.Display.Box.Y,
                    a.Rect.W, a.Rect.H), file, options),
            RecordTarget.WholeDisplay w => ScreenStream.ForDisplay(w.Display, file, options),
            _ => throw new ArgumentException("Unknown target")
        });

        // Reset so that a stop error from an earlier take does not fail this take's Store.
        failure = null;

        stream.Interrupted += reason =>
        {
            // On the UI thread, where the phase is tracked.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                Log.Error("Recording interrupted", null);

                // While starting, the handler only sets cancelled for Start or Restart to act on;
                // in Finishing or Idle the interruption is ignored.
                if (Phase is RecordPhase.Starting or RecordPhase.Restarting)
                {
                    cancelled = true;
                    Toast.Show(L.T("Recording stopped", "Запись остановлена"), reason);
                }
                else if (Phase is RecordPhase.Recording or RecordPhase.Paused)
                {
                    Toast.Show(L.T("Recording stopped", "Запись остановлена"), reason);
                    Finish(keep: true).Forget(false);
                }
            });
        };

        // Starting should be quick, but it can hang, so it gets a limit.
        Task starting = Task.Run(stream.Start);

        // If the delay wins, the stream is freed in the background and the TimeoutException
        // reaches the caller's catch, which deletes the file and reports the failure.
        if (await Task.WhenAny(starting, Task.Delay(StartLimit)) != starting)
        {
            Log.Error("Recording: the stream did not start in time", null);

            DisposeInBackground(stream).Forget(true);

            throw new TimeoutException(L.T("Windows did not start the recording in time",
                                           "Windows не запустил запись вовремя"));
        }

        try
        {
            // Awaiting the finished task rethrows its exception, so a failed start is freed before
            // it propagates.
            await starting;
        }
        catch
        {
            DisposeInBackground(stream).Forget(true);
            throw;
        }

        Log.Info("Recording: started");

        // Assigned only after a successful start, so a failed start leaves no stream for
        // StopStream to stop.
        recorder = stream;

        // Click rings start only after the stream runs; StopStream disposes them first.
        if (s.RecordClicks)
        {
            clicks = ClickRings.Start();
        }
    }

    /// <summary>The strip at the screen edge, while recording.</summary>
    private void ShowPanel(Display display)
    {
        clock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 10, 0),
            MinWidth = 52,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.BarText,
            Text = "0:00"
        };

        // The same button toggles between pausing and resuming; Pause swaps its icon.
        pauseButton = Ui.BarIconButton("pause", L.T("Pause", "Пауза"), Pause);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(Ui.BarIconButton("stop", L.T("Stop", "Стоп"), () => Finish(keep: true).Forget(false),
                                          20, Theme.Danger));
        row.Children.Add(clock);
        row.Children.Add(pauseButton);
        row.Children.Add(Ui.BarIconButton("restart", L.T("Start over", "Начать заново"),
                                          () => Restart().Forget(false)));
        // Stops and deletes the recording.
        row.Children.Add(Ui.BarIconButton("trash", L.T("Cancel", "Отмена"),
                                          () => Finish(keep: false).Forget(false)));

        panel = Ui.FloatingBar(row, false);
        Ui.PlaceBottomCenter(panel, display, 24);
        panel.Show();

        // Each tick recomputes from banked plus the current span instead of counting ticks, so
        // pauses need no adjustment. 75 s shows as 1:15, and 3725 s as 1:02:05.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        timer.Tick += (_, _) =>
        {
            TimeSpan elapsed = banked + (runningSince.HasValue
                                             ? DateTime.UtcNow - runningSince.Value
                                             : TimeSpan.Zero);

            if (clock != null)
                clock.Text = elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");
        };
        timer.Start();
    }

    private void Pause()
    {
        // Acts only in Recording or Paused with a live stream; other phases fall through.
        if (recorder is null) return;

        if (Phase == RecordPhase.Recording)
        {
            recorder.Pause();

            // The running span is added to banked before runningSince is cleared, so the clock
            // freezes at the paused time.
            if (runningSince.HasValue)
                banked += DateTime.UtcNow - runningSince.Value;
            runningSince = null;

            SetPhase(RecordPhase.Paused);

            if (pauseButton != null)
                pauseButton.Content = Icons.Make("play", 20);
        }
        else if (Phase == RecordPhase.Paused)
        {
            recorder.Resume();
            runningSince = DateTime.UtcNow;

            SetPhase(RecordPhase.Recording);

            if (pauseButton != null)
                pauseButton.Content = Icons.Make("pause", 20);
        }
    }

    /// <summary>Throws the take away and records again.</summary>
    private async Task Restart()
    {
        // Only a live take in Recording or Paused can be restarted.
        if (recorder is null || target is null
            || Phase is not (RecordPhase.Recording or RecordPhase.Paused)) return;

        cancelled = false;
        // In Restarting, Finish and interruptions only set cancelled, which is checked after the
        // new stream starts.
        SetPhase(RecordPhase.Restarting);

        // The old take is stopped and its file deleted before a new path is taken.
        await StopStream();
        DeleteQuietly(file);

        file = library.NewRecordingFile();

        // No countdown this time.
        try
        {
            await StartStream(target, file);
        }
        catch (Exception ex)
        {
            Toast.Failed(L.T("Could not start recording", "Не удалось начать запись"), ex);
            // StopStream already cleared recorder, so Cleanup only has to close the bar and return
            // to Idle.
            DeleteQuietly(file);
            await Cleanup();
            return;
        }

        if (cancelled)
        {
            await StopStream();
            DeleteQuietly(file);
            await Cleanup();
            return;
        }

        // The clock restarts from zero for the new take.
        banked = TimeSpan.Zero;
        runningSince = DateTime.UtcNow;

        SetPhase(RecordPhase.Recording);

        // A restart from Paused records right away, so the icon goes back to pause.
        if (pauseButton != null)
            pauseButton.Content = Icons.Make("pause", 20);
    }

    /// <summary>Stops the click rings, then stops and frees the stream.</summary>
    private async Task StopStream()
    {
        // Taking the stream and clearing the field first means a second call finds null and
        // returns.
        ScreenStream? stream = recorder;
        recorder = null;

        // Click rings are disposed even when there is no stream.
        clicks?.Dispose();
        clicks = null;

        if (stream == null) return;

        try
        {
            try
            {
                await stream.Stop();
            }
            catch (InvalidOperationException ex)
            {
                // Kept so that Store reports it; the stream is still freed below.
                Log.Error("The recording did not end cleanly", ex);
                failure = ex.Message;
            }
        }
        finally
        {
            // Waits at most DisposeLimit for the stream to be freed.
            await DisposeInBackground(stream);
        }
    }

    /// <summary>Keeps or discards what was recorded. While starting, it cancels the start instead.</summary>
    public Task Finish(bool keep)
    {
        // Still counting down or starting up.
        if (Phase is RecordPhase.Starting or RecordPhase.Restarting)
        {
            // Start or Restart sees the flag once the stream is up and cleans up instead of
            // recording.
            cancelled = true;
            return Task.CompletedTask;
        }

        // Repeated clicks during a finish get the same task; their keep value has no effect.
        if (Phase == RecordPhase.Finishing)
            return finishing ?? Task.CompletedTask;

        // In Idle there is nothing to finish.
        if (Phase is not (RecordPhase.Recording or RecordPhase.Paused))
            return Task.CompletedTask;

        finishing = FinishStream(keep);
        return finishing;
    }

    private async Task FinishStream(bool keep)
    {
        // The phase changes before the first await, so Finish calls made during the stop join this
        // task.
        SetPhase(RecordPhase.Finishing);

        // The bar and frame are closed before the stream is stopped.
        timer?.Stop();
        panel?.Close();
        panel = null;

        CloseFrame();

        try
        {
            await StopStream();

            if (keep)
                await Store();
            else
                DeleteQuietly(file);
        }
        finally
        {
            // Cleanup runs even when Store throws an exception its filter does not catch.
            await Cleanup();
        }
    }

    /// <summary>Reads the file, puts it in the library and onto the clipboard.</summary>
    private async Task Store()
    {
        // A local copy, since Cleanup clears the field.
        string? file = this.file;

        if (file == null) return;

        try
        {
            // A stop error from StopStream is rethrown here so that it takes the same catch and
            // recovery path.
            if (failure != null)
                throw new InvalidOperationException(failure);

            (double seconds, int width, int height) = await VideoTools.Probe(file);

            // App and title are only known for window targets and stay null otherwise.
            var app = target is RecordTarget.OneWindow w ? w.Window.App : null;
            var title = target is RecordTarget.OneWindow w2 ? w2.Window.Title : null;

            var delivery = await library.DeliverRecording(file, width, height, seconds, app, title);

            if (delivery.SaveError != null)
                Toast.Show(L.T("Could not save the recording", "Не удалось сохранить запись"), delivery.SaveError);

            if (delivery.ClipboardError != null)
                Toast.Show(L.T("Could not copy to the clipboard", "Не удалось скопировать в буфер"),
                           delivery.ClipboardError);

            // Raised once the library delivers, even when save or clipboard errors were reported
            // above.
            Finished?.Invoke(delivery.Item, delivery.Thumbnail);

            // A GIF is made only if it was asked for at Start.
            if (makesGif)
            {
                await ThumbnailCard.MakingGif(() => library.SaveGif(delivery.Item));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                          or ArgumentException or COMException)
        {
            Toast.Failed(L.T("Could not finish the recording", "Не удалось завершить запись"), ex);

            // Only the filtered exception types reach recovery; others propagate to FinishStream,
            // whose finally still runs Cleanup.
            await library.RecoverRecording(file);
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task.
    /// </summary>
    private Task Cleanup()
    {
        Uncover();
        CloseFrame();

        timer?.Stop();
        panel?.Close();
        panel = null;

        // Clearing the path means later Store or DeleteQuietly calls do nothing.
        file = null;
        SetPhase(RecordPhase.Idle);
        return Task.CompletedTask;
    }

    private void Uncover()
    {
        // Icons are shown again only if this controller hid them, and the flag is cleared so a
        // second call does nothing.
        if (!coveredIcons) return;

        coveredIcons = false;
        DesktopIcons.SetHidden(false);
    }

    private void CloseFrame()
    {
        frame?.Close();
        frame = null;
    }

    private static void DeleteQuietly(string? file)
    {
        try
        {
            // A null or missing file is a no-op; IO and access errors are logged, not thrown.
            if (file != null && File.Exists(file))
                File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not delete a recording", ex);
        }
    }
}
