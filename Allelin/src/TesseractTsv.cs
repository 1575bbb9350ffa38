using System.Globalization;

namespace Allelin;

/// <summary>Reads Tesseract's TSV output (level, page_num, block_num, par_num, line_num, word_num,
/// left, top, width, height, conf, text): its word rows (level 5) with text and a confidence.</summary>
internal static class TesseractTsv
{
    public static IReadOnlyList<OcrPixelWord> Parse(string tsv)
    {
        var words = new List<OcrPixelWord>();
        foreach (var line in tsv.Split('\n'))
        {
            var cells = line.TrimEnd('\r').Split('\t');
            if (cells.Length < 12 || cells[0] != "5") continue;
            var text = cells[11].Trim();
            if (text.Length == 0 || !Num(cells[10], out var conf) || conf < 0) continue;
            if (Num(cells[6], out var left) && Num(cells[7], out var top) && Num(cells[8], out var width) && Num(cells[9], out var height))
                words.Add(new OcrPixelWord(text, left, top, width, height, conf));
        }
        return words;
    }

    private static bool Num(string s, out double value) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
