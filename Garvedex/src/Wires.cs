/*
 * Small enums for Claude error states, overlay selection mode, video compression and recording
 * lifecycle phases.
 */
namespace Garvedex;
using System.Diagnostics.CodeAnalysis;

public enum ClaudeProblem { None, KeyRejected, Limit }
public enum OverlayMode { Area, Window }

public enum VideoCompress
{
    Original,

    Smaller
}

public enum RecordPhase { Idle, Starting, Recording, Paused, Restarting, Finishing }
