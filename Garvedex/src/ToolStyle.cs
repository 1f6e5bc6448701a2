using System.Text.Json.Serialization;
using Garvedex.Core;

namespace Garvedex;

/// <summary>
/// The look of one tool — the same shape everywhere, so a color or a weight moves
/// from one tool to the next with the same field names.
/// </summary>
public sealed class ToolStyle
{
    /// <summary>
    /// Both tables are indexed by Size. The default Size 2 gives a width of 8 and a font size of
    /// 24.
    /// </summary>
    private static readonly double[] Widths = { 2.5, 5, 8, 12, 16 };   // by Size 0..4
    private static readonly double[] Fonts = { 14, 18, 24, 32, 44 };

    public Garvedex.Core.LineStyle LineStyle { get; set; }

    public string Color { get; set; } = "#FF3B30";
    public int Size { get; set; } = 2;
    public TextStyle TextStyle { get; set; } = TextStyle.Outlined;
    public StrokeSmoothing Smoothing { get; set; } = StrokeSmoothing.Strong;
    public PointerKind PointerKind { get; set; }
    public RedactMode RedactMode { get; set; }

    /// <summary>
    /// Size is clamped, so 7 reads as 16 and -1 as 2.5.
    /// </summary>
    [JsonIgnore] public double LineWidth => Widths[System.Math.Clamp(Size, 0, 4)];
    [JsonIgnore] public double FontSize => Fonts[System.Math.Clamp(Size, 0, 4)];
    [JsonIgnore]
    public Rgba Rgba
    {
        get => FromHex(Color);
        set => Color = ToHex(value);
    }

    /// <summary>
    /// Alpha is dropped and each channel is truncated: 0.5 gives 127, written as "7F".
    /// </summary>
    public static string ToHex(Rgba c) =>
        $"#{(int)(c.R * 255):X2}{(int)(c.G * 255):X2}{(int)(c.B * 255):X2}";

    /// <summary>
    /// Alpha always comes back as 1. Only the low 24 bits are used, and text that is not hex falls
    /// back to red.
    /// </summary>
    public static Rgba FromHex(string hex)
    {
        try
        {
            int v = System.Convert.ToInt32(hex.TrimStart('#'), 16);
            return new Rgba((v >> 16 & 0xFF) / 255.0, (v >> 8 & 0xFF) / 255.0, (v & 0xFF) / 255.0, 1.0);
        }
        catch (System.FormatException) { return Rgba.Red; }
    }

    /// <summary>
    /// <b>What a tool starts at until it is customized</b> — its own defaults: the highlighter
    /// ships yellow and thick, the pencil ships a freehand stroke instead of the smooth one.
    /// </summary>
    public static ToolStyle Initial(EditorTool tool)
    {
        var style = new ToolStyle();
        switch (tool)
        {
            case EditorTool.Highlighter:
                // Set through Rgba, so the colour is stored as hex in Color.
                style.Rgba = Rgba.Yellow; style.Size = 3;
                break;
            case EditorTool.Pencil:
                style.Smoothing = StrokeSmoothing.Normal;
                break;
            case EditorTool.Redact:
                style.Rgba = Rgba.Black;
                break;
            case EditorTool.Arrow:
            case EditorTool.Line:
            case EditorTool.Rectangle:
                style.Size = 3;
                break;
            case EditorTool.Text:
            case EditorTool.Counter:
                style.PointerKind = PointerKind.Tail;
                break;
        }
        return style;
    }

    /// <summary>
    /// This is a shallow copy. Color is an immutable string, so changing it on the copy leaves the
    /// original as it was.
    /// </summary>
    public ToolStyle Copy() => (ToolStyle)MemberwiseClone();
}
