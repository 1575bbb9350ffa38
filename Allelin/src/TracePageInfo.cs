using System.Text.Json;

namespace Allelin;

/// <summary>One page of a document as window.allelin.trace.pages() lists it for Copy/Move Sheet To: the
/// title it is offered under.</summary>
internal sealed record TracePageInfo(string Title)
{
    /// <summary>Reads [{page, title}] (or that as a JSON string); a page without a title is offered as its
    /// one-based number. Anything else is an empty list.</summary>
    public static IReadOnlyList<TracePageInfo> ParseList(JsonElement m)
    {
        if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s)
        {
            try { using var d = JsonDocument.Parse(s); return ParseList(d.RootElement.Clone()); }
            catch (JsonException) { return []; }
        }
        if (m.ValueKind != JsonValueKind.Array) return [];
        var pages = new List<TracePageInfo>();
        foreach (var e in m.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            var page = e.TryGetProperty("page", out var p) && p.TryGetInt32(out var i) ? i : pages.Count;
            var title = PageMessage.Str(e, "title");
            pages.Add(new TracePageInfo(title.Length > 0 ? title : (page + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
        return pages;
    }
}
