using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Move to Layer: the document's layer names (the page's markupLayers), the selection's layers, and the name the dialog starts with.</summary>
internal static class LayerChoice
{
    /// <summary>The names the page lists (strings, or objects with a name), each once, in its order.</summary>
    public static IReadOnlyList<string> Names(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonArray list) return [];
            return list.Select(n => n is JsonObject o ? Markup.Text(o, "name") : n is JsonValue v && v.TryGetValue(out string? s) ? s : "")
                .Where(n => n.Trim().Length > 0).Distinct(StringComparer.Ordinal).ToList();
        }
        catch (JsonException) { return []; }
    }

    public static IEnumerable<string> LayersOf(IEnumerable<JsonObject> markups) => markups.Select(m => Markup.Text(m, "layer"));

    /// <summary>The layer the markups share; empty when they are on different ones (or none).</summary>
    public static string Initial(IEnumerable<string> layers) =>
        layers.Distinct(StringComparer.Ordinal).ToList() is [var one] ? one : "";
}
