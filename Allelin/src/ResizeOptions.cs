using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What Resize Pages asks: the paper, its orientation, whether the drawing is
/// scaled to the paper or kept at its size, and where it sits.</summary>
internal sealed class ResizeOptions
{
    public static readonly IReadOnlyList<string> OrientationTitles = ["As the sheet", "Portrait", "Landscape"];
    public static readonly IReadOnlyList<string> ContentTitles = ["Scale to fit", "Keep its size"];
    public static readonly IReadOnlyList<string> PositionTitles = ["Centred", "Top left"];
    private static readonly string[] OrientationKeys = ["same", "portrait", "landscape"];

    public string Paper { get; init; } = "archD";
    public int Orientation { get; init; }
    public bool Keep { get; init; }
    public bool TopLeft { get; init; }

    /// <summary>What the page's resize takes; the paper's size comes along when it is known.</summary>
    public JsonObject Spec()
    {
        var paper = Papers.Current.FirstOrDefault(p => p.Key == Paper);
        return new JsonObject
        {
            ["paper"] = Paper,
            ["width"] = paper?.Width,
            ["height"] = paper?.Height,
            ["orientation"] = OrientationKeys[Math.Clamp(Orientation, 0, 2)],
            ["keep"] = Keep,
            ["topLeft"] = TopLeft,
        };
    }

    public static ResizeOptions FromStored(JsonObject? stored) => stored is null ? new() : new()
    {
        Paper = PageTools.Str(stored["paper"]) is { Length: > 0 } paper ? paper : "archD",
        Orientation = Math.Clamp(PageTools.Int(stored["orientation"], 0), 0, 2),
        Keep = PageTools.Bool(stored["keep"], false),
        TopLeft = PageTools.Bool(stored["topLeft"], false),
    };

    public JsonObject ToStored(string scope) => new()
    {
        ["paper"] = Paper,
        ["orientation"] = Orientation,
        ["keep"] = Keep,
        ["topLeft"] = TopLeft,
        ["scope"] = scope,
    };
}
