namespace Garvedex.Core;

/// <summary>
/// Sizes and margins are logical px, multiplied by scale into physical px. Example: cards 100 high,
/// gap 10, margin 16, scale 1: slot 2's top sits 336 above the work bottom.
/// </summary>
public static class WindowPlacement
{
    /// <param name="fromBottom">Logical px kept clear of the bottom work edge.</param>
    /// <remarks>(left, top) in physical screen px.</remarks>
    public static (double Left, double Top) BottomCenter(Box work, double w, double h, double scale, double fromBottom) => (
        Left: work.X + (work.W - w * scale) / 2,
        Top: work.Y + work.H - (h + fromBottom) * scale);

    public static (double Left, double Top) Center(Box bounds, double w, double h, double scale) => (
        Left: bounds.X + (bounds.W - w * scale) / 2,
        Top: bounds.Y + (bounds.H - h * scale) / 2);

    /// <summary>Newest card takes slot 0 at the bottom; <paramref name="index"/> climbs.</summary>
    public static (double Left, double Top) Card(
        Box work, bool left, double w, double h, double margin, double gap, double scale, int index) => (
        Left: left ? work.X + margin * scale : work.X + work.W - (w + margin) * scale,
        Top: work.Y + work.H - (h + margin) * scale - index * (h + gap) * scale);
}
