namespace Garvedex.Core;

/// <summary>A capture's title, for file names that say what the capture shows.</summary>
public static class SmartTitle
{
    private const int MaxWords = 6;
    private const int MaxLength = 60;

    /// <summary>The title made without a model: the first words of the recognised text that say
    /// something, else the window's title, else the app's name. Null when there is none of them.</summary>
    public static string? Fallback(string? app, string? window, string text)
    {
        foreach (var line in text.Split('\n'))
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(w => w.Any(char.IsLetter)).Take(MaxWords).ToList();
            if (words.Count >= 2 || words.Any(w => w.Length >= 4))
                return Short(string.Join(' ', words));
        }
        return Short(window) ?? Short(app);
    }

    /// <summary>What the model is asked, along with the picture.</summary>
    public static string Request(string? app, string? window, string text)
    {
        var request = "Suggest a short file name, two to six words, for this screenshot. " +
                      "Say what it shows, in the language of its text. Answer with the name alone, " +
                      "without quotes or an extension.";
        if (!string.IsNullOrWhiteSpace(app)) request += "\nApp: " + app;
        if (!string.IsNullOrWhiteSpace(window)) request += "\nWindow: " + window;
        if (!string.IsNullOrWhiteSpace(text))
            request += "\nText on screen:\n" + (text.Length > 2000 ? text[..2000] : text);
        return request;
    }

    /// <summary>A file-safe title from the model's answer: its first line, without quotes, an
    /// extension or a trailing full stop. Null when nothing is left.</summary>
    public static string? FromModel(string answer)
    {
        var line = answer.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
        if (line is null) return null;
        line = line.Trim('"', '\'', '«', '»', '“', '”', '`', '*', ' ');
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg" })
            if (line.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) line = line[..^ext.Length];
        return Short(line);
    }

    private static string? Short(string? text)
    {
        if (text is null) return null;
        var name = FileNameTemplate.Safe(text);
        if (name.Length > MaxLength)
        {
            var cut = name.LastIndexOf(' ', MaxLength);
            name = name[..(cut > 0 ? cut : MaxLength)].TrimEnd('.', ' ');
        }
        return name.Length == 0 ? null : name;
    }
}
