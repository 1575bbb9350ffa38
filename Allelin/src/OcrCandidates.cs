using System.Text.Json;

namespace Allelin;

/// <summary>The page's answer to ocr.candidates(s, i): the sheets to read, in order
/// (<c>[{ index, name, width, height, region }]</c>, or that list under "pages").</summary>
internal sealed record OcrCandidates(IReadOnlyList<OcrCandidate> Pages)
{
    public static readonly OcrCandidates Empty = new(Array.Empty<OcrCandidate>());

    /// <summary>The sheets listed; items without a page index or a size are skipped.</summary>
    public static OcrCandidates Parse(JsonElement value)
    {
        var list = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("pages", out var inner) ? inner : value;
        if (list.ValueKind != JsonValueKind.Array) return Empty;
        var pages = new List<OcrCandidate>();
        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("index", out var i) || !i.TryGetInt32(out var index) || index < 0)
                continue;
            var geometry = new OcrGeometry(Ocr.Num(item, "width"), Ocr.Num(item, "height"));
            if (geometry.Width <= 0 || geometry.Height <= 0) continue;
            var name = item.TryGetProperty("name", out var n) ? Ocr.Text(n).Trim() : "";
            pages.Add(new OcrCandidate(index, name.Length > 0 ? name : $"Sheet {index + 1}", geometry, Ocr.Box(item, "region")));
        }
        return new OcrCandidates(pages);
    }
}
