using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The site report's options: which items (<see cref="Scope"/>: "all", "list" or "selection", with
/// how many items each holds in <see cref="Counts"/>), the heading fields, how items are grouped, whether
/// resolved ones are included, the page size and the photo size. The page's siteReport.defaults answers
/// the starting values; <see cref="ToJson"/> is what siteReport.export reads.</summary>
internal sealed record SiteReportOptions
{
    public string Scope { get; init; } = "all";
    public IReadOnlyDictionary<string, int> Counts { get; init; } = new Dictionary<string, int>();
    public string Title { get; init; } = "Site Report";
    public string Project { get; init; } = "";
    public string Weather { get; init; } = "";
    public string Attendees { get; init; } = "";
    public string Notes { get; init; } = "";
    public string GroupBy { get; init; } = "sheet";
    public bool IncludeResolved { get; init; } = true;
    public string PageSize { get; init; } = "letter";
    public string PhotoSize { get; init; } = "medium";

    /// <summary>How many items the chosen scope reports.</summary>
    public int Listed => Counts.TryGetValue(Scope, out var n) ? n : 0;

    /// <summary>The page's defaults; a value it leaves out keeps the built-in one.</summary>
    public static SiteReportOptions FromDefaults(JsonElement m)
    {
        var o = new SiteReportOptions();
        if (m.ValueKind != JsonValueKind.Object) return o;
        string Or(string name, string fallback) => PageMessage.Str(m, name) is { Length: > 0 } s ? s : fallback;
        var counts = new Dictionary<string, int>();
        if (m.TryGetProperty("counts", out var c) && c.ValueKind == JsonValueKind.Object)
            foreach (var p in c.EnumerateObject())
                if (p.Value.TryGetInt32(out var n)) counts[p.Name] = Math.Max(0, n);
        return o with
        {
            Scope = Or("scope", o.Scope),
            Counts = counts,
            Title = Or("title", o.Title),
            Project = Or("project", o.Project),
            Weather = Or("weather", o.Weather),
            Attendees = Or("attendees", o.Attendees),
            Notes = Or("notes", o.Notes),
            GroupBy = Or("groupBy", o.GroupBy),
            IncludeResolved = m.TryGetProperty("includeResolved", out var r) && r.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? r.GetBoolean() : o.IncludeResolved,
            PageSize = Or("pageSize", o.PageSize),
            PhotoSize = Or("photoSize", o.PhotoSize),
        };
    }

    /// <summary>The options as siteReport.export reads them, with the listed items' ids for the "list"
    /// scope, and who the report is by.</summary>
    public JsonObject ToJson(IReadOnlyList<string> listIds, string author, string firm) => new()
    {
        ["scope"] = Scope,
        ["ids"] = Scope == "list" ? new JsonArray([.. listIds.Select(i => (JsonNode)i)]) : null,
        ["title"] = Title.Trim(),
        ["project"] = Project.Trim(),
        ["weather"] = Weather.Trim(),
        ["attendees"] = Attendees.Trim(),
        ["notes"] = Notes.Replace("\r\n", "\n").Trim(),
        ["groupBy"] = GroupBy,
        ["includeResolved"] = IncludeResolved,
        ["pageSize"] = PageSize,
        ["photoSize"] = PhotoSize,
        ["author"] = author,
        ["firm"] = firm,
    };
}
