namespace Garvedex.Core;

/// <summary>
/// A screen buffer of BGRA rows.
/// </summary>
public sealed class Frame
{
    /// <summary>
    /// Rows are read as Width * 4 bytes with no padding between them.
    /// </summary>
    public Frame(int width, int height, byte[] bgra)
    {
        Width = width;
        Height = height;
        Bgra = bgra;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bgra { get; }

    /// <summary>
    /// The same pixels with the rows bottom-up.
    /// </summary>
    public Frame Flipped()
    {
        var flipped = new byte[Bgra.Length];
        int stride = Width * 4;
        for (int row = 0; row < Height; row++)
            Buffer.BlockCopy(Bgra, row * stride, flipped, (Height - 1 - row) * stride, stride);
        return new Frame(Width, Height, flipped);
    }

    public Frame Rows(int top, int count)
    {
        var cropped = new byte[count * Width * 4];
        // top and count must lie within the frame; outside it BlockCopy throws.
        Buffer.BlockCopy(Bgra, top * Width * 4, cropped, 0, cropped.Length);
        return new Frame(Width, count, cropped);
    }
}

/// <summary>
/// A frame seen row by row: every row's horizontal profile,
/// its luminance range, its hash and a smoothed
/// version of the profile, all of which say what the matcher knows about a
/// frame without the frame.
/// </summary>
public sealed class FrameRows
{
    /// <summary>
    /// The number of columns each row is sampled into.
    /// </summary>
    public const int SampleWidth = 192;
    /// <summary>
    /// The horizontal blocks of the smoothed profiles.
    /// </summary>
    public const int Blocks = 64;
    /// <summary>
    /// A row has detail when its sampled luminance spans at least this much.
    /// </summary>
    private const byte DetailContrast = 24;

    public int Height { get; }

    /// <summary>
    /// Each row's hash.
    /// </summary>
    public ulong[] Hashes { get; }

    /// <summary>
    /// The rows with detail the matcher can align on.
    /// </summary>
    public bool[] Detailed { get; }

    /// <summary>
    /// Each row's smoothed profile, at 64 blocks.
    /// </summary>
    public float[] Profile { get; }

    /// <summary>
    /// Each row's mean over its smoothed profile.
    /// </summary>
    public float[] Means { get; }

    /// <summary>
    /// The frame's rows, seen across the band from a tenth to 86 hundredths
    /// of the width.
    /// </summary>
    public FrameRows(Frame frame)
    {
        int n = frame.Height;
        int width = SampleWidth;
        var luminance = new byte[width * n];
        for (int y = 0; y < n; y++)
        {
            int row = y * frame.Width * 4;
            for (int x = 0; x < width; x++)
            {
                // Each column averages the source pixels from left up to right, at least one: a
                // 1920-wide frame gives 10 pixels a column, and a frame narrower than 192 repeats
                // pixels.
                int left = x * frame.Width / width;
                int right = Math.Max(left + 1, (x + 1) * frame.Width / width);
                int sum = 0;
                for (int i = left; i < right; i++)
                {
                    int p = row + i * 4;
                    // BT.601 luma weights on B, G and R, in integers per pixel.
                    sum += (114 * frame.Bgra[p] + 587 * frame.Bgra[p + 1] + 299 * frame.Bgra[p + 2]) / 1000;
                }
                luminance[y * width + x] = (byte)(sum / (right - left));
            }
        }
        // For 192 columns this is columns 19 to 164: 146 columns, 2.28 per block, so blocks are 2
        // or 3 columns wide. Columns outside the band feed nothing below.
        int first = (int)(width * 0.1), last = (int)(width * 0.86);
        float cell = (last - first) / (float)Blocks;
        var hashes = new ulong[n];
        var detailed = new bool[n];
        var profile = new float[n * Blocks];
        for (int y = 0; y < n; y++)
        {
            unchecked
            {
                // 64-bit FNV-1a over the band's raw luminance; unchecked lets the multiply wrap.
                ulong hash = 0xcbf29ce484222325;
                byte floor = 255, peak = 0;
                for (int block = 0; block < Blocks; block++)
                {
                    int left = first + (int)(block * cell);
                    int right = Math.Max(left + 1, first + (int)((block + 1) * cell));
                    int sum = 0;
                    for (int x = left; x < right; x++)
                    {
                        byte lum = luminance[y * width + x];
                        sum += lum;
                        floor = Math.Min(floor, lum);
                        peak = Math.Max(peak, lum);
                        hash = (hash ^ lum) * 0x00000100000001B3;
                    }
                    profile[y * Blocks + block] = sum / (float)(right - left);
                }
                hashes[y] = hash;
                detailed[y] = peak - floor >= DetailContrast;
            }
        }
        var smoothed = new float[profile.Length];
        var means = new float[n];
        for (int y = 0; y < n; y++)
        {
            // A 1-2-1 blend with the rows above and below; an edge row stands in for its missing
            // neighbour. Hashes stay on the unsmoothed values.
            int above = Math.Max(y - 1, 0), below = Math.Min(y + 1, n - 1);
            float sum = 0;
            for (int block = 0; block < Blocks; block++)
            {
                float value = (profile[above * Blocks + block] + 2 * profile[y * Blocks + block]
                               + profile[below * Blocks + block]) / 4;
                smoothed[y * Blocks + block] = value;
                sum += value;
            }
            means[y] = sum / Blocks;
        }
        Height = n;
        Hashes = hashes;
        Detailed = detailed;
        Profile = smoothed;
        Means = means;
    }
}

public abstract record ScrollMatch
{
    protected ScrollMatch() { }

