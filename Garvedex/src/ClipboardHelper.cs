using System.Collections.Specialized;
using System.Runtime.InteropServices;
using Garvedex.Core;

namespace Garvedex;

// The clipboard is shared, and another program holding it open makes a call fail for a moment:
// ask again a few times before giving up.
public static class ClipboardHelper
{
    static void Retry(Action action)
    {
        // This makes up to six tries with 50 ms between them. The sixth COMException reaches the
        // caller.
        for (int tries = 0; ; tries++)
        {
            try { action(); return; }
            catch (COMException) when (tries < 5) { Thread.Sleep(50); }
        }
    }

    // A PNG beside the plain bitmap, for programs that prefer the lossless form.
    public static void SetImage(BitmapSource image, byte[]? png = null) => Retry(() =>
    {
        var data = new DataObject();
        data.SetImage(image);
        // A PNG passed in saves encoding the image again. autoConvert false keeps the stream under
        // the "PNG" name only.
        data.SetData("PNG", new MemoryStream(png ?? Images.Encode(image, ImageFormat.Png)), autoConvert: false);
        // copy: true leaves the data on the clipboard after Garvedex exits.
        Clipboard.SetDataObject(data, copy: true);
    });

    public static void SetText(string text) => Retry(() => Clipboard.SetText(text));

    public static void SetFile(string path) => Retry(() => Clipboard.SetFileDropList(new StringCollection { path }));

    /// <summary>
    /// There is no retry here: any of these failures gives null.
    /// </summary>
    public static BitmapSource? GetImage()
    {
        try
        {
            // The PNG form is read first when present, and the plain bitmap only otherwise.
            if (Clipboard.GetData("PNG") is MemoryStream png) return Images.Load(png.ToArray());
            var bitmap = Clipboard.GetImage();
            // Frozen, the bitmap can be used from other threads.
            bitmap?.Freeze();
            return bitmap;
        }
        catch (Exception e) when (e is COMException or NotSupportedException or IOException)
        {
            return null;
        }
    }
}
