using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Small readers the page tools share: JSON values as text or numbers, a sheet's
/// shown name, a shortened path.</summary>
internal static class PageTools
{
    /// <summary>A JSON value as text; "" when it is missing or not a string or number.</summary>
    public static string Str(JsonNode? node) => node is JsonValue v
        ? v.TryGetValue<string>(out var s) ? s
        : v.TryGetValue<double>(out var d) ? d.ToString(CultureInfo.InvariantCulture)
        : v.TryGetValue<bool>(out var b) ? (b ? "true" : "false") : ""
        : "";

    /// <summary>A JSON value as a whole number, or the fallback.</summary>
    public static int Int(JsonNode? node, int fallback) => node is JsonValue v
        ? v.TryGetValue<int>(out var i) ? i
        : v.TryGetValue<double>(out var d) && double.IsFinite(d) ? (int)Math.Round(d)
        : v.TryGetValue<string>(out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p
        : fallback
        : fallback;

    /// <summary>A JSON value as a number, or the fallback.</summary>
    public static double Num(JsonNode? node, double fallback) => node is JsonValue v
        ? v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d
        : v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p
        : fallback
        : fallback;

    /// <summary>A JSON value as true or false, or the fallback.</summary>
    public static bool Bool(JsonNode? node, bool fallback) =>
        node is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    /// <summary>A page reply as a node; null when it holds nothing.</summary>
    public static JsonNode? Node(JsonElement value) =>
        value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : JsonNode.Parse(value.GetRawText());

    /// <summary>A sheet's name as the dialogs show it: its label, else its number.</summary>
    public static string Label(string? raw, int index) =>
        string.IsNullOrWhiteSpace(raw)
            ? "sheet " + (index + 1).ToString(CultureInfo.InvariantCulture)
            : raw.Trim();

    /// <summary>A folder with the home folder written as ~.</summary>
    public static string ShortPath(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return home.Length > 1 && path.StartsWith(home, StringComparison.Ordinal)
            ? "~" + path[home.Length..]
            : path;
    }
}
