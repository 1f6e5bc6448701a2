/*
 * Flattens an annotation document into bitmaps in layers. Picture applies pixel edits in order to
 * the base image. Under burns redactions and then highlighter strokes into that result as a raw
 * BGRA frame. DrawPicture draws this layer clipped to the shot and dims everything outside the
 * spotlights, DrawMarks draws the remaining marks over it, and Export stacks both layers on a
 * canvas sized by Canvas. The instance keeps one cached result for each of the first two layers;
 * Under's cache matches the picture by reference, so it only hits when Picture returns its own
 * cached bitmap.
 */
using Frame = Garvedex.Core.Frame;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Garvedex.Core;

namespace Garvedex;

/// <summary>The document flattened in layers: the raster edits make the picture, redactions and
/// highlighter strokes go into it, and the marks go over that, for export and the upload.</summary>
public sealed class DocumentRenderer
{
    /// <summary>
    /// Opacity of the black layer laid over the canvas outside the spotlight pools.
    /// </summary>
    private const double SpotlightDim = 0.55;
    /// <summary>
    /// Weight of the mark colour mixed into pixelated or blurred redactions; 0.35 keeps 65% of the
    /// scrambled pixel.
    /// </summary>
    private const double RedactionTint = 0.35;
    /// <summary>
    /// Weight of random noise in scrambled redactions; with the image scaled by 0.78, the largest
    /// sum is 0.78·255 + 0.22·255 = 255, which still fits in a byte.
    /// </summary>
    private const double NoiseOpacity = 0.22;

    /// <summary>
    /// Serves twice: as the smallest blur radius and as the number of brightness levels, so the
    /// level step is 255 / 11 ≈ 23.2.
    /// </summary>
    private const int BlurLevels = 12;

    /// <summary>
    /// Last input and result of Picture; the base matches by reference and the edits by element
    /// equality in order.
    /// </summary>
    private (BitmapSource Base, List<PixelEdit> Edits, BitmapSource Result)? _picture;
    /// <summary>
    /// Last input and result of Under, matched the same way.
    /// </summary>
    private (BitmapSource Picture, List<Annotation> Marks, BitmapSource Result)? _under;

    /// <summary>The shot, or the shot grown by a margin past any mark that reaches outside it, so
    /// none are cut off.</summary>
    public static Box Canvas(AnnotationDocument d, double margin = 24)
    {
        // Collects the union of mark bounds, leaving out redactions and spotlights because they
        // never reach past the picture.
        Box shot = d.PictureRect, span = default; bool any = false;
        foreach (var m in d.Annotations.Where(m => m.Shape is not Shape.Redact and not Shape.Spotlight))
        {
            var b = Hit.Bounds(m);
            if (m.Pointer is { } p) b = b.Union(new Box(p.Tip.X, p.Tip.Y, 0, 0));
            span = any ? span.Union(b) : b; any = true;
        }
        // With no such marks, the canvas is just the shot.
        if (!any) return shot;
        var grown = shot.Inset(-1, -1);
        // The marks are compared against the shot inset by -1, so marks that only graze the edge
        // leave the canvas unchanged.
        if (span.X >= grown.X && span.Y >= grown.Y && span.Right <= grown.Right && span.Bottom <= grown.Bottom) return shot;
        // Each side grows separately. With the shot at x 0..800 and a mark starting at -30, x
        // becomes -54, and the right edge stays at 800 unless a mark passes it.
        double x = span.X < shot.X ? span.X - margin : shot.X;
        double y = span.Y < shot.Y ? span.Y - margin : shot.Y;
        double right = span.Right > shot.Right ? span.Right + margin : shot.Right;
        double bottom = span.Bottom > shot.Bottom ? span.Bottom + margin : shot.Bottom;
        return new Box(x, y, right - x, bottom - y).Integral();
    }

