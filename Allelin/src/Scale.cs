using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A drawing scale: a paper length in its unit equals a world length in its unit (1/4" = 1'-0",
/// 1:100), the precision lengths read to (a fraction's denominator for feet and inches, else
/// decimals), and its name. The page takes it as <c>{ name, paper, paperUnit, world, worldUnit, precision }</c>.
/// </summary>
internal sealed record Scale(string Name, double Paper, string PaperUnit, double World, string WorldUnit, double Precision)
{
    /// <summary>How the scale is shown: its name.</summary>
    public string Label => Name;

    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["paper"] = Paper,
        ["paperUnit"] = PaperUnit,
        ["world"] = World,
        ["worldUnit"] = WorldUnit,
        ["precision"] = Precision,
    };

    /// <summary>A scale read from the page's JSON (the form <see cref="ToJson"/> writes); null when it has no positive lengths.</summary>
    public static Scale? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        double Num(string key) => o[key] is JsonValue v && v.TryGetValue(out double d) ? d : 0;
        string Str(string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
        double paper = Num("paper"), world = Num("world");
        if (!(paper > 0) || !(world > 0)) return null;
        return new Scale(Str("name"), paper, Str("paperUnit"), world, Str("worldUnit"), Num("precision"));
    }

}
