using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Insert Legend choices remembered between uses: the title, what groups the rows (an index
/// into <see cref="Legends.Groups"/>), the scope (into <see cref="Legends.Scopes"/>) and the
/// columns shown. Kept as <c>{ title, groupBy, scope, columns }</c>; the page takes the same.
/// </summary>
internal sealed record LegendSettings(string Title, int GroupIndex, int ScopeIndex, IReadOnlyList<string> Columns)
{
    public static readonly IReadOnlyList<string> DefaultColumns = ["swatch", "count", "length", "area"];

    public static LegendSettings Default => new("Legend", 0, 0, DefaultColumns);

    public bool Has(string column) => Columns.Contains(column, StringComparer.Ordinal);

    /// <summary>Settings read from their JSON; what is missing or unknown takes the default.</summary>
    public static LegendSettings Parse(string? json)
    {
        JsonObject? o = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try { o = JsonNode.Parse(json) as JsonObject; }
            catch (JsonException) { }
        }
        if (o == null) return Default;
        int Index(IReadOnlyList<(string Key, string Title)> list, string key)
        {
            var k = Markup.Text(o, key);
            return Math.Max(0, list.ToList().FindIndex(x => x.Key == k));
        }
        var title = o["title"] is JsonValue t && t.TryGetValue(out string? s) ? s.Trim() : Default.Title;
        IReadOnlyList<string> columns = o["columns"] is JsonArray a
            ? a.Select(n => n is JsonValue v && v.TryGetValue(out string? c) ? c : "")
                .Where(c => Legends.Columns.Any(x => x.Key == c)).Distinct().ToList()
            : DefaultColumns;
        return new LegendSettings(title, Index(Legends.Groups, "groupBy"), Index(Legends.Scopes, "scope"), columns);
    }

    /// <summary>The options the page's insertLegend takes.</summary>
    public JsonObject ToOptions() => new()
    {
        ["title"] = Title,
        ["groupBy"] = Legends.Groups[Math.Clamp(GroupIndex, 0, Legends.Groups.Count - 1)].Key,
        ["scope"] = Legends.Scopes[Math.Clamp(ScopeIndex, 0, Legends.Scopes.Count - 1)].Key,
        ["columns"] = new JsonArray(Columns.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray()),
    };

    public string ToJson() => ToOptions().ToJsonString();
}
