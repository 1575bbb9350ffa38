using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The arguments of the page's batch calls over the files of a set (window.allelin.batch.runAll
/// and its kin): each file as { url, key, name }, and each operation's own args.</summary>
internal static class SetBatch
{
    /// <summary>The time a batch over a whole set is given.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);

    private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>One file: the URL the page reads it at, its key (the full path) and its name.</summary>
    public static JsonObject FileArg(string url, string path) => new()
    {
        ["url"] = url,
        ["key"] = path,
        ["name"] = Path.GetFileName(path),
    };

    public static JsonArray FilesArg(IEnumerable<JsonObject> files) => new([.. files.Select(f => (JsonNode)f.DeepClone())]);

    /// <summary>The page forgets its cached copies of these files.</summary>
    public static string ForgetScript(IEnumerable<string> keys)
        => "window.allelin.batch && window.allelin.batch.forget && window.allelin.batch.forget("
           + new JsonArray([.. keys.Select(k => (JsonNode)k)]).ToJsonString() + "); 0";

    /// <summary>A file with where its flattened copy is written.</summary>
    public static JsonObject FlattenFile(JsonObject file, string targetUrl)
    {
        var f = (JsonObject)file.DeepClone();
        f["target"] = targetUrl;
        return f;
    }

    public static JsonObject SummaryArgs(string targetUrl, string setName) => new() { ["target"] = targetUrl, ["setName"] = setName };

    /// <summary>A file with the ids of its markups to change.</summary>
    public static JsonObject StatusFile(JsonObject file, IEnumerable<string> ids)
    {
        var f = (JsonObject)file.DeepClone();
        f["ids"] = new JsonArray([.. ids.Select(i => (JsonNode)i)]);
        return f;
    }

    public static JsonObject StatusArgs(string status) => new() { ["status"] = status };

    public static JsonObject ColumnsArgs<T>(IEnumerable<T> columns) => new()
    {
        ["columns"] = JsonSerializer.SerializeToNode(columns.ToList(), Camel),
    };

    /// <summary>A file of the set with its counterpart in the other issue.</summary>
    public static JsonObject CompareFile(JsonObject file, string otherUrl, string otherName)
    {
        var f = (JsonObject)file.DeepClone();
        f["other"] = new JsonObject { ["url"] = otherUrl, ["name"] = otherName };
        return f;
    }

    public static JsonObject CompareArgs(string newer, string sensitivity) => new() { ["newer"] = newer, ["sensitivity"] = sensitivity };
}
