using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Totals across a set's files: the Markups list's measurement totals when it lists the whole set
/// (the page sums each file's markups in its batch copy), and each file's totals kept in the set's index.</summary>
internal static class SetTotals
{
    /// <summary>The list's totals for the whole set: each set of row keys ("file|id"; an open file's row may
    /// carry only its id) summed by batch.totals; the answer reads as <see cref="MeasureTotals.ParseBatch"/>.</summary>
    public static string Script(IReadOnlyList<IReadOnlyList<string>> sets, IEnumerable<string> files, string? openKey)
        => "JSON.stringify((function (sets, files, open) { const B = window.allelin.batch; "
           + "return sets.map(function (keys) { return B && B.totals ? (B.totals(keys, files, open) || []) : (window.allelin.totals(keys) || []); }); })("
           + JsonSerializer.Serialize(sets) + ", " + JsonSerializer.Serialize(files.ToList()) + ", " + JsonSerializer.Serialize(openKey) + "))";

    /// <summary>One script for each cached file's listed markups: the totals of each, as a JSON array.</summary>
    public static string IndexScript(IEnumerable<(string Path, IEnumerable<string> Ids)> files)
    {
        var list = files.Select(f => new { key = f.Path, ids = f.Ids.ToList() }).ToList();
        return "JSON.stringify(" + JsonSerializer.Serialize(list)
               + ".map(function (f) { const B = window.allelin.batch; return B && B.totals ? (B.totals(f.ids.map(function (id) { return f.key + \"|\" + id; }), [f.key], null) || []) : []; }))";
    }

    /// <summary>Each file's totals, in order; a missing or unreadable answer gives none for every file.</summary>
    public static IReadOnlyList<JsonArray?> ParseIndex(string? json, int count)
    {
        var totals = new JsonArray?[count];
        try
        {
            if (json != null && JsonNode.Parse(json) is JsonArray a)
                for (var i = 0; i < count && i < a.Count; i++)
                    totals[i] = a[i] is JsonArray t ? (JsonArray)t.DeepClone() : null;
        }
        catch (JsonException) { }
        return totals;
    }
}
