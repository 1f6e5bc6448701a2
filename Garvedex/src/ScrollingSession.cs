using Garvedex.Core;
using Frame = Garvedex.Core.Frame;

namespace Garvedex;

// The long screenshot session: the user scrolls a page themselves or presses Auto-scroll to make
// the program scroll while it photographs, and the frames are stitched into one image.
public sealed partial class ScrollingSession
{
    // Past this height the user gets a note and a hint that Done will do.
    const int LongHeight = 20000;

    // How many frames in a row with no image before the capture stops.
    const int FailedFrames = 20;

    // How many frames in a row the stitcher reports no overlap before the session admits it has
    // lost the place, stops auto-scroll and asks the user to scroll back.
    const int LostFrames = 3;

    // How many auto-scroll steps with no new image before the page counts as ended.
    const int StepsWithoutNews = 3;

    // How much of the area one auto-scroll step moves.
    const double StepShare = 0.5;

    /// <summary>
    /// The rectangle is in device pixels; AreaFrame divides it by the display scale to place the
    /// frame.
    /// </summary>
    readonly Box _rect;
    readonly Display _display;
    readonly TwoWayStitcher _stitcher = new(40000);
    readonly TaskCompletionSource<(Frame? Picture, bool Copy)> _result = new();

    Window? _bar;
    Window? _frame;
    TextBlock? _status;
    Button? _autoButton;

    bool _running = true;
    bool _copyOnly;
    bool _auto;
    int _failed;
    int _lost;
    int _quiet;
    bool _warnedLong;
    bool _keep;

    // Tells when the page has stopped changing after a scroll.
    readonly PageSettling _settling = new(TimeSpan.FromMilliseconds(1500));

    public ScrollingSession(Box rect, Display display)
    {
        _rect = rect;
        _display = display;
    }

    // The picture when the user had something, an empty picture when they cancelled outright.
    public async Task<(Frame? Picture, bool Copy)> Run()
    {
        ShowPanels();
        // Not awaited here: Loop catches every exception and passes it on through _result, so Run
        // still sees the failure.
        Loop().Forget();
        // The panels close whether the session ends with a picture, a cancel or an exception.
        try { return await _result.Task; }
        finally { _bar?.Close(); _frame?.Close(); }
    }

