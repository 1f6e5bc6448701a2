namespace Garvedex.Core;

/// <summary>
/// One capture in the history: its record and the path of its file in the history folder.
/// </summary>
public sealed record CaptureItem(CaptureRecord Record, string HistoryPath)
{
    /// <summary>
    /// Both read straight through to the record, so an item made with a different record reports
    /// that record's id and kind.
    /// </summary>
    public System.Guid Id => Record.Id;
    public bool IsRecording => Record.IsRecording;

    /// <summary>The file on disk right now, which is where a rename points.</summary>
    public string? SavedPath => Record.SavedFile;

    /// <summary>The capture's own folder; one is one capture, edited in place.</summary>
    public string Folder => System.IO.Path.GetDirectoryName(HistoryPath)!;
}
