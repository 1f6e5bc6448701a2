using System.Windows.Media.Imaging;
using Garvedex.Core;

namespace Garvedex;

/// <summary>
/// A finished capture on its way out: the item to put aside, plus what came of
/// saving it and copying it — errors included.
/// </summary>
public sealed record Delivery(CaptureItem Item, BitmapSource Thumbnail,
    string? SaveError, string? ClipboardError = null);

/// <summary>
/// A finished acquisition, as the host holds it: the pixels, their scale, and how they came
/// to be — the mode, and the application and window at the cursor, when there was one.
/// </summary>
public sealed record Captured(BitmapSource Image, double Scale, string Mode, string App,
    string Window, DateTimeOffset Date, Box? SourceRect = null);
