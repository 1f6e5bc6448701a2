namespace Garvedex;

/// <summary>How a clip is cut.</summary>
public sealed record VideoEdit(double Start, double End, double Gain = 1, bool IncludesAudio = true)
{
    /// <summary>Shortest permitted clip, so a trim cannot empty the file.</summary>
    public const double MinimumLength = 0.3;
    /// <summary>
    /// Top of the editor's volume slider; 1 is the starting level.
    /// </summary>
    public const double MaxGain = 2.5;
}
