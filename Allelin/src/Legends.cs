using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Legends: a table of the markups by subject (or status, author, layer) with their counts and
/// measurement totals, placed on the sheet. A legend markup carries its definition in
/// <c>legend: { title, groupBy, scope, columns, fontSize, live, kind }</c>; a revision schedule is a
/// legend of kind "revisions".
/// </summary>
internal static class Legends
{
    public static readonly IReadOnlyList<(string Key, string Title)> Groups =
        [("subject", "Subject"), ("status", "Status"), ("author", "Author"), ("layer", "Layer")];

    public static readonly IReadOnlyList<(string Key, string Title)> Scopes =
        [("sheet", "This Sheet"), ("document", "Whole Document")];

    public static readonly IReadOnlyList<(string Key, string Title)> Columns =
        [("swatch", "Swatch"), ("count", "Count"), ("length", "Length"), ("area", "Area"), ("volume", "Volume"), ("comments", "Comments")];

    public const double DefaultFontSize = 9;

    /// <summary>The legend definition a markup carries; null for any other markup.</summary>
    public static JsonObject? Definition(JsonObject markup) => markup["legend"] as JsonObject;

    public static bool IsRevisionSchedule(JsonObject definition) => Markup.Text(definition, "kind") == "revisions";

    public static string InspectorTitle(JsonObject markup) =>
        Definition(markup) is { } d && IsRevisionSchedule(d) ? "Revision Schedule" : "Legend";

    public static string TitleOf(JsonObject definition) => Markup.Text(definition, "title");

    public static int GroupOf(JsonObject definition) => IndexOf(Groups, Markup.Text(definition, "groupBy"));

    public static int ScopeOf(JsonObject definition) => IndexOf(Scopes, Markup.Text(definition, "scope"));

    private static int IndexOf(IReadOnlyList<(string Key, string Title)> list, string key) => Math.Max(0, list.ToList().FindIndex(x => x.Key == key));

    public static IReadOnlySet<string> ColumnsOf(JsonObject definition) =>
        definition["columns"] is JsonArray a
            ? a.Select(n => n is JsonValue v && v.TryGetValue(out string? s) ? s : "").Where(s => s.Length > 0).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal) { "swatch", "count" };

    public static double FontSizeOf(JsonObject definition) =>
        definition["fontSize"] is JsonValue v && v.TryGetValue(out double size) && size > 0 ? size : DefaultFontSize;

    /// <summary>A legend follows the markups unless it was frozen.</summary>
    public static bool IsLive(JsonObject definition) => !(definition["live"] is JsonValue v && v.TryGetValue(out bool live) && !live);

    /// <summary>A frozen legend (or a revision schedule) can be recomputed by whoever may edit it.</summary>
    public static bool CanRefresh(JsonObject definition, bool editable) => editable && (!IsLive(definition) || IsRevisionSchedule(definition));

    /// <summary>Writes a legend patch into the markup's legend definition.</summary>
    public static void Edit(JsonObject markup, JsonObject patch) => Markup.PatchInto(markup, "legend", patch);

    public static JsonObject TitlePatch(string title) => new() { ["title"] = title.Trim() };

    public static JsonObject GroupPatch(int index) => new() { ["groupBy"] = Groups[Math.Clamp(index, 0, Groups.Count - 1)].Key };

    public static JsonObject ScopePatch(int index) => new() { ["scope"] = Scopes[Math.Clamp(index, 0, Scopes.Count - 1)].Key };

    public static JsonObject LivePatch(bool live) => new() { ["live"] = live };

    public static JsonObject ColumnsPatch(IEnumerable<string> columns) => new() { ["columns"] = new JsonArray(columns.Select(c => (JsonNode)c).ToArray()) };

    /// <summary>Whether the definition already holds every value of the patch (columns as a set).</summary>
    public static bool Unchanged(JsonObject definition, JsonObject patch) =>
        patch.All(kv => kv.Key == "columns"
            ? ColumnsOf(definition).SetEquals(ColumnsOf(patch))
            : JsonNode.DeepEquals(definition[kv.Key], kv.Value));

    /// <summary>The dialog's choices as the remembered legend options (<c>{ title, groupBy, scope, columns }</c>).</summary>
    public static LegendSettings FromDialog(string title, int group, int scope, IEnumerable<string> columns) =>
        LegendSettings.Parse(new JsonObject
        {
            ["title"] = title.Trim(),
            ["groupBy"] = Groups[Math.Clamp(group, 0, Groups.Count - 1)].Key,
            ["scope"] = Scopes[Math.Clamp(scope, 0, Scopes.Count - 1)].Key,
            ["columns"] = new JsonArray(columns.Select(c => (JsonNode)c).ToArray()),
        }.ToJsonString());
}
