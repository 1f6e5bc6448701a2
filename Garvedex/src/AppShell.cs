/*
 * Runs a tray-resident screenshot and recording app. The constructor wires one capture library
 * into the recording, quick-access, pin and editor controllers and subscribes to their events.
 * Start must then be called once to register hotkeys, build the tray menu, listen for later
 * launches and schedule cleanup. Hotkeys, tray clicks and menu items all funnel into Perform,
 * which sends every capture or recording through Guarded so only one runs at a time under the
 * _capturing flag. Captures freeze the displays in Pick, turn the overlay result into a Captured
 * image and hand it to Deliver, whose outcome (like a finished recording) goes to AfterDelivery to
 * choose the editor, the quick-access card or nothing.
 */
using Frame = Garvedex.Core.Frame;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Garvedex.Core;

namespace Garvedex;

/// <summary>
/// Owns the moving parts of the app: the tray icon, the history, the editor, the hotkeys.
/// Everything that runs in the background lives here, because a tray app has to behave the same
/// whether or not anyone has a window open.
/// </summary>
public sealed class AppShell : ICardActions
{
	private readonly Application _app;
	private readonly string[] _args;
	private readonly CaptureLibrary _library;
	private readonly RecordingController _recording;
	private readonly QuickAccessController _quick;
	private readonly PinController _pins;
	private readonly EditorCoordinator _editor;
	private readonly AppUpdates _updates;
	private HotkeyManager? _hotkeys;
	private System.Windows.Forms.NotifyIcon? _tray;
	private HistoryWindow? _history;
	private SettingsWindow? _settings;
	/// <summary>One capture at a time: two overlays open at once would each try to draw on top of the other.</summary>
	private bool _capturing;
	/// <summary>
	/// Repeats the library cleanup every six hours for as long as the app runs, on top of the one
	/// Start triggers at launch.
	/// </summary>
	private readonly System.Windows.Threading.DispatcherTimer _cleanUp
		= new() { Interval = TimeSpan.FromHours(6) };
	/// <summary>
	/// Kept so UpdateTray can show or hide these entries later; both stay null until BuildTray
	/// runs, which is why UpdateTray checks them.
	/// </summary>
	private System.Windows.Forms.ToolStripMenuItem? _stopItem;
	private System.Windows.Forms.ToolStripMenuItem? _updateItem;

	public AppShell(Application app, string[] args)
	{
		_app = app;
		_args = args;
		_library = new CaptureLibrary(new HistoryStore(AppPaths.History));

		_recording = new RecordingController(_library);
		_quick = new QuickAccessController(_library, this);
		_pins = new PinController(_library);
		// The editor pins through the same PinController the quick-access card uses, so a pin from
		// either place ends up in one set of pins.
		_editor = new EditorCoordinator(_library, item => _pins.Pin(item).Forget(false));

		// Only KeyRejected gets the key message; every other problem value falls to the
		// credit-or-limit message, and both point at the same settings path.
		_library.NamingProblem += problem => Toast.Show(
			problem == ClaudeProblem.KeyRejected
				? L.T("Claude did not name the file: the key was not accepted",
					"Claude не назвал файл: ключ не принят")
				: L.T("Claude did not name the file: no credit left or a limit reached",
					"Claude не назвал файл: кончился баланс или лимит"),
			L.T("Settings → Screenshots → Anthropic API key",
				"Настройки → Снимки → ключ Anthropic"));

		// Finished recordings skip Deliver and its save and clipboard toasts, but still follow the
		// same after-capture setting as screenshots.
		_recording.Finished += (item, thumbnail) => AfterDelivery(item, thumbnail);
		// Each recording phase change refreshes the Stop item and the tray tooltip.
		_recording.PhaseChanged += UpdateTray;

		// The updater asks this predicate before acting and quits through Application.Shutdown;
		// the same busy test is handed to AppLicense.Start below.
		_updates = new AppUpdates(
			isBusy: () => _capturing || _recording.IsActive || _library.IsExporting,
			quit: _app.Shutdown);
		_updates.Offer.Changed += UpdateTray;
	}

