using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Input;
using Garvedex.Core;

namespace Garvedex;

/// <summary>
/// System-wide hotkeys, the way CleanShot X owns ⌘⇧3-9. Every action has a combination
/// the user chose (or the defaults taken from CleanShot X), a shortcut that cannot be
/// registered is dropped and reported rather than silently doing nothing.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    // The rows of the table. The action's key is what the user's choice is saved under, so
    // do not rename those: saved choices would stop matching them.
    public static readonly (AppAction Action, string En, string Ru, string Default)[] Table =
    {
        (AppAction.CaptureFullscreen, "Capture screen",               "Снимок экрана",                "Ctrl+Shift+3"),
        (AppAction.CaptureArea,       "Capture area",                 "Снимок области",               "Ctrl+Shift+4"),
        (AppAction.CaptureWindow,     "Capture window",               "Снимок окна",                  "Ctrl+Shift+5"),
        (AppAction.CaptureScrolling,  "Scrolling capture",            "Длинный скриншот",             "Ctrl+Shift+6"),
        (AppAction.CaptureText,       "Capture text",                 "Распознать текст",             "Ctrl+Shift+7"),
        (AppAction.RecordVideo,       "Record screen",                "Запись экрана",                "Ctrl+Shift+8"),
        (AppAction.CapturePrevious,   "Capture previous area",        "Снимок той же области",        "Ctrl+Shift+9"),
        (AppAction.CaptureTimed,      "Capture with a timer",         "Снимок с задержкой",           ""),
        (AppAction.RecordGif,         "Record GIF",                   "Запись GIF",                   ""),
        (AppAction.StopRecording,     "Stop recording",               "Остановить запись",            ""),
        (AppAction.OpenHistory,       "Open history",                 "Открыть историю",              ""),
        (AppAction.EditLast,          "Edit the last capture",        "Редактировать последний снимок", ""),
        (AppAction.EditClipboard,     "Edit the clipboard's image",   "Редактировать картинку из буфера", ""),
        (AppAction.RestoreCard,       "Bring back the last thumbnail", "Вернуть последнюю миниатюру", ""),
    };

    private readonly HwndSource _source;
    private readonly Action<AppAction> _perform;
    /// <summary>
    /// Maps each registration id to the action it triggers.
    /// </summary>
    private readonly Dictionary<int, AppAction> _ids = new();

    public HotkeyManager(Action<AppAction> perform)
    {
        _perform = perform;
        // A zero-sized window with no style bits is never shown and exists only to receive
        // WM_HOTKEY.
        _source = new HwndSource(new HwndSourceParameters("GarvedexHotkeys") { Width = 0, Height = 0, WindowStyle = 0 });
        _source.AddHook(Hook);
    }

    /// <summary>The chosen combination: the user's own, else the shipped default.</summary>
    public static string KeysFor(AppAction action)
        => AppSettings.Current.Hotkeys.TryGetValue(action.ToString(), out var keys) ? keys
           : Table.First(t => t.Action == action).Default;

    /// <summary>
    /// Register every action that has a combination. Returns the ones that could not be
    /// taken (another app owns them), with their shortcut, so the caller can say so.
    /// </summary>
    public List<string> Register()
    {
        // Releases the previous registrations first, so calling Register again after the user
        // changes a shortcut does not leave old combinations held.
        foreach (var old in _ids.Keys)
            Native.UnregisterHotKey(_source.Handle, old);
        _ids.Clear();

        var failed = new List<string>();
        int id = 1;
        foreach (var (action, en, ru, _) in Table)
        {
            var keys = KeysFor(action);
            if (keys.Length == 0) continue;                // switched off
            // Text that does not parse is skipped without being added to the failed list.
            if (!TryParse(keys, out var mods, out var vk)) continue;
            // The id advances only on success, so a failed combination's id is reused by the next
            // action and registered ids run from 1 with no gaps. MOD_NOREPEAT keeps a held-down
            // combination from firing again and again.
            if (Native.RegisterHotKey(_source.Handle, id, mods | Native.MOD_NOREPEAT, vk))
                _ids[id++] = action;
            else
                failed.Add($"{L.T(en, ru)} ({keys})");
        }
        return failed;
    }

    public static bool TryParse(string text, out uint mods, out uint vk)
    {
        mods = 0;
        vk = 0;
        if (HotkeyText.Parse(text) is not { } combo
            || !Enum.TryParse<Key>(combo.Key, out var key)) return false;
        if (combo.Ctrl) mods |= Native.MOD_CONTROL;
        if (combo.Shift) mods |= Native.MOD_SHIFT;
        if (combo.Alt) mods |= Native.MOD_ALT;
        if (combo.Win) mods |= Native.MOD_WIN;
        vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        // A key with no virtual-key code maps to 0 and counts as unparseable.
        return vk != 0;
    }

    /// <summary>Render a finished combination for the box the user is setting.</summary>
    public static string? Describe(Key key, ModifierKeys mods)
    {
        // A modifier pressed on its own is not a finished combination, so null keeps the box
        // waiting for a real key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin or Key.System)
            return null;
        return HotkeyText.Format(
            mods.HasFlag(ModifierKeys.Control), mods.HasFlag(ModifierKeys.Shift),
            mods.HasFlag(ModifierKeys.Alt), mods.HasFlag(ModifierKeys.Windows),
            key.ToString());
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // WM_HOTKEY carries the id passed to RegisterHotKey in wParam; ids not in the table leave
        // the message unhandled.
        if (msg == Native.WM_HOTKEY && _ids.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            _perform(action);
        }
        return 0;
    }

    public void Dispose()
    {
        // Unregister before disposing the source, while its handle is still valid.
        foreach (var id in _ids.Keys)
            Native.UnregisterHotKey(_source.Handle, id);
        _source.Dispose();
    }
}
