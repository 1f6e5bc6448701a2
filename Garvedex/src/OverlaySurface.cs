/*
 * Draws the screen-capture overlay for one display: the frozen captured image, a dim layer with a
 * hole over the current target, and the target's outline and label. In Area mode it can also draw
 * a crosshair and a magnifier loupe. OnRender reads all its state from the shared
 * OverlayController on every pass (mode, hovered window, selection, cursor, toggles), and reads
 * pixels from the DisplaySnapshot. After two transforms, every drawing call works in the same
 * global pixel coordinates as Box, Pt and the cursor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garvedex.Core;

namespace Garvedex;

sealed class OverlaySurface : FrameworkElement
{
    /// <summary>
    /// Brushes and pens are frozen once and shared by every render, since frozen WPF resources
    /// cannot change and cost less to draw.
    /// </summary>
    static readonly Brush Dim = Frozen(Color.FromArgb(110, 0, 0, 0));
    static readonly Pen White = FrozenPen(Colors.White, 1);
    static readonly Pen Dark = FrozenPen(Color.FromArgb(160, 0, 0, 0), 1);
    static readonly Pen Accent = FrozenPen(Theme.FrameColor, 2);

    /// <summary>
    /// The loupe shows a square of 15 source pixels per side, each enlarged tenfold before display
    /// scaling.
    /// </summary>
    const int LoupePixels = 15;
    const int LoupeZoom = 10;

    OverlayController control;
    DisplaySnapshot shot;

    public OverlaySurface(OverlayController c, DisplaySnapshot s)
    {
        control = c;
        shot = s;
    }

    static SolidColorBrush Frozen(Color c)
    {
        SolidColorBrush b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    static Pen FrozenPen(Color c, double w)
    {
        Pen p = new Pen(Frozen(c), w);
        p.Freeze();
        return p;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The snapshot is in physical pixels, so scaling by 1/DpiScaleX maps pixels to
        // device-independent units. For example, at 150% scaling k is about 0.667, and a
        // 1920-pixel-wide display is drawn 1280 units wide.
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        double k = 1 / dpi.DpiScaleX;
        Box b = shot.Display.Box;
        dc.PushTransform(new ScaleTransform(k, k));
        // Nearest-neighbour scaling keeps captured pixels sharp rather than blurred at fractional
        // DPI.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        dc.DrawImage(shot.Image, new Rect(0, 0, b.W, b.H));
        // The image was drawn at local origin first. This translation then lets everything below
        // use global screen coordinates, with the display's corner at (b.X, b.Y).
        dc.PushTransform(new TranslateTransform(-b.X, -b.Y));

        // Window mode targets the hovered window's frame, while Area mode targets the dragged
        // selection, which may still be null.
        Box? r = control.Mode == OverlayMode.Window ? control.Hovered?.Frame : control.Selection;
        CombinedGeometry dim = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(Wpf.R(b)), new RectangleGeometry(Wpf.R(r.GetValueOrDefault())));
        // The whole display is dimmed except the target rectangle, which keeps the captured image
        // at full brightness.
        dc.DrawGeometry(Dim, null, dim);

        if (r is { } box)
        {
            dc.DrawRectangle(null, control.Mode == OverlayMode.Window ? Accent : White, Wpf.R(box));
            if (control.Mode == OverlayMode.Area)
                Label(dc, box, $"{(int)box.W} × {(int)box.H}");
            else if (control.Hovered is { } w)
                Label(dc, box, string.IsNullOrEmpty(w.App) ? w.Title : w.App);
        }

        if (b.Contains(control.Cursor))
        {
            // The crosshair is drawn only before a selection starts, but the loupe stays visible
            // while dragging.
            if (control.Mode == OverlayMode.Area && control.ShowCrosshair && control.Selection == null)
                Crosshair(dc, b);
            if (control.Mode == OverlayMode.Area && control.ShowMagnifier)
                Loupe(dc, b);
        }

        // The two pops undo the translation and the scale in reverse order of pushing.
        dc.Pop();
        dc.Pop();
    }

    void Crosshair(DrawingContext dc, Box d)
    {
        Pt p = control.Cursor;
        // A dark line one pixel down and right goes under each white line, so the crosshair shows
        // on both light and dark backgrounds.
        dc.DrawLine(Dark, new Point(d.X, p.Y + 1), new Point(d.Right, p.Y + 1));
        dc.DrawLine(Dark, new Point(p.X + 1, d.Y), new Point(p.X + 1, d.Bottom));
        dc.DrawLine(White, new Point(d.X, p.Y), new Point(d.Right, p.Y));
        dc.DrawLine(White, new Point(p.X, d.Y), new Point(p.X, d.Bottom));
    }

    void Label(DrawingContext dc, Box box, string text)
    {
        FormattedText f = TextMarks.Format(text, 13 * shot.Display.Scale, Brushes.White);
        double pad = 6 * shot.Display.Scale;
        double w = f.Width + pad * 2;
        double h = f.Height + pad;
        // The label sits 4 pixels above the box when it fits below the display's top edge,
        // otherwise 4 pixels inside the box. For example, with the display at Y 0 and h 30, a box
        // at Y 100 gives 66, but a box at Y 20 gives 24.
        double y = box.Y - h - 4 >= shot.Display.Box.Y ? box.Y - h - 4 : box.Y + 4;
        dc.DrawRoundedRectangle(Frozen(Color.FromArgb(210, 20, 20, 20)), null, new Rect(box.X, y, w, h), 4, 4);
        dc.DrawText(f, new Point(box.X + pad, y + pad / 2));
    }

    void Loupe(DrawingContext dc, Box d)
    {
        double s = shot.Display.Scale;
        // At Scale 1.5 the loupe is 15·10·1.5 = 225 pixels square.
        double size = LoupePixels * LoupeZoom * s;
        Pt c = control.Cursor;
        double x = c.X + 24 * s;
        double y = c.Y + 24 * s;
        // The loupe sits 24 scaled pixels below and right of the cursor, and flips to the left or
        // above when it would cross the display's right or bottom edge.
        if (x + size > d.Right) x = c.X - size - 24 * s;
        if (y + size > d.Bottom) y = c.Y - size - 24 * s;

        int half = LoupePixels / 2;
        // The source square is centred on the cursor (half is 7) in image-local coordinates, then
        // clipped to the image. When there is no overlap, from is null and only the black
        // background is drawn.
        int sx = (int)(c.X - d.X) - half;
        int sy = (int)(c.Y - d.Y) - half;
        Box? from = new Box(sx, sy, LoupePixels, LoupePixels)
            .Intersect(new Box(0, 0, d.W, d.H));
        Rect target = new Rect(x, y, size, size);

        dc.DrawRoundedRectangle(Brushes.Black, null, target, 8, 8);
        if (from is { } src)
        {
            dc.PushClip(new RectangleGeometry(target, 8, 8));
            BitmapSource patch = Images.FromRect(shot.Image,
                new Int32Rect((int)src.X, (int)src.Y, (int)src.W, (int)src.H));
            double scale = size / LoupePixels;
            DrawingGroup g = new DrawingGroup();
            RenderOptions.SetBitmapScalingMode(g, BitmapScalingMode.NearestNeighbor);
            using (DrawingContext gc = g.Open())
                gc.DrawImage(patch, new Rect(x + (src.X - sx) * scale, y + (src.Y - sy) * scale,
                    src.W * scale, src.H * scale));
            dc.DrawDrawing(g);
            double px = x + half * scale;
            double py = y + half * scale;
            // The accent square outlines the centre cell, which is the pixel under the cursor.
            dc.DrawRectangle(null, Accent, new Rect(px, py, scale, scale));
            dc.Pop();
        }

        dc.DrawRoundedRectangle(null, White, target, 8, 8);

        int lx = (int)(c.X - d.X);
        int ly = (int)(c.Y - d.Y);
        // The colour readout is shown only when the cursor maps to a pixel inside the frame
        // buffer.
        if (lx >= 0 && ly >= 0 && lx < shot.Frame.Width && ly < shot.Frame.Height)
        {
            // The buffer is indexed as 4 bytes per pixel, row by row with Width pixels per row.
            // Bytes are read in reverse order (i+2, i+1, i) to print BGRA storage as #RRGGBB.
            int i = (ly * shot.Frame.Width + lx) * 4;
            string hex = string.Create(CultureInfo.InvariantCulture,
                $"#{shot.Frame.Bgra[i + 2]:X2}{shot.Frame.Bgra[i + 1]:X2}{shot.Frame.Bgra[i]:X2}");
            FormattedText t = TextMarks.Format(hex, 12 * s, Brushes.White);
            dc.DrawText(t, new Point(x + (size - t.Width) / 2, y + size - t.Height - 4 * s));
        }
    }
}
