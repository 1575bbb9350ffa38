using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Reading the page's messages (and page-call answers): a field as text, a whole number, a number
/// or a flag, each with a plain default when the field is missing or of another kind; and the messages
/// that carry a structure of their own. Partial: the messages of each part of the window are read in
/// their own file.</summary>
internal static partial class PageMessage
{
    /// <summary>The message's "type"; "" when it has none.</summary>
    public static string Type(JsonElement m) => Str(m, "type");

    /// <summary>A string field; "" when missing or not a string.</summary>
    public static string Str(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>A number field as a whole number: fractions truncated, out-of-range values clamped; 0 for
    /// anything else, NaN and infinities included.</summary>
    public static int Int(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var d) && double.IsFinite(d)
            ? (int)Math.Clamp(d, int.MinValue, int.MaxValue) : 0;

    /// <summary>A number field; 0 for anything else.</summary>
    public static double Num(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : 0;

    /// <summary>Only a JSON true counts.</summary>
    public static bool Bool(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>The "thumbnail" message: the page index and the image, a data URL or bare base64 (none when
    /// it isn't readable).</summary>
    public static SheetThumbnail Thumbnail(JsonElement m)
    {
        var data = Str(m, "image");
        var comma = data.StartsWith("data:", StringComparison.Ordinal) ? data.IndexOf(',') : -1;
        byte[]? image = null;
        try { if (data.Length > 0) image = Convert.FromBase64String(comma >= 0 ? data[(comma + 1)..] : data); }
        catch (FormatException) { }
        return new SheetThumbnail(m.ValueKind == JsonValueKind.Object && m.TryGetProperty("index", out _) ? Int(m, "index") : -1, image);
    }

    /// <summary>The "searchResults" message: one file's hits for a query.</summary>
    public static SearchBatch SearchResults(JsonElement m)
    {
        var key = Str(m, "key");
        var hits = new List<TextHit>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("hits", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var h in a.EnumerateArray())
            {
                if (h.ValueKind != JsonValueKind.Object) continue;
                var kind = Str(h, "kind");
                hits.Add(new TextHit(
                    Str(h, "key") is { Length: > 0 } own ? own : key,
                    Math.Max(0, Int(h, "page")),
                    Str(h, "sheet"),
                    Str(h, "text"),
                    Math.Max(0, Int(h, "start")),
                    Math.Max(0, Int(h, "length")),
                    Str(h, "snippet"),
                    kind.Length > 0 ? kind : "text",
                    Str(h, "id"),
                    Str(h, "author"),
                    Str(h, "subject"),
                    JsonNode.Parse(h.GetRawText()) as JsonObject));
            }
        return new SearchBatch(Str(m, "query"), key, Str(m, "file"), hits, Str(m, "error"));
    }
}
