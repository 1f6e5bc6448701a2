/*
 * Builds the app's palette once, when the type is first initialized. ReadDark reads the current
 * user's registry, and every colour and brush below takes its dark or light value from that single
 * answer, so a theme change made while the app runs shows only after a restart. Brushes are frozen
 * and shared by all windows. Apply points the application's accent resources at the palette at
 * startup, and Dress paints each window and then, once its native handle exists, its title bar
 * through DWM.
 */
namespace Garvedex;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

/// <summary>
/// The editor's look: warm neutrals with a teal-green accent, painted as
/// code values over Fluent so it reads consistently on any Windows theme
/// </summary>
public static class Theme
{
    /// <summary>
    /// Documented DWMWA attribute numbers for DwmSetWindowAttribute: immersive dark mode, border
    /// colour, caption colour and caption text colour.
    /// </summary>
    const int DwmUseImmersiveDarkMode = 20;
    const int DwmBorderColor = 34;
    const int DwmCaptionColor = 35;
    const int DwmTextColor = 36;

    /// <summary>
    /// Static fields initialize in textual order, so IsDark must stay above every field that reads
    /// it, and the three Color fields must stay above the brushes built from them; moved below,
    /// they would read false or an all-zero colour.
    /// </summary>
    public static readonly bool IsDark = ReadDark();

    // Inter, Segoe UI's face-alike, ships in Assets so the app looks one
    // way on every Windows install; Segoe UI is the fallback
    public static readonly FontFamily Font = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Inter, Segoe UI");

    static readonly Color GroundColor = IsDark
        ? Color.FromRgb(0x1A, 0x19, 0x17)
        : Color.FromRgb(0xF3, 0xF1, 0xEC);
    static readonly Color TextColor = IsDark
        ? Color.FromRgb(0xF2, 0xF0, 0xEB)
        : Color.FromRgb(0x1F, 0x1E, 0x1B);
    public static readonly Color AccentColor = IsDark
        ? Color.FromRgb(0x2E, 0x9C, 0x94)
        : Color.FromRgb(0x1F, 0x6B, 0x66);

