using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What Insert Blank Page asks: the size ("same" for the open sheet's), the
/// orientation, where the sheets go, how many, and the paper they are ruled as.</summary>
internal sealed class BlankPageOptions
{
    /// <summary>The rulings, as stored key and title.</summary>
    public static readonly IReadOnlyList<(string, string)> Papers =
        [("plain", "Plain"), ("grid", "Grid"), ("lined", "Lined"), ("dots", "Dot grid")];

    /// <summary>Row 1 is portrait, row 0 landscape.</summary>
    public static readonly IReadOnlyList<string> Orientations = ["Landscape", "Portrait"];

    public string Size { get; init; } = "same";
    public bool Portrait { get; init; }
    public BlankPosition Position { get; init; }
    public int Count { get; init; } = 1;
    public string Paper { get; init; } = "plain";

    /// <summary>A paper size has an orientation; the open sheet's size brings its own.</summary>
    public bool OrientationEnabled => Size != "same";

    public static string SameTitle(SheetFrame? here) =>
        here is null ? "Same as this sheet" : "Same as this sheet (" + here.SizeText + ")";

    public static IReadOnlyList<string> PositionTitles(string hereLabel) =>
        ["After " + hereLabel, "Before " + hereLabel, "At the start", "At the end"];

    public static int PaperIndex(string? key)
    {
        for (var i = 0; i < Papers.Count; i++) if (Papers[i].Item1 == key) return i;
        return 0;
    }

    /// <summary>The index the first new sheet takes.</summary>
    public static int At(BlankPosition position, int here, int count) => position switch
    {
        BlankPosition.After => Math.Min(here + 1, count),
        BlankPosition.Before => Math.Clamp(here, 0, count),
        BlankPosition.Start => 0,
        _ => count,
    };

    /// <summary>The new sheets, selected once they are in.</summary>
    public IReadOnlyList<int> Selection(int at) => Enumerable.Range(at, Math.Max(1, Count)).ToList();

    public JsonObject ToPage(int at) => new()
    {
        ["at"] = at,
        ["count"] = Count,
        ["size"] = Size,
        ["portrait"] = Portrait,
        ["paper"] = Paper,
    };

    public static BlankPageOptions FromStored(JsonObject? stored) => stored is null ? new() : new()
    {
        Size = PageTools.Str(stored["size"]) is { Length: > 0 } size ? size : "same",
        Portrait = PageTools.Bool(stored["portrait"], false),
        Position = Enum.TryParse<BlankPosition>(PageTools.Str(stored["position"]), true, out var p) ? p : BlankPosition.After,
        Count = Math.Clamp(PageTools.Int(stored["count"], 1), 1, 50),
        Paper = Papers[PaperIndex(PageTools.Str(stored["paper"]))].Item1,
    };

    public JsonObject ToStored() => new()
    {
        ["size"] = Size,
        ["portrait"] = Portrait,
        ["position"] = Position.ToString(),
        ["count"] = Count,
        ["paper"] = Paper,
    };
}
