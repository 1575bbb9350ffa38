using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Sheet Labels from Title Block's calls into the page's window.allelin.regionLabels (pick the
/// boxes, read them, preview the labels, apply them) and the report of what applying did.</summary>
internal static partial class TitleBlockLabels
{
    /// <summary>Drawing the boxes waits on the user.</summary>
    public static readonly TimeSpan PickTimeout = TimeSpan.FromHours(1);

    /// <summary>Reading every sheet's boxes can take a while on a large set.</summary>
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromMinutes(2);

    /// <summary>What regionLabels.pick(o) takes: the boxes remembered (none the first time).</summary>
    public static JsonObject PickArgs(string? regions) => new() { ["o"] = new JsonObject { ["regions"] = regions } };

    /// <summary>The boxes drawn, as the page keeps them; null when the drawing was cancelled.</summary>
    public static string? PickedRegions(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() is { Length: > 0 } s ? s : null,
        JsonValueKind.Object or JsonValueKind.Array => value.GetRawText(),
        _ => null,
    };

    /// <summary>What regionLabels.read(o) takes: the boxes and the page range ("" for every sheet).</summary>
    public static JsonObject ReadArgs(string regions, string range) => new() { ["o"] = new JsonObject { ["regions"] = regions, ["range"] = range } };

    /// <summary>The read: <c>{ rows: [{ index, number, title }], count, bookmarks }</c>.</summary>
    public static TitleBlockRead ParseRead(JsonElement value)
    {
        var rows = new List<TitleBlockRow>();
        if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("rows", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var r in list.EnumerateArray())
                if (r.ValueKind == JsonValueKind.Object)
                    rows.Add(new TitleBlockRow(Math.Max(0, PageMessage.Int(r, "index")), PageMessage.Str(r, "number").Trim(), PageMessage.Str(r, "title").Trim()));
        return new TitleBlockRead(rows, Math.Max(rows.Count, PageMessage.Int(value, "count")), Math.Max(0, PageMessage.Int(value, "bookmarks")));
    }

    /// <summary>What regionLabels.preview(o) takes: the rows as edited and the format.</summary>
    public static JsonObject PreviewArgs(IReadOnlyList<TitleBlockRow> rows, LabelFormat format) =>
        new() { ["o"] = new JsonObject { ["rows"] = Rows(rows), ["format"] = FormatKey(format) } };

    /// <summary>The labels: <c>{ rows: [{ index, label }] }</c>, or that list alone.</summary>
    public static LabelPreview ParsePreview(JsonElement value)
    {
        var list = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("rows", out var inner) ? inner : value;
        if (list.ValueKind != JsonValueKind.Array) return LabelPreview.Empty;
        return new LabelPreview(list.EnumerateArray().Where(r => r.ValueKind == JsonValueKind.Object)
            .Select(r => new LabelPreview.Row(Math.Max(0, PageMessage.Int(r, "index")), PageMessage.Str(r, "label").Trim())).ToList());
    }

    /// <summary>What regionLabels.apply(o) takes: the confirmed choice.</summary>
    public static JsonObject ApplyArgs(TitleBlockChoice choice) => new()
    {
        ["o"] = new JsonObject
        {
            ["rows"] = Rows(choice.Rows), ["format"] = FormatKey(choice.Format), ["labels"] = choice.Labels,
            ["bookmarks"] = choice.Bookmarks, ["replace"] = choice.Replace, ["range"] = choice.Range,
        },
    };

    /// <summary>What applying did: <c>{ labels, kept, blank, bookmarks, failed }</c>.</summary>
    public static TitleBlockOutcome ParseOutcome(JsonElement value) => new(
        Math.Max(0, PageMessage.Int(value, "labels")), Math.Max(0, PageMessage.Int(value, "kept")), Math.Max(0, PageMessage.Int(value, "blank")),
        Math.Max(0, PageMessage.Int(value, "bookmarks")), Math.Max(0, PageMessage.Int(value, "failed")));

    public static string ReportTitle(TitleBlockOutcome done, bool failed) =>
        failed ? "Couldn't write the sheet labels"
        : done.Labels + done.Bookmarks == 0 ? "Nothing was written"
        : "Sheet labels written";

    public static string ReportBody(TitleBlockOutcome done, TitleBlockChoice choice, string? error)
    {
        if (error != null) return error;
        var lines = new List<string>();
        if (choice.Labels) lines.Add($"{SetText.Plural(done.Labels, "sheet")} labelled.");
        if (done.Kept > 0) lines.Add($"{SetText.Plural(done.Kept, "sheet")} kept the label {(done.Kept == 1 ? "it had" : "they had")}.");
        if (done.Blank > 0) lines.Add($"{SetText.Plural(done.Blank, "sheet")} had nothing to write.");
        if (choice.Bookmarks) lines.Add($"{SetText.Plural(done.Bookmarks, "bookmark")} made.");
        if (done.Failed > 0) lines.Add($"{SetText.Plural(done.Failed, "sheet")} couldn't be labelled.");
        return string.Join("\n", lines);
    }

    private static string FormatKey(LabelFormat format) => format switch
    {
        LabelFormat.Number => "number",
        LabelFormat.Title => "title",
        _ => "numberTitle",
    };

    private static JsonArray Rows(IEnumerable<TitleBlockRow> rows) => new([.. rows.Select(r => (JsonNode)new JsonObject
        { ["index"] = r.Index, ["number"] = r.Number, ["title"] = r.Title })]);
}
