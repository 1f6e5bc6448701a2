using System.Text.Json.Serialization;

namespace Garvedex.Core;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Shape.Rect), "rect")]
[JsonDerivedType(typeof(Shape.Ellipse), "ellipse")]
[JsonDerivedType(typeof(Shape.Line), "line")]
[JsonDerivedType(typeof(Shape.Arrow), "arrow")]
[JsonDerivedType(typeof(Shape.Text), "text")]
[JsonDerivedType(typeof(Shape.Activity), "activity")]
[JsonDerivedType(typeof(Shape.Blur), "blur")]
[JsonDerivedType(typeof(Shape.Pixelate), "pixelate")]
[JsonDerivedType(typeof(Shape.Callout), "callout")]
[JsonDerivedType(typeof(Shape.ChangeReport), "changeReport")]
public sealed record Annotation(Guid Id, Shape Shape, Rgba Color, double LineWidth)
{
    /// <summary>
    /// Null means the value was not set, so these may be absent from saved JSON.
    /// </summary>
    public LineStyle? LineStyle { get; init; }
    public Pointer? Pointer { get; init; }
    public StrokeSmoothing? Smoothing { get; init; }
    /// <summary>
    /// False when LineStyle is null.
    /// </summary>
    public bool IsPencil => LineStyle == Core.LineStyle.Pencil;
}
