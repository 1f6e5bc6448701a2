/*
 * Gives the width and height that text takes, from a string or a PixelText.
 */
namespace Garvedex.Core;

public interface ITextMeasurer
{
    (double Width, double Height) Measure(string text, double fontSize, double? lineWidth = null);
    (double Width, double Height) Measure(PixelText text);
}
