using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Garvedex.Core;

namespace Garvedex;

/// <summary>The editor's drawing surface: renders the picture, the marks and the selection, and turns mouse
/// input into annotation and picture edits.</summary>
public sealed partial class EditorCanvas : FrameworkElement
{
    readonly VisualCollection _visuals;
    readonly EditorSession _session;

    public EditorCanvas(EditorSession session)
    {
        _session = session;
        // Field initializers run before this body, so the three visuals already exist. Their order
        // here is their stacking order: picture at the bottom, marks next, overlay on top.
        _visuals = new VisualCollection(this) { _picture, _marks, _overlay };
        Focusable = true;
        FocusVisualStyle = null;
        // `ClipToBounds` stays on only while the canvas is still; `Render` frees it while a gesture runs, so a
        // stroke or a move that carries past the edge stays visible.
        ClipToBounds = true;
        // The picture is scaled by the zoom, so it is resampled in high quality.
        RenderOptions.SetBitmapScalingMode(_picture, BitmapScalingMode.HighQuality);
        session.Redraw += Render;
        Render();
    }

    // The picture visual carries no effect; the marks carry the shadow.
    readonly DrawingVisual _picture = new();
    readonly DrawingVisual _marks = new() { Effect = DocumentRenderer.MarkShadow() };
    readonly DrawingVisual _overlay = new();
    public System.Windows.Controls.Canvas TextLayer { get; } = new();
    // The pointer gesture in progress, one of the shapes of `Gesture`.
    Gesture _gesture = new Gesture.None();
    double _zoom = 1;
    Box? _heldCanvas;
    Guid? _typeOnRelease, _typeAfterMove;
    System.Windows.Controls.TextBox? _textBox;
    /// <summary>
    /// Set by BeginText or BeginPixelText and run once by FinishText.
    /// </summary>
    Action? _finishTyping;

    protected override int VisualChildrenCount => _visuals.Count;
    protected override Visual GetVisualChild(int index) => _visuals[index];

    /// <summary>The drawing's scale on the screen; the viewport sets it so the drawing always fits.</summary>
    public double Zoom { get => _zoom; set { _zoom = Math.Clamp(value, 0.05, 16); InvalidateMeasure(); Render(); } }

    // True while a mouse gesture is in flight.
    public bool IsGesturing => _gesture is not Gesture.None;

    /// <summary>A ratio the crop may not leave.</summary>
    public double? CropRatio { get; set; }

    // A colour sampled off the screenshot.
    public event Action<Rgba>? ColorPicked;

    Box CanvasBox
    {
        // Reading this property also updates the held box: it is taken on the first read during a
        // gesture and dropped on the first read once the gesture is over.
        get
        {
            // While a crop is pending the whole document is shown; otherwise the document's canvas with its margin.
            var canvasBox = _session.Tool == EditorTool.Crop && _session.PendingCrop is not null
                ? _session.Document.FullRect
                : DocumentRenderer.Canvas(_session.Document, 24);
            // Hold the layout box while a gesture is in flight, so the coordinates do not shift under the pointer
            // until release.
            if (_gesture is Gesture.None) _heldCanvas = null;
            else _heldCanvas ??= canvasBox;
            return _heldCanvas ?? canvasBox;
        }
    }

    protected override Size MeasureOverride(Size available)
    {
        var canvasBox = CanvasBox;
        TextLayer.Width = canvasBox.W * _zoom;
        TextLayer.Height = canvasBox.H * _zoom;
        return new Size(canvasBox.W * _zoom, canvasBox.H * _zoom);
    }

    /// <summary>
    /// Inverse of `View`. At zoom 2 with the box at X 10, view X 100 gives pixel 60, and `View`
    /// turns 60 back into 100.
    /// </summary>
    Pt Pixel(Point view)
    {
        var canvasBox = CanvasBox;
        return new Pt(view.X / _zoom + canvasBox.X, view.Y / _zoom + canvasBox.Y);
    }

    Point View(Pt p)
    {
        var canvasBox = CanvasBox;
        return new Point((p.X - canvasBox.X) * _zoom, (p.Y - canvasBox.Y) * _zoom);
    }

    /// <summary>The display pixel an on-screen distance in WPF units covers; the view can zoom past the
    /// drawing so a unit is not always a pixel.</summary>
    double Units(double viewDistance) => viewDistance / _zoom;

    /// <summary>The picture text being edited, hidden while its field is open.</summary>
    ISet<Guid>? Hidden => _session.EditingTextId is { } id ? new HashSet<Guid> { id } : null;

