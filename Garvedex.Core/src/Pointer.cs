namespace Garvedex.Core;

/// <summary>
/// A pointer marker at <see cref="Tip"/>, drawn as the given <see cref="PointerKind"/> (an arrow by default).
/// </summary>
public sealed record Pointer(Pt Tip, PointerKind Kind = PointerKind.Arrow);
