using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What Insert Image Pages asks: the sheet size ("picture", "current" or a paper
/// key), the orientation used with a paper size, the resolution for files that give none,
/// and where the sheets go.</summary>
internal sealed class ImagePagesOptions
{
    public static readonly IReadOnlyList<(string Key, string Title)> Orientations =
        [("auto", "As the picture"), ("portrait", "Portrait"), ("landscape", "Landscape")];

    public string Fit { get; init; } = "picture";
    public string Orientation { get; init; } = "auto";
    public int Dpi { get; init; } = 150;
    public ImagePosition Position { get; init; } = ImagePosition.After;

    public int OrientationIndex => Math.Max(0, Orientations.ToList().FindIndex(o => o.Key == Orientation));

    /// <summary>Only a paper size takes an orientation.</summary>
    public bool OrientationEnabled => Fit is not ("picture" or "current");

    public static string CurrentTitle(SheetFrame? here) =>
        here is null ? "This sheet's size" : "This sheet's size (" + here.SizeText + ")";

    public static IReadOnlyList<string> PositionTitles(string hereLabel) => ["After " + hereLabel, "At the end"];

    /// <summary>Where the sheets go: after the given sheet, or null for the end.</summary>
    public JsonNode? At(JsonNode? sheetRef, int here) =>
        Position == ImagePosition.End ? null : sheetRef?.DeepClone();

    /// <summary>The new sheets, selected once they are in.</summary>
    public IReadOnlyList<int> Selection(int here, int total, int count) =>
        Enumerable.Range(Position == ImagePosition.End ? total : here + 1, count).ToList();

    public JsonObject ToPage(JsonNode? at) => new()
    {
        ["fit"] = Fit,
        ["orientation"] = Orientation,
        ["dpi"] = Dpi,
        ["after"] = at?.DeepClone(),
        ["end"] = at is null,
    };

    public static ImagePagesOptions FromStored(JsonObject? stored) => stored is null ? new() : new()
    {
        Fit = PageTools.Str(stored["fit"]) is { Length: > 0 } fit ? fit : "picture",
        Orientation = Orientations.Any(o => o.Key == PageTools.Str(stored["orientation"]))
            ? PageTools.Str(stored["orientation"]) : "auto",
        Dpi = Math.Clamp(PageTools.Int(stored["dpi"], 150), 10, 4800),
        Position = PageTools.Str(stored["position"]) == "end" ? ImagePosition.End : ImagePosition.After,
    };

    public JsonObject ToStored() => new()
    {
        ["fit"] = Fit,
        ["orientation"] = Orientation,
        ["dpi"] = Dpi,
        ["position"] = Position == ImagePosition.End ? "end" : "after",
    };
}
