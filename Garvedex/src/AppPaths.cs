namespace Garvedex;

// Where Garvedex keeps things on this computer.
//
// Roaming is for what follows the user to another machine. The history and the temporary
// captures stay local: pictures are megabytes, and syncing them around logon makes for a slow,
// surprising startup.
public static class AppPaths
{
    // The Pictures known folder, which follows folder redirection (OneDrive and the like).
    public static string Pictures => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

    /// <summary>
    /// Static readonly: the paths are read from the environment once, when AppPaths is first used.
    /// </summary>
    public static readonly string Local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garvedex");
    public static readonly string Roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garvedex");

    public static readonly string History = Path.Combine(Local, "History");
    /// <summary>
    /// This folder lives under the user's temp folder, apart from Local, so nothing kept there
    /// should be counted on to last.
    /// </summary>
    public static readonly string Temporary = Path.Combine(Path.GetTempPath(), "Garvedex");

    // The settings file and the tool styles.
    public static readonly string SettingsFile = Path.Combine(Roaming, "settings.json");
    public static readonly string StylesFile = Path.Combine(Roaming, "tool-styles.json");

    // The diagnosis log, kept local.
    public static readonly string LogFile = Path.Combine(Local, "Logs", "garvedex.log");
}
