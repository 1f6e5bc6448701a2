using Zentanix.Diagnostics;

namespace Garvedex;

/// <summary>What the recorder films.</summary>
public abstract record RecordTarget
{
    /// <summary>A whole screen.</summary>
    public sealed record WholeDisplay(Display Display) : RecordTarget;

    /// <summary>One part of a screen.</summary>
    public sealed record Area(Garvedex.Core.Box Rect, Display Display) : RecordTarget;

    /// <summary>One window.</summary>
    public sealed record OneWindow(WindowInfo Window) : RecordTarget;
}
