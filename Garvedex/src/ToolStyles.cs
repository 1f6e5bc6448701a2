namespace Garvedex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvedex.Core;

/// <summary>
/// The editor's drawing-style library: each tool owns its own colours and
/// stroke widths. They persist across launches, while annotations simply
/// carry what they were drawn with.
/// </summary>
public sealed class ToolStyles
{
    /// <summary>
    /// Enums are written by name rather than number, and the file is indented.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    readonly Dictionary<EditorTool, ToolStyle> _styles;
    string? _appliedDrawing;

    public ToolStyles()
    {
        try
        {
            // A missing, unreadable or malformed file starts from an empty library. A file holding
            // only JSON null gives an empty library too.
            var stored = JsonSerializer.Deserialize<StoredStyles>(File.ReadAllBytes(AppPaths.StylesFile), Options);
            _styles = stored?.Styles ?? new();
            // This remembers which Drawing setting the stored styles were last defaulted from, so
            // the Apply below can skip when the setting is unchanged.
            _appliedDrawing = stored?.Drawing;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            _styles = new();
        }

        // On first launch nothing is recorded, so this always runs once and writes the file.
        Apply(AppSettings.Current.DrawingStyle);
    }

    public ToolStyle For(EditorTool tool)
    {
        // The default is stored as well as returned, so a later Save includes it and changes made
        // to the returned style are kept.
        if (!_styles.TryGetValue(tool, out var style))
            _styles[tool] = style = ToolStyle.Initial(tool);
        return style;
    }

    /// <summary>
    /// Tools whose annotations carry the stroke (colour, width, dash):
    /// line, arrow, pencil, and the shapes. Text has its own `text` style.
    /// </summary>
    public static bool HasLineStyle(EditorTool t) =>
        t is EditorTool.Arrow or EditorTool.Line or EditorTool.Rectangle or EditorTool.Ellipse or EditorTool.Pencil;

    /// <summary>
    /// Tools whose annotations carry the hand-drawn (rough) toggle: the
    /// line tools and the shapes, plus filled rectangles, text and counters.
    /// </summary>
    public static bool HasPencil(EditorTool t) =>
        HasLineStyle(t) || t is EditorTool.FilledRectangle or EditorTool.Text or EditorTool.Counter;

    /// <summary>
    /// The Settings "Drawing style" choice. Each change sets the stroke
    /// weight of every such tool and swaps the text tool's plain style; the
    /// annotations already drawn keep theirs.
    /// </summary>
    public void Apply(DrawingStyle drawing)
    {
        // The check is by enum name because that is how the setting is persisted. An unchanged
        // setting leaves every tool's current style alone.
        if (_appliedDrawing == drawing.ToString()) return;
        var cleaner = drawing == DrawingStyle.Classic;
        // Text is only moved off the old default. A text style the person picked themselves
        // survives the switch; for example, Classic turns Outlined into Plain.
        var oldPlain = cleaner ? TextStyle.Outlined : TextStyle.Plain;
        var newPlain = cleaner ? TextStyle.Plain : TextStyle.Outlined;
        foreach (var tool in Enum.GetValues<EditorTool>().Where(HasPencil))
        {
            var s = For(tool);
            // Every HasPencil tool gets its stroke weight reset, including filled rectangles, text
            // and counters.
            s.LineStyle = cleaner ? LineStyle.Solid : LineStyle.Pencil;
            if (tool == EditorTool.Text && s.TextStyle == oldPlain) s.TextStyle = newPlain;
        }
        _appliedDrawing = drawing.ToString();
        Save();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.StylesFile)!);
            HistoryStore.WriteAtomic(
                AppPaths.StylesFile,
                JsonSerializer.SerializeToUtf8Bytes(new StoredStyles
                {
                    Styles = _styles,
                    Drawing = _appliedDrawing,
                }, Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed save is only logged. The in-memory styles stay in use for this session.
            Log.Error("Saving tool styles failed", e);
        }
    }

    /// <summary>One JSON file: the per-tool styles and which setting they were
    /// last defaulted from.</summary>
    sealed class StoredStyles
    {
        public Dictionary<EditorTool, ToolStyle> Styles { get; set; } = new();
        public string? Drawing { get; set; }
    }
}
