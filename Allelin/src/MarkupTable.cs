using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The markups of a document as rows for the Markups List and Table: each markup's fields and
/// column values read off the model, the columns the list knows, editing a cell back into a
/// markup, and the words a search is made of.
/// </summary>
internal static partial class MarkupTable
{
    /// <summary>The list's own columns, in order; custom columns come after them.</summary>
    public static readonly IReadOnlyList<MarkupColumn> FixedColumns =
    [
        new("subject", "Subject", false, "text"),
        new("sheet", "Sheet", false, "text"),
        new("type", "Type", false, "text"),
        new("comments", "Comments", false, "text"),
        new("author", "Author", false, "text"),
        new("date", "Date", false, "date"),
        new("status", "Status", false, "text"),
        new("layer", "Layer", false, "text"),
        new("space", "Space", false, "text"),
        new("measurement", "Measurement", false, "text"),
        new("replies", "Replies", false, "number"),
    ];

    /// <summary>CSV is written as UTF-8 with its mark, so spreadsheets read accents right.</summary>
    public static readonly Encoding CsvEncoding = new UTF8Encoding(true);

    /// <summary>Every listed markup of the model as a row, in the model's order.</summary>
    public static List<MarkupRow> Rows(DocumentModel model) =>
        model.Markups.Where(SetListing.Listed).Select(m => Row(m, model)).ToList();

    /// <summary>One markup as a row of the open document.</summary>
    public static MarkupRow Row(JsonObject m, DocumentModel model)
    {
        var style = Markup.Style(m);
        int page = Markup.Page(m);
        string type = Markup.Type(m);
        var values = new Dictionary<string, JsonNode?>(StringComparer.Ordinal)
        {
            ["sheet"] = model.LabelFor(page),
            ["type"] = Tools.Find(type)?.Title ?? type,
            ["date"] = Markup.Modified(m) ?? Markup.Created(m),
            ["layer"] = Markup.Text(m, "layer"),
            ["modifiedBy"] = Markup.Text(m, "modifiedBy"),
            ["measurement"] = Markup.Text(m, "measureText"),
            ["replies"] = m["replies"] is JsonArray replies ? replies.Count : 0,
            ["photos"] = m["photos"] is JsonArray photos ? photos.Count : 0,
        };
        foreach (var (name, value) in Markup.Columns(m))
            values["col:" + name] = value?.DeepClone();
        // A formula column has no stored value: the page's result stands in for it.
        if (m["columnText"] is JsonObject shown)
            foreach (var (name, value) in shown) values.TryAdd("col:" + name, value?.DeepClone());
        string id = Markup.Id(m);
        return new MarkupRow
        {
            Id = id,
            Key = id,
            Page = page,
            Type = type,
            Subject = Markup.Subject(m),
            Author = Markup.Text(m, "author"),
            Status = Markup.Text(m, "status"),
            Comments = Markup.Text(m, "contents"),
            Stroke = Styles.Colour(style["stroke"]) ?? Styles.Colour(style["color"]),
            Fill = Styles.Colour(style["fill"]),
            Locked = Markup.Locked(m),
            Space = Markup.Text(m, "space"),
            Rfi = RfiFields.From(m["rfi"]),
            Values = values,
        };
    }

    /// <summary>
    /// The columns for these rows: the list's own, the RFI columns when a row carries an RFI (or
    /// always, when hidden ones are included), then the custom ones.
    /// </summary>
    public static List<MarkupColumn> Columns(IReadOnlyList<MarkupRow> rows, IEnumerable<MarkupColumn>? custom, bool includeHidden)
    {
        var columns = FixedColumns.ToList();
        if (includeHidden || rows.Any(r => r.Rfi is not null)) columns.AddRange(RfiRules.ListColumns);
        if (custom is not null) columns.AddRange(custom.Where(c => columns.All(k => k.Key != c.Key)));
        return columns;
    }

    /// <summary>Writes an edited cell back into the markup: subject, comments, status, or a custom column ("col:" and its name).</summary>
    public static void SetCell(JsonObject markup, string key, string value)
    {
        switch (key)
        {
            case "subject": markup["subject"] = value; break;
            case "comments": markup["contents"] = value; break;
            case "status": markup["status"] = value; break;
            default:
                if (!key.StartsWith("col:", StringComparison.Ordinal)) return;
                if (markup["columns"] is not JsonObject columns) markup["columns"] = columns = new JsonObject();
                string name = key["col:".Length..];
                if (value.Length == 0) columns.Remove(name);
                else columns[name] = value;
                break;
        }
    }

    /// <summary>An ISO time as the culture writes a short date and time, in local time; empty when there is none.</summary>
    public static string FormatDate(string? iso, CultureInfo culture) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToLocalTime().ToString("g", culture) : "";

    /// <summary>The words of a search, lower-cased; a row matches when every word is in it.</summary>
    public static string[] FilterWords(string text) =>
        text.ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
}
