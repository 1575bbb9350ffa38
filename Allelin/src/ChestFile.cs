using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The whole Tool Chest as a file (.allelin-tools.json) for another computer or user:
/// <c>{ "format": "allelin-tools", "version": 1, "tools": [ entry, … ] }</c>.
/// </summary>
internal static class ChestFile
{
    public const string Format = "allelin-tools";
    public const string Extension = ".allelin-tools.json";

    /// <summary>Whether a chosen file is a Tool Chest file rather than a Revu tool set: any .json is taken as one.</summary>
    public static bool IsChestFile(string path) =>
        path.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase);

    public static void Write(string path, IEnumerable<JsonObject> entries)
    {
        var root = new JsonObject
        {
            ["format"] = Format,
            ["version"] = 1,
            ["tools"] = new JsonArray(entries.Select(e => e.DeepClone()).ToArray()),
        };
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }

    /// <summary>The entries of a Tool Chest file; InvalidDataException, naming the file, when it isn't one.</summary>
    public static List<JsonObject> Read(string path)
    {
        string name = Path.GetFileName(path);
        JsonNode? root;
        try { root = JsonNode.Parse(File.ReadAllText(path)); }
        catch (JsonException) { throw new InvalidDataException($"“{name}” isn't a Tool Chest file."); }
        // A bare array of entries is read too.
        JsonArray? tools = root switch
        {
            JsonObject o when o["format"] is JsonValue f && f.TryGetValue(out string? format) && format == Format => o["tools"] as JsonArray,
            JsonArray a => a,
            _ => null,
        };
        if (tools is null) throw new InvalidDataException($"“{name}” isn't a Tool Chest file.");
        return tools.OfType<JsonObject>().Select(t => (JsonObject)t.DeepClone()).ToList();
    }
}
