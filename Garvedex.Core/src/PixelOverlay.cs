/*
 * Defines immutable pixel edits, each an id with one kind: fill, moved piece, PNG image, text or
 * brush stroke. System.Text.Json writes the kind's subtype into a "kind" property so it can be
 * read back.
 */
using System.Text.Json.Serialization;

namespace Garvedex.Core;

public sealed record PixelText(
    Pt Origin,
    string String,
    double FontSize,
    double Scale,
    TextWeight Weight,
    Rgba Color,
    TextAlignment Alignment)
{
    /// <summary>
    /// E.g. FontSize 24 at Scale 2 gives PointSize 12.
    /// </summary>
    public double PointSize => FontSize / Scale;
}

public sealed record PixelEdit(Guid Id, PixelEditKind Kind);

[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(PixelEditKind.Fill), "fill")]
[JsonDerivedType(typeof(PixelEditKind.Piece), "piece")]
[JsonDerivedType(typeof(PixelEditKind.Image), "image")]
[JsonDerivedType(typeof(PixelEditKind.Text), "text")]
[JsonDerivedType(typeof(PixelEditKind.Brush), "brush")]
public abstract record PixelEditKind
{
    public sealed record Fill(Box Rect, Rgba Color) : PixelEditKind;
    public sealed record Piece(Box Source, Pt Origin, Rgba? CutFill) : PixelEditKind;
    public sealed record Image(byte[] Png, Box Rect) : PixelEditKind
    {
        /// <summary>
        /// Compares PNG bytes by content rather than array reference; the hash uses Rect alone,
        /// which equal images share.
        /// </summary>
        public bool Equals(Image? o) => o != null && Rect == o.Rect && Png.AsSpan().SequenceEqual(o.Png);
        public override int GetHashCode() => Rect.GetHashCode();
    }
    public sealed record Text(PixelText Value) : PixelEditKind;
    public sealed record Brush(IReadOnlyList<Pt> Points, double Width, Rgba Color) : PixelEditKind
    {
        // Compare points with SequenceEqual instead of reference equality
        public bool Equals(Brush? o) => o != null && Width == o.Width && Color == o.Color && Points.SequenceEqual(o.Points);
        /// <summary>
        /// Hashing only the point count stays consistent with Equals, since equal strokes have
        /// equal counts.
        /// </summary>
        public override int GetHashCode() => Points.Count;
    }
}
