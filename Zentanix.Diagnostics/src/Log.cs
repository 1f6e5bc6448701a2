namespace Zentanix.Diagnostics;

public static partial class Log
{
    const long MaxSize = 2_000_000;

    /// <summary>Every line the log receives, and whether it is an error.</summary>
    public static event Action<string, bool>? Line;
    /// <summary>Every line marked an error, with the fault that caused it or not.</summary>
    public static event Action<string, Exception?>? Errored;

    private static string? _file;

    public static void Start(string file) => _file = file;

    public static void Info(string text) => Write("INFO", text, false);

    public static void Error(string text, Exception? e = null)
    {
        // The file gets the fault's description, but Errored gets the bare text, so a report's
        // kind does not depend on the stack.
        Write("ERROR", e == null ? text : text + ": " + Describe(e), true);
        Errored?.Invoke(text, e);
    }

    /// <summary>
    /// What a fault is: the type and number, and the first of its own frames.
    /// </summary>
    public static string Describe(Exception e)
    {
        // An AggregateException is described by the fault beneath it rather than by the wrapper.
        var thrown = e is AggregateException aggregate ? aggregate.GetBaseException() : e;
        // X8 prints the HResult as eight hex digits, so -2147467259 prints as 0x80004005.
        var text = new System.Text.StringBuilder($"{thrown.GetType().Name} 0x{thrown.HResult:X8}");
        foreach (var frame in Frames(thrown).Take(MaxFrames))
            text.Append(Environment.NewLine).Append("    at ").Append(frame);
        return text.ToString();
    }

    private static IEnumerable<string> Frames(Exception e)
    {
        foreach (var raw in (e.StackTrace ?? "").Split('\n'))
        {
            var frame = raw.Trim();
            if (frame.StartsWith("at ", StringComparison.Ordinal)) frame = frame[3..];
            // Lines starting with "---" separate one stack from the next and are not frames.
            if (frame == "" || frame.StartsWith("---", StringComparison.Ordinal)) continue;
            // "File.cs:line 20" names an absolute path from the build machine;
            // the file name carries the fault.
            var split = frame.IndexOf(" in ", StringComparison.Ordinal);
            if (split > 0)
            {
                var rest = frame[(split + 4)..];
                var line = rest.LastIndexOf(":line ", StringComparison.Ordinal);
                var file = Path.GetFileName(line > 0 ? rest[..line] : rest);
                frame = frame[..split] + " " + file + (line > 0 ? ":" + rest[(line + 6)..] : "");
            }
            yield return frame;
        }
    }

    const int MaxFrames = 12;
    static readonly object Gate = new();
}