    /// <summary>The base image with the visible pixel edits applied, cached for the same edits.</summary>
    public BitmapSource Picture(AnnotationDocument d, BitmapSource baseImage, ISet<Guid>? hidden = null)
    {
        // Keeps document order, because each edit draws over the result of the edits before it.
        var edits = d.PixelEdits.Where(e => hidden == null || !hidden.Contains(e.Id)).ToList();
        // Returns the base bitmap itself and leaves the cache alone.
        if (edits.Count == 0) return baseImage;
        if (_picture is { } cached && cached.Base == baseImage && cached.Edits.SequenceEqual(edits)) return cached.Result;
        var picture = baseImage;
        // Each edit renders a new full-size bitmap from the previous one.
        foreach (var edit in edits) picture = Apply(edit, picture);
        _picture = (baseImage, edits, picture);
        return picture;
    }

    private static BitmapSource Apply(PixelEdit edit, BitmapSource image)
    {
        int w = image.PixelWidth, h = image.PixelHeight;
        var full = new Rect(0, 0, w, h);
        var visual = new DrawingVisual();
        // Aliased edges keep fills and moved pieces on whole pixels. The pasted-image and text
        // cases switch this back for smooth output.
        RenderOptions.SetEdgeMode(visual, EdgeMode.Aliased);
        using (var dc = visual.RenderOpen())
        {
            // Redraws the current image first, so each edit lands on top of it and an edit that
            // draws nothing returns an unchanged copy.
            dc.DrawImage(image, full);
            switch (edit.Kind)
            {
                case PixelEditKind.Fill fill:
                    dc.DrawRectangle(Wpf.Brush(fill.Color), null, Wpf.R(fill.Rect.Integral()));
                    break;
                case PixelEditKind.Piece piece:
                    // The source is clipped to the image; with no overlap the piece is skipped.
                    if (piece.Source.Integral().Intersect(new Box(0, 0, w, h)) is not { } clip) break;
                    var cut = Images.FromRect(image, new Int32Rect((int)clip.X, (int)clip.Y, (int)clip.W, (int)clip.H));
                    // The fill covers the place the piece came from, before the piece is drawn at
                    // its new spot.
                    if (piece.CutFill is { } cutFill) dc.DrawRectangle(Wpf.Brush(cutFill), null, Wpf.R(clip));
                    // Keeps a trimmed piece aligned. With Source.X -10, clip.X 0 and Origin.X 100,
                    // the cut is drawn at x 110.
                    dc.DrawImage(cut, new Rect(
                        Math.Round(piece.Origin.X + clip.X - piece.Source.X),
                        Math.Round(piece.Origin.Y + clip.Y - piece.Source.Y),
                        clip.W, clip.H));
                    break;
                case PixelEditKind.Image pasted:
                    RenderOptions.SetEdgeMode(visual, EdgeMode.Unspecified);
                    RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
                    try { dc.DrawImage(Images.Load(pasted.Png), Wpf.R(pasted.Rect)); }
                    catch (Exception ex) when (ex is NotSupportedException or System.IO.IOException or ArgumentException) { }
                    break;
                case PixelEditKind.Text text:
                    RenderOptions.SetEdgeMode(visual, EdgeMode.Unspecified);
                    DrawPixelText(dc, text.Value);
                    break;
                case PixelEditKind.Brush stroke:
                    // A single tap is doubled into a two-point line, so the pen still has a
                    // segment to draw.
                    IReadOnlyList<Pt> points = stroke.Points.Count == 1
                        ? new[] { stroke.Points[0], stroke.Points[0] }
                        : stroke.Points;
                    dc.DrawGeometry(null, Wpf.Pen(stroke.Color, stroke.Width, true, null), Wpf.Polyline(points));
                    break;
            }
        }
        return Images.Rendered(visual, w, h);
    }

    private static void DrawPixelText(DrawingContext dc, PixelText t)
    {
        // Empty text draws nothing.
        if (t.String.Length == 0) return;
        var text = TextMarks.FormatPixel(t, t.String, Wpf.Brush(t.Color));
        // Scales about the origin and then moves there, so the text is laid out at 0,0.
        dc.PushTransform(new MatrixTransform(t.Scale, 0, 0, t.Scale, t.Origin.X, t.Origin.Y));
        if (t.Alignment != Core.TextAlignment.Left)
            text.MaxTextWidth = Math.Max(text.WidthIncludingTrailingWhitespace, 1);
        dc.DrawText(text, new Point(0, 0));
        dc.Pop();
    }

