using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What a Compare Sets run did: the sheets compared, how many found their counterpart, how many
/// changed, the regions of change on the open sheet (to cloud), and whether it was stopped.</summary>
internal sealed record BatchCompareResult(int Sheets, int Paired, int Changed, JsonArray OpenRegions, bool Cancelled)
{
    /// <summary>Reads the run: its results (one a file) and its extra fields { sheets, paired, changed, openRegions }.</summary>
    public static BatchCompareResult From(IReadOnlyList<BatchResult> results, JsonObject extra)
    {
        int Int(string name) => extra[name] is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? (int)Math.Max(0, d) : 0;
        return new BatchCompareResult(
            Int("sheets"), Int("paired"), Int("changed"),
            extra["openRegions"] is JsonArray regions ? (JsonArray)regions.DeepClone() : new JsonArray(),
            results.Any(r => r.Cancelled) || extra["cancelled"] is JsonValue c && c.TryGetValue<bool>(out var stop) && stop);
    }
}
