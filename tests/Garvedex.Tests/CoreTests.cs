/*
 * Unit tests for the core library: capture history and export naming, settings and hotkey text,
 * window placement, annotation geometry and handles, pencil and smoothing paths, text plates, OCR
 * line joining, file-name templates, smart titles and audio alignment. Tests that touch disk work
 * in a fresh folder from Temp, so they share no files.
 */
using Garvedex.Core;

namespace Garvedex.Tests;

public class HistoryTests
{
    /// <summary>
    /// Every record built here has the same metadata, so two of them differ only by Id and capture
    /// date.
    /// </summary>
    static CaptureRecord Record(DateTimeOffset date) => new(Guid.NewGuid(), date, "area", 10, 5, 2)
        { AppName = "Notepad", WindowTitle = "notes.txt", Title = "Meeting", Duration = 1.5 };

    [Fact]
    public void SavesListsModifiesAndExpires()
    {
        // A fresh folder keeps the listing limited to the two records saved in this test.
        var store = new HistoryStore(Temp.Folder());
        var old = Record(DateTimeOffset.Now.AddDays(-40));
        var fresh = Record(DateTimeOffset.Now);
        var path = store.SaveNew([1, 2, 3], fresh);
        // The old record is saved second, so the expiry below must choose it by date and not by
        // the order of saving.
        store.SaveNew([4], old);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path));
        Assert.Equal(2, store.List().Count);

        // Modify rewrites the stored record through a with-expression, and reading it back by path
        // shows the change was persisted.
        store.Modify(path, r => r with { SavedFile = "C:/x.png" });
        Assert.Equal("C:/x.png", store.Record(path)!.SavedFile);
        // With a 30-day cutoff only the record dated 40 days back is outside it, so exactly one is
        // removed and the fresh one remains.
        Assert.Equal(1, store.RemoveOlderThan(DateTimeOffset.Now.AddDays(-30)));
        Assert.Equal(fresh.Id, Assert.Single(store.List()).Id);
    }

    [Fact]
    public void ATakenExportNameGetsAUniqueOne()
    {
        var folder = Temp.Folder();
        var first = HistoryStore.ExportUnique(folder, "Shot", "@2x", "png", p => File.WriteAllText(p, "a"));
        var second = HistoryStore.ExportUnique(folder, "Shot", "@2x", "png", p => File.WriteAllText(p, "b"));
        // The counter goes before the suffix, so the clash gives Shot (2)@2x.png and not Shot@2x
        // (2).png.
        Assert.Equal(["Shot (2)@2x.png", "Shot@2x.png"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        // The second write went to the new file, so the first file still holds its own content.
        Assert.Equal("b", File.ReadAllText(second));
        // Renaming to the name a file already has leaves it there.
        Assert.Equal(first, HistoryStore.Rename(first, "Shot", "@2x", "png"));
    }

    [Fact]
    public void ACaptureRecordRoundTrips()
    {
        // A fixed date with milliseconds and a zero offset checks that the timestamp survives the
        // round trip exactly.
        var record = Record(new DateTimeOffset(2026, 3, 4, 5, 6, 7, 8, TimeSpan.Zero));
        Assert.Equal(record, CaptureRecord.Read(record.Write()));
        // JSON with an unparsable id and no other fields must come out as FormatException.
        Assert.Throws<FormatException>(() => CaptureRecord.Read("{\"id\":\"x\"}"u8.ToArray()));
    }
}

public class SettingsTests
{
    [Fact]
    public void LoadsSavesAndSetsAsideAFileWithAnUnknownName()
    {
        // The file does not exist yet, so Load returns defaults, with QuickAccess as the
        // after-capture action.
        var path = Path.Combine(Temp.Folder(), "settings.json");
        Assert.Equal(AfterCapture.QuickAccess, Settings.Load(path).AfterCapture);
        new Settings { AfterCapture = AfterCapture.OpenEditor, Hotkeys = { ["area"] = "Ctrl+Shift+4" } }.Save(path);
        var loaded = Settings.Load(path);
        Assert.Equal(AfterCapture.OpenEditor, loaded.AfterCapture);
        Assert.Equal("Ctrl+Shift+4", loaded.Hotkeys["area"]);

        // Replacing the stored enum name with one Settings does not know makes the file
        // unreadable; Load falls back to defaults and moves the file aside under a
        // settings-unreadable-*.json name.
        File.WriteAllText(path, File.ReadAllText(path).Replace("OpenEditor", "Overlay"));
        Assert.Equal(AfterCapture.QuickAccess, Settings.Load(path).AfterCapture);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)!, "settings-unreadable-*.json"));
    }

    [Fact]
    public void HotkeyTextParsesAndFormats()
    {
        // The digit 5 becomes the key name D5, and Ctrl and Shift fill the first two flags.
        Assert.Equal(new HotkeyCombo(true, true, false, false, "D5"), HotkeyText.Parse("Ctrl+Shift+5"));
        // A trailing plus with no key is not a combination.
        Assert.Null(HotkeyText.Parse("Ctrl+"));
        Assert.Equal("Ctrl+Alt+5", HotkeyText.Format(true, false, true, false, "D5"));
        Assert.Equal("F5", HotkeyText.Format(false, false, false, false, "F5"));
        // A letter with no modifier is refused, while a function key alone such as F5 is accepted.
        Assert.Null(HotkeyText.Format(false, false, false, false, "B"));
    }

    [Fact]
    public void WindowsArePlacedInPhysicalPixels()
    {
        var work = new Box(0, 0, 1920, 1040);
        // The expected values read as a 200 by 100 card with a 16 margin and a 10 gap at scale 1
        // in slot 2, placed from the bottom right: x = 1920 - (200 + 16), y = 1040 - (100 + 16) -
        // 2 × (100 + 10).
        Assert.Equal((1920 - 216.0, 1040 - 116.0 - 2 * 110), WindowPlacement.Card(work, false, 200, 100, 16, 10, 1, 2));
        // On the left side at scale 2 in slot 0, the margin and the card size double: x = 16 × 2
        // and y = 1040 - 116 × 2.
        Assert.Equal((16.0 * 2, 1040 - 116.0 * 2), WindowPlacement.Card(work, true, 200, 100, 16, 10, 2, 0));
        // Centring a 200 by 50 window at scale 2: (1920 - 400) / 2 = 760 and (1040 - 100) / 2 =
        // 470.
        Assert.Equal((760.0, 470.0), WindowPlacement.Center(work, 200, 50, 2));
    }
}

