using System.Globalization;

namespace Garvedex;

/// <summary>
/// Bilingual strings. English is the default; Russian is selected when the
/// operating system UI language is Russian.
/// </summary>
internal static class L
{
    /// <summary>
    /// Read once when the type is first used; later culture changes are ignored.
    /// </summary>
    public static readonly bool IsRussian =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";

    public static string T(string en, string ru) => IsRussian ? ru : en;
}
