/*
 * Keeps the update state for one feed, asks the feed for a newer installer, downloads it with
 * resume and retries, and starts it. The state (automatic flag, last check time, skipped version)
 * is read once from a JSON file next to the download folder and written back after each change.
 * The usual order is CheckAsync, which gives an UpdateItem when one is available, then
 * DownloadInstallerAsync with that item, then StartInstaller with the returned path and the same
 * item. All three steps take their byte count and hash from that item. Outcomes go out as plain
 * lines through the Note event.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Zentanix.Updates;

/// <summary>
/// Checks for updates, keeps the download folder tidy and starts installers. This is one class
/// built without a view model, so it works the same from WPF and the console.
/// </summary>
/// <param name="feed">The feed to follow.</param>
/// <param name="version">The shown version, without its leading v.</param>
/// <param name="build">The build of the installed build, what is being compared with a manifest.</param>
/// <param name="folder">Where downloads are kept.</param>
/// <param name="handler">
/// What answers the requests. Only a test supplies one, so it goes through the same code that
/// goes to the network.
/// </param>
public sealed class UpdateClient
{
    /// <summary>
    /// In milliseconds, the same unit as Now and LastCheck, so IsDue can subtract them directly.
    /// </summary>
    const long Day = 24L * 60 * 60 * 1000;
    const int Attempts = 5;
    /// <summary>
    /// Multiplier for CheckSpace: a 200 MB installer needs 1 GB free.
    /// </summary>
    const int UnpackedShare = 5;
    const long FeedLimit = UpdateFeed.MaxBytes;

    /// <summary>
    /// The public keys that are trusted to sign an update.
    /// </summary>
    public static readonly string[] TrustedKeys =
        ["PLACEHOLDER_TRUSTED_PUBLIC_KEY_BASE64"];

    /// <summary>
    /// The feed's address. An address in one place stops running a server under another name.
    /// </summary>
    public Uri FeedUrl => new($"https://updates.vendor.example/{_feed}/appcast.xml");

    /// <summary>
    /// _state is the only mutable field; Automatic, Skip and CheckAsync change it, and each calls
    /// Save straight after, so the file on disk follows every change.
    /// </summary>
    readonly string _feed, _version, _folder;
    readonly long _build;
    readonly HttpClient _http;
    State _state;

    public UpdateClient(string feed, string version, long build, string folder,
        HttpMessageHandler? handler = null)
    {
        _feed = feed; _version = version; _build = build; _folder = folder;
        // Redirects are off in the default handler so SendFollowing can vet each hop; CheckAsync
        // does not follow them, so a 3xx from the feed ends as ServerError.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            // No whole-request timeout: a downloaded installer may take hours on a bad line. A
            // stalled one is told apart by the gap between reads, which acts on the stream.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _state = Load();
    }

    /// <summary>The keys an update's signature is checked against.</summary>
    public IReadOnlyList<string> Keys { get; init; } = TrustedKeys;

    /// <summary>Which architecture "direct" answers for on this computer.</summary>
    public string Arch { get; init; } = RuntimeInformation.OSArchitecture == Architecture.Arm64
        ? "arm64" : "x64";

    /// <summary>
    /// The build of the operating system. Not the X or Windows 11 split, which is in "os": the
    /// 25H2 upgrade left the build where it was and changed that, and a minOs here would have
    /// read 26200 on both sides of it.
    /// </summary>
    public int OsBuild { get; init; } = Environment.OSVersion.Version.Build;

    /// <summary>The current time as Unix milliseconds. A test sets its own.</summary>
    public Func<long> Now { get; init; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Waits between retries. A test sets its own, and so does not wait.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; }
        = (d, t) => Task.Delay(d, t);

    /// <summary>How long a download may wait for its next bytes. A test sets its own.</summary>
    public TimeSpan Stall { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The minimum of the program, taken when the feed is answered. Not always: a program with
    /// nothing set has no minimum, and the feed says so instead of saying zero. At an update it is
    /// only a hint: if the program is already too small the version check refuses instead, and the
    /// real message is the one from the installer.
    /// </summary>
    public Func<string?> Minimum { get; set; } = () => null;

    /// <summary>A line of text. Whatever reads it decides where it goes, there is no view model in here.</summary>
    public event Action<string>? Note;

    // storage

    sealed class State
    {
        public long LastCheck { get; set; }
        /// <summary>
        /// Passed to UpdateRules.Pick as the version to pass over, unless CheckAsync is asked to
        /// include skipped items.
        /// </summary>
        public string? Skipped { get; set; }
        public bool Automatic { get; set; } = true;
    }

    /// <summary>Whether the automatic check is on.</summary>
    public bool Automatic
    {
        get => _state.Automatic;
        set { _state.Automatic = value; Save(); }
    }

    /// <summary>When the feed was last asked, <c>null</c> if it never was.</summary>
    public long? LastCheck => _state.LastCheck > 0 ? _state.LastCheck : null;

    /// <summary>Whether the next automatic check is due.</summary>
    public bool IsDue
    {
        get
        {
            // A negative gap means the clock went back past the last check, and counting it as due
            // keeps the check from waiting until the clock catches up. Example: LastCheck 1 000
            // and Now 86 401 000 is exactly one Day, which is due.
            var elapsed = Now() - _state.LastCheck;
            return Automatic && (elapsed >= Day || elapsed < 0);
        }
    }

    /// <summary>
    /// A trailing separator is trimmed first, so the file sits beside the folder rather than inside
    /// it: a folder of .../updates/ gives .../updates.state.json.
    /// </summary>
    string StatePath => _folder.TrimEnd(Path.DirectorySeparatorChar) + ".state.json";

    State Load()
    {
        // A missing file surfaces as FileNotFoundException, an IOException, and a JSON literal
        // null deserializes to null; both end in a fresh State with its defaults.
        try { return JsonSerializer.Deserialize<State>(File.ReadAllBytes(StatePath)) ?? new State(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { return new State(); }
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // Writing to a temporary file and then moving it over the old one means a failure
            // during the write leaves the previous state file whole.
            var tmp = StatePath + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(_state));
            File.Move(tmp, StatePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Note?.Invoke($"Could not save the update state: {e.GetType().Name}"); }
    }

    // checking

    /// <summary>
    /// Asks the feed, chooses, and remembers that it was asked. An update that cannot be read
    /// comes back as <see cref="CheckStatus.ServerError"/>: it must not be taken for "up to date"
    /// and it must not stop the program from being used.
    /// </summary>
    public async Task<CheckResult> CheckAsync(bool includeSkipped = false,
        CancellationToken cancel = default)
    {
        // Linked to the caller's token and cut off after 30 seconds, so a silent server cannot
        // hold the check open; the catch below tells the two apart.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // ResponseHeadersRead lets ReadLimited stop a body that grows past the cap instead of
            // buffering all of it first.
            using var response = await _http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Note?.Invoke($"Update check: the server answered {(int)response.StatusCode}");
                return new CheckResult(CheckStatus.ServerError);
            }

            // Capped. The stream is read as it is downloaded, so an answer of any size is
            // refused once it goes past the limit.
            var bytes = await ReadLimited(response.Content, timeout.Token);
            if (bytes == null)
            { Note?.Invoke("Update check: the feed is too big"); return new CheckResult(CheckStatus.ServerError); }

            var updates = UpdateFeed.Parse(bytes);
            if (updates == null)
            { Note?.Invoke("Update check: the answer is not a feed"); return new CheckResult(CheckStatus.ServerError); }

            // LastCheck moves only after a readable feed, so a failed check leaves IsDue true and
            // the next automatic check tries again.
            _state.LastCheck = Now();
            Save();

            // With includeSkipped, null goes in place of the skipped version, so a skipped version
            // can still be offered to a check asked for by hand. Minimum is called afresh on each
            // check.
            var best = UpdateRules.Pick(updates, _feed, _version, _build, Arch, OsBuild,
                includeSkipped ? null : _state.Skipped, Keys, Minimum());

            Note?.Invoke(best == null ? "Update check: up to date" : $"Update check: {best.Version} is available");
            return best == null
                ? new CheckResult(CheckStatus.UpToDate)
                : new CheckResult(CheckStatus.Available, best);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            // A cancellation by the caller is rethrown; one caused only by the 30-second timeout,
            // like any network failure, is reported as NoConnection.
            if (cancel.IsCancellationRequested) throw;
            Note?.Invoke("Update check: no connection");
            return new CheckResult(CheckStatus.NoConnection);
        }
    }

    /// <summary>Reads the body, or returns <c>null</c> once it grows past the limit.</summary>
    static async Task<byte[]?> ReadLimited(HttpContent content, CancellationToken cancel)
    {
        await using var body = await content.ReadAsStreamAsync(cancel);
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        int got;
        while ((got = await body.ReadAsync(buffer, cancel)) > 0)
        {
            // Checked before writing, so memory never holds more than FeedLimit bytes: with a
            // limit of 100 000 and 90 000 already read, a read of 20 000 returns null.
            if (memory.Length + got > FeedLimit) return null;
            memory.Write(buffer, 0, got);
        }
        return memory.ToArray();
    }

    /// <summary>One item rather than another: it wins until the next build.</summary>
    public void Skip(string version) { _state.Skipped = version; Save(); }

    // downloading

    string FilePath(UpdateItem item) => Path.Combine(_folder, $"{_feed}-{item.Version}-{item.Arch}-setup.exe");

    /// <summary>
    /// Removes old downloads. Without <paramref name="keep"/> the ".part" file of a halted
    /// download stays so it can go on; with it, only that item's files stay.
    /// </summary>
    public void CleanDownloads(UpdateItem? keep = null)
    {
        if (!Directory.Exists(_folder)) return;
        foreach (var file in Directory.GetFiles(_folder))
        {
            if (file == StatePath) continue;
            // Without keep, every finished installer is removed and every .part stays; with keep,
            // the prefix match keeps that item's installer and its .part, whose name is the
            // installer name plus a suffix.
            var kept = keep == null
                ? file.EndsWith("-setup.exe.part", StringComparison.Ordinal)
                : file.StartsWith(FilePath(keep), StringComparison.Ordinal);
            if (!kept)
                try { File.Delete(file); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { Note?.Invoke($"Could not remove an old download: {e.GetType().Name}"); }
        }
    }

    /// <summary>Checks the free space against five times the download, for what will be unpacked.</summary>
    void CheckSpace(UpdateItem item)
    {
        // Example: an item of 300 000 000 bytes needs 1 500 000 000 bytes free on the folder's
        // drive.
        var need = item.Length * UnpackedShare;
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(_folder));
            // Only NoSpace is thrown from here; a drive that cannot be measured gives a note, and
            // the download goes ahead.
            if (root is { Length: > 0 } && new DriveInfo(root).AvailableFreeSpace < need)
                throw new UpdateException(UpdateProblem.NoSpace, "Not enough free disk space");
        }
        catch (Exception e) when (e is ArgumentException or IOException)
        { Note?.Invoke($"Could not measure free space: {e.GetType().Name}"); }
    }

    /// <summary>
    /// Follows redirects by hand, sending the same Range on every hop, and returns the first
    /// non-3xx response, whatever its code, for the caller to judge.
    /// </summary>
    async Task<HttpResponseMessage> SendFollowing(Uri url, long have, CancellationToken cancel)
    {
        for (int hop = 0; ; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
            var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            int code = (int)response.StatusCode;
            if (code < 300 || code >= 400) return response;

            var raw = response.Headers.Location;
            var next = raw == null ? null : new Uri(url, raw);
            response.Dispose();
            // hop counts the redirects already followed, so three are followed and a fourth
            // throws. Each target is resolved against the current address, so a relative Location
            // works, and it must pass UpdateRules.MayRedirect.
            if (next == null || hop >= 3 || !UpdateRules.MayRedirect(url, next))
                throw new UpdateException(UpdateProblem.ServerError, "An unexpected redirect");
            url = next;
        }
    }

    /// <summary>
    /// Downloads the item's installer, or reuses one already downloaded, and checks it against the
    /// feed's length and SHA-256. A broken download goes on from its ".part" file. Progress runs
    /// from 0 to 1 on the caller's context. Returns the installer's path.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(UpdateItem item, Action<double>? progress = null,
        CancellationToken cancel = default)
    {
        // Progress<double> captures the synchronization context current when it is built, so it is
        // built here, on the caller's thread, for reports to reach that context.
        IProgress<double>? report = progress == null ? null : new Progress<double>(progress);
        var path = FilePath(item);
        var part = path + ".part";
        // A finished file that still matches the length and hash is reused without any request.
        if (File.Exists(path) && Matches(path, item))
        {
            report?.Report(1);
            return path;
        }
        // Cleaning with this item keeps its .part, so an interrupted download resumes where it
        // stopped.
        CleanDownloads(item);
        Directory.CreateDirectory(_folder);
        // A lack of space throws NoSpace before any attempt, so the retry loop never sees it.
        CheckSpace(item);
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await DownloadPart(item, part, report, cancel);
                break;
            }
            catch (Exception e) when (attempt < Attempts && !cancel.IsCancellationRequested
                && e is HttpRequestException or IOException or TimeoutException
                    or UpdateException { Problem: UpdateProblem.ServerError })
            {
                Note?.Invoke($"Download attempt {attempt} failed: {e.GetType().Name}");
                // Waits 2 << attempt seconds: 4, 8, 16 and then 32, one minute in all over the
                // four retries. Damaged, NoSpace and a cancellation by the caller are not retried.
                await Delay(TimeSpan.FromSeconds(2 << attempt), cancel);
            }
        }
        // The whole file is hashed again after the last attempt, because bytes resumed from
        // earlier runs are not checked as they arrive.
        if (!Matches(part, item))
        {
            TryDelete(part);
            throw new UpdateException(UpdateProblem.Damaged, "The download does not match the feed");
        }
        File.Move(part, path, overwrite: true);
        Note?.Invoke($"Downloaded: {item.Version}");
        return path;
    }

    /// <summary>
    /// One attempt: asks for what the ".part" file lacks, appends on 206 and starts over on 200.
    /// </summary>
    async Task DownloadPart(UpdateItem item, string part, IProgress<double>? report, CancellationToken cancel)
    {
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A .part longer than the item cannot be a prefix of it, so it is dropped. One exactly as
        // long returns without a request and is judged by Matches afterwards.
        if (have > item.Length) { TryDelete(part); have = 0; }
        if (have == item.Length) return;
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        var tooLong = false;
        try
        {
            stall.CancelAfter(Stall);
            using var response = await SendFollowing(new Uri(item.Url), have, stall.Token);
            // 206 means the server honoured the Range and the body continues the file; 200 means
            // it sent everything, so the file is recreated and have restarts from zero.
            var append = response.StatusCode == HttpStatusCode.PartialContent;
            if (!append && response.StatusCode != HttpStatusCode.OK)
                throw new UpdateException(UpdateProblem.ServerError,
                    $"The server answered {(int)response.StatusCode}");
            if (!append) have = 0;
            await using var body = await response.Content.ReadAsStreamAsync(stall.Token);
            await using var file = new FileStream(part, append ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            while (true)
            {
                // The timer is reset before every read, so Stall limits the gap between reads, not
                // the length of the whole download.
                stall.CancelAfter(Stall);
                var got = await body.ReadAsync(buffer, stall.Token);
                if (got == 0) break;
                // More bytes than the feed's length stops the read. The file is removed below,
                // outside the catch, and the Damaged error is not retried.
                if (have + got > item.Length) { tooLong = true; break; }
                await file.WriteAsync(buffer.AsMemory(0, got), cancel);
                have += got;
                // Example: 50 000 000 of 200 000 000 bytes reports 0.25; after a resume the
                // fraction counts the bytes already on disk.
                report?.Report((double)have / item.Length);
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for is taken as a stall and turned into
            // TimeoutException, which the retry loop retries.
            throw new TimeoutException("The download stalled");
        }
        if (tooLong)
        {
            TryDelete(part);
            throw new UpdateException(UpdateProblem.Damaged, "The download is longer than the feed says");
        }
    }

    /// <summary>Whether the file is the one that was asked for.</summary>
    static bool Matches(string path, UpdateItem item)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Length != item.Length) return false;
            using var stream = File.OpenRead(path);
            // The length is compared first, so a file of the wrong size is never hashed. The hex
            // strings are compared exactly, so their letter case must agree.
            return UpdateRules.Sha256Hex(stream) == item.Sha256;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return false; }
    }

    /// <summary>Removes what it can: a file that already cannot be there has nothing to give back.</summary>
    static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {/* Left behind: the next run asks whether everything there is wanted, and removes it then. */}
    }

    // installing

    /// <summary>
    /// Starts the downloaded installer silently, on another thread, and completes once it has
    /// been started. Whether the installer itself goes through is for the installer to say.
    /// </summary>
    /// <param name="path">The path the installer was downloaded to.</param>
    /// <param name="item">The same item that was downloaded.</param>
    /// <returns>Completes once it has been started.</returns>
    public async Task StartInstallerAsync(string path, UpdateItem item)
    {
        // Task.Run keeps the hashing and the process start off the calling thread; an exception
        // from StartInstaller comes back through the awaited task.
        await Task.Run(() => StartInstaller(path, item));
    }

    /// <summary>The same as <see cref="StartInstallerAsync"/>, but waits there, for the console.</summary>
    public void StartInstaller(string path, UpdateItem item)
    {
        // The file is checked again and held open while the installer starts, so it cannot be
        // changed between the check and the start.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The hash is read from the same open handle, so the bytes checked are those of the
            // file that stays open until the process has started.
            if (stream.Length != item.Length || UpdateRules.Sha256Hex(stream) != item.Sha256)
                throw new UpdateException(UpdateProblem.Damaged, "The file changed after it was checked");

            var start = new ProcessStartInfo(path, "/S /UPDATE")
            {
                UseShellExecute = false,
                WorkingDirectory = _folder,
            };

            // The process handle is released at once: the installer is not waited for, and its
            // exit code is not read.
            using var process = Process.Start(start)
                ?? throw new UpdateException(UpdateProblem.Damaged, "The installer did not start");
            Note?.Invoke($"Installer started: {item.Version}");
        }
    }
}
