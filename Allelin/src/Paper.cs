using System.Globalization;

namespace Allelin;

/// <summary>A paper size the page tools offer: its key, its title, its size in points.</summary>
internal sealed record Paper(string Key, string Title, double Width, double Height)
{
    /// <summary>Width × height in the paper's own unit: millimetres for ISO sizes, else inches.</summary>
    public static string Size(double width, double height)
    {
        var metric = Math.Abs(width / 72 * 25.4 - Math.Round(width / 72 * 25.4)) < 0.2
            && Math.Abs(width / 72 - Math.Round(width / 72 * 2) / 2) > 0.02;
        return metric
            ? string.Create(CultureInfo.InvariantCulture, $"{Math.Round(width / 72 * 25.4)} × {Math.Round(height / 72 * 25.4)} mm")
            : string.Create(CultureInfo.InvariantCulture, $"{Math.Round(width / 72, 2)} × {Math.Round(height / 72, 2)} in");
    }
}
