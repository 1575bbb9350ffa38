using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One file in the set's index: its path under the folder, the stamp it had when read, how many
/// markups it lists, and their measurement totals.</summary>
internal sealed record SetIndexEntry(string File, string Stamp, int Markups, JsonArray? Totals)
{
    public static SetIndexEntry From(string folder, SetFileModel model, JsonArray? totals)
        => new(SetPaths.Relative(folder, model.Path).Replace('\\', '/'), model.Stamp, model.Listed.Count, totals);

    public JsonObject ToJson() => new()
    {
        ["file"] = File,
        ["stamp"] = Stamp,
        ["markups"] = Markups,
        ["totals"] = Totals?.DeepClone(),
    };

    public static SetIndexEntry? FromJson(JsonNode? node)
        => node is JsonObject o && PageTools.Str(o["file"]) is { Length: > 0 } file
            ? new(file, PageTools.Str(o["stamp"]), Math.Max(0, PageTools.Int(o["markups"], 0)), o["totals"] is JsonArray t ? (JsonArray)t.DeepClone() : null)
            : null;
}
