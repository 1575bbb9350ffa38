using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What a slip sheet will do, said before it is done: the sheets matched by number, or (a one-sheet
/// issue over a one-sheet document) the current sheet, or nothing, which is only reported.
/// <see cref="Mapping"/> is what the page's slipSheet takes; null when there is nothing to replace.
/// </summary>
internal sealed record SlipPlan(SlipKind Kind, string Title, string Body, JsonArray? Mapping)
{
    public static SlipPlan For(SheetMatch match, string fileName, int pageIndex, string pageLabel, int pageCount)
    {
        if (match.Matches.Count > 0)
        {
            var labels = match.Matches.Select(m => m.Label.Length > 0 ? m.Label : $"page {m.To + 1}").ToList();
            var listed = string.Join(", ", labels.Take(12)) + (labels.Count > 12 ? $" and {labels.Count - 12} more" : "");
            return new SlipPlan(SlipKind.Matched,
                match.Matches.Count == 1 ? "Replace 1 sheet with the newer issue?" : $"Replace {match.Matches.Count} sheets with the newer issue?",
                $"Sheets {listed} are replaced by their newer issue from “{fileName}”. Your markups stay in place.",
                Map(match.Matches));
        }
        if (match.Source.Count == 1 && pageCount == 1)
        {
            var sheet = pageLabel.Length > 0 ? $"sheet {pageLabel}" : "this sheet";
            return new SlipPlan(SlipKind.CurrentSheet, "Replace this sheet with the newer issue?",
                $"“{fileName}” has one sheet and no sheet number matched, so it replaces {sheet}. Your markups stay in place.",
                Map([(0, pageIndex, pageLabel)]));
        }
        return new SlipPlan(SlipKind.None, "No matching sheets",
            $"None of the sheet numbers in “{fileName}” match this document's sheets, so nothing was replaced.", null);
    }

    static JsonArray Map(IEnumerable<(int From, int To, string Label)> pairs) =>
        new([.. pairs.Select(p => (JsonNode?)new JsonObject { ["from"] = p.From, ["to"] = p.To, ["label"] = p.Label })]);
}
