/*
 * Runs OCR and barcode decoding over one BGRA frame and returns both results as a pair. Recognize
 * builds a bitmap from the frame bytes and shrinks it with Fit to the engine's size cap. Each
 * recognized line gets a Box normalized by the scaled bitmap's size. Codes are decoded separately
 * from the raw frame, and ClipboardText turns the pair into copyable text.
 */
namespace Garvedex;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using ZXing;
using Garvedex.Core;


/// <summary>Runs text recognition and code reading on a captured frame; line positions become normalized Box values.</summary>
public static class TextRecognition
{
    /// <summary>
    /// Each half catches only its listed exception types and logs them, so a failure leaves that
    /// half's list empty instead of throwing; other exception types still propagate.
    /// </summary>
    public static async Task<(List<RecognizedLine> Lines, List<string> Codes)> Recognize(Frame frame)
    {
        var lines = new List<RecognizedLine>();
        var codes = new List<string>();

        try
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            // A null engine means no profile language is supported for OCR, and the lines list
            // stays empty.
            if (engine is not null)
            {
                using var full = new SoftwareBitmap(BitmapPixelFormat.Bgra8, frame.Width, frame.Height, BitmapAlphaMode.Ignore);
                full.CopyFromBuffer(frame.Bgra.AsBuffer());
                using var bitmap = await Fit(full, (int)OcrEngine.MaxImageDimension);
                var result = await engine.RecognizeAsync(bitmap);
                // Boxes are divided by the scaled size, so they stay fractions of the frame: a
                // 4000x3000 frame with maxSide 2000 becomes 2000x1500, and a word starting at
                // x=1000 maps to 0.5.
                double w = bitmap.PixelWidth, h = bitmap.PixelHeight;
                foreach (var ocrLine in result.Lines)
                {
                    // The line's box is the union of its word rectangles, from the smallest
                    // left/top to the largest right/bottom.
                    double x1 = ocrLine.Words.Min(x => x.BoundingRect.X), y1 = ocrLine.Words.Min(x => x.BoundingRect.Y);
                    double x2 = ocrLine.Words.Max(x => x.BoundingRect.X + x.BoundingRect.Width);
                    double y2 = ocrLine.Words.Max(x => x.BoundingRect.Y + x.BoundingRect.Height);
                    lines.Add(new RecognizedLine(ocrLine.Text, new Box(x1 / w, y1 / h, (x2 - x1) / w, (y2 - y1) / h)));
                }
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
        {
            Log.Error("Text recognition failed", ex);
        }

        // Code reading is independent of text recognition (a failing OCR engine mustn't cost the codes).
        try
        {
            // TryInverted also attempts light-on-dark codes; TryHarder trades speed for more
            // thorough searching.
            var reader = new BarcodeReaderGeneric { AutoRotate = false, Options = { TryHarder = true, TryInverted = true } };
            var results = reader.DecodeMultiple(frame.Bgra, frame.Width, frame.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            // DecodeMultiple can return null when nothing is found, and empty texts are dropped.
            if (results is not null) codes.AddRange(results.Select(r => r.Text).Where(t => !string.IsNullOrEmpty(t)));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
        {
            Log.Error("Code reading failed", ex);
        }

        return (lines, codes);
    }

    /// <summary>The OCR engine caps the image dimension, so larger captures are scaled down.</summary>
    private static async Task<SoftwareBitmap> Fit(SoftwareBitmap bitmap, int maxSide)
    {
        int max = Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
        // A copy is returned even when no scaling is needed, because the caller disposes both the
        // source and the result.
        if (max <= maxSide) return SoftwareBitmap.Copy(bitmap);
        double factor = (double)maxSide / max;

        using var stream = new InMemoryRandomAccessStream();
        // The resize happens while encoding to an in-memory BMP, which is then decoded back into a
        // Bgra8 bitmap.
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.BmpEncoderId, stream);
        encoder.SetSoftwareBitmap(bitmap);
        // The cast truncates, so 3001x1000 with maxSide 2000 gives a factor of about 0.6664 and a
        // size of 2000x666.
        encoder.BitmapTransform.ScaledWidth = (uint)(bitmap.PixelWidth * factor);
        encoder.BitmapTransform.ScaledHeight = (uint)(bitmap.PixelHeight * factor);
        await encoder.FlushAsync();
        // The stream must be rewound after writing, or the decoder would start reading at the end.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
    }

    /// <summary>
    /// Any decoded code takes precedence, and the OCR lines are ignored entirely; several codes are
    /// joined with '\n'.
    /// </summary>
    public static string ClipboardText((List<RecognizedLine> Lines, List<string> Codes) r, bool keepLineBreaks) =>
        r.Codes.Count > 0 ? string.Join('\n', r.Codes) : TextAssembly.Join(r.Lines, keepLineBreaks);
}
