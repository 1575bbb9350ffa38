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

}