    /// <summary>The picture with redactions and highlighter strokes burnt in, cached for the same marks.</summary>
    public BitmapSource Under(AnnotationDocument d, BitmapSource picture, ISet<Guid>? hidden = null)
    {
        // Only these two shapes are written into pixels; all other marks are drawn as vectors
        // later.
        var raster = d.Annotations.Where(a => a.Shape is Shape.Redact or Shape.Highlighter
            && (hidden == null || !hidden.Contains(a.Id))).ToList();
        if (raster.Count == 0) return picture;
        if (_under is { } cached && cached.Picture == picture && cached.Marks.SequenceEqual(raster)) return cached.Result;
        var frame = Images.ToFrame(picture);
        // Every redaction runs before any highlighter stroke, whatever the list order, so
        // highlighter colour sits over redacted areas.
        foreach (var a in raster.Where(m => m.Shape is Shape.Redact)) Redact(frame, a);
        foreach (var a in raster.Where(m => m.Shape is Shape.Highlighter)) Highlight(frame, a);
        var result = Images.ToBitmap(frame);
        _under = (picture, raster, result);
        return result;
    }

    private static void Redact(Frame f, Annotation a)
    {
        var redact = (Shape.Redact)a.Shape;
        // The rectangle is clipped to the frame; a redaction wholly outside it does nothing.
        if (redact.Rect.Integral().Intersect(new Box(0, 0, f.Width, f.Height)) is not { } area) return;
        int x = (int)area.X, y = (int)area.Y, w = (int)area.W, h = (int)area.H;
        try
        {
            switch (redact.Mode)
            {
                // Blackout returns early and skips the tint that the other modes get.
                case RedactMode.Blackout:
                    FillSolid(f, x, y, w, h, a.Color);
                    return;
                case RedactMode.Pixelate:
                    Pixelate(f, x, y, w, h);
                    break;
                // Any mode other than the two named ones is blurred.
                default:
                    Blur(f, x, y, w, h);
                    break;
            }
            Tint(f, x, y, w, h, a.Color);
        }
        catch (OutOfMemoryException)
        {
            // If memory runs out partway through, the area is filled solid, which covers whatever
            // was partly scrambled.
            FillSolid(f, x, y, w, h, a.Color);
        }
    }

    private static void FillSolid(Frame f, int x, int y, int w, int h, Rgba c)
    {
        // Rgba channels run from 0 to 1 and are scaled to bytes; alpha is set to fully opaque.
        byte blue = (byte)(c.B * 255), green = (byte)(c.G * 255), red = (byte)(c.R * 255);
        for (int row = y; row < y + h; row++)
            for (int col = x; col < x + w; col++)
            {
                // Rows are tightly packed at Width·4 bytes in B, G, R, A order.
                int i = (row * f.Width + col) * 4;
                f.Bgra[i] = blue;
                f.Bgra[i + 1] = green;
                f.Bgra[i + 2] = red;
                f.Bgra[i + 3] = 255;
            }
    }

    private static void Tint(Frame f, int x, int y, int w, int h, Rgba c)
    {
        double t = RedactionTint;
        for (int row = y; row < y + h; row++)
            for (int col = x; col < x + w; col++)
            {
                int i = (row * f.Width + col) * 4;
                // Example: byte 200 with a colour channel of 0 gives 200·0.65 = 130.
                f.Bgra[i] = (byte)(f.Bgra[i] * (1 - t) + c.B * 255 * t);
                f.Bgra[i + 1] = (byte)(f.Bgra[i + 1] * (1 - t) + c.G * 255 * t);
                f.Bgra[i + 2] = (byte)(f.Bgra[i + 2] * (1 - t) + c.R * 255 * t);
            }
    }

