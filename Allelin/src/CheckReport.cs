using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What a set check handed back (<see cref="SetCheck.Parse(JsonObject)"/>): the findings, the
/// count of files and sheets read, the drawing index text, whether the run stopped early, and the rest of
/// the page's answer, which an export hands back to the page.</summary>
internal sealed record CheckReport(
    IReadOnlyList<CheckFinding> Findings,
    int Files,
    int Sheets,
    string Index,
    bool Cancelled,
    JsonObject Context)
{
    public static readonly CheckReport Empty = new([], 1, 0, "", false, []);

    /// <summary>The report with the findings under <paramref name="keys"/> ignored or shown again.</summary>
    public CheckReport WithIgnored(IEnumerable<string> keys, bool on)
    {
        var set = new HashSet<string>(keys, StringComparer.Ordinal);
        return this with { Findings = Findings.Select(f => set.Contains(f.Key) ? f with { Ignored = on } : f).ToList() };
    }

    /// <summary>The report as the page sent it, with the findings as they stand now.</summary>
    public JsonObject ToJson()
    {
        var o = (JsonObject)Context.DeepClone();
        o["findings"] = new JsonArray([.. Findings.Select(f => (JsonNode)f.ToJson())]);
        return o;
    }
}
