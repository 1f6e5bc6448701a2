/*
 * Manages per-user registry entries under HKCU for the running executable. Apply adds or removes a
 * Run value that launches the executable with --background. RegisterFiles associates the .shot
 * extension and the garvedex URL scheme with the executable. It writes nothing when both open
 * commands already match, and it signals an association change only after writing. Registry
 * access, IO and security errors are logged rather than thrown; any other exception propagates.
 */
using Microsoft.Win32;

namespace Garvedex;

/// <summary>
/// Автозапуск и регистрация файлов .shot и протокола garvedex.
/// </summary>
public static class Startup
{
    /// <summary>
    /// This shell event id tells SHChangeNotify that file associations changed, so the shell picks
    /// up the new handler.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Apply(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // When ProcessPath is null, the entry is removed even if on is true.
            if (on && Environment.ProcessPath is { } exe)
            {
                key.SetValue("Garvedex", $"\"{exe}\" --background");
            }
            else
            {
                // With throwOnMissingValue false, turning startup off also succeeds when no entry
                // exists.
                key.DeleteValue("Garvedex", throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
        {
            Log.Error("Could not change the startup entry", ex);
        }
    }

    public static void RegisterFiles()
    {
        // Without an executable path no command can be built, so registration is skipped entirely.
        if (Environment.ProcessPath is not { } exe)
        {
            return;
        }
        try
        {
            // Регистрация .shot пишет в HKCU\Software\Classes. Идемпотентно: если команды не изменились,
            // ничего не пишем, чтобы SHChangeNotify не будил проводник на каждом запуске.
            var command = $"\"{exe}\" \"%1\"";
            // The shell replaces %1 with the opened file's path or the full garvedex URL.
            var urlCommand = $"\"{exe}\" \"%1\"";
            using (var existing = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Garvedex.Project\shell\open\command"))
            using (var existingUrl = Registry.CurrentUser.OpenSubKey(@"Software\Classes\garvedex\shell\open\command"))
            {
                // Both commands must already exist and match. If either key is missing or holds a
                // different path, every key below is rewritten.
                if (existing?.GetValue("") is string cur && cur == command
                    && existingUrl?.GetValue("") is string curUrl && curUrl == urlCommand)
                {
                    return;
                }
            }
            using (var ext = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.shot"))
            {
                // The extension key's default value names the class key that holds the icon and
                // open command.
                ext.SetValue("", "Garvedex.Project");
            }
            using (var cls = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Garvedex.Project"))
            {
                cls.SetValue("", L.T("Garvedex project", "Проект Garvedex"));
                using (var icon = cls.CreateSubKey("DefaultIcon"))
                {
                    // The ",0" suffix selects the first icon resource inside the executable.
                    icon.SetValue("", $"\"{exe}\",0");
                }
                using var cmd = cls.CreateSubKey(@"shell\open\command");
                cmd.SetValue("", command);
            }
            // Протокол garvedex: открытие по ссылке.
            using (var proto = Registry.CurrentUser.CreateSubKey(@"Software\Classes\garvedex"))
            {
                proto.SetValue("", "URL:Garvedex");
                // An empty "URL Protocol" value marks this key as a URL scheme handler.
                proto.SetValue("URL Protocol", "");
                using var cmd = proto.CreateSubKey(@"shell\open\command");
                cmd.SetValue("", urlCommand);
            }
            Native.SHChangeNotify(SHCNE_ASSOCCHANGED, 0u, IntPtr.Zero, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
        {
            Log.Error("Could not register .shot files", ex);
        }
    }
}
