namespace Garvedex.Core;

/// <summary>One recognized line, in the screenshot's own pixels.</summary>
public sealed record RecognizedLine(string Text, Box Box);

/// <summary>Joins recognized lines back into text.</summary>
public static class TextAssembly
{
    private sealed record Row(string Text, double MinY, double MaxY);

    /// <summary>
    /// Rows from top to bottom, the lines at one height joined left to right. Without line breaks,
    /// rows run on into each other unless the gap above one is wider than a usual row, which starts
    /// a new paragraph.
    /// </summary>
    public static string Join(IEnumerable<RecognizedLine> lines, bool keepLineBreaks)
    {
        var rows = Rows(lines);
        if (rows.Count is 0) return "";
        if (keepLineBreaks) return string.Join('\n', rows.Select(r => r.Text));

        // This is the median row height, the upper middle when the count is even. A gap above a
        // row of more than 0.9 of it, e.g. 18 px for 20 px rows, starts a paragraph.
        var gap = rows.Select(r => r.MaxY - r.MinY).Order().ElementAt(rows.Count / 2);
        var text = rows[0].Text;
        for (var i = 1; i < rows.Count; i++)
            text = rows[i].MinY - rows[i - 1].MaxY > gap * 0.9 ? text + "\n" + rows[i].Text : Glue(text, rows[i].Text);
        return text;
    }

    /// <summary>
    /// How one line continues from the one before it. A word hyphenated across the break is put back
    /// together; anything else runs on with a space.
    /// </summary>
    public static string Glue(string text, string next) =>
        text.Length >= 2 && text[^1] == '-' && next.Length > 0 && char.IsLower(next[0]) && char.IsLetter(text[^2])
            ? text[..^1] + next
            : text + " " + next;

    private static List<Row> Rows(IEnumerable<RecognizedLine> lines)
    {
        var rows = new List<List<RecognizedLine>>();
        // Empty texts are dropped, so input with only empty lines yields an empty string.
        foreach (var line in lines.Where(l => l.Text.Length > 0).OrderBy(l => l.Box.MidY))
        {
            // Lines come sorted by their middle. A line joins the row when its middle is within
            // half the shorter height of the row's last line.
            if (rows.Count > 0 &&
                Math.Abs(rows[^1][^1].Box.MidY - line.Box.MidY) <
                Math.Min(rows[^1][^1].Box.H, line.Box.H) * 0.5)
                rows[^1].Add(line);
            else
                rows.Add([line]);
        }
        return rows.Select(g => new Row(
            string.Join(' ', g.OrderBy(l => l.Box.X).Select(l => l.Text)),
            g.Min(l => l.Box.Y),
            g.Max(l => l.Box.Bottom))).ToList();
    }
}
