using System.Text.Json;

namespace Allelin;

/// <summary>What window.allelin.compare.documents answered: the sheets compared, the changes found, the
/// clouds drawn for them, the pages with changes (in order), and whether the run was stopped early.</summary>
internal sealed record CompareResult(int Sheets, int Changes, int Clouds, IReadOnlyList<int> ChangedPages, bool Cancelled)
{
    public static CompareResult Parse(JsonElement m)
    {
        var pages = new List<int>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("changedPages", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var p in a.EnumerateArray())
                if (p.TryGetInt32(out var i) && i >= 0) pages.Add(i);
        return new(Math.Max(0, PageMessage.Int(m, "sheets")), Math.Max(0, PageMessage.Int(m, "changes")),
            Math.Max(0, PageMessage.Int(m, "clouds")), pages, PageMessage.Bool(m, "cancelled"));
    }

    /// <summary>The markups list, filtered to the comparison, is worth showing when clouds were drawn.</summary>
    public bool ShowsList(bool clouded) => clouded && Clouds > 0;

    /// <summary>The first changed sheet, unless the sheet in view has changes too (or none has).</summary>
    public int? SheetToShow(int current)
        => ChangedPages.Count == 0 || ChangedPages.Contains(current) ? null : ChangedPages[0];

    /// <summary>The usage event's properties.</summary>
    public Dictionary<string, object?> CompletedProperties(int sheetsAsked) => new()
    {
        ["sheets"] = sheetsAsked,
        ["sheets_compared"] = Sheets,
        ["changes"] = Changes,
        ["clouds"] = Clouds,
        ["cancelled"] = Cancelled,
    };
}
