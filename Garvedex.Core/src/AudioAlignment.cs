namespace Garvedex.Core;

/// <summary>
/// Keeps a sound source in step with the recording's clock: what is still buffered ends at
/// <c>read + buffered</c> on the timeline, and a chunk that began later than that leaves a gap to
/// fill with silence, while one that began well before it would push all later sound late.
/// </summary>
public static class AudioAlignment
{
    /// <summary>Drift this small is left alone: less than one 20 ms chunk either way.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMilliseconds(20);

    /// <summary>A chunk that lands more than this before the buffer's end is dropped.</summary>
    public static readonly TimeSpan MaxAhead = TimeSpan.FromMilliseconds(100);

    /// <param name="buffered">What the source's buffer still holds, not yet read.</param>
    /// <param name="began">Where on the clock the new chunk began.</param>
    /// <param name="read">How much the recording has read so far.</param>
    /// <returns>How much silence to put before the chunk, or that it is to be dropped.</returns>
    public static (TimeSpan pad, bool drop) Decide(TimeSpan buffered, TimeSpan began, TimeSpan read)
    {
        var gap = began - (read + buffered);
        if (gap > Tolerance) return (gap, false);
        return (TimeSpan.Zero, gap < -MaxAhead);
    }
}
