using Frame = Garvedex.Core.Frame;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Garvedex.Core;

namespace Garvedex;

/// <summary>Bridges between <see cref="Garvedex.Core.Frame"/> and WPF imaging.</summary>
public static class Images
{
    /// <summary>Frames are premultiplied BGRA: stride = width * 4.</summary>
    public static BitmapSource ToBitmap(Frame f)
    {
        // Frames are premultiplied BGRA, so the stride is four bytes a pixel: a 100-pixel row
        // spans 400 bytes.
        BitmapSource image = BitmapSource.Create(
            f.Width, f.Height, 96, 96, PixelFormats.Pbgra32, null, f.Bgra, f.Width * 4);
        // Freezing makes the bitmap immutable and lets it be used from threads other than the one
        // that made it.
        image.Freeze();
        return image;
    }

    /// <summary>Decode any source to a Pbgra32 frame.</summary>
    public static Frame ToFrame(BitmapSource source)
    {
        // A source already in Pbgra32 is read directly, with no conversion.
        BitmapSource pbgra = source.Format == PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);

        int w = pbgra.PixelWidth, h = pbgra.PixelHeight;
        // One 4-byte pixel each with no row padding: 100x50 needs 20000 bytes, matching the stride
        // passed below.
        var bytes = new byte[w * h * 4];
        pbgra.CopyPixels(bytes, w * 4, 0);
        return new Frame(w, h, bytes);
    }

    public static Frame Crop(Frame f, int x, int y, int w, int h)
    {
        // The rectangle must lie inside the frame, or BlockCopy throws.
        var bytes = new byte[w * h * 4];
        for (int row = 0; row < h; row++)
        {
            // Each row starts at ((y + row) * width + x) * 4. For a 200-wide frame with x = 10, y
            // = 5, row 0 starts at byte 4040.
            Buffer.BlockCopy(f.Bgra, ((y + row) * f.Width + x) * 4,
                bytes, row * w * 4, w * 4);
        }
        return new Frame(w, h, bytes);
    }

    /// <summary>
    /// Encode to PNG or JPEG. JPEG has no alpha, so the image is first composited onto an
    /// opaque white background.
    /// </summary>
    /// <param name="quality">JPEG quality in 0..1; ignored for PNG.</param>
    public static byte[] Encode(BitmapSource image, ImageFormat format, double quality = 1)
    {
        // Quality 0.75 becomes level 75. The cast truncates, and the clamp keeps the level in
        // 1..100, so quality 0 still encodes at 1.
        BitmapEncoder encoder = format == ImageFormat.Jpeg
            ? new JpegBitmapEncoder { QualityLevel = Math.Clamp((int)(quality * 100), 1, 100) }
            : new PngBitmapEncoder();

        // Only JPEG is flattened; PNG keeps its alpha.
        encoder.Frames.Add(BitmapFrame.Create(format == ImageFormat.Jpeg ? Opaque(image) : image));

        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Encode choosing the format from a file extension.</summary>
    public static byte[] EncodeForPath(BitmapSource image, string path, double quality)
    {
        // Lowercasing lets ".JPG" match. Any other extension, or none, gets PNG.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        bool jpeg = ext is ".jpg" or ".jpeg";
        return Encode(image, jpeg ? ImageFormat.Jpeg : ImageFormat.Png, quality);
    }

    public static byte[] Png(Frame f) => Encode(ToBitmap(f), ImageFormat.Png, 1);

    /// <summary>
    /// Composite a possibly transparent image onto an opaque white backdrop (no drop shadow),
    /// which is what JPEG gets. The image keeps its own size.
    /// </summary>
    static BitmapSource Opaque(BitmapSource image)
    {
        var visual = new DrawingVisual();
        using (DrawingContext ctx = visual.RenderOpen())
        {
            // White is drawn first so that transparent pixels blend onto it.
            ctx.DrawRectangle(Brushes.White, null,
                new System.Windows.Rect(0, 0, image.PixelWidth, image.PixelHeight));
            ctx.DrawImage(image,
                new System.Windows.Rect(0, 0, image.PixelWidth, image.PixelHeight));
        }
        return Rendered(visual, image.PixelWidth, image.PixelHeight);
    }

    /// <summary>
    /// Flatten a visual to a frozen Pbgra32 bitmap of the given size (at least 1x1), at 96 DPI.
    /// </summary>
    public static BitmapSource Rendered(Visual visual, int w, int h)
    {
        // Sizes are raised to at least 1 because RenderTargetBitmap rejects a zero width or
        // height.
        var bitmap = new RenderTargetBitmap(Math.Max(w, 1), Math.Max(h, 1),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Decode an image (PNG/JPEG) from bytes, convert to Pbgra32.</summary>
    public static BitmapSource Load(byte[] data)
    {
        using var stream = new MemoryStream(data);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        var converted = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Pbgra32, null, 0);
        converted.Freeze();
        return converted;
    }

    public static BitmapSource Load(string path) => Load(File.ReadAllBytes(path));

    /// <summary>
    /// Decode an image for display, downscaled while it decodes rather than after. The width is
    /// fitted to <c>maxPixels</c>, keeping the aspect ratio.
    /// </summary>
    /// <returns>The image, or <c>null</c> when it cannot be read.</returns>
    public static BitmapSource? Thumbnail(string path, int maxPixels)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path);
            // OnLoad reads the whole file during EndInit, so read errors surface inside this try
            // and the file is not held open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // Giving only the width keeps the image's aspect ratio.
            bitmap.DecodePixelWidth = maxPixels;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException or
            FileFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A scaled copy of <paramref name="source"/>. <c>factor</c> is what to multiply the width
    /// and height by: 0.5 halves the image, 2 doubles it.
    /// </summary>
    public static BitmapSource Scaled(BitmapSource source, double factor)
    {
        var scaled = new TransformedBitmap(source, new ScaleTransform(factor, factor));
        scaled.Freeze();
        return scaled;
    }

    /// <summary>
    /// Shrink an image so its longest side is at most <paramref name="longest"/> pixels; an image
    /// already small enough is returned as it is.
    /// </summary>
    public static BitmapSource Thumbnail(BitmapSource source, int longest)
    {
        // For 4000x3000 with longest 1000, the factor is 0.25, giving 1000x750.
        double factor = Math.Min(1, (double)longest / Math.Max(source.PixelWidth, source.PixelHeight));
        return factor >= 1 ? source : Scaled(source, factor);
    }

    /// <summary>Flip horizontally or vertically.</summary>
    public static BitmapSource Flipped(BitmapSource source, bool horizontal)
    {
        var flipped = new TransformedBitmap(source,
            new ScaleTransform(horizontal ? -1 : 1, horizontal ? 1 : -1));
        flipped.Freeze();
        return flipped;
    }

    /// <summary>
    /// A region of an image. Unlike cropping a <i>frame</i> (which copies BGRA pixels
    /// row by row), this stays a view over the source, so it is right for display.
    /// </summary>
    public static BitmapSource FromRect(BitmapSource source, System.Windows.Int32Rect rect)
    {
        var cropped = new CroppedBitmap(source, rect);
        cropped.Freeze();
        return cropped;
    }
}
