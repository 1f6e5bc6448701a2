namespace Garvedex.Core;

/// <summary>
/// Any TextStyle not listed in HasPlate reports no plate.
/// </summary>
public static class TextStyles
{
    /// <summary>True for styles drawn on a plate behind the text.</summary>
    public static bool HasPlate(this TextStyle s) => s is TextStyle.Background or TextStyle.Pill or TextStyle.Light or TextStyle.Framed;
}
