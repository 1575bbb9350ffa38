using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page calls of the drawing index: what the page offers (sheetIndex.detect, batch.finishPrint,
/// batch.transmittal), the sheets it is checked against, and applying it to one document or, file by file,
/// to a set (runAll(files, 'sheetInfo')).</summary>
internal static class SheetIndexBatch
{
    /// <summary>Three JSON booleans: detect, finishPrint, transmittal; anything unreadable is none.</summary>
    public static (bool Index, bool Print, bool Transmittal) ParseDetect(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is JsonArray a && a.Count >= 3)
            {
                bool Flag(int i) => a[i] is JsonValue v && v.TryGetValue<bool>(out var on) && on;
                return (Flag(0), Flag(1), Flag(2));
            }
        }
        catch (JsonException) { }
        return (false, false, false);
    }

    /// <summary>The open document's sheets: each page with its number (its label) and title.</summary>
    public static IEnumerable<IndexSheet> DocumentSheets(DocumentModel model, string fileName, int pages)
        => Enumerable.Range(0, Math.Max(0, pages)).Select(i => new IndexSheet("", fileName, i, model.RawLabelFor(i) ?? "", model.TitleFor(i) ?? ""));

    public static JsonObject DetectArgs(IReadOnlyList<IndexSheet> sheets) => new() { ["sheets"] = Sheets(sheets) };

    private static JsonArray Sheets(IReadOnlyList<IndexSheet> sheets)
        => new([.. sheets.Select(s => (JsonNode)new JsonObject { ["key"] = s.Key, ["file"] = s.File, ["page"] = s.Page, ["number"] = s.Number, ["title"] = s.Title })]);

    /// <summary>The rows as kept with the set and handed to the page.</summary>
    public static JsonArray RowsJson(IEnumerable<IndexRow> rows)
        => new([.. rows.Select(r => (JsonNode)new JsonObject { ["number"] = r.Number, ["title"] = r.Title, ["rev"] = r.Rev })]);

    /// <summary>What sheetIndex.apply(o) takes for the open document: each ticked row with its pages.</summary>
    public static JsonObject ApplyArgs(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, bool titles, bool reorder) => new()
    {
        ["o"] = new JsonObject
        {
            ["rows"] = new JsonArray([.. rows.Where(r => r.Use).Select(r => (JsonNode)new JsonObject
            {
                ["number"] = r.Number, ["title"] = r.Title, ["rev"] = r.Rev,
                ["pages"] = new JsonArray([.. r.Match.Select(i => (JsonNode)sheets[i].Page)]),
            })]),
            ["titles"] = titles,
            ["reorder"] = reorder,
        },
    };

    /// <summary>Reads what sheetIndex.apply answered ({ renumbered, retitled, failed: [..] }) into the outcome.</summary>
    public static void ReadApplied(JsonElement value, string? error, IndexOutcome outcome)
    {
        if (error != null) { outcome.Error = error; return; }
        if (value.ValueKind != JsonValueKind.Object) return;
        outcome.Renumbered = Math.Max(0, PageMessage.Int(value, "renumbered"));
        outcome.Retitled = Math.Max(0, PageMessage.Int(value, "retitled"));
        if (value.TryGetProperty("failed", out var f) && f.ValueKind == JsonValueKind.Array)
            outcome.Failures.AddRange(f.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!));
    }

    /// <summary>One file of the set with its share of the index.</summary>
    public static JsonObject SheetInfoFile(JsonObject file, (string Key, IReadOnlyList<(IndexRow Row, int Page)> Rows, bool Titles) share)
    {
        var f = (JsonObject)file.DeepClone();
        f["sheets"] = new JsonArray([.. share.Rows.Select(r => (JsonNode)new JsonObject
        {
            ["page"] = r.Page, ["label"] = r.Row.Number, ["title"] = share.Titles ? r.Row.Title : null, ["rev"] = r.Row.Rev,
        })]);
        return f;
    }

    /// <summary>Adds the set run's results: sheets renumbered and retitled, files saved, files that failed.</summary>
    public static void AddSetResults(IndexOutcome outcome, IReadOnlyList<BatchResult> results)
    {
        foreach (var r in results)
        {
            if (!r.Ok) { if (!r.Cancelled) outcome.Failures.Add(r.File); continue; }
            if (r.Saved) outcome.Files++;
            outcome.Renumbered += PageTools.Int(r.Value?["renumbered"], 0);
            outcome.Retitled += PageTools.Int(r.Value?["retitled"], 0);
        }
    }
}
