using System.Globalization;
using System.Text.Json;

namespace Allelin;

/// <summary>Sheet names: a rename typed in the sheet list, a rename followed across a change of pages, the
/// page's "sheetLabels" message, and the report of Detect Sheet Numbers.</summary>
internal static class SheetNaming
{
    /// <summary>What a typed name does: nothing when it is what was shown, clears the name when empty, else
    /// sets it (spaces trimmed).</summary>
    public static (RenameKind Kind, string? Label) Decide(string shown, string typed)
    {
        var text = (typed ?? "").Trim();
        if (text == (shown ?? "").Trim()) return (RenameKind.None, null);
        return text.Length == 0 ? (RenameKind.Clear, "") : (RenameKind.Set, text);
    }

    /// <summary>Where page <paramref name="index"/> went in the new order (old indexes by new position); null
    /// when it was removed.</summary>
    public static int? Follow(IReadOnlyList<int> order, int index)
    {
        var at = order.ToList().IndexOf(index);
        return at >= 0 ? at : null;
    }

    /// <summary>The "sheetLabels" message: { labels: [label or null, …], titles: [title, …] } by page; an object
    /// keyed by page number is read too.</summary>
    public static SheetLabelUpdate ParseLabels(JsonElement m)
    {
        var labels = new Dictionary<int, string?>();
        Dictionary<int, string>? titles = null;
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("labels", out var l))
            foreach (var (page, value) in ByPage(l))
                labels[page] = value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } s ? s : null;
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("titles", out var t) && t.ValueKind is JsonValueKind.Array or JsonValueKind.Object)
        {
            titles = [];
            foreach (var (page, value) in ByPage(t))
                titles[page] = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        }
        return new SheetLabelUpdate(labels, titles);
    }

    private static IEnumerable<(int Page, JsonElement Value)> ByPage(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var v in e.EnumerateArray()) yield return (i++, v);
        }
        else if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject())
                if (int.TryParse(p.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var page) && page >= 0)
                    yield return (page, p.Value);
    }

    public static string ResultTitle(DetectResult r, bool failed)
        => failed ? "Couldn't detect sheet numbers" : r.Renamed == 0 ? "No sheets renamed" : $"{SetText.Plural(r.Renamed, "sheet")} renamed";

    public static string ResultBody(DetectResult r, int pages, string? error)
    {
        if (error != null) return error;
        var lines = new List<string>();
        if (r.Renamed > 0) lines.Add($"{SetText.Plural(r.Renamed, "sheet")} took the number in the title block.");
        if (r.Same > 0) lines.Add($"{SetText.Plural(r.Same, "sheet")} already had it.");
        var none = r.NotFound > 0 ? r.NotFound : Math.Max(0, pages - r.Renamed - r.Same);
        if (none > 0) lines.Add($"No sheet number was found on {SetText.Plural(none, "sheet")}; their names stay.");
        if (r.Renamed > 0) lines.Add("Save to write the names into the PDF.");
        return string.Join("\n", lines);
    }
}
