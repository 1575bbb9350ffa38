using System.Text.Json;

namespace Allelin;

/// <summary>The page's "ocrWanted" message: sheets with no text whose title blocks it would like read (for
/// sheet numbers), by page index.</summary>
internal sealed record OcrWanted(IReadOnlyList<int> Pages)
{
    public static OcrWanted Parse(JsonElement m)
    {
        var pages = new List<int>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("pages", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var p in a.EnumerateArray())
                if (p.TryGetInt32(out var i) && i >= 0 && !pages.Contains(i)) pages.Add(i);
        return new OcrWanted(pages);
    }

    /// <summary>The candidates the page still wants read, in the candidates' order.</summary>
    public List<OcrCandidate> Pick(OcrCandidates candidates)
        => candidates.Pages.Where(c => Pages.Contains(c.Index)).ToList();
}
