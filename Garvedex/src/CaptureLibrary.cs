/*
 * Takes each delivered capture, whether a still image or a recording, through the history store.
 * Deliver and DeliverRecording write the history copy first, then copy and save it as the settings
 * or the caller ask. Retitle then names a screenshot in the background from its recognised text
 * and, optionally, the cloud. Saves, renames and edits all go through RecordChanged and Refreshed,
 * which read the entry as it is on disk, so a naming that finishes mid-save and a save that
 * finishes mid-naming each see the other's result. LastItem, the in-flight save table and the
 * hand-over copies are instance state shared by these paths, and every change ends with
 * HistoryChanged so listeners reload.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Garvedex.Core;

namespace Garvedex;

// Everything that touches a capture after it is delivered: writing the image to the history
// folder, saving it where the user asked, copying it, and reloading it for the editor.
// The image is written to history as soon as it is delivered.
public sealed class CaptureLibrary
{
    /// <summary>
    /// The store is the only dependency; every history read and write below goes through it.
    /// </summary>
    public CaptureLibrary(HistoryStore store) => _store = store;

    readonly HistoryStore _store;

    /// <summary>
    /// Exposes the same store this class writes through, so other code sees the same entries.
    /// </summary>
    public HistoryStore Store => _store;

    // The capture most recently delivered or imported.
    public CaptureItem LastItem { get; private set; }

    // Runs whenever the set of captures changes, once the file itself is written, so the
    // list can reload instead of trusting what it already holds.
    public event Action HistoryChanged;

    // The cloud could not name a capture. Raised once per run, so the user is told once.
    public event Action<ClaudeProblem> NamingProblem;

    // A capture's name changed on its own after it had been delivered. The window keeps what
    // it holds, so without this the name in its title bar stays the placeholder while the file
    // on disk has the real one.
    public event Action<CaptureItem> ItemChanged;


    // ---- Delivery ----------------------------------------------------------

    static Settings S => AppSettings.Current;

    // How many exports are running.
    int _exports;
    /// <summary>
    /// True while at least one scope returned by BeginExport is still undisposed; SaveGif holds one
    /// for its whole run.
    /// </summary>
    public bool IsExporting => _exports > 0;

    /// <summary>
    /// Each call must be matched by disposing the returned scope; until then IsExporting stays
    /// true.
    /// </summary>
    public IDisposable BeginExport()
    {
        _exports++;
        return new ExportScope(() => _exports--);
    }

    /// <summary>
    /// Wraps the decrement so a caller can hold an export open with a using statement.
    /// </summary>
    sealed class ExportScope(Action done) : IDisposable
    {
        public void Dispose() => done();
    }

    // Whether the content needs reading at all. A template without {Title} never does, and the
    // smart name only becomes the file name through that template, so the cloud is not asked
    // to read a capture that could not use the name.
    bool NamesByContent => FileNameTemplate.NamesByContent(S.FileNameTemplate);


    /// <summary>
    /// When copying or saving is given, it overrides the CopyToClipboard or SaveToFile setting;
    /// null means follow the setting. The order is scale, PNG encode, clipboard, history write,
    /// sound, optional save, then LastItem, notification and background naming. The returned
    /// Delivery carries an 800 thumbnail plus any save or clipboard error text, instead of throwing
    /// for those.
    /// </summary>
    public async Task<Delivery> Deliver(Captured c, bool? copying = null, bool? saving = null)
    {
        // A capture on a scaled display is taken at the display's scale; when the setting asks
        // for it, it is scaled back to 1x.
        BitmapSource image = c.Image;
        double scale = c.Scale;
        // Example: a capture of 2880x1800 at scale 2 becomes 1440x900 at scale 1, and the record
        // stores those numbers, so Suffix later adds no @2x. A scale of 1 or less is left alone.
        if (S.ScaleTo1x && scale > 1)
        {
            image = Images.Scaled(image, 1.0 / scale);
            scale = 1.0;
        }

        // The history file is always a lossless PNG, so nothing the user picked can make the next
        // capture worse than the last; the chosen format is only made when a file is saved.
        var png = await Task.Run(() => Images.Encode(image, ImageFormat.Png));
        string clipboardError = null;
        // The clipboard gets both the decoded image and the PNG bytes. A clipboard failure is
        // logged and turned into text, but it does not stop the history write.
        if (copying ?? S.CopyToClipboard)
            try { ClipboardHelper.SetImage(image, png); }
            catch (Exception e) when (e is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
            {
                Log.Error("Could not copy to the clipboard", e);
                clipboardError = Describe(e);
            }

        // With a content-naming template, the record starts with a placeholder title made from the
        // app and window, so the first file name already fills its title slot; otherwise Title
        // stays null.
        var record = new CaptureRecord(Guid.NewGuid(), c.Date, c.Mode,
            image.PixelWidth, image.PixelHeight, scale)
            { AppName = c.App, WindowTitle = c.Window,
              Title = NamesByContent ? SmartTitle.Fallback(c.App, c.Window, "") : null };
        // SaveNew returns the history path; from here on the capture exists in history even if the
        // user save below fails.
        var path = await Task.Run(() => _store.SaveNew(png, record));
        // The sound plays only when the user has said it should.
        if (S.PlaySound) Sounds.Shutter();
        var item = new CaptureItem(record, path);

        string saveError = null;
        if (saving ?? S.SaveToFile)
            try
            {
                // The save re-encodes the possibly scaled image in the user's format and quality
                // rather than reusing the PNG.
                item = await SaveEncoded(item, await EncodeUser(image));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The capture is already in history, so report the failure instead
                // of failing the whole capture.
                saveError = Describe(e);
            }

        // LastItem is set only after the optional save, so it already carries the saved path.
        LastItem = item;
        NotifyHistoryChanged();
        // Retitle returns at once; the naming later updates the entry and the saved file name and
        // raises ItemChanged.
        Retitle(item, image);
        return new Delivery(item, Images.Thumbnail(image, 800), saveError, clipboardError);
    }

    /// <summary>
    /// format overrides the setting only when it is given; quality always comes from the settings.
    /// </summary>
    static Task<byte[]> EncodeUser(BitmapSource image, ImageFormat? format = null) =>
        OffThread.Run(() => Images.Encode(image, format ?? S.Format, S.Quality));

    // Puts a readable reason on the failures a save can hit.
    public static string Describe(Exception e) => e switch
    {
        UnauthorizedAccessException => L.T("No access to the folder", "Нет доступа к папке"),
        // ERROR_HANDLE_DISK_FULL (39) and ERROR_DISK_FULL (112).
        IOException io when (io.HResult & 0xFFFF) is 39 or 112 => L.T("The disk is full", "Диск заполнен"),
        _ => L.T("The file could not be written", "Не удалось записать файл")
    };

    // Copies one capture: an image goes on the clipboard as an image, a recording as its file.
    public async Task Copy(CaptureItem item)
    {
        // A recording goes through ShareableFile, which gives the saved file when it exists and
        // otherwise a named temporary copy, so the clipboard never points at the history copy.
        if (item.IsRecording)
        {
#pragma warning disable CA1849
            ClipboardHelper.SetFile(await ShareableFile(item));
#pragma warning restore CA1849
            return;
        }

        // The file is read off the UI thread; the image is loaded and copied here.
#pragma warning disable CA1849
        var bytes = await Task.Run(() => File.ReadAllBytes(item.HistoryPath));
        // Both the decoded image and the raw PNG bytes of the history copy go on the clipboard.
        ClipboardHelper.SetImage(Images.Load(bytes), bytes);
#pragma warning restore CA1849
    }

    // ---- Saving ------------------------------------------------------------

    // Saves the capture (a still image or a recording) to the save folder without asking for a
    // filename, and records the result in history.
    // Two rapid saves of the same capture would each find it unsaved and each write its own
    // file. One save per capture is what is meant.
    readonly Dictionary<Guid, Task<CaptureItem>> _savesInFlight = [];

    /// <summary>
    /// Concurrent calls for the same capture share one SaveOnce task, so a second caller gets the
    /// first caller's result instead of writing a second file. The entry is dropped when that save
    /// ends, whether it succeeded or failed, so a later save starts over.
    /// </summary>
    public async Task<CaptureItem> Save(CaptureItem item)
    {
        if (_savesInFlight.TryGetValue(item.Id, out var pending))
            return await pending;

        // The task is stored before it is awaited, so a call arriving during the await finds it.
        var save = SaveOnce(item);
        _savesInFlight[item.Id] = save;
        try { return await save; }
        finally { _savesInFlight.Remove(item.Id); }
    }

    async Task<CaptureItem> SaveOnce(CaptureItem item)
    {
        // Refreshing first means this save sees a save recorded on another path since the caller's
        // copy was made.
        item = await Refreshed(item);
        // When the capture is already saved and the file still exists, nothing is written. A saved
        // path whose file was deleted leads to a fresh save.
        if (item.SavedPath is { } saved && await Exists(saved))
            return item;

        if (item.IsRecording)
            return await SaveRecording(item);

        // The history file is a PNG; it is encoded again in the user's format.
        var bytes = await Task.Run(() => File.ReadAllBytes(item.HistoryPath));
        // The PNG is decoded and encoded again, so a JPEG setting produces a JPEG at the
        // configured quality.
        return await SaveEncoded(item, await EncodeUser(Images.Load(bytes)));
    }

    // Writes an encoded image into the save folder, with the scale suffix when one applies.
    Task<CaptureItem> SaveEncoded(CaptureItem item, byte[] encoded)
    {
        // The extension follows the current format setting, not the history file, which is always
        // PNG.
        var suffix = Suffix(item);
        var ext = S.Format == ImageFormat.Jpeg ? "jpg" : "png";
        // ExportUnique is handed the name, suffix, extension and a writer for the path it settles
        // on; the path it returns is what SaveToFolder records.
        return SaveToFolder(item, (name, folder) => HistoryStore.ExportUnique(folder, name, suffix, ext,
            p => File.WriteAllBytes(p, encoded)));
    }

    // The extension comes off the file itself: a video is an .mp4 whatever format the user keeps
    // screenshots in.
    Task<CaptureItem> SaveRecording(CaptureItem item)
    {
        // Example: a history file ending in .mp4 gives ext mp4. Recordings never get a scale
        // suffix.
        var ext = Path.GetExtension(item.HistoryPath).TrimStart('.');
        return SaveToFolder(item, (name, folder) => HistoryStore.ExportUnique(folder, name, "", ext,
            p => File.Copy(item.HistoryPath, p)));
    }

    /// <summary>
    /// write takes the base name and the folder and returns the path it actually wrote.
    /// </summary>
    async Task<CaptureItem> SaveToFolder(CaptureItem item, Func<string, string, string> write)
    {
        // The name is taken before the counter moves on, so it uses the next number.
        var name = BaseName(item);
        var folder = AppSettings.SaveFolder;
        // Example: with the counter at 4, BaseName renders 5, and the stored counter then becomes
        // 5. It only moves when the template uses it, and it is persisted at once.
        if (FileNameTemplate.UsesCounter(S.FileNameTemplate))
        {
            S.FileCounter++;
            AppSettings.Save();
        }

        var path = await Task.Run(() => write(name, folder));
        // RecordChanged re-reads the entry on disk, so saved reflects any title written by a
        // naming that finished during the write.
        var saved = await RecordChanged(item, r => r with { SavedFile = path });
        // The capture was named while it was being saved: the file was written under the old
        // name, so it is renamed to the new one.
        if (saved.Record.Title is { } title && title != item.Record.Title)
        {
            // content rebuilds the record the file was named from, with the old title or the
            // placeholder when there was none, so Renamed can find that rendered name inside the
            // file name.
            var content = saved.Record with { Title = item.Record.Title ?? QuickTitle(item.Record) };
            // The second change applies only while SavedFile is still this path, so a newer save
            // recorded in between is not overwritten.
            if (await Renamed(path, content, title) is { } now && now != path)
                saved = await RecordChanged(saved, r => r.SavedFile == path ? r with { SavedFile = now } : r);
        }
        return saved;
    }

    /// <summary>
    /// Overwrites whatever is at path. A recording is copied byte for byte; an image is encoded in
    /// the format the path's extension calls for, at the configured quality.
    /// </summary>
    public async Task<CaptureItem> SaveAs(CaptureItem item, string path)
    {
        if (item.IsRecording)
            await Task.Run(() => File.Copy(item.HistoryPath, path, overwrite: true));
        else
        {
            var bytes = await Task.Run(() => File.ReadAllBytes(item.HistoryPath));
            // The image goes through WriteAtomic; the recording copy above is written straight
            // onto path.
            await OffThread.Run(() => HistoryStore.WriteAtomic(path,
                Images.EncodeForPath(Images.Load(bytes), path, S.Quality)));
        }
        return await RecordChanged(item, r => r with { SavedFile = path });
    }

    // Whether saving should ask for a location: only when the setting says so and the capture
    // has no saved file yet.
    public async Task<bool> AsksLocation(CaptureItem item)
    {
        if (!S.AskFileName) return false;
        // A saved path whose file has since been deleted counts as unsaved, so the user is asked
        // again.
        return (await Refreshed(item)).SavedPath is not { } saved || !await Exists(saved);
    }

    // Writes an edited screenshot to the chosen location, in the format its name asks for, and
    // records it as the capture's saved file.
    public async Task<CaptureItem> SaveEditedAs(CaptureItem item, BitmapSource image, string path)
    {
        // The new path replaces any earlier SavedFile in the entry.
        await ExportImage(image, path);
        return await RecordChanged(item, r => r with { SavedFile = path });
    }

    // Writes an edited screenshot over its saved file, or saves it anew when there is none.
    public async Task<CaptureItem> SaveEdited(CaptureItem item, BitmapSource image)
    {
        item = await Refreshed(item);
        // An existing saved file is overwritten in the format its own extension implies; the
        // history PNG is not touched here.
        if (item.SavedPath is { } saved && await Exists(saved))
        {
            await OffThread.Run(() =>
                HistoryStore.WriteAtomic(saved, Images.EncodeForPath(image, saved, S.Quality)));
            return item;
        }

        // Without a saved file, the edit is saved as a new file in the save folder and advances
        // the counter like any save.
        return await SaveEncoded(item, await EncodeUser(image));
    }

    // Writes an edited screenshot to where the user chose, in whatever format that location
    // asks for, rather than the format the history copy happens to be in.
    public Task ExportImage(BitmapSource image, string path)
        => OffThread.Run(() => HistoryStore.WriteAtomic(path, Images.EncodeForPath(image, path, S.Quality)));

    // Applies a change to a capture's history entry, keeps LastItem in step and tells listeners.
    public async Task<CaptureItem> RecordChanged(CaptureItem item, Func<CaptureRecord, CaptureRecord> change)
    {
        // known is the change applied to the caller's copy. It becomes the fallback record when
        // the read-modify-write on disk produces none.
        var known = change(item.Record);
        var path = item.HistoryPath;
        // What was written, if anything.
        CaptureRecord written = null;
        try
        {
            written = await Task.Run(() =>
            {
                // Reads the entry as it is on disk and changes it in one step, so a change made
                // a moment ago is not lost to this.
                var updated = _store.Modify(path, change);
                if (updated is not null) return updated;

                // Nothing to update when the capture is already gone; writing the entry back
                // anyway would bring back one that had just been removed.
                if (!File.Exists(path)) return null;

#pragma warning disable CA1416
                // Here the history file exists but Modify produced nothing, so the whole entry is
                // written from the caller's copy with the change applied.
                _store.UpdateRecord(known, path);
                return known;
#pragma warning restore CA1416
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An I/O failure is only logged; the caller still gets the changed record, and
            // listeners are still told.
            Log.Error("Updating the record failed", e);
        }

        // written is null both after a failure and when the capture is gone; in both cases the
        // in-memory change is returned anyway.
        var result = item with { Record = written ?? known };
        // LastItem is replaced only when it is the same capture, so a later copy or save of the
        // last capture sees the new saved file and title.
        if (LastItem?.Id == item.Id) LastItem = result;
        NotifyHistoryChanged();
        return result;
    }

    // Takes the saved file and title from the history entry as it is on disk, since another
    // save or a naming may have changed them since the caller's copy was made.
    public async Task<CaptureItem> Refreshed(CaptureItem item)
    {
        // Only SavedFile and Title are taken from disk; size, scale and the other fields stay as
        // the caller had them. A missing entry leaves the item unchanged.
        var latest = await Task.Run(() => _store.Record(item.HistoryPath));
        return latest is null ? item : item with { Record = item.Record with
        {
            SavedFile = latest.SavedFile,
            Title = latest.Title
        } };
    }

    /// <summary>
    /// Runs on a worker thread so a slow disk never blocks the caller's thread.
    /// </summary>
    public static Task<bool> Exists(string path) => Task.Run(() => File.Exists(path));


    // The name the file name template gives a capture, with the next counter value.
    public string BaseName(CaptureItem item)
        => BaseName(item.Record, item.Record.Title ?? QuickTitle(item.Record), S.FileCounter + 1);

    /// <summary>
    /// WindowTitle takes precedence over SourceName, so imports and recovered recordings, which
    /// have no window, are named by their source name.
    /// </summary>
    static string BaseName(CaptureRecord r, string title, int counter) => FileNameTemplate.Render(
        S.FileNameTemplate, new FileNameTemplate.Context(r.Date, TimeZoneInfo.Local, r.AppName,
            r.WindowTitle ?? r.SourceName, title, counter));

    // Stands in for a title the content has not given yet: the app, window or source the
    // capture was made of. Null when the template does not name by content.
    string QuickTitle(CaptureRecord r) => NamesByContent
        ? SmartTitle.Fallback(r.AppName, r.WindowTitle ?? r.SourceName, "")
        : null;

    static string Suffix(CaptureItem item) =>
        S.AddScaleSuffix && item.Record.Scale >= 2 ? $"@{(int)item.Record.Scale}x" : "";

    // ---- Names -------------------------------------------------------------

    // The name the capture would be saved under: an image in the user's format with its scale
    // suffix, a recording with its own extension.
    public string SuggestedFileName(CaptureItem item)
    {
        // Uses the same parts as SaveEncoded and SaveRecording, with the next counter value, but
        // it does not advance the counter.
        if (!item.IsRecording)
            return BaseName(item) + Suffix(item) + "." + (S.Format == ImageFormat.Jpeg ? "jpg" : "png");

        // GetExtension keeps the leading dot, so no separator is added here.
        return BaseName(item) + Path.GetExtension(item.HistoryPath);
    }

    /// <summary>
    /// The app, window and cloud setting are read now, before the background work starts, so a
    /// settings change during the naming does not affect this capture.
    /// </summary>
    void Retitle(CaptureItem item, BitmapSource image)
    {
        if (!NamesByContent) return;
        var app = item.Record.AppName;
        var window = item.Record.WindowTitle;
        var cloud = S.CloudNaming;
        // Name is started and not awaited, so Deliver returns before any text recognition or cloud
        // call.
        Name().Forget(false);

        async Task Name()
        {
            try
            {
                // The text is read first; when cloud naming is on, the cloud gets a small JPEG
                // of the screenshot along with that text.
                var frame = Images.ToFrame(image);
                // Recognition runs on a worker thread.
                var text = await Task.Run(async () => TextRecognition.ClipboardText(await TextRecognition.Recognize(frame), keepLineBreaks: true));
                string title = null;

                if (cloud)
                {
                    // The image is sent as a 1024 thumbnail in JPEG at quality 0.8. The problem
                    // and the name come back separately, so a warning can be raised even when a
                    // name also arrives.
                    var (named, problem) = await Claude.NameCapture(
                        Images.Encode(Images.Thumbnail(image, 1024), ImageFormat.Jpeg, 0.8),
                        SmartTitle.Request(app, window, text));
                    if (problem != ClaudeProblem.None) WarnOnce(problem);
                    if (named is not null) title = SmartTitle.FromModel(named);
                }

                // Without a name from the cloud, the app, window and text make one.
                title ??= SmartTitle.Fallback(app, window, text);

                // Fallback can still return null, in which case the placeholder title stays.
                if (title is not null) await ApplyTitle(title, item);
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or NotSupportedException or System.Runtime.InteropServices.COMException)
            {
                // Only the listed failures are caught and logged; the capture then keeps its
                // placeholder title.
                Log.Error("Naming the capture failed", e);
            }
        }
    }

    // Once per process, so the same explanation is not shown for every capture.
    bool _cloudWarned;

    /// <summary>
    /// The flag is set before the event is raised and never cleared, so even a handler that throws
    /// does not cause a second warning.
    /// </summary>
    void WarnOnce(ClaudeProblem problem)
    {
        if (_cloudWarned) return;
        _cloudWarned = true;
        NamingProblem?.Invoke(problem);
    }

    // Gives a capture its name: writes it into the history entry and renames the saved file
    // when its name still follows the template.
    public async Task ApplyTitle(string title, CaptureItem delivered)
    {
        // Read off the UI thread, as it is on disk now.
        var current = await Task.Run(() => _store.Record(delivered.HistoryPath));
        // Returns early when the entry is gone, for example trashed before naming finished, or
        // when it already has this title, so a repeated naming renames nothing.
        if (current is null || current.Title == title) return;

        var oldSaved = current.SavedFile;
        string renamed = null;
        // The saved file is renamed before the entry changes, using the current record, so Renamed
        // can rebuild the name the file was given.
        if (oldSaved is not null && await Renamed(oldSaved, current, title) is { } now && now != oldSaved)
            renamed = now;

        // The change moves SavedFile to the renamed path only while disk still shows the old one.
        // If a save replaced it meanwhile, that newer path is kept and handled just below.
        var item = await RecordChanged(delivered with { Record = current }, r =>
        {
            var changed = r with { Title = title };
            return renamed is not null && r.SavedFile == oldSaved ? changed with { SavedFile = renamed } : changed;
        });
        // A save that finished in the meantime wrote a file under the old name; that file is
        // renamed too.
        if (item.Record.SavedFile is { } saved && saved != oldSaved && saved != renamed
            && await Renamed(saved, item.Record with { Title = current.Title }, title) is { } now2 && now2 != saved)
            item = await RecordChanged(item, r => r.SavedFile == saved ? r with { SavedFile = now2 } : r);

        // The temporary copies still carry the old name.
        RemoveTemporaryCopies(item);
        // Raised with the final item, so an open window can update its title; it is raised even
        // when no file was renamed.
        ItemChanged?.Invoke(item);
        Log.Info("Capture named by its content");
    }

    // Renames a saved file from the name the template gave it with the old title to the name
    // it gives with `title`; leaves a file the user named otherwise as it is.
    async Task<string> Renamed(string file, CaptureRecord record, string title)
    {
        // A missing file is returned unchanged, and callers treat an unchanged path as no rename.
        if (!await Exists(file)) return file;

        var current = Path.GetFileNameWithoutExtension(file);
        var counter = S.FileCounter;
        // Example: a save rendered counter 5 and then stored 5, so rendering with FileCounter now
        // reproduces that name, unless another save has moved the counter since.
        var rendered = BaseName(record, record.Title, counter);
        string next;
        // A prefix match keeps whatever follows the base name, such as a scale suffix: "Old@2x"
        // with rendered "Old" becomes "New@2x". Failing that, a file still containing the old
        // title gets only that text replaced. A file with neither was named by the user and stays
        // as it is.
        if (current.StartsWith(rendered, StringComparison.Ordinal))
            next = BaseName(record, title, counter) + current[rendered.Length..];
        else if (!string.IsNullOrEmpty(record.Title) && current.Contains(record.Title, StringComparison.Ordinal))
            next = current.Replace(record.Title, title, StringComparison.Ordinal);
        else
            return file;

        // No suffix is passed because next already carries the tail. On failure the old path is
        // returned, so the entry keeps pointing at a real file.
        try { return await Task.Run(() => HistoryStore.Rename(file, next, "", Path.GetExtension(file).TrimStart('.'))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("Renaming the saved capture failed", e);
            return file;
        }
    }

    // ---- Editing -----------------------------------------------------------

    public Task<byte[]> LoadProject(CaptureItem item) => Task.Run(() => _store.LoadProject(item.HistoryPath));

    public Task SaveProject(byte[] data, CaptureItem item) => Task.Run(() => _store.SaveProject(data, item.HistoryPath));

    /// <summary>
    /// Does the same write as SaveProject, but synchronously on the calling thread.
    /// </summary>
    public void SaveProjectNow(byte[] data, CaptureItem item) => _store.SaveProject(data, item.HistoryPath);

    /// <summary>
    /// newer is passed through to the store unchanged. Failures are logged and swallowed, so
    /// callers never see them.
    /// </summary>
    public async Task SetAsideProject(CaptureItem item, bool newer)
    {
        try { await Task.Run(() => _store.SetAsideProject(item.HistoryPath, newer)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not set aside the project", e);
        }
    }

    // Puts an edited image in place of the capture's history copy. A project made for the old
    // image is set aside, and the saved file, when there is one, is overwritten as well.
    public async Task<CaptureItem> ReplaceImage(CaptureItem item, BitmapSource image, double scale)
    {
        // Refreshed first, so the saved-file check below sees a save made since the caller's copy.
        item = await Refreshed(item);
        var png = await Task.Run(() => Images.Encode(image, ImageFormat.Png));
        int w = image.PixelWidth, h = image.PixelHeight;
        // The same change is applied on disk and to the returned item, so both show the edited
        // size and scale.
        CaptureRecord Change(CaptureRecord r) => r with { PixelWidth = w, PixelHeight = h, Scale = scale };
        await Task.Run(() => _store.ReplaceImage(png, item.HistoryPath, Change));
        var updated = item with { Record = Change(item.Record) };

        // Temporary copies are dropped so the next drag or copy makes them from the new image.
        RemoveTemporaryCopies(item);
        // A project is set aside only when one exists, with false for SetAsideProject's newer
        // flag.
        if (await LoadProject(item) is not null)
            await SetAsideProject(item, false);
        if (LastItem?.Id == item.Id) LastItem = updated;
        NotifyHistoryChanged();

        // The saved file is rewritten in its own extension's format; a capture that was never
        // saved stays unsaved.
        if (item.SavedPath is { } saved && await Exists(saved))
            await OffThread.Run(() =>
                HistoryStore.WriteAtomic(saved, Images.EncodeForPath(image, saved, S.Quality)));
        return updated;
    }

    // Adds an image from elsewhere as a capture of its own. The image has no window or app, so
    // `SourceName` carries what it is called.
    public async Task<CaptureItem> Import(BitmapSource image, double scale, string name)
    {
        // The history file is PNG either way; the user's format applies when the copy is saved.
        var bytes = await Task.Run(() => Images.Encode(image, ImageFormat.Png));
        // The date is the moment of import, and the mode is "import". No app or window is
        // recorded.
        var record = new CaptureRecord(Guid.NewGuid(), DateTimeOffset.Now, CaptureRecord.ImportMode,
            image.PixelWidth, image.PixelHeight, scale)
            { SourceName = name };
        // Imports are not named by content, copied or saved; they only enter history and become
        // LastItem.
        var path = await Task.Run(() => _store.SaveNew(bytes, record));
        var item = new CaptureItem(record, path);
        LastItem = item;
        NotifyHistoryChanged();
        return item;
    }

    // ---- Drag and drop and the clipboard ------------------------------------

    // The copies already made for handing over, by capture.
    readonly Dictionary<Guid, string> _dragFiles = [];

    /// <summary>
    /// Copies are kept per capture id and reused until RemoveTemporaryCopies drops them.
    /// </summary>
    public async Task<string> ShareableFile(CaptureItem item)
    {
        // The saved file when there is one, then a copy made earlier, then a new copy under
        // the suggested name.
        if (item.SavedPath is { } saved && await Exists(saved)) return saved;
        if (_dragFiles.TryGetValue(item.Id, out var known) && await Exists(known)) return known;

        // The "N" format gives the id as 32 hex digits without hyphens, the same folder name
        // RemoveTemporaryCopies deletes.
        var folder = Path.Combine(AppPaths.Temporary, item.Id.ToString("N"));
        var name = SuggestedFileName(item);
        var source = item.HistoryPath;
        // The dictionary entry is set only after the file is written, so a failed write leaves no
        // stale path behind.
        _dragFiles[item.Id] = await Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, name);
            // The PNG history copy is encoded again when the name asks for another format.
            if (source.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                File.WriteAllBytes(file, Images.EncodeForPath(Images.Load(source), file, S.Quality));
            else
                File.Copy(source, file, overwrite: true);
            return file;
        });
        return _dragFiles[item.Id];
    }

    // Removes the temporary copies made for a capture: its hand-over folder and its
    // edited-video folder.
    public void RemoveTemporaryCopies(CaptureItem item)
    {
        // The cache entry goes first, so ShareableFile never returns a path in a folder being
        // removed. Delete failures are ignored and leave the folder for RemoveTemporaryFiles.
        _dragFiles.Remove(item.Id);
        string[] names = [item.Id.ToString("N"), "Edited " + item.Id.ToString("N")];
        foreach (var folder in names.Select(n => Path.Combine(AppPaths.Temporary, n)))
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // Removes the whole temporary folder.
    public static void RemoveTemporaryFiles()
    {
        // _dragFiles is not touched; paths left in it fail the Exists check in ShareableFile, and
        // the copies are made again.
        try { if (Directory.Exists(AppPaths.Temporary)) Directory.Delete(AppPaths.Temporary, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // ---- History & deletion ------------------------------------------------

    // The most recent first; the store keeps whatever order it found.

    public Task<List<CaptureItem>> History() => Task.Run(() =>
        _store.List().OrderByDescending(i => i.Record.Date).ThenByDescending(i => i.Id).ToList());

    // Clears history captures older than the user's chosen number of days, in the background so the
    // UI never stalls.
    public async Task CleanUp()
    {
        // Zero or a negative count turns clean-up off.
        if (S.HistoryRetentionDays <= 0) return;
        // Example: 30 days sets the expiry 30 days before now, and only entries dated earlier are
        // removed.
        var expiry = DateTimeOffset.Now.AddDays(-S.HistoryRetentionDays);
        var removed = await Task.Run(() => _store.RemoveOlderThan(expiry));
        if (removed == 0) return;
        Log.Info($"History clean-up removed {removed} captures");
        // A null LastItem makes the comparison false, so nothing changes; otherwise LastItem is
        // cleared only when it is older than the expiry.
        if (LastItem?.Record.Date < expiry) LastItem = null;
        NotifyHistoryChanged();
    }

    // Sends everything a capture left on disk, its history folder and its saved file, to the
    // Recycle Bin. `LastItem` is forgotten only once the entry is gone, so it cannot be copied
    // or saved afterwards as though it still existed.
    public async Task Trash(CaptureItem item)
    {
        // Temporary copies go before the recycle attempt, so they are removed even if the Recycle
        // Bin refuses.
        RemoveTemporaryCopies(item);
        var paths = new List<string> { item.Folder };
        if (item.SavedPath is { } saved && await Exists(saved))
            paths.Add(saved);
        // Both paths go in one call. On refusal it throws, LastItem stays as it is and no
        // notification is raised.
        if (!await Task.Run(() => Native.Recycle(paths)))
            throw new IOException("The Recycle Bin refused");
        if (LastItem?.Id == item.Id) LastItem = null;
        NotifyHistoryChanged();
    }

    /// <summary>
    /// Unlike Trash, only the history folder is recycled, and saved files stay where they are. The
    /// loop stops at the first refusal, but the finally still notifies, so the list reloads without
    /// the items already removed.
    /// </summary>
    public async Task RemoveFromHistory(IEnumerable<CaptureItem> items)
    {
        try
        {
            foreach (var item in items)
            {
                RemoveTemporaryCopies(item);
                if (!await Task.Run(() => Native.Recycle([item.Folder])))
                    throw new IOException("The Recycle Bin refused");
                if (LastItem?.Id == item.Id) LastItem = null;
            }
        }
        finally { NotifyHistoryChanged(); }
    }

    // ---- Recordings --------------------------------------------------------

    public string NewRecordingFile()
    {
        // Each recording gets a fresh id as its file name. Any .mp4 still in this folder is what
        // RecoverUnfinished later treats as unfinished.
        Directory.CreateDirectory(_store.RecordingsFolder);
        return Path.Combine(_store.RecordingsFolder, Guid.NewGuid().ToString("N") + ".mp4");
    }

    // Adds a finished recording to history, then copies and saves it as the settings ask.
    public async Task<Delivery> DeliverRecording(string file, int width, int height, double duration,
        string app = null, string window = null, string sourceName = null, DateTimeOffset? date = null, bool? copying = null)
    {
        // Recordings are stored at scale 1, so they never get a scale suffix; FileName keeps the
        // source file's extension.
        var record = new CaptureRecord(Guid.NewGuid(), date ?? DateTimeOffset.Now, CaptureRecord.RecordingMode,
            width, height, 1) { AppName = app, WindowTitle = window, SourceName = sourceName,
            FileName = "capture" + Path.GetExtension(file), Duration = duration };
        // The store moves the file next to the capture's record.
        var path = await Task.Run(() => _store.SaveRecording(file, record));
        var item = new CaptureItem(record, path);

        bool copies = copying ?? S.CopyToClipboard;
        // The history copy goes on the clipboard first, so something is there even if the save
        // fails.
        var clipboardError = copies ? TryCopyFile(path) : null;
        // The history copy was already written above, so a failed save cannot lose the recording.
        string saveError = null;
        // Unlike Deliver, saving here has no override and always follows the setting, even for
        // recovered recordings.
        if (S.SaveToFile)
            try
            {
                item = await SaveRecording(item);
                // Copied after the destination file exists, so the clipboard points at the file
                // the user will find rather than the history copy.
                if (copies && item.SavedPath is { } saved) clipboardError = TryCopyFile(saved);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                saveError = Describe(e);
            }

        LastItem = item;
        NotifyHistoryChanged();
        // The thumbnail comes from the history copy. Recordings are never named by content, so
        // Retitle is not called.
        var thumbnail = await VideoTools.Thumbnail(path, 800);
        return new Delivery(item, thumbnail, saveError, clipboardError);
    }

    // Puts a file on the clipboard; returns the reason when that failed.
    static string TryCopyFile(string path)
    {
        // Returns null on success, so callers can assign the result directly as their error text.
        try { ClipboardHelper.SetFile(path); return null; }
        catch (Exception e) when (e is System.Runtime.InteropServices.ExternalException or InvalidOperationException)
        {
            Log.Error("Could not copy to the clipboard", e);
            return Describe(e);
        }
    }

    // Recordings still in the recordings folder were never delivered; this adds them to
    // history.
    public async Task RecoverUnfinished()
    {
        if (!Directory.Exists(_store.RecordingsFolder)) return;
        // Files are recovered one at a time, each awaited before the next.
        foreach (var file in Directory.GetFiles(_store.RecordingsFolder, "*.mp4"))
            await RecoverRecording(file);
    }

    // How long a recording that could not be read is kept before it is deleted.
    static readonly TimeSpan UnreadableRecordingKept = TimeSpan.FromDays(7);

    // Deletes an unreadable recording when it is empty or has been kept long enough.
    static void ForgetIfHopeless(string file)
    {
        try
        {
            var info = new FileInfo(file);
            if (!info.Exists) return;
            var empty = info.Length == 0;
            // Example: a non-empty file last written eight days ago is deleted, while one written
            // three days ago stays for a later run. An empty file is deleted at once.
            var stale = DateTime.UtcNow - info.LastWriteTimeUtc > UnreadableRecordingKept;
            if (empty || stale) info.Delete();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not remove an unreadable recording", e);
        }
    }

    /// <summary>
    /// Recovered recordings are dated by the file's creation time and named by their source name.
    /// They are never copied, but they are saved when the save setting is on.
    /// </summary>
    public async Task RecoverRecording(string file)
    {
        // Nothing to do when the file is already gone.
        if (!await Exists(file)) return;

        try
        {
            var (duration, width, height) = await VideoTools.Probe(file);
            // Example: a clip of exactly 0.5 seconds is deleted; one of 0.6 seconds is delivered.
            if (duration <= 0.5)
            {
                // A clip of half a second or less is not worth keeping.
                File.Delete(file);
                return;
            }

            await DeliverRecording(file, width, height, duration, null, null,
                L.T("Recovered recording", "Восстановленная запись"),
                File.GetCreationTime(file), copying: false);
            Log.Info("Recovered a recording that could not be finished");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // For the listed failures, ForgetIfHopeless decides the file's fate; a file it keeps
            // is tried again on the next recovery.
            Log.Error("Recovering a recording failed", e);
            ForgetIfHopeless(file);
        }
    }

    // Puts an edited recording in place of the history copy, and of the saved file when that
    // is the same kind of file.
    public async Task<CaptureItem> ReplaceRecording(CaptureItem item, string edited)
    {
        // Probed first, so the new duration and size are known; a probe failure leaves both files
        // as they were.
        var (duration, w, h) = await VideoTools.Probe(edited);
        var saved = item.SavedPath;
        var history = item.HistoryPath;
        await Task.Run(() =>
        {
            // The saved file is overwritten only when it exists and has the same extension as the
            // history copy; a saved file of another type is left alone.
            if (saved is not null && File.Exists(saved) &&
                string.Equals(Path.GetExtension(saved), Path.GetExtension(history), StringComparison.OrdinalIgnoreCase))
                File.Copy(edited, saved, overwrite: true);
            // The move uses up edited, so the copy to the saved file has to happen before it.
            File.Move(edited, history, overwrite: true);
        });

        // The temporary copies still hold the old video.
        RemoveTemporaryCopies(item);
        // ItemChanged follows the entry update, so a window shows the new duration and size.
        var result = await RecordChanged(item, r => r with { Duration = duration, PixelWidth = w, PixelHeight = h });
        ItemChanged?.Invoke(result);
        return result;
    }

    // Exports a recording as a GIF into the save folder, named like the capture's other saves,
    // and copies it when copying is on. The temporary folder it is made in is removed afterwards
    // whatever happens.
    public async Task<string> SaveGif(CaptureItem item)
    {
        // The scope keeps IsExporting true until the method returns, including on failure.
        using var exporting = BeginExport();
        // Made in the temporary folder, so a failed export leaves nothing beside the user's files.
        var temporary = Path.Combine(AppPaths.Temporary, "GIF " + item.Id.ToString("N"));
        Directory.CreateDirectory(temporary);
        try
        {
            var gif = Path.Combine(temporary, "recording.gif");

            // The GIF is built from the history copy, so an edit already put in place by
            // ReplaceRecording is included.
            await VideoTools.ExportGif(item.HistoryPath, gif, 0, null);

            // `.gif` directly rather than through `SuggestedFileName`, which names by the
            // image format.
            var name = BaseName(item);
            var folder = AppSettings.SaveFolder;
            // No counter is advanced, and the GIF path is not recorded in the entry, so SavedFile
            // still names the video.
            var path = await Task.Run(() => HistoryStore.ExportUnique(folder, name, "", "gif", p => File.Copy(gif, p)));
            // A clipboard failure here is logged inside TryCopyFile and otherwise ignored.
            if (S.CopyToClipboard) TryCopyFile(path);
            return path;
        }
        finally
        {
            // An IOException from the delete is ignored, so clean-up does not replace the export's
            // own result.
            try { Directory.Delete(temporary, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Raised synchronously on the caller's thread.
    /// </summary>
    public void NotifyHistoryChanged() => HistoryChanged?.Invoke();
}