    public void Render()
    {
        var box = CanvasBox;
        // Free the clip while a gesture is running and re-clip when it ends.
        ClipToBounds = _gesture is Gesture.None;
        var previewDocument = _session.Document;
        // While cropping, the preview shows the whole uncropped picture; the shade marks what the crop keeps.
        if (_session.Tool == EditorTool.Crop && _session.PendingCrop is not null)
            previewDocument = previewDocument with { Crop = null };
        // The document space's layout origin and scale.
        var documentSpace = new MatrixTransform(_zoom, 0, 0, _zoom, -box.X * _zoom, -box.Y * _zoom);
        documentSpace.Freeze();
        using (var dc = _picture.RenderOpen())
        {
            dc.PushTransform(documentSpace);                                         // pixel coordinates
            // The text being edited is left out of both the picture and the marks, so only its
            // field shows it.
            _session.Renderer.DrawPicture(dc, previewDocument, _session.Base, Hidden);
            dc.Pop();
        }
        using (var dc = _marks.RenderOpen())
        {
            dc.PushTransform(documentSpace);
            _session.Renderer.DrawMarks(dc, previewDocument, _session.Base, Hidden, noLetters: _session.TypingMarkId);
            dc.Pop();
        }
        using (var dc = _overlay.RenderOpen())
        {
            dc.PushTransform(documentSpace);
            DrawSelection(dc);
            DrawCrop(dc, box);
            DrawPictureSelection(dc);
            dc.Pop();
        }
        // The canvas box can change with the document or the crop, so the size is measured again
        // after every redraw.
        InvalidateMeasure();
    }

    void DrawSelection(DrawingContext dc)
    {
        // Handles on every selected annotation, and a dashed band around the marks that have no handle outline.
        var unit = 1 / _zoom;
        var handleRadius = CanvasMetrics.HandleRadius * unit;
        var ring = Wpf.Pen(Rgba.White, 1.5 * unit);
        var accent = Wpf.Brush(new Rgba(0.0, 0.47, 0.83, 1));
        foreach (var id in _session.Selection)
        {
            var a = _session.Document.Find(id);
            if (a is null) continue;
            var shape = a.Shape;
            if (shape is Shape.Text or Shape.Counter or Shape.Freehand or Shape.Highlighter)
            {
                var outline = Hit.LabelBounds(a).Inset(-3 * unit, -3 * unit);
                var ants = new Pen(accent, unit) { DashStyle = new DashStyle(new[] { 4.0, 3 }, 0) };
                dc.DrawRectangle(null, ants, Wpf.R(outline));
            }
            foreach (var (_, p) in Handles.For(a))
                dc.DrawEllipse(accent, ring, Wpf.P(p), handleRadius, handleRadius);
        }
    }

