using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The drawing index (Sheet Index…): its rows matched to the sheets by number, what applying it
/// changes, and how the set's files are ordered after it.</summary>
internal static class SheetIndexModel
{
    /// <summary>Sheet numbers match without case, spaces or dashes: "A-101", "a 101" and "A101" are one.</summary>
    public static string Key(string number)
        => new string(number.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '.' && c != '_').ToArray()).ToUpperInvariant();

    /// <summary>Reads { rows: [{ number, title, rev }], page } (or that as a JSON string).</summary>
    public static DetectedIndex ParseDetected(JsonElement value, IReadOnlyList<IndexSheet> sheets)
    {
        var o = Obj(value);
        if (o == null) return new DetectedIndex([], null);
        var rows = Rows(o["rows"] as JsonArray);
        var page = o["page"] is JsonValue v && v.TryGetValue<int>(out var p) ? p : (int?)null;
        return new DetectedIndex(Rematch(rows, sheets), page);
    }

    /// <summary>The detected rows as the cover sheet and the set's file take them; null when none were found.</summary>
    public static JsonArray? CoverRows(JsonElement value)
        => Obj(value)?["rows"] is JsonArray { Count: > 0 } a ? (JsonArray)a.DeepClone() : null;

    private static JsonObject? Obj(JsonElement value)
    {
        try
        {
            return value.ValueKind == JsonValueKind.String ? JsonNode.Parse(value.GetString() is { Length: > 0 } s ? s : "null") as JsonObject
                : value.ValueKind == JsonValueKind.Object ? JsonNode.Parse(value.GetRawText()) as JsonObject : null;
        }
        catch (JsonException) { return null; }
    }

    private static List<IndexRow> Rows(JsonArray? list)
        => (list ?? []).OfType<JsonObject>()
            .Select(r => new IndexRow(EditedNumber(PageTools.Str(r["number"])), EditedText(PageTools.Str(r["title"])), EditedText(PageTools.Str(r["rev"]))))
            .Where(r => r.Number.Length > 0).ToList();

    /// <summary>Each row with the sheets whose number it names.</summary>
    public static List<IndexRow> Rematch(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets)
        => rows.Select(r => r with
        {
            Match = Enumerable.Range(0, sheets.Count).Where(i => r.Number.Length > 0 && Key(sheets[i].Number) == Key(r.Number)).ToList(),
        }).ToList();

    public static string EditedNumber(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    public static string EditedText(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public static int UsedCount(IReadOnlyList<IndexRow> rows) => rows.Count(r => r.Use);

    public static int MatchedCount(IReadOnlyList<IndexRow> rows) => rows.Count(r => r.Use && r.Match.Count > 0);

    /// <summary>Something ticked, and no two ticked rows name one number.</summary>
    public static bool CanApply(IReadOnlyList<IndexRow> rows)
    {
        var used = rows.Where(r => r.Use && r.Number.Length > 0).ToList();
        return used.Count > 0 && used.Select(r => Key(r.Number)).Distinct().Count() == used.Count;
    }

    /// <summary>What applying will change, counted before it runs; the steps fill in the rest.</summary>
    public static IndexOutcome Plan(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, bool set)
        => new()
        {
            Retitled = rows.Where(r => r.Use).Sum(r => r.Match.Count(i => sheets[i].Title != r.Title)),
            Unmatched = rows.Count(r => r.Use && r.Match.Count == 0),
        };

    /// <summary>The set's files with the rows whose sheets they hold.</summary>
    public static List<(string Key, IReadOnlyList<(IndexRow Row, int Page)> Rows, bool Titles)> PerFile(
        IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, IReadOnlyList<string> keys, bool titles)
        => keys.Select(k => (Key: k, Rows: (IReadOnlyList<(IndexRow, int)>)rows.Where(r => r.Use)
                .SelectMany(r => r.Match.Where(i => SetPaths.Comparer.Equals(sheets[i].Key, k)).Select(i => (r, sheets[i].Page))).ToList(), Titles: titles))
            .Where(s => s.Rows.Count > 0).ToList();

    /// <summary>The set's files in index order: each file where its first indexed sheet stands, the files
    /// without one after them in their old order.</summary>
    public static List<string> FileOrder(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, IReadOnlyList<string> keys)
    {
        var first = new Dictionary<string, int>(SetPaths.Comparer);
        for (var n = 0; n < rows.Count; n++)
            if (rows[n].Use)
                foreach (var i in rows[n].Match)
                    first.TryAdd(sheets[i].Key, n);
        return keys.Select((k, i) => (k, i)).OrderBy(x => first.TryGetValue(x.k, out var n) ? n : int.MaxValue).ThenBy(x => x.i).Select(x => x.k).ToList();
    }

    /// <summary>How many files stand elsewhere in the new order.</summary>
    public static int Moved(IReadOnlyList<string> before, IReadOnlyList<string> after)
        => before.Where((k, i) => i >= after.Count || !SetPaths.Comparer.Equals(after[i], k)).Count();
}
