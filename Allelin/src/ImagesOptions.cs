using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What Export Sheets as Images asks: the format, the resolution and whether the
/// markups are drawn.</summary>
internal sealed class ImagesOptions
{
    public static readonly IReadOnlyList<string> Formats = ["PNG", "JPEG"];
    public static readonly IReadOnlyList<int> Dpis = [72, 150, 300, 600];
    public static readonly IReadOnlyList<string> DpiTitles =
        [.. Dpis.Select(d => d.ToString(CultureInfo.InvariantCulture) + " dpi")];

    public bool Jpeg { get; init; } = true;
    public int Dpi { get; init; } = 150;
    public bool Markups { get; init; } = true;

    /// <summary>The row of the resolution nearest to the given one.</summary>
    public static int DpiIndex(int dpi)
    {
        var best = 0;
        for (var i = 1; i < Dpis.Count; i++)
            if (Math.Abs(Dpis[i] - dpi) < Math.Abs(Dpis[best] - dpi)) best = i;
        return best;
    }

    private JsonObject Base() => new()
    {
        ["format"] = Jpeg ? "jpeg" : "png",
        ["dpi"] = Dpi,
        ["markups"] = Markups,
    };

    /// <summary>The options for a plan of these sheets.</summary>
    public JsonObject ToPage(IEnumerable<int> pages)
    {
        var o = Base();
        o["pages"] = new JsonArray([.. pages.Select(p => (JsonNode)p)]);
        return o;
    }

    /// <summary>The options for the run: each sheet with the address its file is written to.</summary>
    public JsonObject ToPage(JsonArray items)
    {
        var o = Base();
        o["items"] = items;
        return o;
    }

    public static ImagesOptions FromStored(JsonObject? stored) => stored is null ? new() : new()
    {
        Jpeg = PageTools.Str(stored["format"]) != "png",
        Dpi = Dpis[DpiIndex(PageTools.Int(stored["dpi"], 150))],
        Markups = PageTools.Bool(stored["markups"], true),
    };

    public JsonObject ToStored(string scope) => new()
    {
        ["format"] = Jpeg ? "jpeg" : "png",
        ["dpi"] = Dpi,
        ["markups"] = Markups,
        ["scope"] = scope,
    };
}
