using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One file's answer in a batch the page ran over the files of a set (window.allelin.batch.runAll
/// and its kin): the file's key (its path) and name, whether it went through, whether the file was saved,
/// whether the run was stopped at it, the error, and what the operation handed back for it.</summary>
internal sealed record BatchResult(string Key, string File, bool Ok, bool Saved, bool Cancelled, string? Error, JsonNode? Value)
{
    /// <summary>Reads a batch's answer — {results: [{key, file, ok, saved, cancelled, error, value}], …}, an
    /// array of such results, or either as a JSON string — into its results; the answer's other fields go
    /// to <paramref name="extra"/>. Anything unreadable gives no results.</summary>
    public static List<BatchResult> Parse(JsonElement value, out JsonObject extra)
    {
        extra = new JsonObject();
        JsonNode? root;
        try
        {
            root = value.ValueKind == JsonValueKind.String
                ? JsonNode.Parse(value.GetString() is { Length: > 0 } s ? s : "null")
                : value.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? JsonNode.Parse(value.GetRawText()) : null;
        }
        catch (JsonException)
        {
            return [];
        }
        JsonArray? list = root as JsonArray;
        if (root is JsonObject o)
        {
            list = o["results"] as JsonArray;
            foreach (var (name, node) in o.ToList())
                if (name != "results") extra[name] = node?.DeepClone();
        }
        var results = new List<BatchResult>();
        foreach (var node in list ?? [])
        {
            if (node is not JsonObject r) continue;
            var key = PageTools.Str(r["key"]);
            var file = PageTools.Str(r["file"]);
            var error = PageTools.Str(r["error"]);
            results.Add(new BatchResult(
                key,
                file.Length > 0 ? file : Path.GetFileName(key),
                PageTools.Bool(r["ok"], error.Length == 0),
                PageTools.Bool(r["saved"], false),
                PageTools.Bool(r["cancelled"], false),
                error.Length > 0 ? error : null,
                r["value"]?.DeepClone()));
        }
        return results;
    }
}