    public static readonly Brush Ground = Solid(GroundColor);
    public static readonly Brush Surface = IsDark ? Solid(Color.FromRgb(0x25, 0x24, 0x22)) : Solid(Colors.White);
    public static readonly Brush Card = IsDark ? Solid(Color.FromRgb(0x2E, 0x2D, 0x2A)) : Solid(Color.FromRgb(0xF7, 0xF5, 0xF1));
    public static readonly Brush CardStroke = IsDark ? Solid(Color.FromRgb(0x3A, 0x38, 0x35)) : Solid(Color.FromRgb(0xEC, 0xE9, 0xE2));
    public static readonly Brush Line = IsDark ? Solid(Color.FromRgb(0x3A, 0x38, 0x35)) : Solid(Color.FromRgb(0xE9, 0xE6, 0xDF));
    public static readonly Brush NavSelected = IsDark ? Solid(Color.FromRgb(0x33, 0x31, 0x2E)) : Solid(Color.FromRgb(0xE7, 0xE4, 0xDC));
    public static readonly Brush SwitchOff = IsDark ? Solid(Color.FromRgb(0x4A, 0x48, 0x43)) : Solid(Color.FromRgb(0xD8, 0xD4, 0xCA));
    public static readonly Brush Text = Solid(TextColor);
    public static readonly Brush TextSecondary = IsDark ? Solid(Color.FromRgb(0xB9, 0xB5, 0xAC)) : Solid(Color.FromRgb(0x6B, 0x67, 0x5F));
    public static readonly Brush Group = IsDark ? Solid(Color.FromRgb(0x33, 0x31, 0x2E)) : Solid(Color.FromRgb(0xE9, 0xE6, 0xDE));
    /// <summary>
    /// Translucent overlays laid over whatever sits beneath: white lightens in dark mode, black
    /// darkens in light mode.
    /// </summary>
    public static readonly Brush Hover = IsDark
        ? Solid(Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF))
        : Solid(Color.FromArgb(0x10, 0x00, 0x00, 0x00));
    public static readonly Brush Pressed = IsDark
        ? Solid(Color.FromArgb(0x10, 0xFF, 0xFF, 0xFF))
        : Solid(Color.FromArgb(0x1C, 0x00, 0x00, 0x00));
    public static readonly Brush Panel = IsDark ? Solid(Color.FromRgb(0x2E, 0x2D, 0x2A)) : Solid(Colors.White);
    public static readonly Brush Stroke = IsDark ? Solid(Color.FromRgb(0x4A, 0x48, 0x43)) : Solid(Color.FromRgb(0xE0, 0xDC, 0xD3));
    public static readonly Brush CanvasBack = IsDark ? Solid(Color.FromRgb(0x14, 0x13, 0x12)) : Solid(Color.FromRgb(0xE6, 0xE2, 0xDA));

    public static readonly Brush Accent = Solid(AccentColor);
    /// <summary>
    /// Moves 12% toward white or black; in dark mode the red channel 0x2E = 46 becomes 46 + (255 −
    /// 46) × 0.12 = 71.08, truncated to 71.
    /// </summary>
    public static readonly Brush AccentHover = Solid(Mix(AccentColor, Colors.White, 0.12));
    public static readonly Brush AccentPressed = Solid(Mix(AccentColor, Colors.Black, 0.12));
    public static readonly Brush OnAccent = IsDark ? Solid(Color.FromRgb(0x0F, 0x1F, 0x1D)) : Solid(Colors.White);

    /// <summary>
    /// The bar brushes ignore IsDark: near-opaque dark grey with white text in either theme, and
    /// BarAccent equals the light-mode accent.
    /// </summary>
    public static readonly Brush BarBack = Solid(Color.FromArgb(0xF4, 0x24, 0x24, 0x24));
    public static readonly Brush BarStroke = Solid(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
    public static readonly Brush BarText = Solid(Colors.White);
    public static readonly Brush BarHover = Solid(Color.FromArgb(0x2C, 0xFF, 0xFF, 0xFF));
    public static readonly Brush BarPressed = Solid(Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF));
    public static readonly Brush BarAccent = Solid(Color.FromRgb(0x1F, 0x6B, 0x66));
    public static readonly Brush BarAccentHover = Solid(Color.FromRgb(0x2A, 0x7F, 0x79));

    public static readonly Brush Danger = Solid(Color.FromRgb(0xF0, 0x5A, 0x4F));

    public static readonly Color FrameColor = Color.FromRgb(0x2E, 0x9C, 0x94);

    /// <summary>
    /// Points the Fluent accent resources at the app's accent and gives
    /// context menus and tooltips the app font
    /// </summary>
    public static void Apply(Application app)
    {
        app.Resources["SystemAccentColor"] = AccentColor;
        foreach (var key in new[] { "AccentFillColorDefaultBrush", "AccentFillColorSecondaryBrush", "AccentFillColorTertiaryBrush" })
            app.Resources[key] = Accent;
        app.Resources["TextOnAccentFillColorPrimaryBrush"] = OnAccent;
        // ContextMenu and ToolTip open in their own popups, outside the windows whose font Dress
        // sets. OverrideMetadata throws if the same type is overridden twice, so Apply runs once
        // per process.
        foreach (var type in new[] { typeof(ContextMenu), typeof(ToolTip) })
            TextElement.FontFamilyProperty.OverrideMetadata(type, new FrameworkPropertyMetadata(Font));
    }

    /// <summary>Paints a window in the app's colours, title bar included
    /// (dark mode, caption, border and caption text through DWM).</summary>
    public static void Dress(Window window, Brush? background = null)
    {
        window.Background = background ?? Ground;
        window.Foreground = Text;
        window.FontFamily = Font;
        // The native handle exists only from SourceInitialized on, so Dress must be called before
        // the window is shown for its title bar to be painted.
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            var back = ColorRef(GroundColor);
            var fore = ColorRef(TextColor);
            var dark = IsDark ? 1 : 0;
            // Each value is a 4-byte int passed by reference, matching the size argument; border
            // and caption both take the ground colour so the frame blends into the window.
            Native.DwmSetWindowAttribute(hwnd, DwmUseImmersiveDarkMode, ref dark, 4);
            Native.DwmSetWindowAttribute(hwnd, DwmBorderColor, ref back, 4);
            Native.DwmSetWindowAttribute(hwnd, DwmCaptionColor, ref back, 4);
            Native.DwmSetWindowAttribute(hwnd, DwmTextColor, ref fore, 4);
        };
    }

    /// <summary>
    /// Packs into a Win32 COLORREF, 0x00BBGGRR: the dark accent 2E, 9C, 94 becomes 0x00949C2E.
    /// </summary>
    static int ColorRef(Color c) => c.R | (c.G << 8) | (c.B << 16);

    /// <summary>
    /// Windows' own dark/light reading for apps: the light flag at 0 means
    /// the dark theme; anything else, or no flag, reads as light
    /// </summary>
    static bool ReadDark()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only a DWORD value of exactly 0 reads as dark; a missing key, a missing value or a
            // value of another type all read as light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            // An unreadable registry falls back to light instead of throwing from the type
            // initializer, which would leave every Theme member unusable.
            return false;
        }
    }

    static Color Mix(Color a, Color b, double t) =>
        Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));

    static SolidColorBrush Solid(Color c)
    {
        var brush = new SolidColorBrush(c);
        // Freezing makes the brush immutable and usable from any thread, so one static instance
        // can serve every window.
        brush.Freeze();
        return brush;
    }
}
