using System.Globalization;

namespace Allelin;

/// <summary>Rasterize Sheets' lists, names and how long its notes stay.</summary>
internal static class RasterizeText
{
    public static readonly IReadOnlyList<int> Dpis = [100, 150, 200, 300];

    /// <summary>JPEG quality, with 0 for lossless.</summary>
    public static readonly IReadOnlyList<(int, string)> Qualities =
        [(0, "Lossless (larger)"), (90, "High"), (75, "Medium"), (60, "Small")];

    public static readonly TimeSpan HintTime = TimeSpan.FromSeconds(12);
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(6);

    public static string DpiTitle(int dpi) => dpi.ToString(CultureInfo.InvariantCulture) + " dpi";

    public static string SaveAsName(string path) => Path.GetFileNameWithoutExtension(path) + " rasterized.pdf";
}
