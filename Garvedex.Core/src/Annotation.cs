/*
 * Immutable annotation record pairing a shape, color and width with optional style, pointer and
 * smoothing.
 */
namespace Garvedex.Core;

public sealed record Annotation(Guid Id, Shape Shape, Rgba Color, double LineWidth)
{
    public LineStyle? LineStyle { get; init; }
    public Pointer? Pointer { get; init; }
    public StrokeSmoothing? Smoothing { get; init; }
    public bool IsPencil => LineStyle == Core.LineStyle.Pencil;
}
