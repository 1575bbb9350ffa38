using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What a set keeps beside its files, in <c>.allelin/set.json</c> of its folder: the drawing index,
/// the files' order, the check findings ignored, the issue record…, one key each.</summary>
internal static class SetDefinition
{
    public static string PathIn(string folder) => Path.Combine(folder, ".allelin", "set.json");

    /// <summary>The set's record; empty when there is none or it can't be read.</summary>
    public static JsonObject Read(string folder)
    {
        try
        {
            var path = PathIn(folder);
            return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o ? o : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Sets the keys (a null value removes its key) and writes the record whole, through a
    /// temporary file; false when it couldn't be written.</summary>
    public static bool Update(string folder, KeyValuePair<string, JsonNode?> change) => Update(folder, new[] { change });

    public static bool Update<T>(string folder, IEnumerable<KeyValuePair<string, T>> changes) where T : JsonNode?
    {
        try
        {
            var o = Read(folder);
            foreach (var (key, value) in changes)
            {
                if (value is null) o.Remove(key);
                else o[key] = value.Parent is null ? value : value.DeepClone();
            }
            var path = PathIn(folder);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, o.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The drawing index kept with the set; null when there is no set or no index.</summary>
    public static JsonArray? StoredIndex(string? folder)
        => folder == null ? null : Read(folder)["index"] is JsonArray { Count: > 0 } a ? (JsonArray)a.DeepClone() : null;

    public static bool HasIndex(string? folder) => StoredIndex(folder) != null;

    /// <summary>The files' order as kept: their paths relative to the folder.</summary>
    public static JsonNode OrderJson(string folder, IEnumerable<string> order)
        => new JsonArray([.. order.Select(p => (JsonNode)SetPaths.Relative(folder, p).Replace('\\', '/'))]);
}
