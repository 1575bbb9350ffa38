using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Small readers the page tools share: JSON values as text or numbers, a sheet's
/// shown name, a shortened path.</summary>
internal static class PageTools
{
    /// <summary>A JSON value as text; "" when it is missing or not a string, number or bool.</summary>
    public static string Str(JsonNode? node) => node is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.Number => Number(v).ToString(CultureInfo.InvariantCulture),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        }
        : "";

    /// <summary>A JSON value as a whole number (rounded), or the fallback.</summary>
    public static int Int(JsonNode? node, int fallback) =>
        Num(node, double.NaN) is var d && double.IsFinite(d) && Math.Abs(d) <= int.MaxValue ? (int)Math.Round(d) : fallback;

    /// <summary>A JSON value as a number (a number, or a string holding one), or the fallback.</summary>
    public static double Num(JsonNode? node, double fallback) => node is JsonValue v
        ? v.GetValueKind() switch
        {
            JsonValueKind.Number => Number(v),
            JsonValueKind.String when double.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p)
                && double.IsFinite(p) => p,
            _ => fallback,
        }
        : fallback;

    /// <summary>Reads a number however the node holds it (parsed, or set from an int or a double).</summary>
    private static double Number(JsonValue v) => double.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>A JSON value as true or false, or the fallback.</summary>
    public static bool Bool(JsonNode? node, bool fallback) => node is JsonValue v
        ? v.GetValueKind() switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => fallback }
        : fallback;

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
