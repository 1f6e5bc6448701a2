namespace Garvedex;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>
/// The app's icon set: 20px glyphs as vector paths, so they stay crisp at any
/// size and colour
/// </summary>
public static class Icons
{
    /// <summary>
    /// Each path is parsed once and then shared, frozen, by every icon of that name.
    /// </summary>
    static readonly Dictionary<string, Geometry> Parsed = new();

    /// <summary>
    /// `size` is the rendered width/height; `brush` overrides the default
    /// (the surrounding control's Foreground, so icons follow Theme.Text).
    /// </summary>
    public static UIElement Make(string name, double size = 20, Brush? brush = null)
    {
        if (!Parsed.TryGetValue(name, out var geometry))
        {
            // Paths are drawn in 20-unit coordinates. The canvas below keeps that box, and the
            // Viewbox scales it, so size 16 renders at 0.8×.
            geometry = Geometry.Parse(IconData.Paths[name]);
            geometry.Freeze();
            Parsed[name] = geometry;
        }

        var path = new Path
        {
            Data = geometry,
            Stretch = Stretch.None,
        };
        if (brush != null)
            path.Fill = brush;
        else
            path.SetBinding(
                Shape.FillProperty,
                new Binding("Foreground")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1),
                    FallbackValue = Theme.Text,
                });

        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = new Canvas { Width = 20, Height = 20, Children = { path } },
        };
    }
}
