/*
 * Holds the editing state for one capture: the base bitmap, the current annotation document, the
 * active tool and mode, the selections, and the undo and redo history. Edits build a new document
 * with record `with` copies and pass it to Commit, which swaps it in, records the prior document
 * for undo, and raises StateChanged and Redraw. Preview swaps the document without recording it,
 * so in-progress changes can be shown. Undo and Redo move whole documents between two stacks and
 * drop selections that no longer exist. Picture-mode helpers compute pixel-edit bounds, move edits
 * and sample colours from the rendered picture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvedex.Core;
using TextAlignment = Garvedex.Core.TextAlignment;
using System.Windows.Media.Imaging;

namespace Garvedex;

public sealed class EditorSession
{
    /// <summary>
    /// Each entry pairs a whole earlier document with the name of the action that replaced it, so
    /// undoing never has to reverse an individual change.
    /// </summary>
    private readonly Stack<(AnnotationDocument doc, string name)> _undo = new();
    private readonly Stack<(AnnotationDocument doc, string name)> _redo = new();

    public EditorSession(BitmapSource baseImage, double scale, AnnotationDocument document,
                         CaptureItem item, ToolStyles styles)
    {
        Base = baseImage;
        // Scale is kept at 1 or above, and the default picture text size grows with it; for
        // example, at scale 2 the text is 26.
        Scale = Math.Max(scale, 1);
        Document = document;
        Item = item;
        Styles = styles;
        Renderer = new DocumentRenderer();
        Selection = [];
        Tool = EditorTool.Arrow;
        EraserSize = 16;
        PictureTextStyle = new PixelText(new Pt(0, 0), "", 13 * Math.Max(scale, 1), Math.Max(scale, 1),
                                         TextWeight.Regular, Rgba.Black, TextAlignment.Left);
    }

    public BitmapSource Base { get; }
    public double Scale { get; }
    public AnnotationDocument Document { get; private set; }
    public CaptureItem Item { get; set; }
    public ToolStyles Styles { get; }
    public DocumentRenderer Renderer { get; }
    public HashSet<Guid> Selection { get; set; }
    public EditorTool Tool { get; private set; }
    public PictureTool PictureTool { get; private set; }
    public EditorMode Mode { get; private set; }
    public Box? PendingCrop { get; set; }
    public Guid? EditingTextId { get; set; }
    public Guid? TypingMarkId { get; set; }
    public Guid? SelectedEdit { get; set; }
    public Box? PictureSelection { get; set; }
    public double EraserSize { get; set; }
    public PixelText PictureTextStyle { get; set; }

    public event Action? Redraw;
    public event Action? StateChanged;

    public void RedrawNeeded() => Redraw?.Invoke();
    public void NotifyState() => StateChanged?.Invoke();

    /// <summary>
    /// The Select tool has no style of its own, so it borrows the Arrow style.
    /// </summary>
    public ToolStyle Style => Styles.For(Tool == EditorTool.Select ? EditorTool.Arrow : Tool);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public bool IsEditingPicture => Mode == EditorMode.Picture;

    /// <summary>
    /// Picking the current tool again does nothing and raises no events. Leaving Crop drops the
    /// pending crop, entering Crop starts it at PictureRect, and any tool other than Select clears
    /// the selection.
    /// </summary>
    public void SetTool(EditorTool tool)
    {
        if (tool == Tool) return;
        if (Tool == EditorTool.Crop) PendingCrop = null;
        Tool = tool;
        if (tool == EditorTool.Crop) PendingCrop = Document.PictureRect;
        if (tool != EditorTool.Select) Selection = [];
        NotifyState();
        RedrawNeeded();
    }

    public void SetPictureTool(PictureTool tool) { PictureTool = tool; NotifyState(); }

    /// <summary>
    /// Switching mode clears every kind of selection and the pending crop, so no state from one
    /// mode carries into the other.
    /// </summary>
    public void SetMode(EditorMode mode)
    {
        Mode = mode;
        Selection = [];
        PictureSelection = null;
        SelectedEdit = null;
        PendingCrop = null;
        NotifyState();
        RedrawNeeded();
    }

    public void Preview(AnnotationDocument next)
    {
        Document = next;
        RedrawNeeded();
    }

    /// <summary>
    /// Pass from when Preview has already replaced Document during a drag; otherwise before would
    /// be the previewed document and undo would not return to the start. A result equal to before
    /// adds no undo entry and keeps the redo history.
    /// </summary>
    public void Commit(AnnotationDocument next, string name, AnnotationDocument? from = null)
    {
        var before = from ?? Document;
        Document = next;
        if (!before.Equals(next))
        {
            _undo.Push((before, name));
            _redo.Clear();
        }
        NotifyState();
        RedrawNeeded();
    }

    /// <summary>
    /// The current document goes onto the other stack under the same action name, so Undo and Redo
    /// can alternate without limit.
    /// </summary>
    public void Undo()
    {
        if (_undo.Count == 0) return;
        var (doc, name) = _undo.Pop();
        _redo.Push((Document, name));
        Restore(doc);
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var (doc, name) = _redo.Pop();
        _undo.Push((Document, name));
        Restore(doc);
    }

    private void Restore(AnnotationDocument doc)
    {
        Document = doc;
        // Drops selected ids that the restored document no longer contains, and clears
        // SelectedEdit if that edit is gone.
        Selection = Selection.Where(id => doc.Find(id) is not null).ToHashSet();
        if (SelectedEdit is { } edit && doc.PixelEdits.All(x => x.Id != edit))
        {
            SelectedEdit = null;
        }
        NotifyState();
        RedrawNeeded();
    }

    public void DeleteSelection()
    {
        if (Selection.Count == 0) return;
        var next = Document.Remove(Selection);
        // The selection is cleared before Commit, so listeners notified by Commit see it already
        // empty.
        Selection = [];
        Commit(next, L.T("Delete", "Удалить"));
    }

    public void Nudge(double dx, double dy)
    {
        if (Selection.Count == 0) return;
        var next = Document with
        {
            Annotations = Document.Annotations
                .Select(a => Selection.Contains(a.Id) ? Hit.Translated(a, dx, dy, true) : a)
                .ToList()
        };
        Commit(next, L.T("Move", "Переместить"));
    }

    /// <summary>
    /// Returns one more than the highest counter number, or 1 when there are no counters; counters
    /// numbered 1, 2 and 5 give 6.
    /// </summary>
    public int NextCounterNumber() =>
        Document.Annotations.Select(a => a.Shape).OfType<Shape.Counter>().Select(c => c.Number).DefaultIfEmpty(0).Max() + 1;

    public Annotation Styled(Shape shape, EditorTool? tool = null)
    {
        var effective = tool ?? Tool;
        var style = Styles.For(effective);
        // The line width is scaled and kept at 1 or above; for example, width 2 at scale 1.5 gives
        // 3, and width 0.5 at scale 1 gives 1.
        return new Annotation(Guid.NewGuid(), shape, style.Rgba, Math.Max(style.LineWidth * Scale, 1))
        {
            LineStyle = ToolStyles.HasPencil(effective) ? style.LineStyle : null,
            Smoothing = effective is EditorTool.Pencil or EditorTool.Highlighter ? style.Smoothing : null,
            Pointer = null,
        };
    }

    public double FontSize => Styles.For(EditorTool.Text).FontSize * Scale;

    public AnnotationDocument? Cropping(Box? rect)
    {
        // The rectangle is rounded to whole pixels and clipped to the full image. A result under 4
        // in either dimension is rejected, and a crop that covers the whole image is stored as no
        // crop.
        var c = rect?.Integral().Intersect(Document.FullRect);
        if (c is not { } crop || crop.W < 4 || crop.H < 4) return null;
        return Document with { Crop = crop == Document.FullRect ? null : crop };
    }

    public void ApplyCrop()
    {
        var next = Cropping(PendingCrop);
        PendingCrop = null;
        // Tool is set directly instead of through SetTool, so the selection is kept. When the crop
        // is rejected, the tool still changes and listeners are still notified.
        if (Tool == EditorTool.Crop) Tool = EditorTool.Select;
        if (next is not null) Commit(next, L.T("Crop", "Обрезать"));
        else { NotifyState(); RedrawNeeded(); }
    }

    public void CancelCrop()
    {
        PendingCrop = null;
        Tool = EditorTool.Select;
        NotifyState();
        RedrawNeeded();
    }

    public void ApplyToSelection(Func<Annotation, Annotation> change, string name)
    {
        if (Selection.Count == 0) return;
        var next = Document with
        {
            Annotations = Document.Annotations.Select(a => Selection.Contains(a.Id) ? change(a) : a).ToList()
        };
        Commit(next, name);
    }

    public PixelEdit? FindEdit(Guid id) => Document.PixelEdits.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// A brush is bounded by its points widened by half the stroke width through a negative inset;
    /// points spanning x 10 to 30 with width 4 give 8 to 32. Kinds not listed get an empty box.
    /// </summary>
    public static Box EditBounds(PixelEdit e) => e.Kind switch
    {
        PixelEditKind.Fill f => f.Rect,
        PixelEditKind.Piece p => new Box(p.Origin.X, p.Origin.Y, p.Source.W, p.Source.H),
        PixelEditKind.Image i => i.Rect,
        PixelEditKind.Text t => TextBounds(t.Value),
        PixelEditKind.Brush b => Bounds(b.Points).Inset(-b.Width / 2, -b.Width / 2),
        _ => default,
    };

    public static Box TextBounds(PixelText t)
    {
        var (w, h) = TextLayout.Measurer.Measure(t);
        return new Box(t.Origin.X, t.Origin.Y, w, h);
    }

    private static Box Bounds(IReadOnlyList<Pt> ps) => ps.Count == 0 ? default :
        new Box(ps.Min(p => p.X), ps.Min(p => p.Y),
                ps.Max(p => p.X) - ps.Min(p => p.X), ps.Max(p => p.Y) - ps.Min(p => p.Y));

    public static PixelEdit Moved(PixelEdit e, double dx, double dy)
    {
        PixelEditKind kind = e.Kind switch
        {
            PixelEditKind.Fill f => f with { Rect = f.Rect.Offset(dx, dy) },
            PixelEditKind.Piece p => p with { Origin = new Pt(p.Origin.X + dx, p.Origin.Y + dy) },
            PixelEditKind.Image i => i with { Rect = i.Rect.Offset(dx, dy) },
            PixelEditKind.Text t => new PixelEditKind.Text(t.Value with { Origin = new Pt(t.Value.Origin.X + dx, t.Value.Origin.Y + dy) }),
            PixelEditKind.Brush b => b with { Points = b.Points.Select(p => new Pt(p.X + dx, p.Y + dy)).ToList() },
            _ => e.Kind,
        };
        // The Id is kept, so ReplaceEdit can later swap the moved edit in for the original.
        return e with { Kind = kind };
    }

    /// <summary>
    /// Matches by Id. When no edit has that Id, the copy has the same edits as d.
    /// </summary>
    public AnnotationDocument ReplaceEdit(AnnotationDocument d, PixelEdit e) =>
        d with { PixelEdits = d.PixelEdits.Select(x => x.Id == e.Id ? e : x).ToList() };

    /// <summary>
    /// Finds the most frequent colour in a square of side 2r around p, with r at least 2, clamped
    /// at the image edges. The colour is taken from the picture rendered from the current document
    /// over Base. When the square holds no pixels, the result is white.
    /// </summary>
    public Rgba SampleBackground(Pt p, double radius)
    {
        var bg = Renderer.Picture(Document, Base);
        int w = bg.PixelWidth, h = bg.PixelHeight;
        int r = Math.Max((int)radius, 2);
        int x = Math.Clamp((int)p.X - r, 0, w - 1), y = Math.Clamp((int)p.Y - r, 0, h - 1);
        int cw = Math.Min(r * 2, w - x), ch = Math.Min(r * 2, h - y);
        if (cw <= 0 || ch <= 0) return Rgba.White;
        var frame = Images.ToFrame(Images.FromRect(bg, new System.Windows.Int32Rect(x, y, cw, ch)));
        var counts = new Dictionary<int, int>();
        for (int i = 0; i < frame.Bgra.Length; i += 4)
        {
            // Packs the B, G and R bytes into one key with blue highest and ignores alpha; bytes B
            // 10, G 20, R 30 give 0x0A141E, which unpacks as red 30/255, green 20/255, blue
            // 10/255.
            int v = (frame.Bgra[i] << 16) | (frame.Bgra[i + 1] << 8) | frame.Bgra[i + 2];
            counts[v] = counts.GetValueOrDefault(v) + 1;
        }
        int best = counts.MaxBy(kv => kv.Value).Key;
        return new Rgba(((best >> 0) & 0xFF) / 255.0, ((best >> 8) & 0xFF) / 255.0, ((best >> 16) & 0xFF) / 255.0, 1);
    }

    public Rgba? ColorAt(Pt p)
    {
        var bg = Renderer.Picture(Document, Base);
        int x = (int)p.X, y = (int)p.Y;
        // Points outside the rendered picture have no colour.
        if (x < 0 || y < 0 || x >= bg.PixelWidth || y >= bg.PixelHeight) return null;
        var frame = Images.ToFrame(Images.FromRect(bg, new System.Windows.Int32Rect(x, y, 1, 1)));
        // Frame bytes are stored as BGRA, so red is read from index 2.
        return new Rgba(frame.Bgra[2] / 255.0, frame.Bgra[1] / 255.0, frame.Bgra[0] / 255.0, 1);
    }

    public void EraseSelection()
    {
        if (PictureSelection is not { } s) return;
        // Samples a square that reaches as far as the larger side of the selection around its
        // centre, then covers the selection with a solid fill of that colour.
        var fill = SampleBackground(new Pt(s.MidX, s.MidY), Math.Max(s.W, s.H));
        var next = Document with
        {
            PixelEdits = [.. Document.PixelEdits, new PixelEdit(Guid.NewGuid(), new PixelEditKind.Fill(s, fill))]
        };
        PictureSelection = null;
        Commit(next, L.T("Erase", "Стереть"));
    }
}
