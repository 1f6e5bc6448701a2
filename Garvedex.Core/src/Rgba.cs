using System.Text;

namespace Garvedex.Core;

/// <summary>
/// A drawing color (or alpha/highlighter overlay). A sRGB value with 0–1 channels.
/// </summary>
public readonly record struct Rgba(double R, double G, double B, double A = 1.0)
{
    /// <summary>Copy of this color with the given alpha.</summary>
    public Rgba WithAlpha(double a) => this with { A = a };

    /// <summary>Rec. 601 luma in 0–1.</summary>
    public double Luminance => 0.299 * R + 0.587 * G + 0.114 * B;

    /// <summary>Black or white, whichever reads best over this fill.</summary>
    public Rgba ContrastingText => Luminance > 0.65 ? Black : White;

    private bool PrintMembers(StringBuilder builder)
    {
        // Prints Luminance next to the channels, which record ToString would otherwise leave out
        // since it is computed.
        builder.Append($"R = {R}, G = {G}, B = {B}, A = {A}, Luminance = {Luminance}");
        return true;
    }

    /// <summary>Vivid red.</summary>
    public static readonly Rgba Red = new(1.0, 0.231, 0.188);
    /// <summary>Apricot orange.</summary>
    public static readonly Rgba Orange = new(1.0, 0.584, 0.0);
    /// <summary>Highlighter yellow.</summary>
    public static readonly Rgba Yellow = new(1.0, 0.800, 0.0);
    /// <summary>
    /// Green's luma is about 0.56, under the 0.65 cutoff, so it takes white text; Yellow, about
    /// 0.77, takes black.
    /// </summary>
    public static readonly Rgba Green = new(0.204, 0.780, 0.349);
    public static readonly Rgba Blue = new(0.000, 0.478, 1.000);
    public static readonly Rgba Purple = new(0.686, 0.322, 0.871);
    /// <summary>
    /// Static fields initialize in textual order, so these must stay above Palette or its entries
    /// would be default.
    /// </summary>
    public static readonly Rgba Black = new(0.0, 0.0, 0.0);
    public static readonly Rgba White = new(1.0, 1.0, 1.0);
    /// <summary>The default palette, in display order.</summary>
    public static readonly Rgba[] Palette = [Red, Orange, Yellow, Green, Blue, Purple, Black, White];
}
