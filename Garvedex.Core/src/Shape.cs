/*
 * Defines a closed set of immutable shape records that System.Text.Json reads and writes
 * polymorphically through the abstract Shape base. The "kind" property's value selects the nested
 * record type on deserialization. Records give value equality by default, and the two point-list
 * records override it to compare their points.
 */
using System.Text.Json.Serialization;

namespace Garvedex.Core;

/// <summary>
/// Each derived type needs its own discriminator entry, because System.Text.Json rejects
/// serializing an unregistered subtype through Shape.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(Shape.Rectangle), "rect")]
[JsonDerivedType(typeof(Shape.Ellipse), "ellipse")]
[JsonDerivedType(typeof(Shape.Line), "line")]
[JsonDerivedType(typeof(Shape.Arrow), "arrow")]
[JsonDerivedType(typeof(Shape.Text), "text")]
[JsonDerivedType(typeof(Shape.Freehand), "freehand")]
[JsonDerivedType(typeof(Shape.Highlighter), "highlighter")]
[JsonDerivedType(typeof(Shape.Counter), "counter")]
[JsonDerivedType(typeof(Shape.Redact), "redact")]
[JsonDerivedType(typeof(Shape.Spotlight), "spotlight")]
[JsonDerivedType(typeof(Shape.Magnifier), "magnifier")]
public abstract record Shape
{
    public sealed record Arrow(Pt From, Pt To, Pt? Control) : Shape;
    public sealed record Line(Pt From, Pt To) : Shape;
    public sealed record Rectangle(Box Rect, bool Filled) : Shape;
    public sealed record Ellipse(Box Rect) : Shape;

    public sealed record Freehand(IReadOnlyList<Pt> Points) : Shape
    {
        // Content equality, not reference equality.
        public bool Equals(Freehand? o) => o is not null && Points.SequenceEqual(o.Points);
        /// <summary>
        /// Hashing by count agrees with SequenceEqual, since equal sequences have equal lengths;
        /// two different three-point strokes share a hash but still compare by content.
        /// </summary>
        public override int GetHashCode() => Points.Count;
    }

    public sealed record Highlighter(IReadOnlyList<Pt> Points) : Shape
    {
        /// <summary>
        /// Without this override the generated equality would compare the Points list by reference.
        /// </summary>
        public bool Equals(Highlighter? o) => o is not null && Points.SequenceEqual(o.Points);
        public override int GetHashCode() => Points.Count;
    }

    public sealed record Text(Pt Origin, string String, double FontSize, TextStyle Style,
        double? Width = null) : Shape;

    public sealed record Counter(Pt Center, int Number) : Shape;
    public sealed record Redact(Box Rect, RedactMode Mode) : Shape;
    public sealed record Spotlight(Box Rect) : Shape;
    public sealed record Magnifier(Box Source, Box Lens) : Shape;
}
