using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Compare Documents (Markups ▸ Compare Documents…): when the page can compare, the options' lists
/// (in the order <see cref="CompareSettings"/> stores their indexes), and the result's wording. The page's
/// window.allelin.compare diffs the sheets, clouds the changes on layer "Compare", and reports.</summary>
internal static class CompareDocs
{
    /// <summary>The layer compare clouds are drawn on.</summary>
    public const string Layer = "Compare";

    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);

    /// <summary>A comparison shorter than this shows no progress sheet.</summary>
    public static readonly TimeSpan ProgressDelay = TimeSpan.FromMilliseconds(700);

    public static readonly IReadOnlyList<(string Key, string Title)> SheetModes =
        [("current", "This Sheet"), ("all", "All Sheets, Page by Page"), ("matching", "All Matching Sheets")];

    public static readonly IReadOnlyList<(string Key, string Title)> NewerChoices =
        [("newer", "The newer issue"), ("older", "The older issue")];

    public static readonly IReadOnlyList<(string Key, string Title)> Sensitivities =
        [("low", "Low"), ("medium", "Medium"), ("high", "High")];

    public static readonly IReadOnlyList<(double Points, string Title)> Sizes =
        [(0, "Nothing (every change)"), (2, "2 pt"), (6, "6 pt"), (18, "¼ in (18 pt)")];

    /// <summary>The cloud colours: a name and the hot colour it is drawn in.</summary>
    public static readonly IReadOnlyList<(string, string)> Colours =
        [("Red", "#E00000"), ("Orange", "#FF8000"), ("Green", "#43A047"), ("Blue", "#2563C9"), ("Purple", "#8E24AA")];

    public static bool CanCompare(Func<string, bool> has) => has("compare.diff") && has("compare.cloud");

    public static bool CanRemove(Func<string, bool> has) => has("compare.removeClouds");

    /// <summary>Any markup on the Compare layer, which Remove Compare Clouds takes away.</summary>
    public static bool HasClouds(IEnumerable<JsonObject> markups)
        => markups.Any(m => string.Equals(PageTools.Str(m["layer"]), Layer, StringComparison.Ordinal));

    /// <summary>The dialog's choices, as settings.</summary>
    public static CompareSettings Options(int sheets, int newer, int sensitivity, int size, int colour, bool cloud, CompareSettings? preset)
        => CompareSettings.FromDialog(sheets, newer, sensitivity, size, colour, cloud);

    /// <summary>The progress bar's first total: the sheets the mode compares.</summary>
    public static int InitialTotal(CompareSettings settings, int sheets)
        => settings.SheetsIndex == 0 ? 1 : Math.Max(1, sheets);

    /// <summary>The page's answer to a cancelled comparison.</summary>
    public static bool IsCancelled(string? error) => error != null && error.Contains("cancel", StringComparison.OrdinalIgnoreCase);

    public static string OptionsBody(string thisName, string otherName)
        => $"“{thisName}” is compared with “{otherName}”, sheet by sheet: what changed is found in the linework and text, and clouded in this document.";

    public static string ResultTitle(CompareResult result, bool clouded)
        => result.Pages.Count == 0 ? "No changes found"
            : clouded ? $"{SetText.Plural(result.Clouds, "change")} clouded" : $"Changes on {SetText.Plural(result.Pages.Count, "sheet")}";

    public static string ResultBody(CompareResult result, bool clouded, string otherName)
    {
        var compared = $"{SetText.Plural(Math.Max(result.Pairs, 1), "sheet")} compared with “{otherName}”.";
        if (result.Pages.Count == 0) return compared + " The drawings match within the sensitivity chosen.";
        var body = compared + " " + (result.Report.Length > 0 ? result.Report : $"Changes on {SetText.Plural(result.Pages.Count, "sheet")}.");
        return clouded
            ? body + "\n\nThe clouds are on layer Compare; Markups ▸ Remove Compare Clouds takes them away."
            : body;
    }
}
