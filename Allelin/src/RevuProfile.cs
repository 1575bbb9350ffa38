using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A Revu profile (<c>.bpx</c>): the page reads its tool sets (<c>importRevuProfile(data, name)</c>),
/// and the answer becomes a profile holding them, imported like any other.
/// </summary>
internal static class RevuProfile
{
    public static bool IsRevuProfile(string path) => Path.GetExtension(path).Equals(".bpx", StringComparison.OrdinalIgnoreCase);

    /// <summary>The file's bytes travel as base64 under <c>data</c>, its name under <c>name</c>.</summary>
    public static JsonObject PageArgs(byte[] data, string name) => new() { ["data"] = Convert.ToBase64String(data), ["name"] = name };

    /// <summary>
    /// The page answers the tool sets (an array of Tool Chest entries) or an object with
    /// <c>toolSets</c> and <c>stamps</c>; a failed or empty answer is <see cref="InvalidDataException"/>.
    /// </summary>
    public static JsonObject FromAnswer(PageCallResult answer, string name)
    {
        if (!answer.Ok) throw new InvalidDataException(answer.Error is { Length: > 0 } e ? e : "The Revu profile couldn't be read.");
        var value = answer.Value.ValueKind == JsonValueKind.String
            ? JsonNode.Parse(answer.Value.GetString() ?? "null")
            : JsonNode.Parse(answer.Value.GetRawText());
        var tools = value as JsonArray ?? value?["toolSets"] as JsonArray;
        var stamps = value?["stamps"] as JsonArray;
        if ((tools?.Count ?? 0) + (stamps?.Count ?? 0) == 0)
            throw new InvalidDataException($"“{name}” holds no tool sets Allelin PDF can read.");
        var profile = new JsonObject
        {
            ["kind"] = ProfileFile.Kind,
            ["name"] = Path.GetFileNameWithoutExtension(name),
            ["firm"] = "",
        };
        if (tools is { Count: > 0 }) profile["toolSets"] = tools.DeepClone();
        if (stamps is { Count: > 0 }) profile["stamps"] = stamps.DeepClone();
        return profile;
    }
}
