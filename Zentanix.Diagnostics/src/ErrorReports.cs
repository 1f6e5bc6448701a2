using Sentry;

namespace Zentanix.Diagnostics;

/// <summary>
/// Sends program faults logged through Log.Error to Sentry, a few of each kind.
/// Errors only, and nothing about the user: user folders are cleaned out of an
/// event before it leaves.
///
/// Off unless an application calls Start with a DSN. Which error lines are
/// expected situations rather than faults is decided by isSituation.
/// </summary>
public static class ErrorReports
{
    /// <summary>
    /// Until Start replaces it, consent reads as refused.
    /// </summary>
    private static Func<bool> _allowed = () => false;
    private static Func<string, bool> _isSituation = _ => false;
    /// <summary>
    /// Shared by every fault for the life of the process and never reset, so a kind that has used
    /// its three reports stays silent until the program restarts.
    /// </summary>
    private static readonly ReportLimit Limit = new(perKind: 3);

    public static void Start(string dsn, string release, Func<bool> allowed,
                             Func<string, bool>? isSituation = null, string? cacheFolder = null)
    {
        _allowed = allowed;
        _isSituation = isSituation ?? (_ => false);
        SentrySdk.Init(options =>
        {
            options.Dsn = dsn;
            options.Release = release;
            options.AutoSessionTracking = false;
            options.SendDefaultPii = false;
            options.IsGlobalModeEnabled = true;
            // Sentry fills the server name with the machine's own name by default.
            options.ServerName = "";
            if (cacheFolder is not null) options.CacheDirectoryPath = cacheFolder;
            options.SetBeforeSend(evt =>
            {
                // Consent is checked again when the event is sent, and returning null drops the
                // event.
                if (!_allowed()) return null;
                evt.SetTag("platform", "windows");
                return ReportCleaning.Clean(evt);
            });
        });
        // Ordinary log lines go along as breadcrumbs, so an issue shows what the
        // log said before the fault.
        Log.Line += (text, isError) =>
        {
            // Error lines are left to Report, which sends them as events of their own.
            if (!isError) SentrySdk.AddBreadcrumb(text);
        };
        // User paths come out in ReportCleaning.Clean, and the wording does not
        // change between machines, so one fault is one group of issues.
        Log.Errored += Report;
    }

    private static void Report(string text, Exception? e)
    {
        // The switch is re-read here, so opting out takes hold from the next fault.
        if (!_allowed() || _isSituation(text) || !Limit.Allows(text, e)) return;
        if (e is not null) SentrySdk.CaptureException(e, scope => scope.SetExtra("what", text));
        else SentrySdk.CaptureMessage(text, SentryLevel.Error);
    }

    /// <summary>
    /// Waits for what has been captured to leave, up to a couple of seconds, so
    /// a fault caught last survives the exit that follows it.
    /// </summary>
    public static void Flush() => SentrySdk.Flush(TimeSpan.FromSeconds(2));
}
