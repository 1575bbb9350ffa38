using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The calls the search panel makes into the page: forgetting a file's index, showing another
/// file's hits once it has opened, the whole-set search, and Replace in Markups.</summary>
internal static class SearchScripts
{
    /// <summary>The page forgets the text index it holds for a file.</summary>
    public static string ForgetScript(string key)
        => $"window.allelin.forgetSearchIndex && window.allelin.forgetSearchIndex({JsonSerializer.Serialize(key)}); 0";

    /// <summary>Once a file of the set has opened: its hits listed, and the picked one shown.</summary>
    public static string ShowAfterOpen(IReadOnlyList<TextHit> hits, TextHit picked)
    {
        var list = new JsonArray([.. hits.Select(h => (JsonNode)h.ToJson())]);
        var index = Math.Max(0, hits.ToList().IndexOf(picked));
        return $"(window.allelin.showHits ? window.allelin.showHits({list.ToJsonString()}, {index}) "
               + $": window.allelin.goToHit ? window.allelin.goToHit({picked.ToJson().ToJsonString()}) : window.allelin.goTo({picked.Page})); 0";
    }

    /// <summary>What searchSet(files, q, o, openKey) takes.</summary>
    public static JsonObject SetArgs(JsonArray files, string query, SearchOptions options, string? openKey, SearchMode mode) => new()
    {
        ["files"] = files.DeepClone(),
        ["q"] = query,
        ["o"] = options.ToJson(mode),
        ["openKey"] = openKey,
    };

    /// <summary>What replaceInMarkups(q, w, o) takes; a dry run only counts.</summary>
    public static JsonObject ReplaceArgs(string query, string with, SearchOptions options, bool dryRun) => new()
    {
        ["q"] = query,
        ["w"] = with,
        ["o"] = options.ToReplaceJson(dryRun),
    };
}
