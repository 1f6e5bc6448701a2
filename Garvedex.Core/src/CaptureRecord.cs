/*
 * Holds the metadata for one capture, either an import or a recording as its Mode says, and turns
 * it into UTF-8 JSON bytes and back. Read requires id, date, mode, pixel width, pixel height and
 * scale, and throws FormatException when any of these is absent; the optional fields become null.
 * Write emits indented JSON with an upper-case id, a UTC date to the millisecond, and no keys for
 * null optional fields.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvedex.Core;

public sealed record CaptureRecord(
    Guid Id,
    DateTimeOffset Date,
    string Mode,
    int PixelWidth,
    int PixelHeight,
    double Scale)
{
    public const string ImportMode = "import";
    public const string RecordingMode = "recording";

    public string? AppName { get; init; }
    public string? WindowTitle { get; init; }
    public string? SavedFile { get; init; }
    public string? SourceName { get; init; }
    public string? FileName { get; init; }
    public double? Duration { get; init; }
    public string? Title { get; init; }

    public bool IsRecording => Mode == RecordingMode;
    public bool IsImported => Mode == ImportMode;
    /// <summary>
    /// Falls back to "capture.png" when FileName is null.
    /// </summary>
    public string HistoryFileName => FileName ?? "capture.png";

    public static CaptureRecord Read(byte[] data)
    {
        // Gives null for a missing or JSON-null property, so the "?? throw" below reports it as a
        // FormatException.
        string? Text(JsonNode? n) => n?.GetValue<string?>();
        var o = JsonNode.Parse(data) as JsonObject ?? throw new FormatException("Not a record");
        return new CaptureRecord(
            Guid.Parse(Text(o["id"]) ?? throw new FormatException("No id")),
            DateTimeOffset.Parse(Text(o["date"]) ?? throw new FormatException("No date"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            Text(o["mode"]) ?? throw new FormatException("No mode"),
            o["pixelWidth"]?.GetValue<int>() ?? throw new FormatException("No width"),
            o["pixelHeight"]?.GetValue<int>() ?? throw new FormatException("No height"),
            o["scale"]?.GetValue<double>() ?? throw new FormatException("No scale"))
        {
            AppName = Text(o["appName"]),
            WindowTitle = Text(o["windowTitle"]),
            SavedFile = Text(o["savedFile"]),
            SourceName = Text(o["sourceName"]),
            FileName = Text(o["fileName"]),
            Duration = o["duration"]?.GetValue<double>(),
            Title = Text(o["title"])
        };
    }

    public byte[] Write()
    {
        var o = new JsonObject
        {
            ["id"] = Id.ToString().ToUpperInvariant(),
            ["date"] = Date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture),
            ["mode"] = Mode,
            ["pixelWidth"] = PixelWidth,
            ["pixelHeight"] = PixelHeight,
            ["scale"] = Scale,
        };
        // Null optional values get no key at all rather than a JSON null, and Read treats both the
        // same way.
        void Put(string key, string? value) { if (value != null) o[key] = value; }
        Put("appName", AppName);
        Put("windowTitle", WindowTitle);
        Put("savedFile", SavedFile);
        Put("sourceName", SourceName);
        Put("fileName", FileName);
        Put("title", Title);
        if (Duration is { } du) o["duration"] = du;
        return JsonSerializer.SerializeToUtf8Bytes(o, new JsonSerializerOptions { WriteIndented = true });
    }
}
