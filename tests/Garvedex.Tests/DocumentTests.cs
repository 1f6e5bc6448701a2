/*
 * Tests for annotation documents: edits return new snapshots, equal content compares equal, and
 * DocumentJson round-trips a document and a shot project covering each shape and pixel edit kind.
 * Unknown marks from a newer version are skipped and counted, and malformed JSON comes out as
 * FormatException.
 */
using System.Text;
using Garvedex.Core;

namespace Garvedex.Tests;

public class DocumentTests
{
    /// <summary>
    /// Every mark gets Pencil style and Strong smoothing, so the round trip also covers these
    /// fields.
    /// </summary>
    static Annotation Mark(Shape shape, Pointer? pointer = null) =>
        new(Guid.NewGuid(), shape, Rgba.Red, 4) { Pointer = pointer, LineStyle = LineStyle.Pencil, Smoothing = StrokeSmoothing.Strong };

    /// <summary>
    /// One document with a crop, one mark of each shape kind, a text label with a tail pointer and
    /// one pixel edit of each kind.
    /// </summary>
    static AnnotationDocument Everything()
    {
        Shape[] shapes =
        [
            new Shape.Arrow(new(1, 2), new(30, 40), new Pt(10, 5)), new Shape.Line(new(0, 0), new(5, 5)),
            new Shape.Rectangle(new Box(1, 1, 20, 10), true), new Shape.Ellipse(new Box(2, 2, 8, 8)),
            new Shape.Freehand([new(0, 0), new(1, 2), new(3, 3)]), new Shape.Highlighter([new(5, 5), new(9, 5)]),
            new Shape.Text(new(10, 10), "Hi", 18, TextStyle.Pill, 120), new Shape.Counter(new(50, 50), 3),
            new Shape.Redact(new Box(0, 0, 10, 10), RedactMode.Blur), new Shape.Spotlight(new Box(3, 3, 4, 4)),
            new Shape.Magnifier(new Box(10, 10, 20, 20), new Box(60, 60, 80, 80)),
        ];
        var document = new AnnotationDocument(200, 100) { Crop = new Box(5, 5, 100, 50) };
        foreach (var shape in shapes) document = document.Add(Mark(shape));
        document = document.Add(Mark(new Shape.Text(new(0, 0), "Look", 12, TextStyle.Plain), new Pointer(new(90, 90), PointerKind.Tail)));
        PixelEditKind[] edits =
        [
            new PixelEditKind.Fill(new Box(0, 0, 5, 5), Rgba.Black),
            new PixelEditKind.Piece(new Box(0, 0, 5, 5), new(10, 10), Rgba.White),
            new PixelEditKind.Image([1, 2, 3], new Box(1, 1, 2, 2)),
            new PixelEditKind.Text(new PixelText(new(1, 1), "x", 12, 2, TextWeight.Bold, Rgba.Blue, TextAlignment.Center)),
            new PixelEditKind.Brush([new(0, 0), new(4, 4)], 3, Rgba.Green),
        ];
        // Pixel edits are attached with a with-expression, each under a new id.
        return document with { PixelEdits = [.. edits.Select(e => new PixelEdit(Guid.NewGuid(), e))] };
    }

    [Fact]
    public void AnEditLeavesTheEarlierSnapshotAndEqualDocumentsCompareEqual()
    {
        var before = new AnnotationDocument(100, 100);
        var mark = Mark(new Shape.Freehand([new(0, 0), new(1, 1)]));
        var after = before.Add(mark);
        Assert.Empty(before.Annotations);
        Assert.False(before.IsEdited);
        // A Freehand built anew with equal points gives an equal document, so equality compares
        // the points and not the list instances.
        Assert.Equal(after, new AnnotationDocument(100, 100).Add(mark with { Shape = new Shape.Freehand([new(0, 0), new(1, 1)]) }));
        // The moved copy keeps the mark's id, so Replace swaps it in and Remove by that id empties
        // the document.
        var moved = after.Replace(Hit.Translated(mark, 5, 0));
        Assert.NotEqual(after, moved);
        Assert.Empty(moved.Remove([mark.Id]).Annotations);
    }

    [Fact]
    public void DocumentAndShotRoundTripWithEveryKind()
    {
        var document = Everything();
        Assert.Equal(document, DocumentJson.Read(DocumentJson.Write(document)));
        // A document written by this build does not count as coming from a newer app.
        Assert.False(DocumentJson.IsFromNewerApp(DocumentJson.Write(document)));

        var project = ShotProject.Create([9, 8, 7], 2, document);
        var back = DocumentJson.ReadShot(DocumentJson.WriteShot(project));
        Assert.Equal((project.Version, project.Scale, project.Document), (back.Version, back.Scale, back.Document));
        Assert.Equal(project.Image, back.Image);
        // ShotProject.Create stamps version 2 even on an empty project.
        Assert.Equal(2, ShotProject.Create([], 1, new AnnotationDocument(1, 1)).Version);
    }

    [Fact]
    public void UnknownMarksAreSkippedAndCountedAndBadDataIsAFormatError()
    {
        var json = Encoding.UTF8.GetString(DocumentJson.Write(new AnnotationDocument(10, 10).Add(Mark(new Shape.Counter(new(1, 1), 1)))));
        // A mark of unknown kind is put before the real one and the format version raised from 1
        // to 7, as a file from a newer app would be.
        var newer = json.Replace("\"annotations\":[", "\"annotations\":[{\"id\":\"" + Guid.NewGuid() + "\",\"shape\":{\"kind\":\"hologram\"}},")
            .Replace("\"version\":1", "\"version\":7");
        var data = Encoding.UTF8.GetBytes(newer);
        Assert.Single(DocumentJson.Read(data).Annotations);
        Assert.Equal(1, DocumentJson.UnreadableMarks(data));
        Assert.True(DocumentJson.IsFromNewerApp(data));
        // A top-level array, a non-numeric imageW and a shot without its fields all fail with
        // FormatException.
        Assert.Throws<FormatException>(() => DocumentJson.Read("[1,2]"u8.ToArray()));
        Assert.Throws<FormatException>(() => DocumentJson.Read("{\"imageW\":\"wide\"}"u8.ToArray()));
        Assert.Throws<FormatException>(() => DocumentJson.ReadShot("{\"version\":4}"u8.ToArray()));
    }
}
