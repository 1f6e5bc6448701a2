using System.Globalization;

namespace Zentanix.Diagnostics;

public static partial class Log
{
    /// <summary>
    /// Appends one timestamped line to the file that Start named, rolling the file once it passes
    /// MaxSize, then hands the bare text to Line. Never throws: it runs inside catch blocks and the
    /// unhandled-exception handler.
    /// </summary>
    private static void Write(string level, string text, bool isError)
    {
        try
        {
            lock (Gate)
            {
                if (_file is not null)
                {
                    var folder = Path.GetDirectoryName(_file);
                    if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                    var info = new FileInfo(_file);
                    if (info.Exists && info.Length > MaxSize)
                        File.Move(_file, _file + ".old", overwrite: true);
                    var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    File.AppendAllText(_file, $"{stamp} {level} {text}{Environment.NewLine}");
                }
            }
        }
        catch
        {
            // A log that cannot be written must not take the program down with it.
        }
        try
        {
            Line?.Invoke(text, isError);
        }
        catch
        {
        }
    }
}
