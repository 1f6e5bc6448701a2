namespace Garvedex.Core;

/// <summary>
/// A small splitmix64-style generator seeded from a Guid's bytes, so one annotation's
/// jitter always lands in the same place.
/// </summary>
public struct SeededRandom
{
    private ulong _state;

    public SeededRandom(Guid id)
    {
        // The "N" form has 32 hex digits and no hyphens, so each half is 16 digits and fills one
        // ulong.
        string hex = id.ToString("N");
        ulong hi = Convert.ToUInt64(hex[..16], 16);
        ulong lo = Convert.ToUInt64(hex[16..], 16);
        _state = hi ^ (lo * 0x9E3779B97F4A7C15UL);
    }

    /// <summary>The next value in [from, to).</summary>
    public double Next(double from, double to)
    {
        _state += 0x9E3779B97F4A7C15UL;
        ulong z = _state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        // The top 53 bits over 2^53, so unit lies in [0, 1) and never reaches 1.
        double unit = ((z ^ (z >> 31)) >> 11) / 9007199254740992.0;
        return from + (to - from) * unit;
    }
}
