using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Visual (symbol) search: a symbol boxed on a sheet is looked for across the sheets by the page's
/// window.allelin.visualSearch. The search panel's modes, the calls' arguments, and the answers read into
/// the search's hits.</summary>
internal static class VisualSearch
{
    /// <summary>The panel's modes, in <see cref="SearchMode"/>'s order.</summary>
    public static readonly IReadOnlyList<string> ModeNames = ["Text", "Markups", "Symbol"];

    private static JsonObject Options(VisualSearchOptions o) => new()
    {
        ["threshold"] = Math.Round(VisualSearchOptions.Clamp(o.Threshold), 2),
        ["rotations"] = o.Rotations,
        ["sizes"] = o.Sizes,
        ["allSheets"] = o.AllSheets,
    };

    /// <summary>What visualSearch.pick(o) takes: the options; the page waits for the box to be dragged.</summary>
    public static JsonObject PickArgs(VisualSearchOptions options) => new() { ["o"] = Options(options) };

    /// <summary>What visualSearch.run(o) takes: the options and the box on its page ([x, y, width, height]).</summary>
    public static JsonObject RunArgs(VisualSearchOptions options, int page, double[] rect)
    {
        var o = Options(options);
        o["page"] = page;
        o["rect"] = new JsonArray([.. rect.Select(v => (JsonNode)v)]);
        return new JsonObject { ["o"] = o };
    }

    /// <summary>The run's answer as the search's batch: { hits: [{ page, rect, score }], error }; each hit
    /// becomes a "visual" hit named by its score. Null when the answer isn't one.</summary>
    public static SearchBatch? Result(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 } s && s.TrimStart().StartsWith('{'))
        {
            try { using var d = JsonDocument.Parse(s); return Result(d.RootElement.Clone()); }
            catch (JsonException) { return null; }
        }
        if (value.ValueKind != JsonValueKind.Object) return null;
        var hits = new List<TextHit>();
        if (value.TryGetProperty("hits", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var h in a.EnumerateArray())
            {
                if (h.ValueKind != JsonValueKind.Object) continue;
                var page = Math.Max(0, PageMessage.Int(h, "page"));
                var score = PageMessage.Num(h, "score");
                var text = score > 0 ? $"Match {Math.Round(score * 100).ToString(CultureInfo.CurrentCulture)} %" : "Match";
                hits.Add(new TextHit("", page, PageMessage.Str(h, "sheet"), text, 0, 0, "", "visual", Raw: JsonNode.Parse(h.GetRawText()) as JsonObject));
            }
        return new SearchBatch("", "", "", hits, PageMessage.Str(value, "error"));
    }

    /// <summary>The symbol the last run looked for: its page and box; null when there was none.</summary>
    public static (int, double[])? Source(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty("rect", out var r) || r.ValueKind != JsonValueKind.Array
            || r.GetArrayLength() != 4 || r.EnumerateArray().Any(v => v.ValueKind != JsonValueKind.Number)) return null;
        return (Math.Max(0, PageMessage.Int(value, "page")), r.EnumerateArray().Select(v => v.GetDouble()).ToArray());
    }

    /// <summary>The hits handed to an acting mode (stamp, align, export).</summary>
    public static JsonObject HitsArgs(IReadOnlyList<TextHit> hits)
        => new() { ["h"] = new JsonArray([.. hits.Where(h => h.IsVisual).Select(h => (JsonNode)h.ToJson())]) };

    public static string Progress(int done, int total)
        => total > 0 ? $"Looking on sheet {Math.Min(done + 1, total)} of {total}…" : "Looking for the symbol…";
}
