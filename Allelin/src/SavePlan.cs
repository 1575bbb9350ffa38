using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What the page says a save of this document would do: whether it can be compacted (how many
/// appended saves, how many bytes), and for a signed file, which signatures the rewrite would
/// break (<see cref="Reasons"/>) or whether a certification forbids the change outright.
/// </summary>
internal sealed record SavePlan(bool Ok, string? Reason, int Updates, long Overhead,
    IReadOnlyList<string> Reasons, int Certified, string CertifiedMessage)
{
    /// <summary>A certification that allows no such change: only a copy can be saved.</summary>
    public bool CertifiedRefusal => Certified > 0 && CertifiedMessage.Length > 0;

    /// <summary>Reads the plan: an object, or the same as JSON text; null when it is neither.</summary>
    public static SavePlan? Parse(JsonElement value)
    {
        JsonNode? node;
        try
        {
            node = value.ValueKind == JsonValueKind.String ? JsonNode.Parse(value.GetString() ?? "") : PageTools.Node(value);
        }
        catch (JsonException)
        {
            return null;
        }
        return From(node as JsonObject);
    }

    public static SavePlan? From(JsonObject? o) => o is null ? null : new SavePlan(
        PageTools.Bool(o["ok"], false),
        PageTools.Str(o["reason"]) is { Length: > 0 } r ? r : null,
        PageTools.Int(o["updates"], 0),
        (long)PageTools.Num(o["overhead"], 0),
        (o["reasons"] as JsonArray ?? []).Select(PageTools.Str).Where(s => s.Length > 0).ToList(),
        PageTools.Int(o["certified"], 0),
        PageTools.Str(o["certifiedMessage"]));
}
