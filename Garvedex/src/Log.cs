namespace Garvedex;

// The diagnosis log, handed on to the shared diagnostics library.
public static class Log
{
    /// <summary>
    /// A pass-through, so the rest of the app calls Log without naming the shared library.
    /// </summary>
    public static void Start(string file) => Zentanix.Diagnostics.Log.Start(file);

    public static void Info(string text) => Zentanix.Diagnostics.Log.Info(text);

    public static void Error(string text, Exception? e = null) => Zentanix.Diagnostics.Log.Error(text, e);
}