public class GeometryTests
{
    /// <summary>
    /// Marks here are red with stroke width 4 unless another width is given.
    /// </summary>
    static Annotation Mark(Shape shape, double w = 4) => new(Guid.NewGuid(), shape, Rgba.Red, w);

    [Fact]
    public void HitTestsFollowEachShape()
    {
        var outline = Mark(new Shape.Rectangle(new Box(0, 0, 100, 50), false));
        // For an unfilled rectangle, a point 1 from the top edge hits within tolerance 2 while its
        // centre misses; the filled rectangle counts its centre as a hit.
        Assert.True(Hit.Test(outline, new(50, 1), 2));
        Assert.False(Hit.Test(outline, new(50, 25), 2));
        Assert.True(Hit.Test(Mark(new Shape.Rectangle(new Box(0, 0, 100, 50), true)), new(50, 25), 2));
        // With control point (50, 50) the quadratic curve's midpoint is 0.25 × 0 + 0.5 × 50 + 0.25
        // × 0 = 25 high, so (50, 25) hits and the straight chord at (50, 0) misses.
        var curved = Mark(new Shape.Arrow(new(0, 0), new(100, 0), new Pt(50, 50)));
        Assert.True(Hit.Test(curved, new(50, 25), 1));
        Assert.False(Hit.Test(curved, new(50, 0), 1));
        var counter = Mark(new Shape.Counter(new(10, 10), 1));
        // Topmost searches the document at (10, 10), the counter's own centre, and returns that
        // counter.
        var document = new AnnotationDocument(100, 100).Add(counter).Add(outline);
        Assert.Same(counter, Hit.Topmost(document, new(10, 10), 2));
    }