    private static void Pixelate(Frame f, int x, int y, int w, int h)
    {
        // Example: a 200×80 area gives min 80 / 4 = 20, so the cell is 20; small areas never go
        // below 10.
        int cell = Math.Max(10, Math.Min(w, h) / 4);
        for (int top = y; top < y + h; top += cell)
            for (int left = x; left < x + w; left += cell)
            {
                // Cells on the right and bottom edges are trimmed to the area.
                int cw = Math.Min(cell, x + w - left), ch = Math.Min(cell, y + h - top);
                int count = cw * ch;
                long blue = 0, green = 0, red = 0;
                for (int row = top; row < top + ch; row++)
                    for (int col = left; col < left + cw; col++)
                    {
                        int i = (row * f.Width + col) * 4;
                        // New noise is drawn for each pixel and then averaged into the cell, so
                        // each render gives slightly different cell colours.
                        double noise = Random.Shared.NextDouble() * 255;
                        blue += (long)(f.Bgra[i] * 0.78 + noise * NoiseOpacity);
                        green += (long)(f.Bgra[i + 1] * 0.78 + noise * NoiseOpacity);
                        red += (long)(f.Bgra[i + 2] * 0.78 + noise * NoiseOpacity);
                    }
                byte b = (byte)(blue / count), g = (byte)(green / count), r = (byte)(red / count);
                for (int row = top; row < top + ch; row++)
                    for (int col = left; col < left + cw; col++)
                    {
                        int i = (row * f.Width + col) * 4;
                        f.Bgra[i] = b;
                        f.Bgra[i + 1] = g;
                        f.Bgra[i + 2] = r;
                    }
            }
    }

    private static void Blur(Frame f, int x, int y, int w, int h)
    {
        // Example: a 300×100 area gives max(12, 100 / 5) = 20.
        int radius = Math.Max(BlurLevels, Math.Min(w, h) / 5);
        var channels = new float[3][];
        for (int channel = 0; channel < 3; channel++)
        {
            // Copies one channel of the area into its own buffer; the alpha channel (index 3) is
            // never touched.
            var plane = new float[w * h];
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    plane[row * w + col] = f.Bgra[((y + row) * f.Width + x + col) * 4 + channel];
            // Three box passes in each direction approximate a Gaussian blur.
            for (int pass = 0; pass < 3; pass++)
            {
                plane = BoxLine(plane, w, h, radius, true);
                plane = BoxLine(plane, w, h, radius, false);
            }
            channels[channel] = plane;
        }
        double step = 255.0 / (BlurLevels - 1);
        for (int row = 0; row < h; row++)
            for (int col = 0; col < w; col++)
            {
                int i = ((y + row) * f.Width + x + col) * 4;
                double noise = Random.Shared.NextDouble() * 255;
                for (int channel = 0; channel < 3; channel++)
                {
                    // Snaps each value to one of 12 levels; 100 / 23.2 rounds to 4, which gives
                    // about 92.7.
                    double level = Math.Round(channels[channel][row * w + col] / step) * step;
                    // The clamp guards the cast after the noise is added.
                    f.Bgra[i + channel] = (byte)Math.Clamp(level * 0.78 + noise * NoiseOpacity, 0, 255);
                }
            }
    }

    private static float[] BoxLine(float[] src, int w, int h, int r, bool horizontal)
    {
        var dst = new float[src.Length];
        int lines = horizontal ? h : w;
        int length = horizontal ? w : h;
        // For rows, samples are 1 apart and lines are w apart; for columns it is the other way
        // round.
        int step = horizontal ? 1 : w;
        int stride = horizontal ? w : 1;
        for (int line = 0; line < lines; line++)
        {
            int start = line * stride;
            float sum = 0;
            // The first window repeats the edge sample for positions before the start of the line.
            for (int k = -r; k <= r; k++) sum += src[start + Math.Clamp(k, 0, length - 1) * step];
            for (int k = 0; k < length; k++)
            {
                // The divisor is always 2r+1, because clamped positions count as repeats of the
                // edge value.
                dst[start + k * step] = sum / (2 * r + 1);
                // Slides the window: it adds the sample entering on the right and drops the one
                // leaving on the left, both clamped to the line.
                sum += src[start + Math.Min(k + r + 1, length - 1) * step] - src[start + Math.Max(k - r, 0) * step];
            }
        }
        return dst;
    }

