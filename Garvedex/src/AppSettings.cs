using Garvedex.Core;

namespace Garvedex;

// The settings live in one place and are saved to the settings file.
public static class AppSettings
{
    /// <summary>
    /// Settings are loaded once, on first use, and Save writes this same instance back.
    /// </summary>
    public static Settings Current { get; } = Settings.Load(AppPaths.SettingsFile);

    public static void Save() => Current.Save(AppPaths.SettingsFile);

    // The folder that Save asks for first: what the user picked before, or Pictures\Garvedex.
    public static string SaveFolder => Current.SaveFolder ?? Path.Combine(AppPaths.Pictures, "Garvedex");
}