    [Fact]
    public void HandlesDragShapesTheMagnifierBySourceAndMovedRedactionsKeepTheirMode()
    {
        var magnifier = Mark(new Shape.Magnifier(new Box(0, 0, 20, 20), new Box(100, 100, 60, 60)));
        // A magnifier's handles include the corners of its source box, such as TopLeft at (0, 0),
        // and the edges of its enlarged box, such as Right at (160, 130), the middle of the right
        // side of the 100, 100, 60, 60 box.
        var handles = Handles.For(magnifier);
        Assert.Contains((Handle.TopLeft, new Pt(0, 0)), handles);
        Assert.Contains((Handle.Right, new Pt(160, 130)), handles);
        // Dragging BottomRight to (30, 25) must give Box.Around((10, 10), 20), which is built
        // around (10, 10), the centre of the original source.
        var grown = (Shape.Magnifier)Handles.Apply(Handle.BottomRight, new(30, 25), magnifier, false).Shape;
        Assert.Equal(Box.Around(new(10, 10), 20), grown.Source);

        var redact = Mark(new Shape.Redact(new Box(0, 0, 10, 10), RedactMode.Blackout));
        // Moving a redaction shifts only its box by (5, 5) and keeps the Blackout mode.
        Assert.Equal(new Shape.Redact(new Box(5, 5, 10, 10), RedactMode.Blackout), Hit.Translated(redact, 5, 5).Shape);
        // Dragging Right to x = 20 widens the box to 20 and ignores the point's y.
        Assert.Equal(new Box(0, 0, 20, 10), ((Shape.Redact)Handles.Apply(Handle.Right, new(20, 3), redact, false).Shape).Rect);
        // With the last flag set, BottomRight dragged to (30, 12) gives a 30 by 30 box: the drag
        // is held square on the larger side.
        Assert.Equal(new Box(0, 0, 30, 30), ((Shape.Redact)Handles.Apply(Handle.BottomRight, new(30, 12), redact, true).Shape).Rect);

        var arrow = Mark(new Shape.Arrow(new(0, 0), new(100, 0), null));
        // Dragging the Control handle of a straight arrow to (50, 20) sets a control point that
        // puts the curve's midpoint, at t = 0.5, on the dragged point.
        var bent = (Shape.Arrow)Handles.Apply(Handle.Control, new(50, 20), arrow, false).Shape;
        Assert.Equal(new Pt(50, 20), ShapePaths.CurvePoint(bent.From, bent.To, bent.Control, 0.5));
        // With the flag set, an end dragged to (100, 8) snaps so the arrow stays horizontal,
        // checked to 6 decimal places.
        var snapped = (Shape.Arrow)Handles.Apply(Handle.End, new(100, 8), arrow, true).Shape;
        Assert.Equal(0, snapped.To.Y, 6);
    }

    [Fact]
    public void PencilPathsAreStableForOneIdAndDifferForAnother()
    {
        // Pencil style is what gives a line a hand-drawn path; with Solid, Path returns null.
        var line = new Annotation(Guid.NewGuid(), new Shape.Line(new(0, 0), new(200, 40)), Rgba.Red, 3) { LineStyle = LineStyle.Pencil };
        var again = InkStrokes.Path(line)!;
        Assert.NotEmpty(again);
        // Two calls for the same annotation give the same points and a new Id gives different
        // ones, so the variation depends on the Id alone.
        Assert.Equal(again.SelectMany(p => p), InkStrokes.Path(line)!.SelectMany(p => p));
        Assert.NotEqual(again.SelectMany(p => p), InkStrokes.Path(line with { Id = Guid.NewGuid() })!.SelectMany(p => p));
        Assert.Null(InkStrokes.Path(line with { LineStyle = LineStyle.Solid }));
    }

    [Fact]
    public void SmoothingKeepsTheEndsAndCutsCorners()
    {
        Pt[] zigzag = [new(0, 0), new(10, 10), new(20, 0), new(30, 10), new(40, 0)];
        // With smoothing None the points come back unchanged.
        Assert.Equal(zigzag, PathSmoothing.Flatten(zigzag, StrokeSmoothing.None, 2));
        var smooth = PathSmoothing.Flatten(zigzag, StrokeSmoothing.Strong, 2);
        // Strong smoothing keeps the first and last points but pulls every peak below y = 10.
        Assert.Equal((zigzag[0], zigzag[^1]), (smooth[0], smooth[^1]));
        Assert.True(smooth.Max(p => p.Y) < 10);
    }

    [Fact]
    public void PlatesAreTheStylesThatTextLayoutPads()
    {
        // For each TextStyle, a horizontal padding above 8 percent of a size-20 font must agree
        // with HasPlate.
        foreach (var style in Enum.GetValues<TextStyle>())
            Assert.Equal(TextLayout.Padding(20, style).X > 20 * 0.08, style.HasPlate());
        // Background is a plated style, and the pointer aims at (300, 10), far to the label's
        // right.
        var plated = new Annotation(Guid.NewGuid(), new Shape.Text(new(0, 0), "Label", 20, TextStyle.Background), Rgba.Red, 2)
            { Pointer = new Pointer(new(300, 10)) };
        // The pointer line must start left of the text box's right edge, inside the plate.
        var (from, _) = LabelPointer.Line(plated)!.Value;
        Assert.True(from.X < Hit.TextBox((Shape.Text)plated.Shape).Right);
    }

    [Fact]
    public void OcrLinesAreJoinedByRows()
    {
        // The first two lines share a row, with tops 0 and 2, but are listed right to left; Next
        // sits far below the rest.
        RecognizedLine[] lines = [new("world", new Box(60, 0, 50, 20)), new("Hello", new Box(0, 2, 50, 20)),
            new("a hyph-", new Box(0, 24, 80, 20)), new("enated word", new Box(0, 46, 80, 20)), new("Next", new Box(0, 120, 40, 20))];
        // Without line breaks, rows join in reading order, a trailing hyphen joins the next row
        // into one word, and the large vertical gap before Next still starts a new line.
        Assert.Equal("Hello world a hyphenated word\nNext", TextAssembly.Join(lines, keepLineBreaks: false));
        // With line breaks kept, each row stays on its own line and the hyphen stays.
        Assert.Equal("Hello world\na hyph-\nenated word\nNext", TextAssembly.Join(lines, keepLineBreaks: true));
    }
}

