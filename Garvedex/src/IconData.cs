/*
 * Maps each button glyph name to WPF path markup in a 20-by-20 unit box, so a caller looks a name
 * up in Paths and parses the string into a geometry. A few shared shapes are kept as constants and
 * joined onto further figures by string concatenation, which is why each appended piece begins
 * with a space before its M command.
 */
namespace Garvedex;

/// <summary>
/// The icon set's path data, by name, in a 20-unit box. Plain placeholder glyphs: simple filled
/// shapes that tell the buttons apart until the drawn set replaces them.
/// </summary>
public static class IconData
{
    // Shapes the glyphs are built from.
    const string Box = "M3,3 H17 V17 H3 Z M5,5 V15 H15 V5 Z";
    /// <summary>
    /// A full circle of radius 8 centred at 10,10. An arc whose end equals its start draws nothing,
    /// so the end sits 0.01 left of the start at 9.99,2, and the large-arc flag 1 takes the long
    /// way round, leaving a gap too small to see.
    /// </summary>
    const string Disc = "M10,2 A8,8 0 1 1 9.99,2 Z";
    /// <summary>
    /// The inner circle of radius 6 runs with sweep flag 0, the other way round from the outer one,
    /// so it cuts a hole under either fill rule and leaves a band 2 units wide. Its end is nudged
    /// to 10.01 for the same reason as the disc's.
    /// </summary>
    const string Ring = "M10,2 A8,8 0 1 1 9.99,2 Z M10,4 A6,6 0 1 0 10.01,4 Z";

    /// <summary>
    /// Filled with index initializers, so a name listed twice would replace its earlier entry
    /// instead of throwing. Keys compare case-sensitively with the default comparer.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Paths = new Dictionary<string, string>
    {
        ["arrow"] = "M3,16 L14,5 L10,5 L10,3 L17,3 L17,10 L15,10 L15,6 L4,17 Z",
        ["camera"] = "M2,6 H6 L8,4 H12 L14,6 H18 V16 H2 Z M10,8 A3,3 0 1 0 10.01,8 Z",
        ["close"] = "M4,5 L5,4 L10,9 L15,4 L16,5 L11,10 L16,15 L15,16 L10,11 L5,16 L4,15 L9,10 Z",
        ["copy"] = "M6,2 H16 V14 H14 V4 H6 Z M3,6 H12 V18 H3 Z M5,8 V16 H10 V8 Z",
        ["counter"] = Ring + " M9,6 H11 V14 H9 Z",
        ["crop"] = "M5,2 H7 V13 H18 V15 H5 Z M2,5 H15 V18 H13 V7 H2 Z",
        ["drag"] = "M7,4 A1.5,1.5 0 1 0 7.01,4 Z M13,4 A1.5,1.5 0 1 0 13.01,4 Z M7,10 A1.5,1.5 0 1 0 7.01,10 Z M13,10 A1.5,1.5 0 1 0 13.01,10 Z M7,16 A1.5,1.5 0 1 0 7.01,16 Z M13,16 A1.5,1.5 0 1 0 13.01,16 Z",
        ["edit"] = "M3,17 L4,13 L13,4 L16,7 L7,16 Z",
        ["ellipse"] = "M10,4 A8,6 0 1 1 9.99,4 Z M10,6 A6,4 0 1 0 10.01,6 Z",
        ["eraser"] = "M3,13 L11,5 L16,10 L10,16 H5 Z",
        ["eyedropper"] = "M14,2 L18,6 L15,9 L6,18 H2 V14 L11,5 Z",
        ["filled"] = "M3,3 H17 V17 H3 Z",
        ["folder"] = "M2,4 H8 L10,6 H18 V16 H2 Z",
        ["highlighter"] = "M4,14 L12,3 L17,7 L9,17 H4 Z",
        ["history"] = Ring + " M9,5 H11 V10 H14 V12 H9 Z",
        ["info"] = Ring + " M9,8 H11 V15 H9 Z M9,5 H11 V7 H9 Z",
        ["keyboard"] = "M2,5 H18 V15 H2 Z M4,7 V9 H6 V7 Z M8,7 V9 H10 V7 Z M12,7 V9 H14 V7 Z M5,11 V13 H15 V11 Z",
        ["line"] = "M3,16 L16,3 L17,4 L4,17 Z",
        ["magnifier"] = "M8,2 A6,6 0 1 1 7.99,2 Z M8,4 A4,4 0 1 0 8.01,4 Z M12,13 L13,12 L18,17 L17,18 Z",
        ["more"] = "M4,10 A1.5,1.5 0 1 0 4.01,10 Z M10,10 A1.5,1.5 0 1 0 10.01,10 Z M16,10 A1.5,1.5 0 1 0 16.01,10 Z",
        ["pause"] = "M5,3 H8 V17 H5 Z M12,3 H15 V17 H12 Z",
        ["pencil"] = "M3,17 L4,13 L13,4 L16,7 L7,16 Z M14,3 L15,2 L18,5 L17,6 Z",
        ["pin"] = "M7,2 H13 V4 L12,5 V10 L15,13 H11 V18 H9 V13 H5 L8,10 V5 L7,4 Z",
        ["play"] = "M5,3 L17,10 L5,17 Z",
        ["redact"] = "M3,5 H17 V15 H3 Z M5,7 V9 H7 V7 Z M9,9 V11 H11 V9 Z M13,11 V13 H15 V11 Z",
        ["redo"] = "M4,14 A6,6 0 0 1 14,7 L12,5 H18 V11 L16,9 A4,4 0 0 0 6,14 Z",
        ["rectangle"] = Box,
        ["restart"] = Ring + " M10,6 L14,10 L10,14 Z",
        ["save"] = "M3,3 H15 L17,5 V17 H3 Z M6,3 V8 H13 V3 Z M6,11 V17 H14 V11 Z",
        ["search"] = "M8,2 A6,6 0 1 1 7.99,2 Z M8,4 A4,4 0 1 0 8.01,4 Z M12,13 L13,12 L18,17 L17,18 Z",
        ["select"] = "M4,2 L16,12 L11,12 L13,17 L11,18 L9,13 L5,16 Z",
        ["settings"] = Ring + " M10,7 A3,3 0 1 0 10.01,7 Z",
        ["spotlight"] = Disc,
        ["stack"] = "M3,12 H17 V17 H3 Z M4,7 H16 V11 H4 Z M5,3 H15 V6 H5 Z",
        ["stop"] = "M4,4 H16 V16 H4 Z",
        ["text"] = "M3,3 H17 V6 H11.5 V17 H8.5 V6 H3 Z",
        ["trash"] = "M3,4 H17 V6 H3 Z M7,2 H13 V4 H7 Z M4,7 H16 L15,18 H5 Z",
        ["undo"] = "M16,14 A6,6 0 0 0 6,7 L8,5 H2 V11 L4,9 A4,4 0 0 1 14,14 Z",
        ["video"] = "M2,5 H13 V15 H2 Z M14,8 L18,5 V15 L14,12 Z",
    };
}
