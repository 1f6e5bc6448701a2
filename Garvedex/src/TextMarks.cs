namespace Garvedex;

using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Core;

/// <summary>Text formatting, shared by what's drawn and what's typed — must agree so the caret tracks.</summary>
internal static class TextMarks
{
	/// <summary>Segoe UI, which every machine the app runs on has, so the export needs no embedded font.</summary>
	private static readonly FontFamily Family = new("Segoe UI Variable Text, Segoe UI");

	private static readonly Typeface Bold = new(Family, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

	public static FormattedText Format(string text, double fontSize, Brush brush, double? lineWidth = null)
	{
		// Pixels-per-dip is fixed at 1.0 and the culture is the current UI one. Sizes below 1 are
		// raised to 1, since FormattedText rejects a size of zero or less.
		var shown = new FormattedText(
			text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Bold,
			Math.Max(fontSize, 1), brush, 1.0);
		if (lineWidth is { } width)
			shown.MaxTextWidth = width;  // wrap where the rectangle did, so exporting never reflows the note
		return shown;
	}

	/// <summary>Text in a chosen font weight and alignment.</summary>
	public static FormattedText FormatPixel(PixelText t, string text, Brush? brush = null)
	{
		// Any weight not listed here draws as Normal.
		var weight = t.Weight switch
		{
			TextWeight.Medium => FontWeights.Medium,
			TextWeight.Semibold => FontWeights.SemiBold,
			TextWeight.Bold => FontWeights.Bold,
			_ => FontWeights.Normal,
		};
		// A new typeface is built on each call because the weight varies. Alignments other than
		// Center and Right fall back to Left.
		var shown = new FormattedText(
			text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
			new Typeface(Family, FontStyles.Normal, weight, FontStretches.Normal),
			Math.Max(t.PointSize, 1), brush ?? Brushes.Black, 1.0)
		{
			TextAlignment = t.Alignment switch
			{
				Core.TextAlignment.Center => System.Windows.TextAlignment.Center,
				Core.TextAlignment.Right => System.Windows.TextAlignment.Right,
				_ => System.Windows.TextAlignment.Left,
			}
		};
		return shown;
	}
}