	public void Start()
	{
		AppLicense.Start(() => _capturing || _recording.IsActive || _library.IsExporting);

		// Started before the first window opens, so a download already in progress finishes in
		// the background rather than waiting for the user to ask about it.
		_updates.Start();

		// A static hook, assigned before the tray, onboarding or any file from the arguments can
		// open a window.
		TextLayout.Measurer = new WpfTextMeasurer();
		CaptureLibrary.RemoveTemporaryFiles();
		Startup.RegisterFiles();
		if (AppSettings.Current.StartWithWindows) Startup.Apply(true);

		// Hotkeys call Perform directly, so a shortcut and its tray item take the same path.
		// Register returns the names of shortcuts it could not claim.
		_hotkeys = new HotkeyManager(Perform);
		ReportHotkeys(_hotkeys.Register());

		BuildTray();

		// Argument lists from later launches are queued onto the app dispatcher and marked as
		// later launches, which is what lets a bare relaunch open the settings.
		Program.Listen(list => _app.Dispatcher.BeginInvoke(() => HandleArgs(list, fromLaterLaunch: true))).Forget(true);

		// Recovery and the first cleanup start without being awaited, so launch continues while
		// they run.
		_library.RecoverUnfinished().Forget(true);
		_library.CleanUp().Forget(true);
		_cleanUp.Tick += (_, _) => _library.CleanUp().Forget(true);
		_cleanUp.Start();

		// On exit, open editor documents are saved, hotkeys released and the tray icon hidden so
		// it leaves the notification area at once.
		_app.Exit += (_, _) =>
		{
			_editor.SaveAllNow();
			_hotkeys?.Dispose();
			if (_tray is not null) _tray.Visible = false;
		};

		Log.Info($"Launched {typeof(AppShell).Assembly.GetName().Version}");

		// Onboarding is shown before this launch's arguments are handled, so any editor opened for
		// a file argument comes after it.
		if (!AppSettings.Current.OnboardingFinished) ShowOnboarding();
		// fromLaterLaunch is false here, so a first launch with no arguments stays quietly in the
		// tray instead of opening settings.
		HandleArgs(_args, fromLaterLaunch: false);

		AppUpdates.ShowAfterLaunch(_args);

		// Offered last, once the app has settled.
		ReportsConsentWindow.AskOnce();
	}

	/// <summary>
	/// A hotkey held by another app is the most common reason one stops working, and it used to
	/// fail without a word. Said out loud, because a shortcut that does nothing is a bug report.
	/// </summary>
	private static void ReportHotkeys(List<string> failed)
	{
		// An empty list shows nothing; otherwise the names are joined, for example two failures
		// read "A, B".
		if (failed.Count == 0)
			return;
		Toast.Show(L.T("Another app holds these shortcuts:", "Эти сочетания заняты другим приложением:"),
			string.Join(", ", failed));
	}

