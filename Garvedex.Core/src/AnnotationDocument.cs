using System.Text.Json.Serialization;

namespace Garvedex.Core;

/// <summary>
/// The whole mutable core: the base capture's pixel size, the optional crop, the
/// vector objects and the raster edits baked onto the picture. One undo snapshot is
/// this record.
/// </summary>
public sealed record AnnotationDocument(double ImageW, double ImageH)
{
    public const int FormatVersion = 1;

    /// <summary>Picture-space crop; null until one is applied. Metadata — the base
    /// image and the raster edits stay full size, and this is all that moves.</summary>
    public Box? Crop { get; init; }

    public IReadOnlyList<Annotation> Annotations { get; init; } = [];

    /// <summary>Pencil strokes, pixelated fills and blur brushes, baked onto the same
    /// picture the semantic annotations sit above. They can extend beyond a crop; the
    /// crop is still only presentation metadata.</summary>
    public IReadOnlyList<PixelEdit> PixelEdits { get; init; } = [];

    /// <summary>The base capture's own rectangle. Ink can overflow it after a crop; this
    /// remains the base-capture rectangle itself.</summary>
    public Box FullRect => new(0, 0, ImageW, ImageH);

    /// <summary>Where the visible picture sits. <see cref="FullRect"/> when
    /// uncropped.</summary>
    public Box PictureRect => Crop?.Intersect(FullRect) ?? FullRect;

    /// <summary>Anything here diverges from the opening capture: a crop, an
    /// annotation or a raster edit.</summary>
    [JsonIgnore]
    public bool IsEdited => Crop is not null || Annotations.Count > 0 || PixelEdits.Count > 0;

    /// <summary>Two snapshots are equal when their size, crop and the contents of
    /// both lists match.</summary>
    public bool Equals(AnnotationDocument? o) =>
        o is not null && ImageW == o.ImageW && ImageH == o.ImageH && Crop == o.Crop
        && Annotations.SequenceEqual(o.Annotations) && PixelEdits.SequenceEqual(o.PixelEdits);

    /// <summary>
    /// Counts stand in for list contents: cheaper than hashing every element, and still consistent
    /// with Equals, since equal snapshots always have equal sizes and counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ImageW, ImageH, Annotations.Count, PixelEdits.Count);

    /// <summary>
    /// Builds a new list; the snapshot this is called on keeps its own, so earlier undo states stay
    /// as they were.
    /// </summary>
    public AnnotationDocument Add(Annotation a) => this with
    {
        Annotations = [.. Annotations, a],
    };

    /// <summary>
    /// Matches by Id. Every entry with that Id is swapped; with none, the result is an equal copy.
    /// </summary>
    public AnnotationDocument Replace(Annotation a) => this with
    {
        Annotations = Annotations.Select(m => m.Id == a.Id ? a : m).ToList(),
    };

    public AnnotationDocument Remove(IEnumerable<Guid> ids)
    {
        // Materialised once, so ids is enumerated a single time and each lookup is a set probe.
        // Unknown ids are ignored.
        var gone = ids.ToHashSet();
        return this with { Annotations = Annotations.Where(m => !gone.Contains(m.Id)).ToList() };
    }

    public Annotation? Find(Guid id) => Annotations.FirstOrDefault(m => m.Id == id);
}
