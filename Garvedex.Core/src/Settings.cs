using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvedex.Core;

// JSON, the whole thing rewritten on every save.
public sealed class Settings
{
    /// <summary>
    /// Initializers are the defaults, and they also fill any property an older file lacks, since
    /// the deserializer leaves absent properties as they are.
    /// </summary>
    public string? SaveFolder { get; set; }
    public ImageFormat Format { get; set; } = ImageFormat.Png;
    public double Quality { get; set; } = 0.90;
    public bool ScaleTo1x { get; set; }
    public bool AddScaleSuffix { get; set; }
    public string FileNameTemplate { get; set; } = "{title} {date} at {time}";
    public bool CloudNaming { get; set; }
    public int FileCounter { get; set; }
    public bool ShowCursor { get; set; }
    public bool ShowCrosshair { get; set; } = true;
    public bool ShowMagnifier { get; set; } = true;
    public int TimerSeconds { get; set; } = 5;
    public bool CopyToClipboard { get; set; } = true;
    public bool SaveToFile { get; set; } = true;
    public bool PlaySound { get; set; } = true;
    public AfterCapture AfterCapture { get; set; } = AfterCapture.QuickAccess;
    public DrawingStyle DrawingStyle { get; set; } = DrawingStyle.Pencil;
    public bool AskFileName { get; set; }
    public QuickAccessCorner QuickAccessCorner { get; set; } = QuickAccessCorner.BottomRight;
    public bool QuickAccessLarge { get; set; }
    public int QuickAccessAutoCloseSeconds { get; set; }
    public bool OcrKeepLineBreaks { get; set; } = true;
    public bool EscapeClosesEditor { get; set; } = true;
    public int HistoryRetentionDays { get; set; } = 30;

    // Recording.
    public int RecordFps { get; set; } = 30;
    public RecordQuality RecordQuality { get; set; } = RecordQuality.High;
    public bool RecordSystemAudio { get; set; } = true;
    public bool RecordMicrophone { get; set; } = true;
    public bool RecordCursor { get; set; } = true;
    public bool RecordClicks { get; set; } = true;
    public int RecordCountdown { get; set; } = 3;
    public bool RecordHideDesktopIcons { get; set; }
    public int GifFps { get; set; } = 12;
    public int GifMaxWidth { get; set; } = 800;

    public double[]? PreviousArea { get; set; }
    public Dictionary<string, string> Hotkeys { get; set; } = new();
    public bool OnboardingFinished { get; set; }

    // Whether a failure report leaves the machine, and whether the user has been asked.
    public bool SendErrorReports { get; set; }
    public bool ErrorReportsAsked { get; set; }

    // Off until the user turns it on themselves. A tool that puts itself in the start-up list is a
    // cheap way to be resented by everyone who notices.
    public bool StartWithWindows { get; set; }

    // What the what's-new note was last shown for, so it appears once per version.
    public string? LastVersionShown { get; set; }

    /// <summary>
    /// Enums are written by name, so renaming a member of a stored enum makes existing files
    /// unreadable, and they get set aside.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Missing or unreadable yields the defaults rather than a crash on first run.</summary>
    /// <remarks>
    /// A file that is there but cannot be read as settings is put to one side under a new name rather
    /// than overwritten, so the user's choices in it are not lost.
    /// </remarks>
    public static Settings Load(string path)
    {
        try
        {
            // A file holding only JSON null also yields the defaults.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(path), Options) ?? new();
        }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException)
        {
            // Present but locked, unreadable or malformed, so it is moved aside and defaults are
            // used. A missing file or folder skips this, as there is nothing to keep.
            SetAside(path);
            return new();
        }
    }

    private static void SetAside(string path)
    {
        try
        {
            // The name is timestamped to the second, so a second set-aside in the same second
            // replaces the first. A failed move is swallowed, so loading still returns defaults.
            if (File.Exists(path))
                File.Move(path, Path.Combine(Path.GetDirectoryName(path)!,
                    $"settings-unreadable-{DateTime.Now:yyyy-MM-dd-HHmmss}.json"), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Save(string path)
    {
        // The folder may not exist yet on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        HistoryStore.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(this, Options));
    }
}
