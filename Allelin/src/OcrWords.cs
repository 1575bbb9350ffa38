using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Words an engine read, made ready for the page: one word a box, placed on the sheet in points.</summary>
internal static class OcrWords
{
    /// <summary>A box holding several words split into one a word, the width shared by their letters.</summary>
    public static IEnumerable<OcrPixelWord> Split(OcrPixelWord word)
    {
        var parts = word.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length <= 1)
        {
            if (parts.Length == 1) yield return word with { Text = parts[0] };
            yield break;
        }
        var perChar = word.Width / word.Text.Length;
        var left = word.Left;
        foreach (var part in word.Text.Split(' '))
        {
            if (part.Length > 0) yield return word with { Text = part, Left = left, Width = part.Length * perChar };
            left += (part.Length + 1) * perChar;
        }
    }

    /// <summary>The word as ocr.setWords takes it: {text, x, y, w, h, conf} in points from the sheet's
    /// top left; null when it has no size or lies off the sheet.</summary>
    public static JsonObject? Map(OcrPixelWord word, OcrTile tile, OcrGeometry geometry, double scale)
    {
        if (scale <= 0 || word.Width <= 0 || word.Height <= 0) return null;
        double x = (tile.X + word.Left) / scale, y = (tile.Y + word.Top) / scale;
        double w = word.Width / scale, h = word.Height / scale;
        if (x >= geometry.Width || y >= geometry.Height || x + w <= 0 || y + h <= 0) return null;
        return new JsonObject { ["text"] = word.Text, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h, ["conf"] = word.Confidence };
    }
}
