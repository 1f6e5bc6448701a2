/*
 * Declares the callback interface for acting on a single CaptureItem, plus enums naming app-level
 * actions, the two editor modes and each mode's tool set.
 */
namespace Garvedex;
using System.Diagnostics.CodeAnalysis;
using Garvedex.Core;

public interface ICardActions
{
    void Edit(CaptureItem item);
    void Pin(CaptureItem item);
    void TrimVideo(CaptureItem item);
}

public enum AppAction { CaptureArea, CapturePrevious, CaptureWindow, CaptureFullscreen, CaptureTimed, CaptureScrolling, CaptureText, RecordVideo, RecordGif, StopRecording, OpenHistory, EditLast, EditClipboard, RestoreCard }

public enum EditorMode { Annotate, Picture }

public enum EditorTool { Select, Arrow, Line, Rectangle, FilledRectangle, Ellipse, Text, Pencil, Highlighter, Counter, Redact, Spotlight, Magnifier, Crop }

/// <summary>
/// PictureTool is a separate, smaller set from EditorTool, with its own Select and Text values.
/// </summary>
public enum PictureTool { Select, Eraser, Text, Eyedropper }
