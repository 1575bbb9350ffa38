using System.Text.Json;

namespace Allelin;

/// <summary>Reads of a service's JSON that never throw: a missing field or a wrong kind reads as
/// empty, so one odd entry costs that entry, not the listing.</summary>
internal static class CloudJson
{
    static bool Get(JsonElement e, string name, JsonValueKind kind, out JsonElement value)
    {
        value = default;
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out value) && value.ValueKind == kind;
    }

    public static string Str(JsonElement e, string name) => Get(e, name, JsonValueKind.String, out var v) ? v.GetString() ?? "" : "";

    public static long? Long(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        // Google sends sizes as strings of digits.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out n) ? n : null;
    }

    public static bool Bool(JsonElement e, string name) => Get(e, name, JsonValueKind.True, out _);

    /// <summary>The object, or an undefined element that every other read treats as empty.</summary>
    public static JsonElement Obj(JsonElement e, string name) => Get(e, name, JsonValueKind.Object, out var v) ? v : default;

    public static IEnumerable<JsonElement> Arr(JsonElement e, string name) =>
        Get(e, name, JsonValueKind.Array, out var v) ? v.EnumerateArray() : [];
}
