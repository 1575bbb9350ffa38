using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Where Apply Stamp to Every Sheet puts the stamp: a corner or the centre at a margin, or,
/// for the selected stamp only, where it already sits on its own sheet.
/// </summary>
internal sealed class StampAllOptions
{
    public static readonly IReadOnlyList<(string key, string title)> Positions =
    [
        ("same", "Where it sits on its sheet"),
        ("bottomRight", "Bottom right"),
        ("bottomLeft", "Bottom left"),
        ("topRight", "Top right"),
        ("topLeft", "Top left"),
        ("center", "Centre"),
    ];

    public static readonly IReadOnlyList<(double points, string title)> Margins =
        [(18, "¼ in"), (36, "½ in"), (72, "1 in")];

    private const int SamePlace = 0;
    private const int Default = 1;

    /// <summary>A row of <see cref="Positions"/>.</summary>
    public int Position { get; set; } = Default;

    /// <summary>A row of <see cref="Margins"/>.</summary>
    public int Margin { get; set; } = 1;

    /// <summary>The centre and the stamp's own place take no margin.</summary>
    public bool MarginEnabled => Position != SamePlace && Positions[Position].key != "center";

    /// <summary>Sets what is stamped: "where it sits" belongs to the selected stamp only, so
    /// any other stamp moves off it to the default corner.</summary>
    public void Source(bool fromSelected)
    {
        Position = Math.Clamp(Position, 0, Positions.Count - 1);
        if (!fromSelected && Position == SamePlace) Position = Default;
    }

    public JsonObject ToPage(IReadOnlyList<int> pages) => new()
    {
        ["pages"] = new JsonArray([.. pages.Select(p => (JsonNode)p)]),
        ["position"] = Positions[Math.Clamp(Position, 0, Positions.Count - 1)].key,
        ["margin"] = Margins[Math.Clamp(Margin, 0, Margins.Count - 1)].points,
    };

    public static StampAllOptions FromStored(JsonObject? stored, bool fromSelected)
    {
        var options = new StampAllOptions();
        if (stored is not null)
        {
            var key = PageTools.Str(stored["position"]);
            var at = Positions.ToList().FindIndex(p => p.key == key);
            if (at >= 0) options.Position = at;
            options.Margin = Math.Clamp(PageTools.Int(stored["margin"], 1), 0, Margins.Count - 1);
        }
        // The selected stamp starts where it sits; any other never can.
        if (fromSelected && stored is null) options.Position = SamePlace;
        options.Source(fromSelected);
        return options;
    }

    public JsonObject ToStored(string stamp) => new()
    {
        ["stamp"] = stamp,
        ["position"] = Positions[Math.Clamp(Position, 0, Positions.Count - 1)].key,
        ["margin"] = Margin,
    };

    public static bool IsStamp(JsonObject markup) => PageTools.Str(markup["type"]) == "stamp";

    public static string SelectedTitle(JsonObject markup) =>
        PageTools.Str(markup["subject"]) is { Length: > 0 } name ? "Selected stamp (" + name + ")" : "Selected stamp";

    /// <summary>The selected markup, by its id.</summary>
    public static JsonObject SourceFor(string id) => new() { ["id"] = id };

    /// <summary>A stamp from the library, by its markup JSON.</summary>
    public static JsonObject SourceForEntry(string json) => new() { ["markup"] = JsonNode.Parse(json) };

    /// <summary>How many stamps the page added: its reply is the count, or an object with "added".</summary>
    public static int Added(JsonElement reply) => reply.ValueKind switch
    {
        JsonValueKind.Number => reply.GetInt32(),
        JsonValueKind.Object when reply.TryGetProperty("added", out var added) && added.ValueKind == JsonValueKind.Number => added.GetInt32(),
        _ => 0,
    };
}
