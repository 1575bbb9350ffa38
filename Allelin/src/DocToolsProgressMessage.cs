using System.Text.Json;

namespace Allelin;

/// <summary>A document tool's progress from the page: what it is at (a file or a sheet), how
/// far through of how many, and a line of its own when it has one.</summary>
internal sealed record DocToolsProgressMessage(int? Done, int? Total, string Item, string Text)
{
    public static DocToolsProgressMessage Parse(JsonElement m) => new(
        Count(m, "done"), Count(m, "total"), Str(m, "item"), Str(m, "text"));

    private static int? Count(JsonElement m, string name) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v) && v.TryGetInt32(out var n)
            ? Math.Max(0, n) : null;

    private static string Str(JsonElement m, string name) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
}
