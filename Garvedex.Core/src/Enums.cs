/*
 * Named choices used across the core. Settings saves the enum values it holds to JSON by member
 * name, so renaming a member makes an existing file unreadable, and Load then sets that file aside
 * and uses defaults.
 */
namespace Garvedex.Core;

public enum AfterCapture
{
    QuickAccess,
    OpenEditor,
    Nothing
}

public enum DrawingStyle
{
    Classic,
    Pencil
}

public enum Handle
{
    Start,
    End,
    Control,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left
}

public enum ImageFormat
{
    Png,
    Jpeg
}

public enum LineStyle
{
    Solid,
    Pencil,
    Dashed
}

public enum PointerKind
{
    Arrow,
    Line,
    Tail
}

public enum QuickAccessCorner
{
    BottomLeft,
    BottomRight
}

public enum RecordQuality
{
    Low,
    Medium,
    High
}

public enum RedactMode
{
    Pixelate,
    Blur,
    Blackout
}

/// <summary>
/// Stitcher.Add returns Lost for a frame of another size or with no match, and Full when the page
/// would pass its height cap.
/// </summary>
public enum StitchOutcome
{
    First,
    Added,
    Unchanged,
    Revisited,
    Lost,
    Full
}

public enum StrokeSmoothing
{
    None,
    Normal,
    Strong
}

public enum TextAlignment
{
    Left,
    Center,
    Right
}

public enum TextStyle
{
    Plain,
    Outlined,
    Background,
    Pill,
    Light,
    Framed
}

public enum TextWeight
{
    Regular,
    Medium,
    Semibold,
    Bold
}
