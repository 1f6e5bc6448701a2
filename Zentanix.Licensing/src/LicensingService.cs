/*
 * Decides what one app may do from a signed policy fetched over HTTP, a stored license key and
 * stored timestamps, all kept in a FileStore. StartAsync records the first run, loads the best
 * verified saved policy and the saved license, and evaluates them. It then replays any link that
 * arrived earlier, and finally refreshes the policy and renews a renewable key. Evaluate
 * recomputes Access, Issue, Message and the related properties, and every path that changes the
 * policy or license calls it afterwards. Time checks use TrustedNow, which never falls behind a
 * stored high-water mark. A remembered policy serial stops an older policy from replacing a newer
 * one.
 */
namespace Zentanix.Licensing;

using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

public sealed class LicensingService
{
    public static readonly Uri PolicyUrl = new Uri("https://updates.vendor.example/policy.json");
    public static readonly Uri ApiUrl = new Uri("https://api.vendor.example/v1/");

    /// <summary>
    /// Shared by the default Fetch and Post. A timeout surfaces as TaskCanceledException, which
    /// both of them turn into null.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    // A skewed device clock must not make a license valid for decades.
    private const long MaxServerClockLead = 48 * 60 * 60 * 1000L;
    /// <summary>
    /// Minimum gap of three days between renewal attempts, but only while a verified license is
    /// loaded.
    /// </summary>
    private const long RenewEvery = 3 * 24 * 60 * 60 * 1000L;
    /// <summary>
    /// Ten seconds within which an identical activation link is ignored.
    /// </summary>
    private const long DuplicateLinkWindow = 10 * 1000L;

    /// <summary>
    /// These keys carry no app prefix, so every service using the same folder shares them. Keys
    /// built through Key are per app.
    /// </summary>
    private const string PolicyKey = "policy";
    private const string SignatureKey = "policy.sig";
    private const string SerialKey = "policy.serial";
    private const string ClockKey = "clock.lastKnown";
    private const string SignedKey = "policy.signed";
    private const int SignatureSize = 64; // An Ed25519 signature, raw format.

    private readonly FileStore _store;

    // While this returns true, a policy message waits instead of being shown.
    public Func<bool> IsBusy { get; set; } = () => false;

    public string App => this._app;

    /// <summary>
    /// Stays Beta until the first Evaluate.
    /// </summary>
    public Access Access { get; private set; }
    public License? License { get; private set; }
    public LicenseIssue Issue { get; private set; }
    public long? FirstSeen { get; private set; }
    public string? FirstVersion { get; private set; }
    public string? Message { get; private set; }
    public bool UpdateRecommended { get; private set; }
    public string? BuyUrl { get; private set; }
    public IReadOnlyList<string> ProFeatures { get; private set; }
    public string? MinVersion => this._policy?.Apps.TryGetValue(this.App, out var a) == true ? a.MinVersion : null;

    public event Action? Changed;
    public event Action<string>? NewMessage;
    public event Action<LinkActivation>? LinkHandled;
    public event Action<string>? Note;

