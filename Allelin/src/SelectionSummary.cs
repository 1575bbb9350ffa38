using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page's summary of a selection (<c>{ type, subject?, contents?, measure?, style? }</c>),
/// shown in Properties when the markups themselves aren't in the model yet.</summary>
internal sealed record SelectionSummary(string Type, string? Subject, string? Contents, string? Measure, JsonObject? Style)
{
    /// <summary>Null for anything but an object; fields that aren't strings (or an object, for the
    /// style) are left out.</summary>
    public static SelectionSummary? Parse(JsonElement s)
    {
        if (s.ValueKind != JsonValueKind.Object) return null;
        string? Text(string name) => s.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var style = s.TryGetProperty("style", out var st) && st.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(st.GetRawText()) as JsonObject : null;
        return new(Text("type") ?? "", Text("subject"), Text("contents"), Text("measure"), style);
    }
}
