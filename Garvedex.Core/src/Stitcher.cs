namespace Garvedex.Core;

// Frames are added as they arrive; only the slice each one adds to the page is kept, and the full
// image is put together when someone asks for it.
public sealed class Stitcher
{
    // Enough passes that a pause between two gives the matcher something to match on again.
    private const int Remembered = 6;
    // What "footer" floating controls can claim for themselves in a capture with nothing to learn
    // it from. Small on purpose: anything unlearned is kept rather than risked.
    private const double FloatingShare = 0.12;

    private readonly int _maxHeight;
    private Frame? _first;
    private Frame? _lowest;
    private readonly List<Placed> _recent;
    private readonly List<Frame> _slices;
    private int? _footer;

    public int Height { get; private set; }
    public int LastAdded { get; private set; }
    /// <summary>
    /// Rows at the bottom of every frame treated as fixed. They are never stitched as page and are
    /// taken once, from the lowest frame, at the end. Example: 1000-row frames with nothing learned
    /// hold 120.
    /// </summary>
    private int Held => _first is null ? 0 : Math.Max(_footer ?? 0, (int)(_first.Height * FloatingShare));

    public Stitcher(int maxHeight = 40_000)
    {
        _maxHeight = maxHeight;
        _recent = new List<Placed>();
        _slices = new List<Frame>();
    }

    public StitchOutcome Add(Frame image)
    {
        var rows = new FrameRows(image);
        if (_first is null)
        {
            _first = _lowest = image;
            _recent.Add(new Placed(rows, 0));
            Height = image.Height;
            return StitchOutcome.First;
        }
        // Every frame must match the first in size, because the image copies whole rows at the
        // first frame's width. A resized window is reported lost.
        if (rows.Height != _first.Height || image.Width != _first.Width) return StitchOutcome.Lost;

        // Newest first, so a pause between passes finds the pass just before it.
        for (var i = _recent.Count - 1; i >= 0; i--)
        {
            var known = _recent[i];
            if (Place(rows, known) is not { } placed) continue;
            // Same spot as the pass it matched. That is unchanged if the pass is the newest,
            // otherwise a return to a stretch already taken.
            if (placed.Top == known.Top)
                return i == _recent.Count - 1 ? StitchOutcome.Unchanged : StitchOutcome.Revisited;

            // The first frame that moves fixes the footer height for the rest of the capture.
            _footer ??= placed.Fixed;
            return Accept(image, rows, placed.Top);
        }
        return StitchOutcome.Lost;
    }

    private (int Top, int Fixed)? Place(FrameRows rows, Placed known)
    {
        var (top, bottom) = ScrollMatcher.StaticEdges(known.Rows, rows);
        var footer = _footer ?? bottom;
        switch (ScrollMatcher.Match(known.Rows, rows, top, footer))
        {
            case ScrollMatch.Unchanged: return (known.Top, footer);
            // They scrolled down, so this frame sits lower on the page.
            case ScrollMatch.Moved m: return (known.Top + m.Rows, footer);
        }
        // They scrolled back up, so this frame sits higher on the page.
        if (ScrollMatcher.Match(rows, known.Rows, top, footer) is ScrollMatch.Moved up) return (known.Top - up.Rows, footer);
        return null;
    }

    private StitchOutcome Accept(Frame image, FrameRows rows, int top)
    {
        var held = Held;
        var scrolling = rows.Height - held;
        // The part of this frame the page had already scrolled past.
        var overlap = top + scrolling - (Height - held);
        _recent.Add(new Placed(rows, top));
        if (_recent.Count > Remembered) _recent.RemoveAt(0);
        // Nothing past the current end, so the frame is remembered for matching but adds no rows.
        if (overlap <= 0) return StitchOutcome.Revisited;
        if (Height + overlap > _maxHeight) return StitchOutcome.Full;

        // Example: 1000-row frames, 120 held, Height 1000. A frame placed at 200 gives overlap
        // 200, so its rows 680 to 879 become a 200-row slice.
        var from = Math.Max(scrolling - overlap, 0);
        var slice = image.Rows(from, scrolling - from);
        _slices.Add(slice);
        // The newest frame that added rows supplies the held strip in Image.
        _lowest = image;
        Height += slice.Height;
        LastAdded = slice.Height;
        return StitchOutcome.Added;
    }

    public Frame? Image(bool upsideDown = false)
    {
        if (_first is null || _lowest is null) return null;

        var held = Held;
        var row = _first.Width * 4;
        var pixels = new byte[Height * row];
        var at = 0;
        void Put(Frame f, int top, int count)
        {
            if (count <= 0) return;
            Buffer.BlockCopy(f.Bgra, top * row, pixels, at, count * row);
            at += count * row;
        }
        // The first frame's top without its held strip, then every slice, then the lowest frame's
        // held strip. The counts sum to Height.
        Put(_first, 0, _first.Height - held);
        foreach (var slice in _slices) Put(slice, 0, slice.Height);
        Put(_lowest, _lowest.Height - held, held);
        var image = new Frame(_first.Width, Height, pixels);
        return upsideDown ? image.Flipped() : image;
    }

    private sealed record Placed(FrameRows Rows, int Top);
}

// Either way. Nothing says which one the user means, so the first frame that moves decides.
public sealed class TwoWayStitcher
{
    public enum Way // done in which direction
    {
        Down,
        Up
    }

    private Stitcher _main;
    private Stitcher? _upward;

    public Way? Direction { get; private set; }
    public int Height => _main.Height;
    public int LastAdded => _main.LastAdded;

    public TwoWayStitcher(int maxHeight = 40_000)
    {
        _main = new(maxHeight);
        _upward = new(maxHeight);
    }

    public StitchOutcome Add(Frame image)
    {
        switch (Direction)
        {
            case Way.Down: return _main.Add(image);
            case Way.Up: return _main.Add(image.Flipped());
        }
        // Until a direction settles, each frame goes to both stitchers. The upward one sees it
        // flipped, so scrolling up reads as scrolling down.
        var down = _main.Add(image);
        if (down is StitchOutcome.Added) { Settle(Way.Down); return down; }
        // Nothing moved, or the frame belongs to a pass already taken. Either way, upward is not
        // somewhere to move to.
        if (down is StitchOutcome.Unchanged || _upward is null) return down;

        var up = _upward.Add(image.Flipped());
        if (up is StitchOutcome.Added) { Settle(Way.Up); return up; }
        return down is StitchOutcome.Lost ? up : down;
    }

    private void Settle(Way way)
    {
        Direction = way;
        // The upward stitcher already holds flipped frames, so it becomes the main one, and later
        // frames are flipped to match.
        if (way is Way.Up && _upward is not null) _main = _upward;
        _upward = null;
    }

    public Frame? Image() => _main.Image(upsideDown: Direction is Way.Up);
}
