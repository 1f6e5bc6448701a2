/*
 * Stores byte, text and timestamp values as one file per key under a single folder. Text is UTF-8,
 * and timestamps are decimal seconds that are read back as milliseconds. Failed reads return null
 * without raising anything. Failed writes and deletes raise Failed and return false.
 */
namespace Zentanix.Licensing;

using System.Globalization;
using System.Text;

public sealed class FileStore(string folder)
{
    /// <summary>
    /// Raised only by Set, with the IOException or UnauthorizedAccessException that stopped a write
    /// or delete.
    /// </summary>
    public event Action<Exception>? Failed;

    private string Path_(string key)
    {
        return Path.Combine(folder, key);
    }

    /// <summary>
    /// Returns null when the file is missing or unreadable, so callers cannot tell an absent key
    /// from an I/O error.
    /// </summary>
    public byte[]? Bytes(string key)
    {
        try {
            return File.ReadAllBytes(Path_(key));
        } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
            return null;
        }
    }

    public string? Text(string key)
    {
        var data = Bytes(key);
        return data == null ? null : Encoding.UTF8.GetString(data);
    }

    /// <summary>
    /// Parses the stored seconds as an invariant-culture float and scales them to milliseconds, so
    /// "12.5" yields 12500. Absent or unparsable text yields null.
    /// </summary>
    public long? Time(string key)
    {
        var s = Text(key);
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var e) && !double.IsNaN(e)
            ? (long)(e * 1000)
            : null;
    }

    /// <summary>
    /// Null deletes the key. Other values go to "&lt;key&gt;.tmp" and are then moved over the
    /// target, so the target file is only ever replaced by a completely written file.
    /// </summary>
    public bool Set(string key, byte[]? value)
    {
        try {
            if (value == null) {
                File.Delete(Path_(key));
            } else {
                Directory.CreateDirectory(folder);
                var tmp = Path_(key) + ".tmp";
                File.WriteAllBytes(tmp, value);
                File.Move(tmp, Path_(key), true);
            }

            return true;
        } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
            this.Failed?.Invoke(e);
            return false;
        }
    }

    public bool Set(string key, string? value)
    {
        return this.Set(key, value == null ? null : Encoding.UTF8.GetBytes(value));
    }

    /// <summary>
    /// Writes milliseconds as seconds with up to three decimals, so 12345 becomes "12.345" and Time
    /// reads back 12345.
    /// </summary>
    public bool SetTime(string key, long? ms)
    {
        var s = ms == null ? null : (ms.Value / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);
        return this.Set(key, s);
    }
}