    /// <summary>
    /// The picture has not moved since the last frame.
    /// </summary>
    public sealed record Unchanged : ScrollMatch;

    /// <summary>
    /// The picture scrolled by this many rows.
    /// </summary>
    public sealed record Moved(int Rows) : ScrollMatch;

    /// <summary>
    /// The last frame graded none of the shifts well enough.
    /// </summary>
    public sealed record Lost : ScrollMatch;
}

/// <summary>
/// Finds how the capture area moved between two of its frames: the distance
/// the picture scrolled, or nothing at all.
/// </summary>
public static class ScrollMatcher
{
    /// <summary>
    /// How many profile blocks of a row may differ before the row counts
    /// as changed.
    /// </summary>
    private const int ChangedBlocks = 3;

    /// <summary>
    /// The least detailed rows a matched shift grades.
    /// </summary>
    private const int MinimumDetail = 24;

    /// <summary>
    /// How many luminance steps a block may differ by and still be the same.
    /// </summary>
    private const float BlockTolerance = 12;
    private static readonly float[] Fractions = [0, 0.25f, 0.5f, 0.75f];

    /// <summary>
    /// The mean block difference under which two frames hold the same picture.
    /// </summary>
    private const float StillCost = 0.25f;
    /// <summary>
    /// The highest cost a matched shift may have.
    /// </summary>
    private const float MaximumCost = 3;

    /// <summary>
    /// The rows at the top and at the bottom that hold still between the
    /// two frames.
    /// </summary>
    public static (int Top, int Bottom) StaticEdges(FrameRows previous, FrameRows current)
    {
        int rows = Math.Min(previous.Height, current.Height);
        int top = 0;
        while (top < rows && Still(previous, top, current, top)) top++;
        // When every row is still, all count at the top and none at the bottom, so the two never
        // overlap.
        if (top >= rows) return (rows, 0);
        int bottom = 0;
        // The bottom stops where the top ends, so top + bottom never exceeds rows; each frame
        // counts from its own last row.
        while (bottom < rows - top && Still(previous, previous.Height - 1 - bottom,
            current, current.Height - 1 - bottom)) bottom++;
        return (top, bottom);
    }

    /// <summary>
    /// Whether two rows hold the same picture: the same hash, or no more
    /// than a few blocks beyond the tolerance.
    /// </summary>
    private static bool Still(FrameRows p, int oldRow, FrameRows c, int newRow)
    {
        if (p.Hashes[oldRow] == c.Hashes[newRow]) return true;
        int changed = 0;
        for (int block = 0; block < FrameRows.Blocks; block++)
            if (Math.Abs(p.Profile[oldRow * FrameRows.Blocks + block]
                         - c.Profile[newRow * FrameRows.Blocks + block]) > BlockTolerance
                && ++changed > ChangedBlocks) return false;
        return true;
    }

    /// <summary>
    /// Whether the window shows the same picture as the frame it last saw,
    /// judged from the two frames alone.
    /// </summary>
    public static bool IsStill(FrameRows previous, FrameRows current, int top = 0, int end = -1)
    {
        // Frames of different heights are never still.
        if (previous.Height != current.Height) return false;
        if (end < 0) end = current.Height;
        var identical = true;
        for (int y = top; y < end && identical; y++) identical = previous.Hashes[y] == current.Hashes[y];
        if (identical) return true;
        // Otherwise the unshifted cost must be at most 0.25. The range ends one row early because
        // Cost also reads the next row. Fewer than 24 detailed rows make the cost infinite, so the
        // frame is not still.
        return end - top > 1 && Cost(previous, current, 0, 0, top, end - 1).Cost <= StillCost;
    }

    /// <summary>
    /// The shift between two samples of the window: Unchanged, Moved by the
    /// window's scroll distance or Lost when none grades well.
    /// </summary>
    public static ScrollMatch Match(FrameRows previous, FrameRows current, int top, int bottom)
    {
        if (previous.Height != current.Height) return new ScrollMatch.Lost();
        int end = current.Height - bottom;
        // Static edges that meet leave nothing to compare.
        if (top >= end || IsStill(previous, current, top, end)) return new ScrollMatch.Unchanged();
        
        (int shift, float cost) = Best(previous, current, top, bottom);
        // An infinite cost, from too few detailed rows or no candidates, ends as Lost.
        return cost > MaximumCost ? new ScrollMatch.Lost() : new ScrollMatch.Moved(shift);
    }