    void ShowPanels()
    {
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0), MinWidth = 180, Foreground = Theme.BarText, Text = L.T("Scroll the page", "Прокручивай страницу") };
        _autoButton = Ui.BarTextButton(L.T("Auto-scroll", "Автопрокрутка"), StartAuto);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_status);
        row.Children.Add(_autoButton);
        row.Children.Add(Ui.BarTextButton(L.T("Cancel", "Отмена"), () => Finish(false, false)));
        row.Children.Add(Ui.BarTextButton(L.T("Copy", "Копировать"), () => Finish(true, true)));
        row.Children.Add(Ui.BarTextButton(L.T("Done", "Готово"), () => Finish(true, false), accent: true));

        _frame = AreaFrame.Show(_rect, _display);
        _bar = Ui.FloatingBar(row, activates: false);
        Ui.PlaceBottomCenter(_bar, _display, 24);
        _bar.Show();
    }

    void Finish(bool keep, bool copyOnly)
    {
        // Only the first call counts, whether it comes from a button or from the end of the page. The loop sees
        // _running at its next check and sets the result after it exits.
        if (!_running) return;
        _running = false;
        _copyOnly = copyOnly;
        _keep = keep;
    }

    async Task Loop()
    {
        try { await RunLoop(); }
        catch (Exception e)
        {
            Log.Error("Scrolling capture failed", e);
            _running = false;
            _result.TrySetException(e);
        }
    }

    async Task RunLoop()
    {
        await Task.Delay(30); // let the bar draw over the frame before the first grab
        while (_running)
        {
            // When auto-scroll could not move the page, wait for a settled frame instead.
            bool moved = !_auto || AutoScroll.StepTo(_rect);
            var step = moved ? FramesMoving : FramesSettling;
            var frame = await CaptureGrab.GrabSettledAsync(_rect, step);
            // A button pressed during the grab wins, and this frame is dropped.
            if (!_running) break;

            if (frame is null)
            {
                // The count covers grabs in a row, since a good frame resets it. With about 40 ms
                // between tries, 20 empty grabs give up after roughly a second.
                if (++_failed >= FailedFrames)
                {
                    _running = false; // gave up - the user still keeps what was captured
                    Toast.Show(L.T("Garvedex could not capture the window", "Garvedex не смог снять окно"), L.T("Stopped at the last image that worked", "Остановил на последнем снимке"), ToastKind.Error);
                    _keep = true;
                }
                else await Task.Delay(40);
                continue;
            }
            _failed = 0;

            StitchOutcome outcome;
            try { outcome = await Task.Run(() => _stitcher.Add(frame)); }
            catch (OutOfMemoryException)
            {
                // The image has crossed what this machine can hold: keep what is already captured.
                _auto = false;
                _keep = true;
                SetStatus(L.T("Print memory is full - keeping the part captured", "Не хватает памяти для картинки"));
                break;
            }

            Handle(outcome);
            // Handle can end the session itself at the height cap or the end of the page.
            if (!_running) break;

            if (_auto) await AutoStep();
            else
            {
                // The grab follows right after the wheel moves the page, so leftovers of the
                // previous frame can still be on screen: wait until the page has settled.
                await Task.Delay(45);
                _settling.Start(DateTime.UtcNow);
                // Settled once two grabs in a row match, or once the wait has run out.
                for (var last = frame; !_settling.Settled(last, DateTime.UtcNow);)
                {
                    await Task.Delay(40);
                    if (!_running) break;
                    var late = await CaptureGrab.GrabSettledAsync(_rect, step);
                    if (!_running || late is null) break;
                    last = late;
                    try { Handle(await Task.Run(() => _stitcher.Add(late))); }
                    // Full memory here too keeps what is already captured.
                    catch (OutOfMemoryException) { Finish(true, false); break; }
                }
            }
        }
        // A cancel gives the default pair, a null picture and no copy. So does a kept session that
        // stitched nothing.
        _result.TrySetResult(_keep && _stitcher.Height > 0 ? (_stitcher.Image(), _copyOnly) : default);
    }

    void Handle(StitchOutcome outcome)
    {
        switch (outcome)
        {
            case StitchOutcome.Added:
            case StitchOutcome.First:
                _lost = 0;
                _quiet = 0;
                SetStatus($"{_stitcher.Height:N0} px");
                // The note shows at most once per session.
                if (_stitcher.Height > LongHeight && !_warnedLong)
                {
                    _warnedLong = true;
                    Toast.Show(L.T("That is already very long", "Уже очень длинно"), L.T("Press Done when you have what you need", "Нажми «Готово», когда хватит"));
                }
                break;
            case StitchOutcome.Unchanged:
            case StitchOutcome.Revisited:
                _lost = 0;
                // Auto-scroll steps that bring nothing new have reached the end of the page, which
                // keeps the image, the same as Done.
                if (_auto && ++_quiet >= StepsWithoutNews) Finish(true, false);
                break;
            case StitchOutcome.Lost:
                // Three Lost results in a row are needed. Added, First, Unchanged and Revisited all reset
                // the count.
                if (++_lost < LostFrames) break;
                _auto = false;
                // The button is enabled again so the user can restart auto-scroll after scrolling
                // back.
                if (_autoButton != null) _autoButton.IsEnabled = true;
                SetStatus(L.T("Lost the place: scroll back a little", "Потерял место: прокрути немного назад"));
                break;
            case StitchOutcome.Full:
                Toast.Show(L.T("The image is as long as it can be", "Картинка уже максимальной длины"));
                // Reaching the end keeps the image, the same as Done.
                Finish(true, false);
                break;
        }
    }

    void SetStatus(string text)
    {
        if (_status != null) _status.Text = text;
    }

    // Scroll the page by the step the area allots, in thirds, then leave time for it to draw
    // before the next frame.
    async Task AutoStep()
    {
        const int Frames = 3;

        AutoScroll.Start(_rect);
        for (int i = 1; i <= Frames; i++)
        {
            if (i > 1) await Task.Delay(55);
            // Cancel or Done between steps stops the scrolling at once.
            if (!_running) return;
            // Each third is truncated to whole pixels: a 900 px tall area moves 150 px per step,
            // 450 px in all.
            await AutoScroll.PageDown((int)(_rect.H * StepShare / Frames));
        }
        await Task.Delay(60); // and a moment for the last step to settle before the next frame goes up
    }
}
