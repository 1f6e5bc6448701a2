using System.IO;
using System.Reflection;
using System.Windows.Threading;
using Zentanix.Changelogs;
using Zentanix.Updates;

namespace Garvedex;

// One update cycle: check on launch and a few times a day, and one window at a time. Checking and re-checking overlapping is fine, showing two for the same update isn't.
public sealed class AppUpdates
{
	// Downloaded patches live beside the history
	static readonly string Folder = Path.Combine(Path.GetDirectoryName(AppPaths.History)!, "Updates");

	public static string Version => string.Join('.', FileVersion[..Math.Min(3, FileVersion.Length)]); // what a person reads, e.g. "1.2.0" even though the file carries four numbers
	/// <summary>
	/// A fourth part that isn't a number also gives 0, the same as a missing one.
	/// </summary>
	public static long Build => FileVersion.Length > 3 && long.TryParse(FileVersion[3], out var b) ? b : 0; // which build this is, when two carry the same version number; 0 when it isn't there
	/// <summary>
	/// Read once per process. A missing attribute falls back to four zeros, so Version is "0.0.0".
	/// </summary>
	static readonly string[] FileVersion = (typeof(AppUpdates).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "0.0.0.0").Split('.');

	// The updater claims a copy it manages by an entry it writes into the registry, so one anybody can start in a shared folder can't get the chance to replace or remove the app.
	public static bool IsInstalled
	{
		get
		{
			using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Garvedex");
			// Both sides lose trailing backslashes and are compared ignoring case. A missing key,
			// or a value that isn't a string, means not installed.
			return key?.GetValue("InstallDir") is string path
				&& string.Equals(Path.GetFullPath(path).TrimEnd('\\'), Path.GetDirectoryName(Environment.ProcessPath)?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
		}
	}

	readonly Func<bool> _isBusy;
	readonly Action _quit;
	public AppUpdates(Func<bool> isBusy, Action quit)
	{
		_isBusy = isBusy;
		_quit = quit;
	}
	public UpdateClient Client { get; } = new("garvedex-windows", Version, Build, Folder);
	public UpdateOffer Offer { get; } = new(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); // remembers an update the user postponed

	readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromHours(1) };
	UpdateWindow? _window;

	public void Start()
	{
		Client.Note += Log.Info; // the updater's notes go to the app's log
		Client.Minimum = () => AppLicense.Service.MinVersion; // the license server's floor
		Client.CleanDownloads(); // leftovers from earlier downloads
		// An unmanaged copy still cleans old downloads but never schedules a check.
		if (!IsInstalled) return;
		_timer.Tick += (_, _) => CheckIfDue().Forget();
		_timer.Start();
		// Once soon after launch, so it finds out in minutes.
		var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Random.Shared.Next(60, 300)) };
		// The timer is stopped before checking, so this first check runs only once, 1 to 5 minutes
		// after launch.
		first.Tick += (_, _) => { first.Stop(); CheckIfDue().Forget(); };
		first.Start();
	}

	// Asks the server only when a check is due, onboarding is finished and no update window is open.
	async Task CheckIfDue()
	{
		if (Client.IsDue && AppSettings.Current.OnboardingFinished && _window is null)
		{
			Offer.Remember(await Client.CheckAsync());
		}
		// This runs even when no check was due, so a postponed update gets another chance every
		// hour.
		ShowPendingIfFree();
	}

	// Shown only when the offer says so, given whether the app is busy and whether a window is already open.
	void ShowPendingIfFree()
	{
		if (Offer.ToShow(_isBusy(), _window is not null) is { } pending) ShowWindow(pending);
	}

	// The tray item: checks now, and says when there's nothing new instead of waiting for someone to notice the menu stayed as it was.
	public async Task CheckNow()
	{
		if (!IsInstalled)
		{
			Toast.Show(L.T("This copy can't update itself", "Эта копия не обновляется сама"), L.T("Install Garvedex with the installer from the site", "Поставь Garvedex установщиком с сайта"));
			return;
		}
		if (_window is not null) { _window.Activate(); return; } // an update already waiting is the same as finding one now
		var result = await Client.CheckAsync(true);
		Offer.Remember(result);
		// When an update is shown, no toast follows.
		if (Offer.ToShowAfterAsking(result) is { } update) { ShowWindow(update); return; }
		switch (result.Status)
		{
			case CheckStatus.UpToDate: Toast.Show(L.T("You’re up to date", "У тебя последняя версия"), "Garvedex " + Version); break;
			case CheckStatus.NoConnection: Toast.Show(L.T("Couldn’t check for updates", "Не удалось проверить обновления"), L.T("No connection to the update server. Try again later.", "Нет связи с сервером обновлений. Попробуй позже.")); break;
			default: Toast.Show(L.T("Couldn’t check for updates", "Не удалось проверить обновления"), L.T("Something went wrong on the update server. Try again later.", "На сервере обновлений что-то пошло не так. Попробуй позже.")); break;
		}
	}

	void ShowWindow(UpdateItem update)
	{
		// This guard keeps at most one update window open, whichever path asked for it.
		if (_window is not null) { _window.Activate(); return; }
		_window = new UpdateWindow(update, Client, _isBusy, Offer.Withdraw, _quit);
		// Clearing the field is what lets a later check open a new window.
		_window.Closed += (_, _) => { _window = null; Offer.Postpone(); }; // the rest of the cycle waits until the next check asks again
		_window.Show();
	}

	// After a start: what changed if this launch was an update. --update-failed means the installer couldn't replace the app; the old version still starts.
	public static void ShowAfterLaunch(string[] args)
	{
		var settings = AppSettings.Current;
		if (Array.IndexOf(args, "--update-failed") >= 0)
		{
			Log.Error("The installer could not replace the app");
			new InfoWindow(L.T("The update was not installed", "Обновление не установилось"), [L.T("The installed version keeps working. Files may have been in use or the disk full; try again from the tray menu, or install from the site.", "Установленная версия продолжает работать. Файлы могли быть заняты, или заполнен диск. Попробуй ещё раз из меню в трее или поставь с сайта.")]).Show();
			return;
		}
		// On a first run LastVersionShown is null, so the notes appear only if the installer
		// passed --updated.
		if ((settings.LastVersionShown is { } prev && prev != Version) || Array.IndexOf(args, "--updated") >= 0) // a version other than the one last shown, or the installer saying it updated
		{
			// The window shows just what went into the version now running, not the whole history.
			var changelog = Changelog.Parse(ReadChangelog());
			// A version with no changelog entry, or an empty one, shows no window but is still
			// remembered below.
			var now = changelog.FirstOrDefault(v => v.Version == Version);
			var lines = now is not null ? UpdateNotes.ToLines(Changelog.Text(now)) : [];
			if (lines.Count > 0) new InfoWindow(L.T("What’s new in Garvedex ", "Что нового в Garvedex ") + Version, lines).Show();
		}
		// A failed update returns before this point, so its version is not marked as shown.
		// Writing only on a change avoids saving settings on every launch.
		if (settings.LastVersionShown != Version) // remembered so the notes show once per version
		{
			settings.LastVersionShown = Version;
			AppSettings.Save();
		}
	}

	// The changelog compiled in, in the app's language.
	static string ReadChangelog()
	{
		// If the resource is absent, the text is empty.
		var res = typeof(AppUpdates).Assembly.GetManifestResourceStream(L.IsRussian ? "CHANGELOG.md" : "CHANGELOG.en.md");
		if (res is not null) { using var r = new StreamReader(res); return r.ReadToEnd(); }
		return "";
	}
}
