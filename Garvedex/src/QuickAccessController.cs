/*
 * Manages the stack of quick-access thumbnail cards shown after captures, newest at index 0. Show
 * replaces any card for the same capture, closes the oldest cards that no longer fit the work
 * area, and re-lays out the stack. Cards closed with remember set go onto a stack that RestoreLast
 * pops, last in first out. Library item changes are sent to the matching open card.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Garvedex.Core;

namespace Garvedex;

public sealed class QuickAccessController
{
    readonly CaptureLibrary _library;
    readonly ICardActions _actions;
    readonly List<ThumbnailCard> _cards = new List<ThumbnailCard>();
    /// <summary>
    /// Closed cards are kept with their thumbnails, so RestoreLast can show them again without
    /// reloading.
    /// </summary>
    readonly Stack<(CaptureItem item, BitmapSource thumb)> _closed = new Stack<(CaptureItem, BitmapSource)>();
    const double Gap = 10;

    public QuickAccessController(CaptureLibrary library, ICardActions actions)
    {
        _library = library;
        _actions = actions;
        library.ItemChanged += item =>
        {
            if (_cards.FirstOrDefault(c => c.Item.Id == item.Id) is { } card)
                card.Update(item);
        };
    }

    public void Show(CaptureItem item, BitmapSource thumbnail)
    {
        if (_cards.FirstOrDefault(c => c.Item.Id == item.Id) is { } old)
            Close(old, false);
        ThumbnailCard card = new ThumbnailCard(this, _library, _actions, item, thumbnail);
        _cards.Insert(0, card);
        Display onto = Screens.UnderCursor();
        // The work-area height is converted to device-independent units and divided by card height
        // plus gap. For example, 1040 at scale 1 with small cards gives 1040/150 → 6. At least one
        // card always fits.
        int fits = Math.Max((int)(onto.Work.Height / onto.Scale / (CardHeight() + Gap)), 1);
        while (_cards.Count > fits)
            Close(_cards[^1], true);
        card.Show();
        Layout(onto);
        int auto = AppSettings.Current.QuickAccessAutoCloseSeconds;
        // A value of zero or less disables auto-close.
        if (auto > 0)
            card.StartAutoClose(auto);
    }

    public static double CardWidth() => AppSettings.Current.QuickAccessLarge ? 320 : 220;

    public static double CardHeight() => AppSettings.Current.QuickAccessLarge ? 200 : 140;

    void Layout(Display d)
    {
        bool left = AppSettings.Current.QuickAccessCorner == QuickAccessCorner.BottomLeft;
        double k = d.Scale;
        double cardWidth = CardWidth();
        double cardHeight = CardHeight();
        for (int i = 0; i < _cards.Count; i++)
        {
            (double x, double y) = WindowPlacement.Card(d.WorkBox, left, cardWidth, cardHeight, 16, Gap, k, i);
            _cards[i].MoveTo(x, y);
        }
    }

    public void Close(ThumbnailCard card, bool remember)
    {
        _cards.Remove(card);
        if (remember)
            _closed.Push((card.Item, card.Thumbnail));
        card.Close();
        // Remaining cards are re-laid out on the display currently under the cursor.
        Layout(Screens.UnderCursor());
    }

    public void CloseAll()
    {
        foreach (ThumbnailCard c in _cards.ToList())
            Close(c, true);
    }

    public void SaveAll()
    {
        foreach (ThumbnailCard c in _cards.ToList())
            c.Save().Forget();
    }

    public void RestoreLast()
    {
        // When nothing has been closed, restoring does nothing. A restored card goes through Show,
        // so it may evict and remember older cards.
        if (_closed.TryPop(out (CaptureItem item, BitmapSource thumb) last))
            Show(last.item, last.thumb);
    }
}
