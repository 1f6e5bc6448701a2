using System.Text.RegularExpressions;
using Sentry;

namespace Zentanix.Diagnostics;

/// <summary>
/// Sentry groups a fault by its wording, and the wording names the machine's own
/// folders; cleaning them out is what lets one fault from a thousand machines
/// become one issue.
/// </summary>
public static partial class ReportCleaning
{
    // Public is no one's own folder, so it stays.
    [GeneratedRegex(@"[A-Za-z]:[\\/]+Users[\\/]+(?!Public(?:[\\/]|\s|$))[^\\/:*?""<>|\r\n]+",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UserFolder();

    /// <summary>What is safe to send: user profile paths, in the message and in every frame.</summary>
    public static string WithoutUserPaths(string text) =>
        UserFolder().Replace(text, "~");

    /// <summary>WithoutUserPaths, for when there may be no text at all to remove it from.</summary>
    private static string? Clean(string? text) => text is null ? null : WithoutUserPaths(text);

    public static SentryEvent Clean(SentryEvent e)
    {
        // Cleared on the event as well as in the options.
        e.ServerName = null;
        // A message without an exception, and the text sent beside an exception, name user folders too.
        if (e.Message is { } message)
        {
            message.Message = Clean(message.Message);
            message.Formatted = Clean(message.Formatted);
        }
        foreach (var (key, value) in e.Extra.ToList())
            if (value is string text) e.SetExtra(key, WithoutUserPaths(text));
        // The wording is what gets grouped, so the machine's name has to be out of it.
        foreach (var exception in e.SentryExceptions ?? [])
        {
            exception.Value = Clean(exception.Value);
            Clean(exception.Stacktrace);
        }
        foreach (var thread in e.SentryThreads ?? [])
            Clean(thread.Stacktrace);
        // The paths here are full, and they would say on nearly every issue what
        // user name this build was made under.
        foreach (var image in e.DebugImages ?? [])
        {
            image.CodeFile = Clean(image.CodeFile);
            image.DebugFile = Clean(image.DebugFile);
        }
        // ToList copies the entries, because the loop removes and adds keys in e.Modules, which
        // enumerating the dictionary itself would not allow.
        foreach (var (path, version) in e.Modules.ToList())
        {
            // For example, C:\Users\someone\app\x.dll becomes ~\app\x.dll, while C:\Users\Public
            // stays as it is.
            var clean = WithoutUserPaths(path);
            // Two paths that clean to the same key end as one entry, holding the later one's
            // version.
            if (clean == path) continue;
            e.Modules.Remove(path);
            e.Modules[clean] = version;
        }
        return e;
    }

    private static void Clean(SentryStackTrace? stack)
    {
        // A missing stack trace or frame list counts as no frames.
        foreach (var frame in stack?.Frames ?? [])
        {
            // A frame's paths name the machine's own folders too.
            frame.FileName = Clean(frame.FileName);
            frame.AbsolutePath = Clean(frame.AbsolutePath);
            frame.Module = Clean(frame.Module);
            frame.Package = Clean(frame.Package);
        }
    }
}