    private static void Highlight(Frame f, Annotation a)
    {
        var stroke = (Shape.Highlighter)a.Shape;
        double width = ShapePaths.HighlighterWidth(a.LineWidth);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Draws the stroke in white onto a mask the size of the frame; only the mask's alpha
            // is used.
            dc.DrawGeometry(null, Wpf.Pen(Rgba.White, width, false, null),
                Wpf.Polyline(PathSmoothing.Flatten(stroke.Points, a.Smoothing ?? StrokeSmoothing.Strong, a.LineWidth)));
        }
        var mask = Images.ToFrame(Images.Rendered(visual, f.Width, f.Height));
        for (int i = 0; i < f.Bgra.Length; i += 4)
        {
            // Coverage is capped at 0.45, so even a fully covered pixel keeps most of its colour.
            double alpha = mask.Bgra[i + 3] / 255.0 * 0.45;
            if (alpha == 0) continue;
            // Multiplies toward the mark colour, like a marker pen. At alpha 0.45 and a colour
            // channel of 0, the factor is 0.55; a channel of 1 leaves the pixel unchanged.
            f.Bgra[i] = (byte)(f.Bgra[i] * (1 - alpha + alpha * a.Color.B));
            f.Bgra[i + 1] = (byte)(f.Bgra[i + 1] * (1 - alpha + alpha * a.Color.G));
            f.Bgra[i + 2] = (byte)(f.Bgra[i + 2] * (1 - alpha + alpha * a.Color.R));
        }
    }

    /// <summary>Spotlights dim the whole canvas except a rounded pool over each of them.</summary>
    public void DrawPicture(DrawingContext dc, AnnotationDocument d, BitmapSource baseImage,
        ISet<Guid>? hidden = null, BitmapSource? givenPicture = null)
    {
        // A caller that already has the picture passes it in to skip Picture.
        var picture = givenPicture ?? Picture(d, baseImage, hidden);
        var under = Under(d, picture, hidden);
        var shot = d.PictureRect;
        var canvas = Canvas(d);
        // Fills the margins white when marks have grown the canvas past the shot.
        if (canvas != shot) dc.DrawRectangle(Brushes.White, null, Wpf.R(canvas));
        dc.PushClip(new RectangleGeometry(Wpf.R(shot)));
        // The layer is placed at FullRect but clipped to the shot rectangle.
        dc.DrawImage(under, Wpf.R(d.FullRect));
        dc.Pop();

        var spotlights = d.Annotations.Where(a => hidden == null || !hidden.Contains(a.Id))
            .Select(a => a.Shape).OfType<Shape.Spotlight>().ToList();
        if (spotlights.Count == 0) return;

        // The pools are rounded rectangles with a corner radius of 6; overlapping spotlights merge
        // into one hole.
        Geometry pool = new RectangleGeometry(Wpf.R(spotlights[0].Rect), 6, 6);
        foreach (var s in spotlights.Skip(1))
            pool = Geometry.Combine(pool, new RectangleGeometry(Wpf.R(s.Rect), 6, 6), GeometryCombineMode.Union, null);
        // The dimmed area covers the canvas and FullRect together, minus the pools.
        var dim = Geometry.Combine(new RectangleGeometry(Wpf.R(canvas.Union(d.FullRect))), pool, GeometryCombineMode.Exclude, null);
        dc.DrawGeometry(Wpf.Brush(new Rgba(0, 0, 0, SpotlightDim)), null, dim);
    }

    /// <summary>Counters last, so a lens never buries a numeral.</summary>
    public void DrawMarks(DrawingContext dc, AnnotationDocument d, BitmapSource baseImage,
        ISet<Guid>? hidden = null, BitmapSource? givenPicture = null, Guid? noLetters = default)
    {
        var marks = d.Annotations.Where(a => (hidden == null || !hidden.Contains(a.Id))
            && a.Shape is not Shape.Redact and not Shape.Highlighter and not Shape.Spotlight).ToList();
        var picture = givenPicture ?? Picture(d, baseImage, hidden);
        foreach (var a in marks.Where(m => m.Shape is not Shape.Counter))
        {
            // The lens is filled from the burnt-in layer, so redactions stay hidden when
            // magnified; Under's cache makes repeated calls cheap.
            if (a.Shape is Shape.Magnifier mag) Lens(dc, mag, Under(d, picture, hidden));
            // The mark matching noLetters is drawn with false as the last argument; every other
            // mark gets true.
            MarkDrawing.Draw(dc, a, a.Id != noLetters);
        }
        foreach (var a in marks.Where(m => m.Shape is Shape.Counter)) MarkDrawing.Draw(dc, a, true);
    }

    private static void Lens(DrawingContext dc, Shape.Magnifier m, BitmapSource under)
    {
        if (m.Source.IsEmpty) return;
        dc.DrawEllipse(Brushes.White, null, Wpf.P(m.Lens.Center), m.Lens.W / 2, m.Lens.H / 2);
        // The scale comes from the widths alone and is used for both axes.
        double scale = m.Lens.W / m.Source.W;
        if (m.Source.Integral().Intersect(new Box(0, 0, under.PixelWidth, under.PixelHeight)) is not { } clip) return;
        var crop = Images.FromRect(under, new Int32Rect((int)clip.X, (int)clip.Y, (int)clip.W, (int)clip.H));
        dc.PushClip(new EllipseGeometry(Wpf.P(m.Lens.Center), m.Lens.W / 2, m.Lens.H / 2));
        // Keeps a clipped source aligned inside the lens, in the same way as moved pieces.
        dc.DrawImage(crop, new Rect(
            m.Lens.X + (clip.X - m.Source.X) * scale, m.Lens.Y + (clip.Y - m.Source.Y) * scale,
            clip.W * scale, clip.H * scale));
        dc.Pop();
    }

    public static Effect MarkShadow()
    {
        var shadow = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Direction = 270, Opacity = .3, Color = Colors.Black };
        // A frozen effect is read-only and can be reused.
        shadow.Freeze();
        return shadow;
    }

    /// <summary>The flat PNG with the shadow-backed marks on top of it.</summary>
    public BitmapSource Export(AnnotationDocument d, BitmapSource baseImage)
    {
        var canvas = Canvas(d);
        // Moves the canvas origin, which can be negative because of margins, to 0,0 in the output.
        var shift = new TranslateTransform(-canvas.X, -canvas.Y); shift.Freeze();
        var flat = new DrawingVisual();
        using (var dc = flat.RenderOpen())
        { dc.PushTransform(shift); DrawPicture(dc, d, baseImage); dc.Pop(); }
        // The shadow effect is on the marks layer only; the flat picture gets none.
        var marks = new DrawingVisual { Effect = MarkShadow() };
        using (var dc = marks.RenderOpen())
        { dc.PushTransform(shift); DrawMarks(dc, d, baseImage); dc.Pop(); }
        var host = new ContainerVisual();
        host.Children.Add(flat);
        host.Children.Add(marks);
        // Canvas rounds a grown canvas with Integral before these casts.
        return Images.Rendered(host, (int)canvas.W, (int)canvas.H);
    }

    // Bad input (a damaged project file) gives back the clean picture.
    public static BitmapSource Edited(BitmapSource image, byte[]? project)
    {
        if (project == null) return image;
        try
        {
            var document = DocumentJson.Read(project);
            // A project made for a different image size, or with no edits, gives back the
            // original.
            if (document.ImageW != image.PixelWidth || document.ImageH != image.PixelHeight || !document.IsEdited) return image;
            return new DocumentRenderer().Export(document, image);
        }
        catch (FormatException) { return image; }
    }
}
