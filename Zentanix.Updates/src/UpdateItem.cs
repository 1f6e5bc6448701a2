/*
 * Describes one offered installer with the values that the download and the start check it
 * against. NotesIn picks release notes for a language and falls back step by step.
 */
namespace Zentanix.Updates;

/// <summary>
/// One file that is offered: a new installer of a program, and what it takes to accept it.
/// </summary>
public sealed record UpdateItem(
    string Version,
    long Build,
    string Url,
    long Length,
    string Arch,
    string Sha256,
    string Signature,
    string? Os,
    string? MinOs)
{
    /// <summary>
    /// The release notes, by language.
    /// </summary>
    public IReadOnlyDictionary<string, string> Notes { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// The notes in the language given, if there are any; otherwise in English,
    /// otherwise in whichever one is there.
    /// </summary>
    public string NotesIn(string language)
    {
        if (Notes.TryGetValue(language, out var text)) return text;
        if (Notes.TryGetValue("en", out text)) return text;
        // An empty string, not null, when there are no notes at all. Otherwise, which entry comes
        // first is up to the dictionary.
        return Notes.Values.FirstOrDefault() ?? "";
    }
}
