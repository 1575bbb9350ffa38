using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A profile file (<c>*.allelin-profile.json</c>): one JSON object naming the profile and its firm,
/// with one key per <see cref="ProfileGroup"/> it carries (tool sets, stamps, signatures, columns,
/// defaults, shortcuts, standards, views…) and a revision the firm profile check compares.
/// </summary>
internal static class ProfileFile
{
    public const string Kind = "allelin-profile";
    public const string Extension = ".allelin-profile.json";

    /// <summary>One group of a profile as Import Profile lists it.</summary>
    internal sealed record Content(ProfileGroup Group, bool Available, string Detail);

    public static string Key(ProfileGroup group) => group switch
    {
        ProfileGroup.ToolSets => "toolSets",
        _ => JsonNamingPolicy.CamelCase.ConvertName(group.ToString()),
    };

    public static string Name(JsonObject profile) => Str(profile, "name") is { Length: > 0 } n ? n : "Profile";

    public static string Firm(JsonObject profile) => Str(profile, "firm") ?? "";

    public static double Revision(JsonObject profile) =>
        profile["revision"] is JsonValue v && v.TryGetValue(out double r) ? r : 0;

    /// <summary>Reads a profile; a file that isn't one is <see cref="InvalidDataException"/>.</summary>
    public static JsonObject Read(string path)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(File.ReadAllText(path)); }
        catch (JsonException e) { throw new InvalidDataException($"“{Path.GetFileName(path)}” isn't a profile: {e.Message}"); }
        if (node is not JsonObject profile || Str(profile, "kind") != Kind)
            throw new InvalidDataException($"“{Path.GetFileName(path)}” isn't an Allelin PDF profile.");
        return profile;
    }

    /// <summary>Writes beside the target first, so a failed write leaves the old file whole.</summary>
    public static void Write(string path, JsonObject profile)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, "." + Path.GetFileName(path) + ".tmp");
        File.WriteAllText(temp, profile.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>A file name for a profile's name: characters no file name may hold become "-".</summary>
    public static string FileName(string name)
    {
        var bad = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var safe = new string(name.Trim().Select(c => bad.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim('.', ' ');
        return (safe.Length > 0 ? safe : "Profile") + Extension;
    }

    /// <summary>Every group, whether the profile carries it, and a short count of what it holds.</summary>
    public static IReadOnlyList<Content> Contents(JsonObject profile) =>
        ((ProfileGroup[])Enum.GetValues(typeof(ProfileGroup))).Select(group =>
        {
            var node = profile[Key(group)];
            var count = node switch { JsonArray a => a.Count, JsonObject o => o.Count, null => 0, _ => 1 };
            var available = node != null && count > 0;
            return new Content(group, available, !available ? "Not in this profile"
                : node is JsonArray ? count.ToString(CultureInfo.CurrentCulture) + (count == 1 ? " item" : " items")
                : group == ProfileGroup.Standards ? "Firm standards" : "Included");
        }).ToList();

    /// <summary>The custom columns the profile carries.</summary>
    public static List<JsonObject> Columns(JsonObject profile) =>
        profile["columns"] is JsonArray list ? list.OfType<JsonObject>().Select(c => (JsonObject)c.DeepClone()).ToList() : [];

    /// <summary>A signature's picture in the Tool Chest (an entry that carries a signature).</summary>
    public static bool IsSignature(JsonObject entry) => entry["signature"] != null || entry["preset"]?["signature"] != null;

    /// <summary>A stamp or placed picture in the Tool Chest that isn't a signature.</summary>
    public static bool IsStamp(JsonObject entry) =>
        !IsSignature(entry) && Str(entry, "type") is "stamp" or "placed" or "snapshot";

    internal static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