public class NamingTests
{
    /// <summary>
    /// UTC is passed as the time zone, so the date and time tokens render the fixed instant
    /// unchanged.
    /// </summary>
    static readonly FileNameTemplate.Context Sample = new(new DateTimeOffset(2026, 5, 1, 14, 3, 9, TimeSpan.Zero),
        TimeZoneInfo.Utc, "Notepad", "notes.txt - Notepad", "Quarterly: plan?", 7);

    [Fact]
    public void FileNamesComeFromTheTemplate()
    {
        // The colon and question mark are dropped from the title, and the time uses dots as
        // separators.
        Assert.Equal("Quarterly plan 2026-05-01 at 14.03.09", FileNameTemplate.Render("{title} {date} at {time}", Sample));
        Assert.Equal("Notepad 7", FileNameTemplate.Render("{app} {counter}", Sample));
        // Token text inside a value is the value's own, not filled in.
        Assert.Equal("notes {counter} {date}.txt - Notepad", FileNameTemplate.Render("{window}", Sample with { Window = "notes {counter} {date}.txt - Notepad", Counter = 42 }));
        // A missing title drops its token and the extra space it leaves, and tokens match
        // regardless of case.
        Assert.Equal("Shot 2026-05-01", FileNameTemplate.Render("Shot {title} {DATE}", Sample with { Title = null }));
        // When nothing remains once the missing title and trailing dots are dropped, the name is
        // Screenshot.
        Assert.Equal("Screenshot", FileNameTemplate.Render("{title}...", Sample with { Title = null }));
        // {Title} is recognised in any case.
        Assert.True(FileNameTemplate.NamesByContent("{Title} x"));
        Assert.False(FileNameTemplate.UsesCounter("{title} {date}"));
        // The callback reports a.png and a (2).png as taken, so the first free name is a (3).png.
        Assert.Equal("a (3).png", FileNameTemplate.UniqueFileName("a", "", "png", n => n is "a.png" or "a (2).png"));
    }

    [Fact]
    public void TitlesFallBackFromTextToWindowToApp()
    {
        // The first line, made only of digits, is passed over in favour of the next line of text.
        Assert.Equal("Quarterly revenue by region", SmartTitle.Fallback("Excel", "Book1", "12\nQuarterly revenue by region\nmore"));
        // Text made only of numbers gives no title, so the window title is used as it stands.
        Assert.Equal("Book1 - Excel", SmartTitle.Fallback("Excel", "Book1 - Excel", "42 7"));
        // Without a window title the app name is used; with nothing given the result is null.
        Assert.Equal("Excel", SmartTitle.Fallback("Excel", null, ""));
        Assert.Null(SmartTitle.Fallback(null, null, ""));
        // A model reply is cut to its first non-empty line, with the quotes and the .png extension
        // removed.
        Assert.Equal("Invoice from ACME", SmartTitle.FromModel("\n\"Invoice from ACME.png\"\nBecause..."));
        // Empty quotes give no title.
        Assert.Null(SmartTitle.FromModel("  \"\" "));
        // The request text labels the window title as Window.
        Assert.Contains("Window: Book1", SmartTitle.Request("Excel", "Book1", "text"));
    }
}

public class AudioAlignmentTests
{
    static TimeSpan Ms(double ms) => TimeSpan.FromMilliseconds(ms);

    /// <summary>
    /// In each case the buffered end is the third value plus the first and is compared with the
    /// second: 1300 against 1300 is in step, 1100 against 1300 pads 200, 1300 against 1100 drops
    /// the chunk, and 1300 against 1310 is within tolerance.
    /// </summary>
    [Fact]
    public void SoundIsPaddedDroppedOrLeftToKeepStepWithTheClock()
    {
        // In step: the chunk begins where the buffered sound ends.
        Assert.Equal((TimeSpan.Zero, false), AudioAlignment.Decide(Ms(300), Ms(1300), Ms(1000)));
        // A source that fell silent: the gap is filled with silence.
        Assert.Equal((Ms(200), false), AudioAlignment.Decide(Ms(100), Ms(1300), Ms(1000)));
        // A late chunk that would push everything after it late is dropped.
        Assert.True(AudioAlignment.Decide(Ms(300), Ms(1100), Ms(1000)).drop);
        // A few milliseconds of drift either way are left alone.
        Assert.Equal((TimeSpan.Zero, false), AudioAlignment.Decide(Ms(300), Ms(1310), Ms(1000)));
    }
}
