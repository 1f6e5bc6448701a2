using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvedex.Core;

/// <summary>File names from the template in Settings, such as "{title} {date} at {time}".</summary>
public static class FileNameTemplate
{
    /// <summary>What a capture's values fill in. <paramref name="Date"/> is shown in
    /// <paramref name="Zone"/>.</summary>
    public sealed record Context(DateTimeOffset Date, TimeZoneInfo Zone, string? App, string? Window,
        string? Title, int Counter);

    /// <summary>Every token a template may hold.</summary>
    public static readonly IReadOnlyList<string> Tokens = ["{title}", "{app}", "{window}", "{date}", "{time}", "{counter}"];

    /// <summary>Whether the name comes from what the capture shows.</summary>
    public static bool NamesByContent(string template) =>
        template.Contains("{title}", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the name takes the running number.</summary>
    public static bool UsesCounter(string template) =>
        template.Contains("{counter}", StringComparison.OrdinalIgnoreCase);

    /// <summary>The template with its tokens filled in, made safe for a file name. A token with no
    /// value drops out with its spaces; a name left empty is "Screenshot".</summary>
    public static string Render(string template, Context context)
    {
        var local = TimeZoneInfo.ConvertTime(context.Date, context.Zone);
        // Each token of the template is filled once, so token text inside a value stays as it is.
        var name = Regex.Replace(template, @"\{(title|app|window|date|time|counter)\}", token => token.Groups[1].Value.ToLowerInvariant() switch
        {
            "title" => context.Title ?? "",
            "app" => context.App ?? "",
            "window" => context.Window ?? "",
            "date" => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "time" => local.ToString("HH.mm.ss", CultureInfo.InvariantCulture),
            _ => context.Counter.ToString(CultureInfo.InvariantCulture),
        }, RegexOptions.IgnoreCase);
        var safe = Safe(name);
        return safe.Length == 0 ? "Screenshot" : safe;
    }

    /// <summary>
    /// baseName + suffix + "." + ext, or, while that is taken, the same with " (2)", " (3)" and so
    /// on after the base name. Hands back the first name that isn't taken.
    /// </summary>
    public static string UniqueFileName(string baseName, string suffix, string ext, Func<string, bool> taken)
    {
        var name = $"{baseName}{suffix}.{ext}";
        for (var n = 2; taken(name); n++) name = $"{baseName} ({n}){suffix}.{ext}";
        return name;
    }

    /// <summary>Text that Windows takes as a file name: no reserved characters, no control
    /// characters, single spaces, no dots or spaces at the end, at most 120 characters.</summary>
    internal static string Safe(string text)
    {
        var chars = text.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? ' ' : c).ToArray();
        var name = string.Join(' ', new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (name.Length > 120) name = name[..120];
        return name.TrimEnd('.', ' ');
    }
}