    void DrawCrop(DrawingContext dc, Box box)
    {
        if (_session.PendingCrop is not { } r) return;
        var unit = 1 / _zoom;
        // The part the crop throws away, shaded.
        dc.DrawGeometry(Wpf.Brush(new Rgba(0, 0, 0, CanvasMetrics.CropDim)), null,
            new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(Wpf.R(box)), new RectangleGeometry(Wpf.R(r))));
        var thirds = Wpf.Pen(new Rgba(1, 1, 1, CanvasMetrics.CropGrid), unit);
        for (var i = 1; i <= 2; i++)
        {
            // The rule-of-thirds lines. A crop at X 100 that is 300 wide gets lines at 200 and
            // 300.
            var x = r.X + r.W * i / 3;
            var y = r.Y + r.H * i / 3;
            dc.DrawLine(thirds, new Point(x, r.Y), new Point(x, r.Bottom));
            dc.DrawLine(thirds, new Point(r.X, y), new Point(r.Right, y));
        }
        dc.DrawRectangle(null, Wpf.Pen(Rgba.White, 1.5 * unit), Wpf.R(r));
        var thickness = CanvasMetrics.GripThickness * unit;
        // Corner ticks are at most 22 units long and never longer than a third of the shorter
        // side, so they cannot meet on a small crop. At zoom 1 a 30 × 90 crop gets ticks of 10.
        var length = Math.Min(CanvasMetrics.GripArm * unit, Math.Min(r.W, r.H) / 3);
        var corner = Wpf.Pen(Rgba.White, thickness, round: true);
        // Each tuple is a corner with the signs that point its ticks inward.
        foreach (var (x, y, dx, dy) in new[] { (r.X, r.Y, 1, 1), (r.Right, r.Y, -1, 1), (r.Right, r.Bottom, -1, -1), (r.X, r.Bottom, 1, -1) })
        {
            dc.DrawLine(corner, new Point(x, y), new Point(x + dx * length, y));
            dc.DrawLine(corner, new Point(x, y), new Point(x, y + dy * length));
        }
    }

    void DrawPictureSelection(DrawingContext dc)
    {
        // The picture selection as a white rule under a black dashed one.
        if (!(_session.IsEditingPicture && _session.PictureSelection is { } selection && _session.EditingTextId is null)) return;
        var unit = 1 / _zoom;
        // The white rule under the black dashes keeps the outline visible on both light and dark
        // pixels.
        dc.DrawRectangle(null, Wpf.Pen(Rgba.White, unit, round: true), Wpf.R(selection));
        dc.DrawRectangle(null, new Pen(Brushes.Black, unit) { DashStyle = new DashStyle(new[] { 4.0, 4 }, 0) }, Wpf.R(selection));
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        // With a text field open the focus stays on it, so the press below still sees the typing;
        // FinishText focuses the canvas itself.
        if (_textBox is null) Focus();
        var p = Pixel(e.GetPosition(this));
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // Capture keeps the moves and the release coming even when they leave the canvas. Every
        // branch that starts no gesture releases the capture itself.
        CaptureMouse();
        if (_session.IsEditingPicture) PictureDown(p, alt);
        else AnnotateDown(p, e.ClickCount, shift, alt);
        e.Handled = true;
    }

    void AnnotateDown(Pt p, int clicks, bool shift, bool alt)
    {
        var session = _session;
        // Typing requests from an earlier press must not carry over to this one.
        _typeOnRelease = _typeAfterMove = null;
        // Off any selected handle, the edge band of a text mark is grabbed first.
        if (SelectedHandle(p) is null && TextEdge(p) is { } edgeTop)
        {
            GrabTextEdge(edgeTop, p);
            return;
        }
        var typing = _textBox is not null;
        if (typing)
        {
            FinishText();
            if (SelectedHandle(p) is { } afterCommit)
            {
                // The resize starts from the document as it stands after the commit.
                _gesture = new Gesture.Resizing(afterCommit.Id, afterCommit.Handle, session.Document);
                return;
            }
            // A click off every mark only commits the typing.
            if (Hit.Topmost(session.Document, p, Units(CanvasMetrics.HitTolerance)) is null)
            {
                ReleaseMouseCapture();
                return;
            }
        }
        if (session.Tool == EditorTool.Crop)
        {
            // Under the crop tool every press goes to the crop, and no mark is grabbed.
            _gesture = new Gesture.Crop(CropGesture.Begin(p, session.PendingCrop, Units(CanvasMetrics.HandleTolerance)));
            return;
        }
        if (SelectedHandle(p) is { } selectedHandle)
        {
            _gesture = new Gesture.Resizing(selectedHandle.Id, selectedHandle.Handle, session.Document);
            return;
        }
        var onMark = Hit.Topmost(session.Document, p, Units(CanvasMetrics.HitTolerance));
        // A mark that the current tool may not grab counts as empty space, so the press falls
        // through to drawing.
        var annotation = onMark is not null && CanGrab(onMark, session.Tool) ? onMark : null;
        if (clicks == 2)
        {
            if (annotation?.Shape is Shape.Text)
            {
                // A double click opens a text mark for typing.
                BeginText(annotation.Id, session.Document);
                ReleaseMouseCapture();
                return;
            }
        }
        // The select tool has no band selection: a press on empty space only clears the selection.
        if (annotation is null && session.Tool == EditorTool.Select)
        {
            if (session.Selection.Count > 0) { session.Selection = new HashSet<Guid>(); session.NotifyState(); session.RedrawNeeded(); }
            ReleaseMouseCapture();
            return;
        }

        if (annotation is not null)
        {
            // Under the text tool a press on a text mark selects it and starts a move; the release may open it for typing.
            if (session.Tool == EditorTool.Text && annotation.Shape is Shape.Text && !typing) _typeOnRelease = annotation.Id;
            if (shift)
            {
                // Shift toggles the mark: Remove fails when the mark is absent, and then it is
                // added.
                if (!session.Selection.Remove(annotation.Id)) session.Selection.Add(annotation.Id);
            }
            else if (!session.Selection.Contains(annotation.Id))
                session.Selection = new HashSet<Guid> { annotation.Id };
            session.NotifyState();
            session.RedrawNeeded();
            if (session.Selection.Count > 0) // a click that only deselected must not start a move
                _gesture = new Gesture.Moving(new HashSet<Guid>(session.Selection), p, default, session.Document, Moved: false);
            return;
        }

        StartDrawing(p);
    }

    /// <summary>The select tool grabs every mark; under another tool a spotlight, a redaction or a filled
    /// rectangle can only be grabbed by its own tool.</summary>
    static bool CanGrab(Annotation a, EditorTool tool) => tool == EditorTool.Select || a.Shape switch
    {
        Shape.Spotlight => tool == EditorTool.Spotlight,
        Shape.Redact => tool == EditorTool.Redact,
        Shape.Rectangle { Filled: true } => tool == EditorTool.FilledRectangle,
        _ => true,
    };

    // The edge band around a text mark that is being typed, is selected, or lies under the text tool.
    Guid? TextEdge(Pt p)
    {
        var session = _session;
        if (session.Tool == EditorTool.Crop) return null;
        var outline = Units(CanvasMetrics.TextEdge);
        // Walks from the last annotation back, so among overlapping text marks the later one wins.
        foreach (var a in session.Document.Annotations.Reverse())
        {
            if (a.Shape is not Shape.Text text || (a.Id != session.TypingMarkId &&
                !session.Selection.Contains(a.Id) && session.Tool != EditorTool.Text)) continue;
            var box = Hit.TextBox(text);
            var depth = CanvasMetrics.TextEdgeDepth(outline, box.W, box.H);
            // The band runs from `outline` outside the text box to `depth` inside it. A press
            // deeper inside than that does not count.
            if (box.Inset(-outline, -outline).Contains(p) && !box.Inset(depth, depth).Contains(p)) return a.Id;
        }
        return null;
    }

    // A press on the edge band selects the text mark and starts moving it.
    void GrabTextEdge(Guid id, Pt p)
    {
        var session = _session;
        var typing = _textBox is not null;
        if (typing) FinishText();
        if (session.Document.Find(id) is null) { ReleaseMouseCapture(); return; }
        session.Selection = new HashSet<Guid> { id };
        session.NotifyState();
        session.RedrawNeeded();
        // Typing is set to reopen on release only when the press ended typing or the text tool is
        // active.
        _typeOnRelease = typing || session.Tool == EditorTool.Text ? id : null;
        _typeAfterMove = typing ? id : null;
        _gesture = new Gesture.Moving(new HashSet<Guid> { id }, p, default, session.Document, Moved: false);
    }

    void StartDrawing(Pt p)
    {
        var session = _session;
        var before = session.Document;
        switch (session.Tool)
        {
            case EditorTool.Pencil or EditorTool.Highlighter:
                // The gesture keeps this list and grows it on every drag, while each shape gets
                // its own copy of the points, so the shape built here is never changed afterwards.
                var points = new List<Pt> { p };
                var shape = (Shape)(session.Tool == EditorTool.Pencil
                    ? new Shape.Freehand(points.ToList())
                    : new Shape.Highlighter(points.ToList()));
                var stroke = session.Styled(shape);
                session.Preview(before.Add(stroke));
                _gesture = new Gesture.Stroke(stroke.Id, before, points);
                break;
            case EditorTool.Counter:
                // A counter is committed in one click, with no drag and no preview.
                var counter = session.Styled(new Shape.Counter(p, session.NextCounterNumber()));
                session.Commit(before.Add(counter), L.T("Counter", "Счётчик"), null);
                session.Selection = new HashSet<Guid> { counter.Id };
                session.RedrawNeeded();
                ReleaseMouseCapture();
                break;
            case EditorTool.Text:
                // A fresh text mark takes the current text style and font size, placed a little above the click.
                var textStyle = session.Styles.For(EditorTool.Text);
                // Font size 20 places the origin 14 pixels above the click.
                var at = new Pt(p.X, p.Y - session.FontSize * CanvasMetrics.TextBaseline);
                var width = TextLayout.NewMarkWidth(at.X, session.Document.PictureRect);
                var mark = session.Styled(new Shape.Text(at, "", session.FontSize, textStyle.TextStyle, Width: width),
                    EditorTool.Text);
                session.Preview(before.Add(mark));
                session.Selection = new HashSet<Guid> { mark.Id };
                // Passing the document without the new mark lets its creation and its typing
                // commit as one step.
                BeginText(mark.Id, before);
                ReleaseMouseCapture();
                break;
            case EditorTool.Magnifier:
                var s = CanvasMetrics.MagnifierSource * session.Scale;
                var magnifier = session.Styled(new Shape.Magnifier(Box.Around(p, s), Box.Around(p, s * CanvasMetrics.MagnifierZoom)));
                session.Preview(before.Add(magnifier));
                session.Selection = new HashSet<Guid> { magnifier.Id };
                _gesture = new Gesture.Drawing(magnifier.Id, p, before, EditorTool.Magnifier);
                break;
            default:
                // The other tools draw from a drag; the mark is created on the first move.
                _gesture = new Gesture.Drawing(Guid.Empty, p, before, session.Tool);
                break;
        }
    }

    /// <summary>The selected annotation's handle under the pointer.</summary>
    (Guid Id, Handle Handle)? SelectedHandle(Pt p)
    {
        var hit = Units(CanvasMetrics.HandleTolerance);
        foreach (var id in _session.Selection)
        {
            var a = _session.Document.Find(id);
            if (a is null) continue;
            foreach (var (handle, point) in Handles.For(a))
                if (point.DistanceTo(p) <= hit) return (id, handle);
        }
        return null;
    }

    // Motion only manipulates when a button is held; hover feedback goes through UpdateCursor.
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = Pixel(e.GetPosition(this));
        UpdateCursor(p);
        if (_gesture is Gesture.None || e.LeftButton != MouseButtonState.Pressed) return;
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        if (_session.IsEditingPicture) PictureDrag(p, shift);
        else AnnotateDrag(p, shift, alt);
    }

    void AnnotateDrag(Pt p, bool shift, bool alt)
    {
        var session = _session;
        switch (_gesture)
        {
            case Gesture.Drawing { Tool: EditorTool.Magnifier } magnifierDraw:
                if (session.Document.Find(magnifierDraw.Id) is { Shape: Shape.Magnifier lens } found)
                    session.Preview(session.Document.Replace(found with { Shape = lens with { Lens = Box.Around(p, lens.Lens.W / 2) } }));
                break;
            case Gesture.Drawing draw:
                DragNewShape(draw, p, shift);
                break;
            case Gesture.Stroke stroke: { var points = stroke.Points;
                // Shift turns the stroke into one angle-snapped segment from the first point.
                // Points are only added after at least 1.5 pixels of travel, which keeps the list
                // short.
                if (shift && points.Count > 0) { var anchor = points[0]; points.Clear(); points.Add(anchor); points.Add(Constraints.SnapAngle(anchor, p)); }
                else if (points[^1].DistanceTo(p) >= 1.5) points.Add(p);
                // The stroke's preview follows the pointer.
                if (session.Document.Find(stroke.Id) is { } current)
                    session.Preview(session.Document.Replace(current with { Shape = current.Shape is Shape.Freehand ? new Shape.Freehand(points.ToList()) : new Shape.Highlighter(points.ToList()) }));
                break; }
            case Gesture.Moving m:
                // A 3-unit dead zone keeps a click from nudging the marks. Once Moved is set, the
                // move continues even if the pointer returns near the start.
                if (!m.Moved && p.DistanceTo(m.Start) < Units(CanvasMetrics.MoveThreshold)) break;
                // Offsets are measured from the press point and applied to the document as it was
                // at the press, so repeated moves never add up drift.
                var (dx, dy) = (p.X - m.Start.X, p.Y - m.Start.Y);
                // Shift keeps only the larger axis, and a tie keeps the horizontal. With dx 5 and
                // dy -8, dx becomes 0.
                if (shift) { if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0; }
                session.Preview(m.Before with
                {
                    Annotations = m.Before.Annotations.Select(a => m.Ids.Contains(a.Id) ? Hit.Translated(a, dx, dy, !alt) : a).ToList(),
                });
                _gesture = m with { Moved = true };
                break;
            // The handle is applied to the annotation as it was at the press, so every move
            // recomputes from that shape.
            case Gesture.Resizing g when g.Before.Find(g.Id) is { } a:
                session.Preview(session.Document.Replace(Handles.Apply(g.Handle, p, a, shift)));
                break;
            case Gesture.Crop crop:
                (var after, var area) = crop.Value.Update(p, session.Document.FullRect, shift ? 1 : CropRatio);
                _gesture = new Gesture.Crop(after);
                session.PendingCrop = area;
                session.RedrawNeeded();
                break;
        }
    }

    void DragNewShape(Gesture.Drawing g, Pt p, bool shift)
    {
        var session = _session;
        // The magnifier follows its own drag in `AnnotateDrag`, so it never reaches here.
        var shape = g.Tool switch
        {
            EditorTool.Arrow => (Shape)new Shape.Arrow(g.Start, shift ? Constraints.SnapAngle(g.Start, p) : p, null),
            EditorTool.Line => new Shape.Line(g.Start, shift ? Constraints.SnapAngle(g.Start, p) : p),
            EditorTool.Rectangle => new Shape.Rectangle(Constraints.Rect(g.Start, p, shift), Filled: false),
            EditorTool.FilledRectangle => new Shape.Rectangle(Constraints.Rect(g.Start, p, shift), Filled: true),
            EditorTool.Ellipse => new Shape.Ellipse(Constraints.Rect(g.Start, p, shift)),
            EditorTool.Redact => new Shape.Redact(Constraints.Rect(g.Start, p, shift), session.Styles.For(EditorTool.Redact).RedactMode),
            EditorTool.Spotlight => new Shape.Spotlight(Constraints.Rect(g.Start, p, shift)),
            _ => new Shape.Line(g.Start, p),
        };
        if (g.Id == Guid.Empty)
        {
            var drawn = session.Styled(shape, g.Tool);
            _gesture = g with { Id = drawn.Id };
            // The first shape is added to the document as it was at the press.
            session.Preview(g.Before.Add(drawn));
        }
        else if (session.Document.Find(g.Id) is { } a)
            session.Preview(session.Document.Replace(a with { Shape = shape }));
    }

    /// <summary>A gesture smaller than this is a click, not a drawing.</summary>
    static bool TooSmall(Annotation a) => a.Shape switch
    {
        Shape.Arrow arrow => arrow.From.DistanceTo(arrow.To) < CanvasMetrics.MinimumSize,
        Shape.Line line => line.From.DistanceTo(line.To) < CanvasMetrics.MinimumSize,
        Shape.Rectangle rect => rect.Rect.W < CanvasMetrics.MinimumSize || rect.Rect.H < CanvasMetrics.MinimumSize,
        Shape.Ellipse ellipse => ellipse.Rect.W < CanvasMetrics.MinimumSize || ellipse.Rect.H < CanvasMetrics.MinimumSize,
        Shape.Redact redact => redact.Rect.W < CanvasMetrics.MinimumSize || redact.Rect.H < CanvasMetrics.MinimumSize,
        Shape.Spotlight spotlight => spotlight.Rect.W < CanvasMetrics.MinimumSize || spotlight.Rect.H < CanvasMetrics.MinimumSize,
        _ => false,
    };

    void UpdateCursor(Pt p)
    {
        var session = _session;
        if (session.IsEditingPicture)
        {
            // The picture tools: the I-beam for text, the move cursor over the selection, a cross elsewhere.
            Cursor = session.PictureTool switch
            {
                PictureTool.Text => Cursors.IBeam,
                PictureTool.Select when session.PictureSelection is { } s && s.Contains(p) => Cursors.SizeAll,
                _ => Cursors.Cross,
            };
            return;
        }
        // While a gesture runs, the cursor stays fixed to that gesture and ignores what lies under
        // the pointer.
        if (_gesture is Gesture.Resizing resize) { Cursor = HandleCursor(resize.Handle); return; }
        if (_gesture is Gesture.Moving) { Cursor = Cursors.SizeAll; return; }
        if (SelectedHandle(p) is { } hovered) { Cursor = HandleCursor(hovered.Handle); return; }
        if (TextEdge(p) is not null || IsOverMark(p)) { Cursor = Cursors.SizeAll; return; }
        Cursor = session.Tool switch
        {
            EditorTool.Select => Cursors.Arrow,
            EditorTool.Text => Cursors.IBeam,
            _ => Cursors.Cross,
        };
    }

    static Cursor HandleCursor(Handle handle) => handle switch
    {
        Handle.TopLeft or Handle.BottomRight => Cursors.SizeNWSE,
        Handle.TopRight or Handle.BottomLeft => Cursors.SizeNESW,
        Handle.Left or Handle.Right => Cursors.SizeWE,
        Handle.Top or Handle.Bottom => Cursors.SizeNS,
        _ => Cursors.Cross,
    };

    bool IsOverMark(Pt p)
    {
        var session = _session;
        if (session.Tool == EditorTool.Crop || Hit.Topmost(session.Document, p, Units(CanvasMetrics.HitTolerance)) is not { } topmost || !CanGrab(topmost, session.Tool)) return false;
        // Under the text tool a text mark keeps the text cursor instead of promising a move.
        return session.Tool != EditorTool.Text || topmost.Shape is not Shape.Text;
    }

    // A press on the picture tab: previews are shown at once and committed later.
    void PictureDown(Pt p, bool alt)
    {
        var session = _session;
        // A press while picture text is open only commits that text.
        if (_textBox is not null) { FinishText(); ReleaseMouseCapture(); return; } // finishing the old text completes the press
        switch (session.PictureTool)
        {
            case PictureTool.Eyedropper:
                if (session.ColorAt(p) is { } color) ColorPicked?.Invoke(color); // just picks colors, never touches the picture
                ReleaseMouseCapture();
                break;
            case PictureTool.Eraser:
                // Eraser size 20 samples the background within 30 pixels of the press.
                var size = session.EraserSize * session.Scale;
                // Fill from the background outside the stroke, not from the artwork under the brush.
                var fill = session.SampleBackground(p, size * 1.5);
                var brush = new PixelEdit(Guid.NewGuid(), new PixelEditKind.Brush(new List<Pt> { p }, size, fill));
                var original = session.Document;
                session.Preview(original with { PixelEdits = [.. original.PixelEdits, brush] });
                _gesture = new Gesture.Erasing(brush.Id, original);
                break;
            // A press on an existing picture text reopens it; any other press starts a new one just above the press point.
            case PictureTool.Text:
                // The newest text edit under the press wins.
                if (session.Document.PixelEdits.LastOrDefault(e => e.Kind is PixelEditKind.Text && SessionBounds(e).Contains(p)) is { } graphics) BeginPixelText(graphics.Id, session.Document);
                else
                {
                    // Font size 30 places the origin 18 pixels above the press.
                    var value = session.PictureTextStyle with { Origin = new Pt(p.X, p.Y - session.PictureTextStyle.FontSize * 0.6), String = "" };
                    var edit = new PixelEdit(Guid.NewGuid(), new PixelEditKind.Text(value));
                    var before = session.Document;
                    session.Preview(before with { PixelEdits = [.. before.PixelEdits, edit] });
                    BeginPixelText(edit.Id, before);
                }
                ReleaseMouseCapture();
                break;
            default: // grabs a text or image edit, moves the selection, or starts a new outline
                // Order of precedence: an edit under the press, then a press inside the selection,
                // then a new outline.
                var grabbed = session.Document.PixelEdits.LastOrDefault(e => e.Kind is PixelEditKind.Text or PixelEditKind.Image && SessionBounds(e).Contains(p));
                if (grabbed is not null)
                {
                    session.SelectedEdit = grabbed.Id;
                    session.PictureSelection = SessionBounds(grabbed);
                    _gesture = new Gesture.Piece(p, default, session.Document, Copy: false, Moved: false, Edit: grabbed.Id);
                }
                else if (session.PictureSelection is { } selection && selection.Contains(p))
                    _gesture = new Gesture.Piece(p, default, session.Document, Copy: alt, Moved: false, Edit: null);
                else
                {
                    session.SelectedEdit = null;
                    session.PictureSelection = null;
                    _gesture = new Gesture.Outlining(p);
                }
                session.NotifyState();
                session.RedrawNeeded();
                break;
        }
    }

    static Box SessionBounds(PixelEdit e) => EditorSession.EditBounds(e);

    void PictureDrag(Pt p, bool shift)
    {
        var session = _session;
        switch (_gesture)
        {
            case Gesture.Outlining o:
                // The outline snaps to whole pixels and stays inside the picture.
                session.PictureSelection = Constraints.Rect(o.Start, p, shift).Integral().Intersect(session.Document.PictureRect);
                session.RedrawNeeded();
                break;
            case Gesture.Erasing erase when session.FindEdit(erase.Id) is { Kind: PixelEditKind.Brush brush } found:
                // Shift turns the eraser stroke into a straight line from its first point.
                var points = shift ? new List<Pt> { brush.Points[0], p } : [.. brush.Points, p];
                session.Preview(session.ReplaceEdit(session.Document, found with { Kind = brush with { Points = points } }));
                break;
            case Gesture.Piece piece0:
                if (!piece0.Moved && p.DistanceTo(piece0.Start) < Units(CanvasMetrics.MoveThreshold)) break;
                // Picture pieces move by whole pixels, so an offset of 3.6 becomes 4.
                var dx = Math.Round(p.X - piece0.Start.X);
                var dy = Math.Round(p.Y - piece0.Start.Y);
                if (shift) { if (Math.Abs(dx) > Math.Abs(dy)) dy = 0; else dx = 0; } // straight back and to the side
                // The region is lifted only once the dead zone has been passed, so a click inside
                // the selection changes nothing.
                var piece = LiftPiece(piece0);
                if (piece.Edit is { } editId && session.FindEdit(editId) is { } targetFromLift)
                {
                    // The edit is moved by the difference between the new offset and the one
                    // already applied, because the preview keeps each step. With Applied (4, 0)
                    // and a new offset of (7, 2), the edit moves by (3, 2).
                    session.Preview(session.ReplaceEdit(session.Document, EditorSession.Moved(targetFromLift,
                        dx - piece.Applied.X, dy - piece.Applied.Y)));
                    session.PictureSelection = SessionBounds(session.FindEdit(editId)!);
                }
                // Applied holds the total offset from the press point, which the next step
                // subtracts.
                _gesture = piece with { Applied = new Pt(dx, dy), Moved = true };
                break;
        }
    }

    // Lifts the selected region into a piece edit on its first move: a copy leaves the picture as it is, a move
    // fills the hole with the sampled background.
    Gesture.Piece LiftPiece(Gesture.Piece g)
    {
        var session = _session;
        if (g.Edit is not null)
            return g; // already lifted: move that edit
        // With no selection nothing is lifted, and the drag moves nothing.
        if (session.PictureSelection is not { } region) return g;
        // A copy leaves the picture as it is. A move samples a fill from around the region's
        // centre, within its larger side.
        var backdrop = g.Copy ? (Rgba?)null : session.SampleBackground(region.Center, Math.Max(region.W, region.H));
        var cut = new PixelEdit(Guid.NewGuid(), new PixelEditKind.Piece(region, new Pt(region.X, region.Y), CutFill: backdrop));
        session.Preview(session.Document with { PixelEdits = [.. session.Document.PixelEdits, cut] });
        session.SelectedEdit = cut.Id;
        return g with { Edit = cut.Id };
    }

    public bool IsTyping => _textBox is not null;

    /// <summary>The in place field: borderless, in the text's own size and color, its top left on the
    /// draw point. Focus comes a moment later, at input priority.</summary>
    System.Windows.Controls.TextBox NewField(string text, double fontSize, Pt origin, Color color, FontWeight weight)
    {
        // The font scales with the zoom but never drops below 6, so size 10 at zoom 0.4 gives 6
        // rather than 4.
        var box = new System.Windows.Controls.TextBox
        {
            Text = text,
            FontSize = Math.Max(fontSize * _zoom, 6),
            Background = Brushes.Transparent, BorderThickness = new Thickness(), Padding = new Thickness(),
            Foreground = new SolidColorBrush(color), CaretBrush = new SolidColorBrush(color),
            AcceptsReturn = true, FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"), FontWeight = weight,
            MinWidth = 6,
            // No template padding or outline around the field.
            Style = null, TextWrapping = TextWrapping.NoWrap,
        };
        // The text layer has the canvas's size, so view coordinates place the field directly over
        // the text's pixels.
        var viewOrigin = View(origin);
        System.Windows.Controls.Canvas.SetLeft(box, viewOrigin.X);
        System.Windows.Controls.Canvas.SetTop(box, viewOrigin.Y);
        box.PreviewKeyDown += (_, e) =>
        {
            // Plain Enter adds a line break, while Escape or Ctrl+Enter commits.
            if (e.Key == Key.Escape || e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            { FinishText(); e.Handled = true; }
        };
        box.LostKeyboardFocus += (_, _) => FinishText();
        TextLayer.Children.Add(box);
        _textBox = box;
        // Focus is deferred until the press that opened the field has been handled.
        box.Dispatcher.BeginInvoke(() => { box.Focus(); box.CaretIndex = box.Text.Length; },
            System.Windows.Threading.DispatcherPriority.Input);
        return box;
    }

    void BeginText(Guid id, AnnotationDocument before)
    {
        var session = _session;
        if (session.Document.Find(id) is not { Shape: Shape.Text text } annotation) return;
        session.TypingMarkId = id;
        // The field sits at the text's padded origin, in its colour; the mark follows the typing through the preview.
        var (padX, padY) = TextLayout.Padding(text.FontSize, text.Style);
        var typing = NewField(text.String, text.FontSize, new Pt(text.Origin.X + padX, text.Origin.Y + padY),
            Wpf.Color(TextLayout.TextColor(text.Style, annotation.Color)), FontWeights.SemiBold);
        // A text with a line width wraps at that width, with 4 units of slack.
        if (TextLayout.LineWidth(text.FontSize, text.Style, text.Width) is { } typedWidth)
        {
            typing.TextWrapping = TextWrapping.Wrap;
            typing.Width = typedWidth * _zoom + 4;
        }
        session.RedrawNeeded();
        typing.TextChanged += (_, _) =>
        {
            if (session.Document.Find(id) is { Shape: Shape.Text t } a)
                session.Preview(session.Document.Replace(a with { Shape = t with { String = typing.Text } }));
        };
        _finishTyping = () =>
        {
            // Cleared before committing, so the committed render draws the mark again.
            session.TypingMarkId = null;
            var doc = session.Document;
            // A text that is empty or holds only spaces removes its mark.
            if (typing.Text.Trim().Length == 0)
            {
                doc = doc.Remove(new[] { id });
                session.Selection = new HashSet<Guid>();
            }
            // Committed against the document from before the typing, so creating or editing the
            // text is one step.
            session.Commit(doc, L.T("Text", "Текст"), before);
        };
    }

    /// <summary>The same in place field over a picture text edit, in its own weight and color.</summary>
    void BeginPixelText(Guid id, AnnotationDocument before)
    {
        var session = _session;
        if (session.FindEdit(id) is not { Kind: PixelEditKind.Text { Value: { } style } }) return;
        session.EditingTextId = id;
        session.SelectedEdit = id;
        // Any other weight shows as normal.
        var weight = style.Weight switch { TextWeight.Medium => FontWeights.Medium, TextWeight.Semibold => FontWeights.SemiBold, TextWeight.Bold => FontWeights.Bold, _ => FontWeights.Normal };
        var typing = NewField(style.String, style.FontSize, style.Origin, Wpf.Color(style.Color), weight);
        session.RedrawNeeded();
        _finishTyping = () =>
        {
            session.EditingTextId = null;
            var doc = session.Document;
            if (typing.Text.Trim().Length == 0)
            {
                // Emptying a text record removes it.
                doc = doc with { PixelEdits = doc.PixelEdits.Where(e => e.Id != id).ToList() };
                session.SelectedEdit = null;
            }
            else if (doc.PixelEdits.FirstOrDefault(e => e.Id == id) is { Kind: PixelEditKind.Text t } edit)
                doc = session.ReplaceEdit(doc, edit with { Kind = new PixelEditKind.Text(t.Value with { String = typing.Text }) });
            session.Commit(doc, L.T("Text", "Текст"), before);
        };
    }

    /// <summary>Commits the open field, if any; with no field open it does nothing.</summary>
    public void FinishText()
    {
        if (_textBox is null) return;
        var box = _textBox;
        // The field is cleared before it leaves the layer because removing the focused box raises
        // its LostKeyboardFocus, which calls back into FinishText; with _textBox already null that
        // nested call returns at once, so the closure runs exactly once.
        _textBox = null;
        TextLayer.Children.Remove(box);
        var finish = _finishTyping;
        _finishTyping = null;
        finish?.Invoke();
        // Keyboard focus goes back to the canvas once the field is gone.
        Focus();
    }

    // The pointer gesture, one shape per kind of drag.
    abstract record Gesture
    {
        public sealed record None : Gesture;
        public sealed record Drawing(Guid Id, Pt Start, AnnotationDocument Before, EditorTool Tool) : Gesture;
        public sealed record Stroke(Guid Id, AnnotationDocument Before, List<Pt> Points) : Gesture;
        public sealed record Moving(HashSet<Guid> Ids, Pt Start, Pt Applied, AnnotationDocument Before, bool Moved) : Gesture;
        public sealed record Resizing(Guid Id, Handle Handle, AnnotationDocument Before) : Gesture;
        public sealed record Crop(CropGesture Value) : Gesture;
        public sealed record Outlining(Pt Start) : Gesture;
        public sealed record Piece(Pt Start, Pt Applied, AnnotationDocument Before, bool Copy, bool Moved, Guid? Edit) : Gesture;
        public sealed record Erasing(Guid Id, AnnotationDocument Before) : Gesture;
    }
}
