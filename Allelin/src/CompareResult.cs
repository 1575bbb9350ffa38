using System.Text.Json;

namespace Allelin;

/// <summary>What Compare Documents' run answered: { pages, report, clouds, pairs, ms } — the pages with
/// changes (in order), the page's report of the changes (its text, or { text, changes }), the clouds
/// drawn, the sheet pairs compared and the time taken.</summary>
internal sealed record CompareResult(IReadOnlyList<int> Pages, string Report, int Clouds, int Pairs, int Ms)
{
    public static CompareResult Parse(JsonElement m)
    {
        if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s && s.TrimStart().StartsWith('{'))
        {
            try { using var d = JsonDocument.Parse(s); return Parse(d.RootElement.Clone()); }
            catch (JsonException) { return new([], "", 0, 0, 0); }
        }
        var pages = new List<int>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("pages", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var p in a.EnumerateArray())
                if (p.TryGetInt32(out var i) && i >= 0 && !pages.Contains(i)) pages.Add(i);
        string report = "";
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("report", out var r))
        {
            if (r.ValueKind == JsonValueKind.String) report = r.GetString() ?? "";
            else if (r.ValueKind == JsonValueKind.Object) report = PageMessage.Str(r, "text");
        }
        return new(pages, report, Math.Max(0, PageMessage.Int(m, "clouds")), Math.Max(0, PageMessage.Int(m, "pairs")),
            Math.Max(0, PageMessage.Int(m, "ms")));
    }

    /// <summary>The markups list, filtered to the comparison, is worth showing when clouds were drawn.</summary>
    public bool ShowsList(bool clouded) => clouded && Clouds > 0;

    /// <summary>The first changed sheet, unless the sheet in view has changes too (or none has).</summary>
    public int? SheetToShow(int current) => Pages.Count == 0 || Pages.Contains(current) ? null : Pages[0];

    /// <summary>The usage event's properties.</summary>
    public Dictionary<string, object?> CompletedProperties(int sheetsMode) => new()
    {
        ["sheets_mode"] = sheetsMode,
        ["pairs"] = Pairs,
        ["changed_pages"] = Pages.Count,
        ["clouds"] = Clouds,
        ["ms"] = Ms,
    };
}
