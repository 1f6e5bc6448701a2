namespace Garvedex;

public sealed partial class HistoryWindow
{
    /// <summary>Shows the capture's saved file in Explorer, or its file in the history when it
    /// was never saved or the saved one is gone.</summary>
    async Task ShowInExplorer(CaptureItem item)
    {
        var path = item.SavedPath is { } saved && await CaptureLibrary.Exists(saved) ? saved : item.HistoryPath;
        ThumbnailCard.Reveal(path);
    }
}
