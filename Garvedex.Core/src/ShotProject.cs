namespace Garvedex.Core;

/// <summary>
/// What a .shot file holds: the base image as bytes, its scale and the document on
/// top of it.
/// </summary>
public sealed record ShotProject(
    int Version,
    byte[] Image,
    double Scale,
    AnnotationDocument Document)
{
    /// <summary>The newest file version this build writes and reads.</summary>
    public const int CurrentVersion = 4;

    /// <summary>
    /// Held without a leading dot.
    /// </summary>
    public const string Extension = "shot";

    /// <summary>A document without raster edits is written as version 2, so older
    /// builds can still open it; anything with pixel edits takes the current
    /// version.</summary>
    public static ShotProject Create(byte[] image, double scale, AnnotationDocument document) => new(
        document.PixelEdits.Count == 0 ? 2 : CurrentVersion, image, scale, document);

    /// <summary>Newer than this build can read. Refused at the boundary, where the file
    /// is opened, instead of importing a clipped annotation list.</summary>
    public bool IsFromNewerApp => Version > CurrentVersion;
}