	private void HandleArgs(string[] args, bool fromLaterLaunch)
	{
		// --quit anywhere in the list wins over everything else, so a second launch with it closes
		// the running instance.
		if (args.Contains("--quit"))
		{
			Quit().Forget(false);
			return;
		}

		// The link arrives through the same channel as a second launch.
		List<string> links = args.Where(a => a.StartsWith("garvedex:", StringComparison.OrdinalIgnoreCase)).ToList();
		// Each link whose text starts with the scheme, in any case, goes to the license service;
		// ones that fail to parse or that it declines are only logged.
		foreach (string link in links)
			if (!Uri.TryCreate(link, UriKind.Absolute, out Uri? uri) || !AppLicense.Service.HandleLink(uri))
				Log.Info("Unknown link ignored");
		// Any link ends the handling, so files and the settings fallback are skipped for that
		// launch.
		if (links.Count > 0)
			return;

		// Files are arguments that do not start with "--" and exist on disk; each opens in its own
		// editor call.
		List<string> files = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal) && File.Exists(a)).ToList();
		foreach (string file in files) _editor.OpenFile(file).Forget(false);

		// Launched again with nothing to do — the Start menu entry — shows the settings: its icon
		// has to do something.
		if (fromLaterLaunch && files.Count == 0
			&& !args.Contains("--background")
			&& !args.Contains("--updated")
			&& !args.Contains("--update-failed"))
		{
			// Pinned captures are unlocked before settings open, so a bare relaunch also frees any
			// locked pins.
			_pins.UnlockAll();
			OpenSettings();
		}
	}

	// ------------------------------------------------------------------ Tray

	private void BuildTray()
	{
		// WinForms menu hosted in a WPF app, which is why every click is passed back to the WPF
		// dispatcher below.
		var menu = new System.Windows.Forms.ContextMenuStrip
		{
			// A dark theme, like an app would have — drawn by the app itself so it does not depend
			// on which Windows colour mode anyone uses; see TrayRenderer.cs.
			Renderer = new TrayRenderer(),
			Font = new System.Drawing.Font("Segoe UI", 9.5f),
			ShowImageMargin = false,
			Padding = new System.Windows.Forms.Padding(4),
			BackColor = TrayColors.Back,
			ForeColor = TrayColors.Text,
		};

		// Items appear in the order Add is called. The shortcut column shows the keys
		// HotkeyManager reports for that action, and entries without an action show none.
		void Add(string en, string ru, Action click, AppAction? shortcut = null)
		{
			var item = new System.Windows.Forms.ToolStripMenuItem(L.T(en, ru))
			{
				ShortcutKeyDisplayString = shortcut is { } action ? HotkeyManager.KeysFor(action) : null,
			};
			// The click is queued with BeginInvoke instead of run inline, so the action runs on
			// the WPF dispatcher rather than inside the WinForms click event.
			item.Click += (_, _) => _ = _app.Dispatcher.BeginInvoke(click);
			menu.Items.Add(item);
		}

		Add("Capture Area", "Снимок области", () => Perform(AppAction.CaptureArea), AppAction.CaptureArea);
		Add("Capture Previous Area", "Снимок той же области", () => Perform(AppAction.CapturePrevious),
			AppAction.CapturePrevious);
		Add("Capture Window", "Снимок окна", () => Perform(AppAction.CaptureWindow), AppAction.CaptureWindow);
		Add("Capture Screen", "Снимок экрана", () => Perform(AppAction.CaptureFullscreen),
			AppAction.CaptureFullscreen);
		Add("Capture with a Timer", "Снимок с задержкой", () => Perform(AppAction.CaptureTimed),
			AppAction.CaptureTimed);
		Add("Scrolling Capture", "Длинный скриншот", () => Perform(AppAction.CaptureScrolling), AppAction.CaptureScrolling);
		Add("Capture Text", "Распознать текст", () => Perform(AppAction.CaptureText), AppAction.CaptureText);
		menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
		Add("Record Screen", "Запись экрана", () => Perform(AppAction.RecordVideo), AppAction.RecordVideo);
		Add("Record GIF", "Запись GIF", () => Perform(AppAction.RecordGif), AppAction.RecordGif);
		// Hidden until UpdateTray sees a recording in progress.
		_stopItem = new System.Windows.Forms.ToolStripMenuItem(L.T("Stop Recording", "Остановить запись")) { Visible = false };
		_stopItem.Click += (_, _) => _app.Dispatcher.BeginInvoke(() => Perform(AppAction.StopRecording));
		menu.Items.Add(_stopItem);

		menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
		Add("Open File…", "Открыть файл…", () => _editor.OpenFile().Forget(false));
		Add("Edit Clipboard Image", "Редактировать картинку из буфера", () => Perform(AppAction.EditClipboard),
			AppAction.EditClipboard);
		Add("Edit Last Capture", "Редактировать последний снимок", () => Perform(AppAction.EditLast), AppAction.EditLast);
		Add("Bring Back Last Thumbnail", "Вернуть последнюю миниатюру", () => Perform(AppAction.RestoreCard), AppAction.RestoreCard);
		Add("Capture History", "История снимков", () => Perform(AppAction.OpenHistory), AppAction.OpenHistory);
		menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
		Add("Hide or Show Desktop Icons", "Скрыть или показать значки рабочего стола",
			() => DesktopIcons.SetHidden(!DesktopIcons.AreHidden));
		Add("Unlock Pinned Captures", "Снять блокировку закреплённых", _pins.UnlockAll);
		// Starts hidden and without text; UpdateTray fills in the pending version and shows it
		// only while an offer exists.
		_updateItem = new System.Windows.Forms.ToolStripMenuItem { Visible = false };
		_updateItem.Click += (_, _) => _app.Dispatcher.BeginInvoke(() => _updates.CheckNow().Forget(false));
		menu.Items.Add(_updateItem);
		// Always present, unlike the offer item above, though both call CheckNow.
		Add("Check for Updates…", "Проверить обновления…", () => _updates.CheckNow().Forget(false));
		Add("Settings…", "Настройки…", OpenSettings);
		menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
		Add("Quit Garvedex", "Выйти из Garvedex", () => Quit().Forget(false));

		_tray = new System.Windows.Forms.NotifyIcon
		{
			Text = "Garvedex",
			Visible = true,
			ContextMenuStrip = menu,
			// The app's own icon, so the tray entry and the window icon cannot drift apart.
			Icon = Environment.ProcessPath is { } processPath
				? System.Drawing.Icon.ExtractAssociatedIcon(processPath) ?? System.Drawing.SystemIcons.Application
				: System.Drawing.SystemIcons.Application,
		};
		_tray.MouseClick += (_, e) =>
		{
			// Only the left button acts here; the right button is left to the context menu.
			if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
			// A left click stops a running recording; otherwise it captures an area.
			_app.Dispatcher.BeginInvoke(() => Perform(_recording.IsActive ? AppAction.StopRecording : AppAction.CaptureArea));
		};
	}

	/// <summary>
	/// Runs on recording phase changes and update offer changes. With no pending offer the item is
	/// hidden, so its text ending without a version is never seen.
	/// </summary>
	private void UpdateTray()
	{
		if (_stopItem is not null) _stopItem.Visible = _recording.IsActive;
		if (_updateItem is not null)
		{
			_updateItem.Visible = _updates.Offer.Pending is not null;
			_updateItem.Text = L.T("Update available: ", "Доступно обновление: ") + _updates.Offer.Pending?.Version;
		}
		// The tooltip names the recording state so the tray shows it while the Stop item is hidden
		// in the menu.
		if (_tray is not null)
			_tray.Text = _recording.IsActive ? L.T("Garvedex: recording", "Garvedex: идёт запись") : "Garvedex";
	}

	/// <summary>
	/// A running recording is finished and kept, but shutdown waits for that at most 45 seconds;
	/// WhenAny does not cancel the finish, the app simply shuts down after the timeout.
	/// </summary>
	private async Task Quit()
	{
		if (_recording.IsActive)
			await Task.WhenAny(_recording.Finish(keep: true), Task.Delay(TimeSpan.FromSeconds(45)));
		_app.Shutdown();
	}

	// ------------------------------------------------------------------ Actions

	public void Perform(AppAction action)
	{
		// The first five actions work even mid-capture; StopRecording in particular must get
		// through while a recording holds the guard.
		switch (action)
		{
			case AppAction.OpenHistory: OpenHistory(); break;
			case AppAction.EditLast: _editor.OpenLast().Forget(false); break;
			case AppAction.EditClipboard: _editor.OpenClipboard().Forget(false); break;
			case AppAction.RestoreCard: _quick.RestoreLast(); break;
			case AppAction.StopRecording: _recording.Finish(keep: true).Forget(false); break;
			default:
				// Captures and recordings asked for while one is running are dropped without a
				// message. _capturing is set synchronously inside Guarded before its first await,
				// so a second press straight after already sees it.
				if (_capturing || _recording.IsActive) return;
				Guarded(action).Forget(false);
				break;
		}
	}

	/// <summary>
	/// The finally clears the flag even when a capture throws, and any exception, including one
	/// from Pick or a recording start, becomes a single failure toast.
	/// </summary>
	private async Task Guarded(AppAction action)
	{
		_capturing = true;
		try
		{
			await Capture(action);
		}
		catch (Exception error)
		{
			Toast.Failed(L.T("Could not take the screenshot", "Не удалось сделать снимок"), error);
		}
		finally
		{
			_capturing = false;
		}
	}

	/// <summary>
	/// The foreground app and window are read before any overlay or countdown appears, so they
	/// describe what was in front when the action began. Actions with no case here do nothing.
	/// </summary>
	private async Task Capture(AppAction action)
	{
		(string app, string window) = Screens.Foreground();
		Settings settings = AppSettings.Current;

		switch (action)
		{
			case AppAction.CaptureFullscreen:
			{
				// Fullscreen takes only the display under the cursor and opens no overlay.
				Display display = Screens.UnderCursor();
				Frame frame = await Task.Run(() => ScreenCapture.Display(display, settings.ShowCursor));
				await Deliver(new Captured(Images.ToBitmap(frame), display.Scale, "fullscreen", app, window, DateTimeOffset.Now));
				break;
			}

			case AppAction.CaptureArea:
			case AppAction.CaptureWindow:
			case AppAction.CaptureTimed:
				await Select(action, app, window);
				break;

			case AppAction.CapturePrevious:
				await Previous(app, window);
				break;

			case AppAction.CaptureScrolling:
				await Scroll(app, window);
				break;

			case AppAction.CaptureText:
				await CaptureText();
				break;

			case AppAction.RecordVideo:
			case AppAction.RecordGif:
				await Record(gif: action == AppAction.RecordGif);
				break;
		}
	}

	/// <summary>Freezes every display, then lets a selection happen over them.</summary>
	private async Task<OverlayResult> Pick(OverlayMode mode)
	{
		// The cursor's display comes first, so it is index 0: a failure there is rethrown and
		// reaches Guarded's toast, while InvalidOperationException on any later display only drops
		// that display. Other exception types propagate from any display.
		List<Display> displays = Screens.CursorFirst();
		Settings settings = AppSettings.Current;
		var snapshots = new List<DisplaySnapshot>();
		for (int i = 0; i < displays.Count; i++)
		{
			Display display = displays[i];
			try
			{
				Frame frame = await Task.Run(() => ScreenCapture.Display(display, settings.ShowCursor));
				snapshots.Add(new DisplaySnapshot(display, frame, Images.ToBitmap(frame)));
			}
			catch (InvalidOperationException error) when (i > 0)
			{
				// A display other than the first that will not photograph is left out; the others still work.
				Log.Error("Display left out of the capture", error);
			}
		}
		// The overlay draws over the frozen snapshots and is also given the list of windows.
		return await new OverlayController(snapshots, Screens.Windows(), mode).Run();
	}

	private async Task Select(AppAction action, string app, string window)
	{
		Settings settings = AppSettings.Current;
		// Only CaptureWindow uses window mode; plain and timed area captures use area mode.
		// Results matching neither case below end the capture with nothing delivered.
		OverlayResult result = await Pick(action == AppAction.CaptureWindow ? OverlayMode.Window : OverlayMode.Area);

		switch (result)
		{
			case OverlayResult.Picked picked:
			{
				// The window's own pixels first. When that photograph fails, the same region of the
				// screen is taken instead, after a short wait.
				Frame? photographed = await Task.Run(() => ScreenCapture.Window(picked.Window.Handle));

				// The 80 ms wait happens only when the window's own photograph returned null.
				if (photographed is null)
					await Task.Delay(80);

				// The fallback grabs the window's frame straight from the screen, passing false
				// where DeliverFresh passes the ShowCursor setting.
				if (photographed is null)
					photographed = await ScreenCapture.RectAsync(
						(int)picked.Window.Frame.X, (int)picked.Window.Frame.Y,
						(int)picked.Window.Frame.W, (int)picked.Window.Frame.H, false);

				// The scale comes from the display holding the window's centre, or the one under
				// the cursor when none does.
				Display display = Screens.All().FirstOrDefault(
						x => x.Box.Contains(picked.Window.Frame.Center))
					?? Screens.UnderCursor();
				await Deliver(new Captured(Images.ToBitmap(photographed), display.Scale, "window",
					picked.Window.App, picked.Window.Title, DateTimeOffset.Now));
				break;
			}

			// The area is stored as PreviousArea for CapturePrevious, and saved before the
			// countdown, so a cancelled timer still remembers it.
			case OverlayResult.Area { Rect: var rect, Snapshot.Display: var display } area:
				settings.PreviousArea = [rect.X, rect.Y, rect.W, rect.H];
				AppSettings.Save();

				if (action == AppAction.CaptureTimed)
				{
					// A false result from the countdown ends the capture with nothing delivered.
					if (!await Countdown.Run(display, settings.TimerSeconds)) return;
					await DeliverFresh(rect, display, "timedArea", app, window);
					break;
				}

				Box d = display.Box;
				// Screen coordinates become display-local before cropping the frozen frame: a
				// display at X=1920 and an area at X=2000 crop from x=80. The casts drop
				// fractions.
				Frame frame = Images.Crop(area.Snapshot.Frame, (int)(rect.X - d.X), (int)(rect.Y - d.Y), (int)rect.W, (int)rect.H);
				await Deliver(new Captured(Images.ToBitmap(frame), display.Scale, "area", app, window, DateTimeOffset.Now, rect));
				break;
		}
	}

	/// <summary>Taken after the timer, so anything that appears in the meantime makes it in.</summary>
	private async Task DeliverFresh(Box rect, Display display, string mode, string app, string window)
	{
		// Fresh pixels from the screen, unlike the frozen snapshot used for immediate area
		// captures.
		Frame frame = await ScreenCapture.RectAsync((int)rect.X, (int)rect.Y, (int)rect.W, (int)rect.H,
			AppSettings.Current.ShowCursor);
		await Deliver(new Captured(Images.ToBitmap(frame), display.Scale, mode, app, window, DateTimeOffset.Now, rect));
	}

	private async Task Previous(string app, string window)
	{
		// The list pattern needs exactly four values; null or any other length falls back to an
		// ordinary area selection.
		if (AppSettings.Current.PreviousArea is not [var x, var y, var w, var h])
		{
			await Select(AppAction.CaptureArea, app, window);
			return;
		}

		var rect = new Box(x, y, w, h);
		Display? display = Screens.All().FirstOrDefault(d => d.Box.Contains(rect.Center))
			?? Screens.UnderCursor();
		// When the stored area overlaps no part of the chosen display, for example after that
		// monitor is gone, it falls back to selection; otherwise an area running past the edge is
		// trimmed to the display.
		if (display.Box.Intersect(rect) is not { } clipped) { await Select(AppAction.CaptureArea, app, window); return; }

		// No overlay and no countdown: the stored area is taken straight away.
		await DeliverFresh(clipped, display, "previousArea", app, window);
	}

	private async Task Scroll(string app, string window)
	{
		(Box rect, Display display)? target = await Pick(OverlayMode.Area) switch
		{
			OverlayResult.Area a => (a.Rect, a.Snapshot.Display),
			OverlayResult.Picked p
				when Screens.All().FirstOrDefault(d => d.Box.Contains(p.Window.Frame.Center)) is { } d
					&& d.Box.Intersect(p.Window.Frame) is { } area
				=> (area, d),
			_ => null,
		};
		// A picked window counts only when its centre lies on a display, and it is clipped to that
		// display; anything else, including a cancelled overlay, ends here.
		if (target is not (var rect, var display)) return;

		(Frame? frame, bool copyToClipboard) = await new ScrollingSession(rect, display).Run();
		// A null frame means the session produced no image, and nothing is delivered.
		if (frame is null) return;

		BitmapSource image = Images.ToBitmap(frame);
		// Copy-to-clipboard bypasses Deliver entirely: the image is not added to the library and
		// the after-capture setting is not applied.
		if (copyToClipboard)
		{
			ClipboardHelper.SetImage(image);
			Toast.Show(L.T("Copied", "Скопировано"), null);
			return;
		}
		await Deliver(new Captured(image, display.Scale, "scrolling", app, window, DateTimeOffset.Now, rect));
	}

	private async Task CaptureText()
	{
		// Only area results are read; a picked window or any other result ends silently.
		if (await Pick(OverlayMode.Area) is not OverlayResult.Area { Snapshot: var snapshot, Rect: var rect })
			return;
		Box displayBox = snapshot.Display.Box;
		Frame crop = Images.Crop(snapshot.Frame, (int)(rect.X - displayBox.X), (int)(rect.Y - displayBox.Y),
			(int)rect.W, (int)rect.H);

		// Recognition runs on a worker thread; line breaks are kept or joined according to
		// OcrKeepLineBreaks.
		var recognized = await Task.Run(() => TextRecognition.Recognize(crop));
		string text = TextRecognition.ClipboardText(recognized, AppSettings.Current.OcrKeepLineBreaks);
		if (text.Length == 0) { Toast.Show(L.T("No text found", "Текст не найден"), null); return; }

		ClipboardHelper.SetText(text);
		// The toast preview is cut at 80 characters, so 200 characters of text show the first 80
		// plus an ellipsis.
		Toast.Show(L.T("Text copied", "Текст скопирован"), text.Length > 80 ? text[..80] + "…" : text);
	}

	private async Task Record(bool gif)
	{
		if (await Pick(OverlayMode.Area) is not { } chosen) return;

		// An area exactly equal to its display's box records the whole display; a picked window
		// records that window; any other result records nothing.
		RecordTarget? target = chosen switch
		{
			OverlayResult.Area a when a.Rect == a.Snapshot.Display.Box => new RecordTarget.WholeDisplay(a.Snapshot.Display),
			OverlayResult.Area a => new RecordTarget.Area(a.Rect, a.Snapshot.Display),
			OverlayResult.Picked p => new RecordTarget.OneWindow(p.Window),
			_ => null,
		};
		if (target is not null)
			await _recording.Start(target, gif);
	}

	private async Task Deliver(Captured captured)
	{
		// Save and clipboard failures each get their own toast, and the item still goes on to
		// AfterDelivery even when saving failed.
		Delivery delivery = await _library.Deliver(captured);
		if (delivery.SaveError is { } saveError)
			Toast.Show(L.T("Could not save the screenshot", "Не удалось сохранить снимок"), saveError);
		if (delivery.ClipboardError is { } clipboardError)
			Toast.Show(L.T("Could not copy to the clipboard", "Не удалось скопировать в буфер"), clipboardError);

		AfterDelivery(delivery.Item, delivery.Thumbnail);
	}

	private void AfterDelivery(CaptureItem item, BitmapSource? thumbnail)
	{
		switch (AppSettings.Current.AfterCapture)
		{
			// Recordings never open in the image editor. With OpenEditor set, they fall through
			// to the quick-access card like every setting other than Nothing.
			case Garvedex.Core.AfterCapture.OpenEditor when !item.IsRecording:
				_editor.Open(item).Forget(false);
				return;
			case Garvedex.Core.AfterCapture.Nothing:
				return;
		}
		_quick.Show(item, thumbnail);
	}

	// ------------------------------------------------------------------ ICardActions

	public void Edit(CaptureItem item) => _editor.Open(item).Forget(false);
	/// <summary>
	/// Card actions route through the same controllers as the tray and the editor.
	/// </summary>
	public void Pin(CaptureItem item) => _pins.Pin(item).Forget(false);

	public void TrimVideo(CaptureItem item)
	{
		// A new trimmer window opens on every call; unlike history and settings, no instance is
		// tracked.
		var trimmer = new VideoEditorWindow(item, _library);
		trimmer.Show();
		trimmer.Activate();
	}

	// ------------------------------------------------------------------ Windows

	private void OpenHistory()
	{
		// At most one history window: the field is cleared on Closed, so the next call builds a
		// fresh one and later calls only bring the open one forward.
		if (_history is null)
		{
			_history = new HistoryWindow(_library, this, item => ShowCard(item).Forget(false));
			_history.Closed += (_, _) => _history = null;
			_history.Show();
		}
		_history.Activate();
	}

	private async Task ShowCard(CaptureItem item)
	{
		// Recordings take their thumbnail from VideoTools; images are decoded on a worker thread.
		// Both are sized by the value 800.
		BitmapSource? thumbnail = item.IsRecording
			? await VideoTools.Thumbnail(item.HistoryPath, 800)
			: await Task.Run(() => Images.Thumbnail(item.HistoryPath, 800));
		_quick.Show(item, thumbnail);
	}

	private void OpenSettings()
	{
		if (_settings is null)
		{
			// The first callback re-registers hotkeys after changes and reports any that another
			// app holds, as at launch.
			_settings = new SettingsWindow(() =>
			{
				if (_hotkeys is not null) ReportHotkeys(_hotkeys.Register());
			}, _editor.ApplyDrawingStyle, ShowOnboarding, _updates);
			_settings.Closed += (_, _) => _settings = null;
			_settings.Show();
		}
		_settings.Activate();
	}

	private void ShowOnboarding()
	{
		// The onboarding capture goes through Perform, so it is dropped like any other capture
		// while one is already running.
		var window = new OnboardingWindow(() => Perform(AppAction.CaptureArea));
		window.Show();
		window.Activate();
	}
}