    /// <summary>
    /// The best shift between two frames and its cost: the sixteen most
    /// likely shifts by row means, each graded at four fractions of a row,
    /// the smaller shift winning among near-equal costs.
    /// </summary>
    public static (int Shift, float Cost) Best(FrameRows previous, FrameRows current,
        int top, int bottom)
    {
        int end = current.Height - bottom;
        // Fewer than two rows between the edges give no shift.
        if (previous.Height != current.Height || top >= end - 1) return (0, float.PositiveInfinity);
        var rough = new List<(int Shift, float Score)>();
        // Only one direction is tried: current's row y against previous's row y + shift.
        for (int shift = 1; shift < end - top; shift++)
        {
            int compared = 0;
            float difference = 0;
            for (int row = top; row < end - shift; row++)
            {
                if (!current.Detailed[row]) continue;
                compared++;
                difference += Math.Abs(current.Means[row] - previous.Means[row + shift]);
            }
            // Detail is judged on current's rows; a shift with fewer than 24 of them is dropped.
            if (compared >= MinimumDetail) rough.Add((shift, difference / compared));
        }
        // List.Sort is not stable, so equal scores may come in either order.
        rough.Sort((a, b) => a.Score.CompareTo(b.Score));
        int matched = 0;
        float matchedCost = float.PositiveInfinity;
        foreach (var c in rough.Take(16))
            foreach (float y in Fractions)
            {
                // Ends one row early, as Cost reads the row after y + shift.
                var (cost, rows) = Cost(previous, current, c.Shift, y, top, end - c.Shift - 1);
                int candidate = c.Shift + (y >= 0.5f ? 1 : 0); // at a half shift the frame has crossed the row it stands on
                // && binds first: a cost more than 0.1 lower always wins, and within 0.1 the
                // smaller shift wins even at a slightly higher cost. With no finite cost the
                // result stays (0, ∞).
                if (cost < matchedCost - 0.1f || cost < matchedCost + 0.1f && candidate < matched)
                {
                    matchedCost = cost;
                    matched = candidate;
                }
            }
        return (matched, matchedCost);
    }

    /// <summary>
    /// How well current's rows match previous's rows shift plus fraction
    /// apart, each block blended between the two rows it falls between:
    /// the mean block difference over the detailed rows, infinite when
    /// too few rows have detail.
    /// </summary>
    private static (float Cost, int Rows) Cost(FrameRows p, FrameRows c, int shift, float fraction, int from, int to)
    {
        if (from >= to) return (float.PositiveInfinity, 0);
        const int blocks = FrameRows.Blocks;
        int compared = 0;
        float cost = 0;
        for (int y = from; y < to; y++)
        {
            if (!c.Detailed[y]) continue;
            compared++;
            int current = y * blocks;
            int below = (y + shift) * blocks;
            float row = 0;
            for (int block = 0; block < blocks; block++)
            {
                float first = p.Profile[below + block];
                float next = p.Profile[below + blocks + block];
                // A linear blend: at fraction 0.25 a block is compared with 0.75 of the first row
                // plus 0.25 of the next.
                row += Math.Abs(c.Profile[current + block] - (first + (next - first) * fraction));
            }
            // Each row adds its mean block difference, then the rows are averaged.
            cost += row / blocks;
        }
        return compared >= MinimumDetail ? (cost / compared, compared) : (float.PositiveInfinity, compared);
    }
}

/// <summary>
/// How long a watched window is waited on to settle after wheel input stops:
/// until two frames match, or until this long runs out.
/// </summary>
public sealed class PageSettling(TimeSpan limit)
{
    /// <summary>
    /// Null while no wait is running.
    /// </summary>
    private DateTime? _since;
    private FrameRows? _previous;

    /// <summary>
    /// The wheel just scrolled the window.
    /// </summary>
    public void Start(DateTime now)
    {
        _since = now;
        // Cleared so the first frame after a scroll only becomes the reference; settling takes at
        // least two frames.
        _previous = null;
    }

    /// <summary>
    /// Drop the wait.
    /// </summary>
    public void Stop()
    {
        _since = null;
        _previous = null;
    }

    /// <summary>
    /// Whether the frame is taken as the still picture and the timer stopped.
    /// The limit is counted from the scroll, not from the measurements.
    /// </summary>
    public bool Settled(Frame frame, DateTime now)
    {
        // With no wait running, every frame counts as settled.
        if (_since is not { } since) return true;
        // Timed from Start, so slow frames do not extend the wait.
        if (now - since >= limit) { Stop(); return true; }
        var rows = new FrameRows(frame);
        if (_previous is { } previous && ScrollMatcher.IsStill(previous, rows))
        {
            Stop();
            return true;
        }
        // Each frame is compared with the one just before it, not with the first.
        _previous = rows;
        return false;
    }
}
