/*
 * Converts a cloud item to and from the JSON object the settings keep, tagged with its provider's
 * id; the item's chain of parent folders is neither written nor read back.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One cloud item (without its path) as the settings remember it.</summary>
internal static class CloudItemJson
{
    public static JsonObject ToJson(CloudProvider provider, CloudItem item)
    {
        var o = new JsonObject
        {
            ["provider"] = CloudProviders.Id(provider),
            ["id"] = item.Id,
            ["name"] = item.Name,
            ["folder"] = item.IsFolder,
            ["kind"] = item.Kind.ToString(),
            ["canUpload"] = item.CanUpload,
        };
        // pathLower is written only when non-empty, and Parse turns a missing or empty one back
        // into null.
        if (item.PathLower is { Length: > 0 } lower) o["pathLower"] = lower;
        return o;
    }

    /// <summary>A remembered item, or null when it has no id field.</summary>
    public static CloudItem? Parse(JsonNode? node)
    {
        // Only id is required, and an empty string still counts as one; every other field falls
        // back to a default when it is absent or of the wrong type.
        if (node is not JsonObject o || o["id"] is not JsonValue idValue || !idValue.TryGetValue<string>(out var id)) return null;
        // A field that is missing or not a JSON boolean takes the fallback, so folder defaults to
        // false and canUpload to true.
        bool B(string k, bool fallback) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
        // A kind name that Enum.TryParse rejects becomes the enum's default value.
        return new CloudItem
        {
            Id = id,
            Name = CloudAccount.Str(o, "name"),
            IsFolder = B("folder", false),
            Kind = Enum.TryParse<CloudRootKind>(CloudAccount.Str(o, "kind"), out var kind) ? kind : default,
            CanUpload = B("canUpload", true),
            PathLower = CloudAccount.Str(o, "pathLower") is { Length: > 0 } l ? l : null,
        };
    }
}
