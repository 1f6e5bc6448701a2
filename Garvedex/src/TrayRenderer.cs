namespace Garvedex;

using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The tray icon's right-click menu, dressed in the app's palette with
/// square edges so it follows the Windows theme like every other surface
/// </summary>
/// <remarks>
/// The statics snapshot the theme at first use
/// </remarks>
sealed class TrayColors : ProfessionalColorTable
{
    public static readonly Color Back = Theme.IsDark ? Color.FromArgb(46, 45, 42) : Color.White;
    public static readonly Color Text = Theme.IsDark ? Color.FromArgb(242, 240, 235) : Color.FromArgb(31, 30, 27);
    static readonly Color Hover = Theme.IsDark ? Color.FromArgb(61, 59, 56) : Color.FromArgb(238, 235, 228);
    static readonly Color Line = Theme.IsDark ? Color.FromArgb(74, 72, 67) : Color.FromArgb(224, 220, 211);

    public override Color ToolStripDropDownBackground => Back;
    public override Color MenuBorder => Line;
    /// <summary>
    /// The hover colour is used for the item border as well, so the highlight shows no separate
    /// outline.
    /// </summary>
    public override Color MenuItemBorder => Hover;
    public override Color MenuItemSelected => Hover;
    public override Color MenuItemSelectedGradientBegin => Hover;
    public override Color MenuItemSelectedGradientEnd => Hover;
    public override Color SeparatorDark => Line;
    /// <summary>
    /// The light separator edge matches the background, so a separator reads as a single line.
    /// </summary>
    public override Color SeparatorLight => Back;
    /// <summary>
    /// The image margin matches the background, so no contrasting strip runs down the left of the
    /// menu.
    /// </summary>
    public override Color ImageMarginGradientBegin => Back;
    public override Color ImageMarginGradientMiddle => Back;
    public override Color ImageMarginGradientEnd => Back;
}

/// <summary>The painting half: menu text in the palette's text colour, which
/// the stock renderer ignores in favour of per-item foreground colours.</summary>
sealed class TrayRenderer : ToolStripProfessionalRenderer
{
    public TrayRenderer() : base(new TrayColors())
    {
        RoundedEdges = false;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Set before base drawing, so every item uses the palette text whatever its own ForeColor.
        e.TextColor = TrayColors.Text;
        base.OnRenderItemText(e);
    }
}
