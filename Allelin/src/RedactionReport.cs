using System.Text.Json;

namespace Allelin;

/// <summary>What window.allelin.redact.apply removed: the marks applied and on how many sheets, the text
/// items, images and vector paths taken out from under them, and whether metadata and embedded files
/// went too.</summary>
internal sealed record RedactionReport(int Marks, int Sheets, int Text, int Images, int Paths, bool Metadata, int Files)
{
    public static RedactionReport Parse(JsonElement m)
    {
        if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s)
        {
            try { using var d = JsonDocument.Parse(s); return Parse(d.RootElement.Clone()); }
            catch (JsonException) { return new(0, 0, 0, 0, 0, false, 0); }
        }
        int N(string name) => Math.Max(0, PageMessage.Int(m, name));
        return new(N("marks"), N("sheets"), N("text"), N("images"), N("paths"), PageMessage.Bool(m, "metadata"), N("files"));
    }
}