    /// <summary>
    /// Replaceable transport and clock. Fetch and Post return null on any failure, and Now returns
    /// Unix milliseconds.
    /// </summary>
    public Func<Uri, Task<(byte[] Data, long? Date)?>> Fetch { get; set; } = DownloadAsync;
    public Func<Uri, byte[], Task<(int Status, byte[] Body)?>> Post { get; set; } = PostAsync;
    public Func<long> Now { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public string PublicKey { get; set; } = "Y0xhxb3qP6ZQ+rhtehhaBGfEubEu1NYJCbIOtHdF3/E=";

    private LicensingPolicy? _policy;
    /// <summary>
    /// Set only when a server date is far ahead of the device clock. It is held in memory and never
    /// persisted.
    /// </summary>
    private long? _serverTimeThisRun;
    private string? _pendingLink;
    /// <summary>
    /// The last link key seen and the device time it arrived, used to drop repeats.
    /// </summary>
    private (string Text, long When)? _lastLink;
    private bool _started;
    private string? _messageShownThisRun;
    private readonly string _app;
    private readonly string _version;
    private readonly string _language;

    public LicensingService(string app, string folder, string version, string language)
    {
        this._app = app;
        this._version = version;
        this._language = language;
        this._store = new FileStore(folder);
        this.Access = new Access(AccessKind.Beta, null, null);
        this.ProFeatures = Array.Empty<string>();
    }

    public bool IsPro => this.Access.IsPro;

    public bool Allows(string feature) => AccessRules.Allows(this.Access, feature, this._policy, this.App);

    public bool IsProFeature(string feature) => this.ProFeatures.Contains(feature);

    /// <summary>
    /// Without a license, or when it is revoked by Issue or by the current policy, no right is
    /// granted. Otherwise AccessRules decides at the trusted time.
    /// </summary>
    public bool Has(string right)
    {
        if (this.License is not { } l) {
            return false;
        }

        if (this.Issue == LicenseIssue.Revoked || this._policy?.IsRevoked(l) == true) {
            return false;
        }

        return AccessRules.Grants(l, right, this.TrustedNow());
    }

    /// <summary>
    /// Sends no-cache and accepts only status 200, so other 2xx codes also give null. The Date
    /// header is returned in milliseconds for the clock mark.
    /// </summary>
    private static async Task<(byte[] Data, long? Date)?> DownloadAsync(Uri url)
    {
        try {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode || response.StatusCode != HttpStatusCode.OK) {
                return null;
            }

            var data = await ReadLimited(response.Content);
            return data == null ? null : (data, response.Headers.Date?.ToUnixTimeMilliseconds());
        } catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException) {
            return null;
        }
    }

    // The network may answer with anything at all.
    private static async Task<byte[]?> ReadLimited(HttpContent content)
    {
        await using var body = await content.ReadAsStreamAsync();
        using var memory = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        while ((read = await body.ReadAsync(buffer)) > 0) {
            memory.Write(buffer, 0, read);
            if (memory.Length > 2 * 1024 * 1024) {
                return null;
            }
        }

        return memory.ToArray();
    }

    /// <summary>
    /// Unlike DownloadAsync, any status code comes back with its body, and the caller interprets
    /// it.
    /// </summary>
    private static async Task<(int Status, byte[] Body)?> PostAsync(Uri url, byte[] body)
    {
        try {
            using var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var post = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            using var response = await Http.SendAsync(post, HttpCompletionOption.ResponseHeadersRead);
            var data = await ReadLimited(response.Content);
            return data == null ? null : ((int)response.StatusCode, data);
        } catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException) {
            return null;
        }
    }

    /// <summary>
    /// For example, app "X" and name "license" give "X.license".
    /// </summary>
    private string Key(string name)
    {
        return this._app + "." + name;
    }

    /// <summary>
    /// Any synchronous state is usable as soon as this returns. The returned task covers only the
    /// network refresh and renewal.
    /// </summary>
    public Task StartAsync()
    {
        this._store.Failed += e =>
            this.Note?.Invoke("Could not save licensing data: " + e.GetType().Name);

        // The first run stamps firstSeen with the trusted time and records the version that was
        // running.
        if (this._store.Time(this.Key("firstSeen")) == null) {
            this._store.SetTime(this.Key("firstSeen"), this.TrustedNow());
            this._store.Set(this.Key("firstVersion"), this._version);
        }

        this.FirstSeen = this._store.Time(this.Key("firstSeen"));
        this.FirstVersion = this._store.Text(this.Key("firstVersion"));

        var saved = this.SavedPolicy();
        // A saved policy whose serial is below the remembered one is ignored.
        if (saved != null && this.Accept(saved)) {
            this._policy = saved;
            this.RememberSerial(saved.Serial);
        }

        this.License = this.SavedLicense();
        this.Evaluate();
        this._started = true;
        // A link handled before startup is replayed only now, when the saved policy and license
        // are loaded.
        if (this._pendingLink is { } pending) {
            this._pendingLink = null;
            this.ActivateFromLink(pending);
        }

        return this.RefreshAndRenewAsync();
    }

    public async Task RefreshAndRenewAsync()
    {
        await this.RefreshAsync();
        await this.RenewIfDueAsync();
    }

    /// <summary>
    /// The finally block runs Evaluate even when the download fails or the policy is rejected.
    /// </summary>
    public async Task RefreshAsync()
    {
        try {
            var p = await this.DownloadPolicy();
            if (p == null) {
                return;
            }

            if (p.Value.Date is { } d) {
                this.NoteServerTime(d);
            }

            // Lowers a remembered serial that exceeds the verified saved policy. For example, 7
            // remembered while the saved files verify as 5 drops to 5, so a downloaded 6 is
            // accepted.
            this.CapSerialAtSavedPolicy();
            if (!this.Accept(p.Value.Policy)) {
                return;
            }

            this.SavePolicy(p.Value.File, p.Value.Signature, p.Value.Policy.Serial);
            this._policy = p.Value.Policy;
            // The license is re-parsed because Parse uses the policy's signers, so a new policy
            // can make the saved key verify or stop verifying.
            this.License = this.SavedLicense();
        } finally {
            this.Evaluate();
        }
    }

    /// <summary>
    /// Fetches the policy and the same URL plus ".sig", and verifies them against PublicKey. A
    /// failed verification gets one more try, while any failed fetch returns null at once.
    /// </summary>
    private async Task<(byte[] File, byte[] Signature, long? Date, LicensingPolicy Policy)?> DownloadPolicy()
    {
        (byte[] Data, long? Date) file = default, signature = default;
        for (var attempt = 0; attempt < 2; attempt++) {
            if (await this.Fetch(PolicyUrl) is not { } f || await this.Fetch(new Uri(PolicyUrl + ".sig")) is not
                { } s) {
                return null;
            }

            file = f;
            signature = s;
            var policy = Signed.VerifiedPolicy(file.Data, signature.Data, this.PublicKey);
            if (policy != null) {
                return (file.Data, signature.Data, file.Date, policy);
            }

            file = default;
            signature = default;
        }

        return null;
    }

    // The combined file is written first, so a crash between the writes still
    // leaves one consistent signed copy.
    private void SavePolicy(byte[] data, byte[] signature, long serial)
    {
        // The combined record stores the signature followed by the policy, and the serial is
        // remembered only after all three writes succeed.
        if (this._store.Set(SignedKey, signature.Concat(data).ToArray())) {
            if (this._store.Set(PolicyKey, data)) {
                if (this._store.Set(SignatureKey, signature)) {
                    this.RememberSerial(serial);
                }
            }
        }
    }

    private LicensingPolicy? SavedPolicy()
    {
        var bundled = this._store.Bytes(SignedKey);
        // The combined record must be longer than the 64-byte signature; its first 64 bytes are
        // the signature and the rest is the policy.
        var freshest = bundled != null && bundled.Length > SignatureSize
            ? Signed.VerifiedPolicy(bundled[SignatureSize..], bundled[..SignatureSize], this.PublicKey)
            : null;
        var file = this._store.Bytes(PolicyKey);
        var sigFile = this._store.Bytes(SignatureKey);

        var single = file != null && sigFile != null
            ? Signed.VerifiedPolicy(file, sigFile, this.PublicKey)
            : null;

        // A leftover file from before would otherwise win by accident.
        return freshest != null && (single == null || freshest.Serial >= single.Serial)
            ? freshest
            : single;
    }

    public async Task RenewIfDueAsync()
    {
        string? saved = null;
        License? current = null;
        // The stored key is read without verification, and only keys flagged Renews are sent for
        // renewal.
        if (this._store.Text(this.Key("license")) is { } key) {
            current = Signed.UnverifiedKey(key);
            if (current is { Renews: true }) {
                saved = key;
            }
        }

        if (saved == null) {
            return;
        }

        var now = this.TrustedNow();
        // Without a loaded license the interval is not checked, so every call tries again.
        if (this.License != null && this._store.Time(this.Key("renewedAt")) is { } at &&
            now - at < RenewEvery) {
            return;
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(
            new Dictionary<string, string> { ["key"] = saved });

        if (await this.Post(new Uri(ApiUrl, "license/renew"), body) is not (var status, var result)) {
            return;
        }

        // Any server reply, including an error status, starts a new interval.
        this._store.SetTime(this.Key("renewedAt"), now);
        if (status != 200) {
            return;
        }

        string? fresh;
        try {
            using var document = JsonDocument.Parse(result);
            var root = document.RootElement;
            fresh = root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("key", out var k)
                    && k.ValueKind == JsonValueKind.String
                ? k.GetString()
                : null;
        } catch (JsonException) {
            return;
        }

        var updated = fresh == null ? null : this.Parse(fresh);
        // current is non-null here, because saved is set only alongside it. The new key must
        // verify, carry the same Email, cover this app now and not be revoked.
        if (updated == null || updated.Email != current!.Email || !AccessRules.Covers(updated, this.App, this.TrustedNow()) ||
            this._policy?.IsRevoked(updated) == true) {
            return;
        }

        // If the stored key changed during the await, for example through Activate or Deactivate,
        // the renewed key is dropped.
        if (this._store.Text(this.Key("license")) != saved) {
            return;
        }

        this.Save(fresh!, updated);
        this.Note?.Invoke("Subscription key renewed: " + updated.Id);
        this.Evaluate();
    }

    public bool Activate(string text)
    {
        var l = this.Parse(text);
        // A key is accepted only if it verifies, covers this app at the trusted time and is not
        // revoked by the current policy.
        if (l == null || !AccessRules.Covers(l, this.App, this.TrustedNow()) || this._policy?.IsRevoked(l) == true) {
            return false;
        }

        this.Save(text, l);
        this.Note?.Invoke("License activated: " + l.Id);
        this.Evaluate();
        return true;
    }

    public void Deactivate()
    {
        // The cast selects the byte[] overload, which deletes the file.
        this._store.Set(this.Key("license"), (byte[]?)null);
        this.License = null;
        this.Evaluate();
    }

    // False when the link is not ours.
    public bool HandleLink(Uri url)
    {
        // Any link whose host is "activate" counts as handled, even one without a key.
        if (!url.Host.Equals("activate", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        var text = "";
        // The last "key" parameter wins. '+' becomes a space before unescaping, and a missing key
        // leaves the text empty.
        foreach (var pair in url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var separator = pair.IndexOf('=');
            if (separator > 0 && pair.Substring(0, separator) == "key") {
                text = Uri.UnescapeDataString(pair.Substring(separator + 1).Replace('+', ' '));
            }
        }

        if (this._started) {
            this.ActivateFromLink(text);
        } else {
            this._pendingLink = text; // Handled once startup has loaded the saved state.
        }

        return true;
    }

    private void ActivateFromLink(string text)
    {
        // Re-delivered at startup or on every focus; activating again would only
        // re-announce "License activated" for what is already there.
        var compact = Signed.CompactKey(text);
        var now = this.Now();
        if (this._lastLink is { } last && last.Text == compact && Math.Abs(now - last.When) < DuplicateLinkWindow) {
            return;
        }

        // Recorded before any check, so a rejected key is also suppressed for ten seconds.
        this._lastLink = (compact, now);

        // A renewed or refreshed copy of the licence already in place is a no-op,
        // not a second distinct key to talk about.
        if (this.Access is { Kind: AccessKind.Licensed, License: { } existing } &&
            this.Parse(compact) is { } candidate && AccessRules.Covers(candidate, this.App, this.TrustedNow()) &&
            this._policy?.IsRevoked(candidate) != true && candidate.Id == existing.Id) {
            this.LinkHandled?.Invoke(LinkActivation.AlreadyLicensed);
            return;
        }

        this.LinkHandled?.Invoke(this.Activate(compact) ? LinkActivation.Activated : LinkActivation.Rejected);
    }

    private License? Parse(string text)
    {
        // Before any policy is loaded, no extra signers are passed.
        return Signed.ParseKey(text, this.PublicKey, this._policy?.Signers);
    }

    private License? SavedLicense()
    {
        return this._store.Text(this.Key("license")) is { } t ? this.Parse(t) : null;
    }

    private void Save(string text, License l)
    {
        // Stores the compact form, not the text as given.
        this._store.Set(this.Key("license"), Signed.CompactKey(text));
        this.License = l;
    }

    // Never earlier than the latest time already seen, so setting the device
    // clock back cannot revive the trial or return a grant to coverage.
    public long TrustedNow()
    {
        // Takes the largest of the device clock, the stored mark and a far-ahead server time. With
        // a device time of 1000 and a stored mark of 5000, it returns 5000.
        return Math.Max(Math.Max(this.Now(), this._store.Time(ClockKey) ?? long.MinValue),
            this._serverTimeThisRun ?? long.MinValue);
    }

    private void NoteServerTime(long date)
    {
        // A date more than 48 hours (172,800,000 ms) ahead of the device is trusted only for this
        // run. Other dates advance the stored mark and discard any earlier far-ahead value.
        if (date > this.Now() + MaxServerClockLead) {
            this._serverTimeThisRun = date;
        } else {
            this._serverTimeThisRun = null;
            if (date > (this._store.Time(ClockKey) ?? long.MinValue)) {
                this._store.SetTime(ClockKey, date);
            }
        }
    }

    public void Evaluate()
    {
        var now = this.TrustedNow();
        // The stored mark follows the device clock only upward.
        if (this.Now() > (this._store.Time(ClockKey) ?? long.MinValue)) {
            this._store.SetTime(ClockKey, this.Now());
        }

        // Stored stamps later than now are pulled down to now.
        this.FirstSeen = this.Clamped(this.Key("firstSeen"), now);
        this.Clamped(this.Key("paidSeen"), now);
        AppPolicy? policy = null;
        this._policy?.Apps.TryGetValue(this.App, out policy);

        var serial = this._policy?.Serial ?? 0;
        // A policy without an entry for this app takes the else branch like any non-paid status.
        if (policy?.Status == "paid") {
            // Start counting only once a policy says paid; until then the trial
            // keeps running.
            if (this._store.Time(this.Key("paidSeen")) == null) {
                this._store.SetTime(this.Key("paidSeen"), now);
                this._store.Set(this.Key("paidSeenSerial"), serial.ToString(CultureInfo.InvariantCulture));
            }
        } else if (this._policy != null) {
            // A status readable again clears the clock - but only on a newer
            // policy; one that lost the paid flag under us is not a revert.
            if (this._store.Time(this.Key("paidSeen")) != null &&
                serial > (long.TryParse(this._store.Text(this.Key("paidSeenSerial")), out var at)
                    ? at
                    : 0)) {
                this._store.Set(this.Key("paidSeen"), (string?)null);
                this._store.Set(this.Key("paidSeenSerial"), (string?)null);
            }
        }

        this.ProFeatures = policy?.Pro ?? new List<string>();
        // Kept so that a Note is raised only when the kind changes.
        var kind = this.Access.Kind;
        this.Access = AccessRules.Evaluate(this.App, this._policy, this.License, this.FirstSeen ?? now,
            this._store.Time(this.Key("paidSeen")), now);

        this.Issue = LicenseIssue.None;
        // Problems are checked in order: other app, then revoked, then expired. If none matches,
        // Issue stays None even though access is not Licensed.
        if (this.License != null && this.Access.Kind != AccessKind.Licensed) {
            if (!this.License.IsFor(this.App)) {
                this.Issue = LicenseIssue.OtherApp;
            } else if (this._policy?.IsRevoked(this.License) == true) {
                this.Issue = LicenseIssue.Revoked;
            } else if (!AccessRules.Covers(this.License, this.App, now)) {
                this.Issue = LicenseIssue.Expired;
            }
        } else if (this.License == null && this._store.Text(this.Key("license")) is { } saved &&
                   Signed.UnverifiedKey(saved) != null) {
            this.Issue = LicenseIssue.Unverified;
        }

        // Tries the configured language first, then "en", then whichever value comes first.
        this.Message = policy?.Message is { Count: > 0 } m
            ? m.TryGetValue(this._language, out var msg)
                ? msg
                : m.TryGetValue("en", out var def) ? def : m.Values.First()
            : null;
        this.UpdateRecommended = AccessRules.UpdateRecommended(this.App, this._version, this._policy);
        this.BuyUrl = policy?.BuyUrl;
        if (kind != this.Access.Kind) {
            this.Note?.Invoke("License: " + this.Access.Kind);
        }

        this.Changed?.Invoke();
        this.AnnounceMessage();
    }

    // Each message is shown once, and never while the app is busy.
    public void AnnounceMessage()
    {
        var text = this.Message?.Trim();
        // A message blocked only by IsBusy is retried on the next call, which Evaluate makes after
        // every change.
        if (this.NewMessage == null || string.IsNullOrEmpty(text) || text == this._messageShownThisRun ||
            this._store.Text(this.Key("messageSeen")) == text || this.IsBusy()) {
            return;
        }

        // The message is marked as seen before the handler runs, so a handler that triggers
        // another Evaluate does not show it twice.
        this._messageShownThisRun = text;
        this._store.Set(this.Key("messageSeen"), text);
        this.Note?.Invoke("A policy message shown");
        this.NewMessage(text);
    }

    private void CapSerialAtSavedPolicy()
    {
        var committed = this.SavedPolicy()?.Serial ?? 0;
        if (long.TryParse(this._store.Text(SerialKey), out var s) && s > committed) {
            this._store.Set(SerialKey, committed.ToString(CultureInfo.InvariantCulture));
        }
    }

    private bool Accept(LicensingPolicy p)
    {
        // Equal serials pass, so re-downloading the same policy is accepted.
        var last = long.TryParse(this._store.Text(SerialKey), out var s) ? s : 0;
        if (p.Serial < last) {
            this.Note?.Invoke($"Policy rejected: serial {p.Serial} < {last}");
            return false;
        }

        return true;
    }

    private void RememberSerial(long serial)
    {
        // The remembered serial only ever increases. Unparsable text counts as 0.
        var last = long.TryParse(this._store.Text(SerialKey), out var s) ? s : 0;
        if (serial > last) {
            this._store.Set(SerialKey, serial.ToString(CultureInfo.InvariantCulture));
        }
    }

    private long? Clamped(string name, long now)
    {
        // An absent stamp stays absent. A future stamp is rewritten to now and returned as now.
        if (this._store.Time(name) is not { } t) {
            return null;
        }

        if (t <= now) {
            return t;
        }

        this._store.SetTime(name, now);
        return now;
    }
}
