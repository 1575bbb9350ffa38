using System.Text.Json;

namespace Allelin;

/// <summary>The page's <c>selection</c> message as the Windows program reads it: the ids and, for
/// a selection the page describes, its summary.</summary>
internal sealed record SelectionChanged(IReadOnlyList<string> Ids, SelectionSummary? Summary)
{
    public static SelectionChanged Parse(JsonElement m) =>
        new(PageMessage.Selection(m).Ids,
            m.ValueKind == JsonValueKind.Object && m.TryGetProperty("summary", out var s) ? SelectionSummary.Parse(s) : null);
}
