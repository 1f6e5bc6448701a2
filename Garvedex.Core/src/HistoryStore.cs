using System.Text.Json;

namespace Garvedex.Core;

/// <summary>
/// The files of every capture taken, kept for a while and read back as history.
/// 
/// One folder a capture, named for its id inside a folder for its month. List is
/// the whole index and cleanup is removing folders, so neither one ever has to ask
/// whether a single file is theirs.
/// </summary>
public sealed class HistoryStore
{
    public HistoryStore(string root) => Root = root;

    public string Root { get; }

    /// <summary>
    /// Where a recording is written while it is taken. Outside the history
    /// folder: a folder in there would look like a capture, and one without its
    /// record could never become one.
    /// </summary>
    public string RecordingsFolder => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(Root.TrimEnd(System.IO.Path.DirectorySeparatorChar))!,
        "Recordings in progress");

    /// <summary>
    /// The month is taken from the record's date in local time. The id is upper-cased so every
    /// capture folder is named in one case.
    /// </summary>
    private string FolderFor(CaptureRecord r) => System.IO.Path.Combine(
        Root,
        r.Date.ToLocalTime().ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
        r.Id.ToString().ToUpperInvariant());

    /// <summary>Save a fresh capture and its record; on failure its folder goes again.</summary>
    public string SaveNew(byte[] png, CaptureRecord record)
    {
        var folder = FolderFor(record);
        System.IO.Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, "capture.png");
        try
        {
            // The image goes before the record. List only picks up folders whose meta.json reads,
            // so a capture appears there only once its image is in place.
            WriteAtomic(path, png);
            UpdateRecord(record, path);
            return path;
        }
        catch
        {
            // This removes the whole folder, including an image already written, and then rethrows
            // the original exception.
            TryDeleteFolder(folder);
            throw;
        }
    }

    /// <summary>
    /// Move a finished recording into its capture, under the same rules as a new one.
    /// The name comes out of <paramref name="record"/> before the file is touched.
    /// </summary>
    public string SaveRecording(string file, CaptureRecord record)
    {
        var folder = FolderFor(record);
        System.IO.Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, record.HistoryFileName);
        try
        {
            // The record is written before the move. If either step fails, the folder goes, and
            // the recording is still at its source path unless the move itself went through.
            UpdateRecord(record, path);
            System.IO.File.Move(file, path);
            return path;
        }
        catch
        {
            TryDeleteFolder(folder);
            throw;
        }
    }

    /// <summary>
    /// Save a record on its own: what an edit does to a capture that is already there.
    /// </summary>
    public void UpdateRecord(CaptureRecord record, string historyPath) =>
        WriteAtomic(MetaPath(historyPath), record.Write());

    /// <summary>
    /// <c>null</c> for a missing record or one that can't be read.
    /// </summary>
    public CaptureRecord? Record(string historyPath)
    {
        // Only these exception types become null; anything else still propagates to the caller.
        try { return CaptureRecord.Read(System.IO.File.ReadAllBytes(MetaPath(historyPath))); }
        catch (Exception ex) when (ex is System.IO.IOException or System.FormatException or JsonException or System.InvalidOperationException or System.UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Read a capture's record and write back what <paramref name="change"/> makes of
    /// it, without letting another save do the same around the same read. Two saves
    /// that both start from what was there would otherwise lose whichever wrote first.
    /// The lock is over the whole read and write of the record, shared by every store.
    /// </summary>
    public CaptureRecord? Modify(string historyPath, Func<CaptureRecord, CaptureRecord> change)
    {
        lock (RecordWrites)
        {
            // A missing or unreadable record is left alone and change never runs.
            if (Record(historyPath) is not { } old) return null;
            var @new = change(old);
            UpdateRecord(@new, historyPath);
            return @new;
        }
    }

    /// <summary>
    /// Replace what a capture shows and update its record. The png goes first, then
    /// the record through <see cref="Modify"/>, so <paramref name="change"/> runs under
    /// the store's lock and must not call back into that.
    /// </summary>
    public void ReplaceImage(byte[] png, string historyPath, Func<CaptureRecord, CaptureRecord> change)
    {
        // If the image write throws, the record is untouched. If the record is gone, the image is
        // still replaced and Modify's null is ignored.
        WriteAtomic(historyPath, png);
        Modify(historyPath, change);
    }

    public byte[]? LoadProject(string historyPath)
    {
        var path = ProjectPath(historyPath);
        // Returns null when the capture has no document yet.
        return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
    }

    public void SaveProject(byte[] data, string historyPath) =>
        WriteAtomic(ProjectPath(historyPath), data);

    /// <summary>
    /// Set a document this build can't read aside under a new name, stamped with
    /// the time it was set aside.
    /// </summary>
    public void SetAsideProject(string historyPath, bool newer)
    {
        // The stamp uses hyphens instead of colons, which Windows does not allow in file names,
        // and is in UTC.
        var stamp = System.DateTimeOffset.UtcNow
            .ToString("yyyy-MM-dd'T'HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
        var project = ProjectPath(historyPath);
        var folder = System.IO.Path.GetDirectoryName(historyPath)!;
        // With overwrite on, a second set-aside of the same kind within the same second replaces
        // the first.
        System.IO.File.Move(project, System.IO.Path.Combine(folder,
            $"document-{(newer ? "newer" : "unreadable")}-{stamp}.json"), overwrite: true);
    }

    /// <summary>Every capture with a valid record, skipping anything that can't be read.</summary>
    public List<CaptureItem> List()
    {
        var items = new List<CaptureItem>();
        // A history folder that was never created lists as empty rather than failing.
        if (!System.IO.Directory.Exists(Root)) return items;
        foreach (var month in System.IO.Directory.EnumerateDirectories(Root))
        {
            foreach (var folder in System.IO.Directory.EnumerateDirectories(month))
            {
                try
                {
                    // Read only the record; listing doesn't need the image or the document.
                    var record = CaptureRecord.Read(System.IO.File.ReadAllBytes(System.IO.Path.Combine(folder, "meta.json")));
                    // The path is built from the record's file name, not from what is in the
                    // folder, so the file itself may be absent.
                    items.Add(new CaptureItem(record, System.IO.Path.Combine(folder, record.HistoryFileName)));
                }
                catch (Exception ex) when (ex is System.IO.IOException or System.FormatException or JsonException or System.InvalidOperationException or System.UnauthorizedAccessException)
                {
                    // Corrupt or incompatible entry — skip it.
                }
            }
        }
        return items;
    }

    /// <summary>
    /// Forget every capture taken before <paramref name="date"/>, together with
    /// any month folder that is empty afterwards. A capture's date is the one in
    /// its <see cref="CaptureRecord"/>.
    /// <para>
    /// A capture is a folder, so forgetting one is one recursive delete of
    /// everything in it.
    /// </para>
    /// </summary>
    public int RemoveOlderThan(System.DateTimeOffset date)
    {
        var removed = 0;
        // The list is taken once, up front. A folder whose record can't be read is never listed,
        // so age never removes it.
        foreach (var item in List().Where(e => e.Record.Date < date))
        {
            try
            {
                // A folder that fails to delete is skipped and not counted; if its meta.json
                // survives, the next List still shows it.
                System.IO.Directory.Delete(item.Folder, recursive: true);
                removed++;
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { }
        }
        // Only month folders left empty go; a month with anything still in it stays.
        if (System.IO.Directory.Exists(Root))
            foreach (var month in System.IO.Directory.EnumerateDirectories(Root))
                if (!System.IO.Directory.EnumerateFileSystemEntries(month).Any()) TryDeleteFolder(month);
        return removed;
    }

    /// <summary>
    /// Put a copy somewhere by writing what <paramref name="write"/> is handed and
    /// taking the <b>first free name</b> as the file gets there, without a window
    /// between asking and saving for another launch to take that name in.
    /// <para>
    /// The write goes to a hidden staging file in the same folder first; only a
    /// complete file is ever under the final name.
    /// </para>
    /// After a losing move the name is looked up again and the move retried, a few
    /// times at most.
    /// </summary>
    public static string ExportUnique(string folder, string baseName, string suffix, string ext, Action<string> write)
    {
        System.IO.Directory.CreateDirectory(folder);
        // Staging sits in the target folder so the final move is a rename, and the GUID keeps
        // concurrent exports apart.
        var staging = System.IO.Path.Combine(folder, $".{Guid.NewGuid():N}.partial");
        try
        {
            write(staging);
            // Each pass picks the first free name again. A pass is retried only while the chosen
            // name now exists, up to five moves in all.
            for (var attempt = 0; ; attempt++)
            {
                var path = System.IO.Path.Combine(folder, FileNameTemplate.UniqueFileName(
                    baseName, suffix, ext, n => System.IO.File.Exists(System.IO.Path.Combine(folder, n))));
                // With overwrite off, the move itself claims the name and fails if someone else
                // already holds it.
                try { System.IO.File.Move(staging, path, overwrite: false); return path; }
                catch (System.IO.IOException) when (attempt < 4 && System.IO.File.Exists(path)) { }
            }
        }
        finally { if (System.IO.File.Exists(staging)) System.IO.File.Delete(staging); }
    }

    /// <summary>
    /// Give a planted copy another name, by the same rule: nothing but a rename
    /// touches the file, so a copy already with that name keeps it and takes a
    /// numbered one, and a copy that goes away meanwhile is reported by how the
    /// move fails rather than by how the folder looked a moment ago. Returns the
    /// path it is at after — unchanged when the name would not change.
    /// </summary>
    public static string Rename(string file, string baseName, string suffix, string ext)
    {
        var folder = System.IO.Path.GetDirectoryName(file)!;
        var current = System.IO.Path.GetFileName(file);
        for (var attempt = 0; ; attempt++)
        {
            var name = FileNameTemplate.UniqueFileName(
                baseName, suffix, ext,
                n => !n.Equals(current, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(System.IO.Path.Combine(folder, n)));
            if (name == current) return file;
            var path = System.IO.Path.Combine(folder, name);
            try { System.IO.File.Move(file, path, overwrite: false); return path; }
            catch (System.IO.IOException) when (attempt < 4 && System.IO.File.Exists(path)) { }
        }
    }

    /// <summary>Write through a temp file so a crash can't leave a torn file behind.</summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        // The temp file gets a unique name; the target stays the fixed path.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temp file sits beside the target, and the move replaces the target in one step. The
        // finally only has work when the move didn't happen.
        try { System.IO.File.WriteAllBytes(tmp, data); System.IO.File.Move(tmp, path, overwrite: true); }
        finally { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
    }

    /// <summary>
    /// meta.json and document.json sit beside the capture file, whatever that file is named.
    /// </summary>
    private static string MetaPath(string historyPath) => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(historyPath)!, "meta.json");
    private static string ProjectPath(string historyPath) => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(historyPath)!, "document.json");

    private static void TryDeleteFolder(string folder)
    {
        // A folder that can't be removed is left in place silently.
        try { System.IO.Directory.Delete(folder, recursive: true); }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { }
    }

    // Static: one lock shared by every store in the process.
    private static readonly System.Threading.Lock RecordWrites = new();
}
