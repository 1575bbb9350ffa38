using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The Bookmarks sidebar's words, and the bookmarks the page hands back to add.</summary>
internal static class BookmarkText
{
    /// <summary>The question asked before bookmarks are made from the sheet labels.</summary>
    public sealed record LabelsQuestion(string Title, string Body, string Replace, string Cancel, string AddAfter);

    /// <summary>Bookmarks can be edited in the paid edition, where the page can write the outline.</summary>
    public static bool CanEdit(Func<string, bool> pageHas, bool pro) => pro && pageHas("setOutline");

    public static string DeleteItem(int count) =>
        count <= 1 ? "Delete Bookmark" : string.Create(CultureInfo.InvariantCulture, $"Delete {count} Bookmarks");

    public static JsonObject MarkupArgs(string id) => new() { ["id"] = id };

    /// <summary>The bookmark the page answered with ({title, page…}); null when it gave none.</summary>
    public static JsonObject? ItemFrom(PageCallResult result) =>
        result.Ok && result.Value.ValueKind == JsonValueKind.Object
            && JsonNode.Parse(result.Value.GetRawText()) is JsonObject item
            && PageTools.Str(item["title"]).Trim().Length > 0
            ? item
            : null;

    /// <summary>The bookmarks the page made from the sheet labels, in order; none on failure.</summary>
    public static List<JsonObject> ItemsFrom(PageCallResult result) =>
        result.Ok && result.Value.ValueKind == JsonValueKind.Array
            ? JsonNode.Parse(result.Value.GetRawText())!.AsArray().OfType<JsonObject>()
                .Where(i => PageTools.Str(i["title"]).Trim().Length > 0).Select(i => (JsonObject)i.DeepClone()).ToList()
            : [];

    /// <summary>Asked only when the document has bookmarks already: replace them, or add the
    /// sheets after them.</summary>
    public static LabelsQuestion? FromLabelsQuestion(int existing, int sheets) => existing == 0 ? null : new(
        "Replace the bookmarks?",
        string.Create(CultureInfo.InvariantCulture,
            $"This document has {existing} bookmark{(existing == 1 ? "" : "s")}. Bookmarks for its {sheets} sheet{(sheets == 1 ? "" : "s")} can replace them, or go after them."),
        "Replace", "Cancel", "Add After");

    /// <summary>Whether the sheet bookmarks replace the outline; null when cancelled.</summary>
    public static bool? ReplaceFor(LabelsChoice choice, int existing) => choice switch
    {
        LabelsChoice.Replace => true,
        LabelsChoice.AddAfter => existing == 0,
        _ => null,
    };
}
