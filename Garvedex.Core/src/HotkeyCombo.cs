namespace Garvedex.Core;

/// <summary>
/// A hotkey: a key plus the modifiers held with it.
/// </summary>
public readonly record struct HotkeyCombo(
    bool Ctrl, bool Shift, bool Alt, bool Win, string Key);

/// <summary>
/// The text form of a hotkey, such as "B" and "Ctrl+Shift+B"; a digit key is
/// written without its "D".
/// </summary>
public static class HotkeyText
{
    /// <summary>Read a hotkey from its text; null when no key is named.</summary>
    public static HotkeyCombo? Parse(string text)
    {
        var ctrl = false; var shift = false; var alt = false; var win = false; string? key = null;
        // Empty parts are dropped, so "+" alone yields no key and null. Modifier names match
        // case-sensitively.
        foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part)
            {
                case "Ctrl": ctrl = true; break;
                case "Shift": shift = true; break;
                case "Alt": alt = true; break;
                case "Win": win = true; break;
                // A later non-modifier part replaces an earlier one, so "A+B" gives key "B".
                // "Ctrl+5" gives key "D5".
                default: key = part is { Length: 1 } d && char.IsDigit(d[0]) ? "D" + part : part; break;
            }
        }
        return key is null ? null : new HotkeyCombo(ctrl, shift, alt, win, key);
    }

    /// <summary>
    /// The text for a combination — null for a key without a modifier, unless it is
    /// a function key.
    /// </summary>
    public static string? Format(bool ctrl, bool shift, bool alt, bool win, string key)
    {
        // For example, "F5" alone gives "F5", "B" alone gives null, and ("Ctrl", "B") gives
        // "Ctrl+B".
        if (!ctrl && !shift && !alt && !win && !IsFunctionKey(key)) return null;
        var parts = new List<string>();
        if (ctrl) parts.Add("Ctrl");
        if (shift) parts.Add("Shift");
        if (alt) parts.Add("Alt");
        if (win) parts.Add("Win");
        // "D5" is written "5"; "D" and "DX" stay as they are.
        parts.Add(key is ['D', var d] && char.IsDigit(d) ? key[1..] : key);
        return string.Join('+', parts);
    }

    // Function keys are the only ones allowed without a modifier: a bare letter
    // would take that key from every application.
    private static bool IsFunctionKey(string key) =>
        key is ['F', .. { Length: > 0 } rest] && rest.All(char.IsDigit);
}
