using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// The text selected on the drawing: the search it starts (Edit ▸ Search for “…”), the text markups
/// the page can draw over it (window.allelin.markupTextSelection), and the menu a right-click on it
/// shows.
/// </summary>
internal static class TextSelection
{
    /// <summary>The markups drawn over selected text: the page's type and the menu's label (each ends in " Text").</summary>
    public static readonly IReadOnlyList<(string Type, string Label)> MarkupTypes =
        [("highlight", "Highlight Text"), ("underline", "Underline Text"), ("strikeout", "Strike Out Text")];

    /// <summary>The longest selection a search item quotes before it is cut short.</summary>
    public const int LabelLength = 24;

    /// <summary>The search the selection starts: its words on one line, spaces collapsed.</summary>
    public static string SearchQuery(string? text) => Spaces.Replace(text ?? "", " ").Trim();

    /// <summary>"Search for “ground floor”", cut short with "…"; the mnemonic character in the text is
    /// doubled, so it shows as itself.</summary>
    public static string SearchLabel(string? text, char mnemonic = '_')
    {
        var query = SearchQuery(text);
        if (query.Length == 0) return "Search for Selected Text";
        if (query.Length > LabelLength) query = query[..LabelLength].TrimEnd() + "…";
        return "Search for “" + query.Replace(mnemonic.ToString(), new string(mnemonic, 2)) + "”";
    }

    public static bool CanSearch(bool pageSearches, string? text) => pageSearches && SearchQuery(text).Length > 0;

    /// <summary>Text markups need the editing edition, a page that draws them, and some text.</summary>
    public static bool CanMarkup(bool pro, bool pageMarksText, string? text) => pro && pageMarksText && SearchQuery(text).Length > 0;

    /// <summary>Why the text markups are off; nothing when they are on.</summary>
    public static string MarkupNote(bool pro, bool pageMarksText) =>
        !pro ? "Buy Allelin PDF to mark up text" : !pageMarksText ? "This version of the drawing view can't mark up text" : "";

    /// <summary>The page call that draws the markup over the selection in the style; null for a type it doesn't draw.</summary>
    public static string? MarkupScript(string type, JsonObject? style) =>
        MarkupTypes.Any(t => t.Type == type)
            ? $"window.allelin.markupTextSelection({Js.Arg(type)}, {(style ?? new JsonObject()).ToJsonString()}); 0"
            : null;

    /// <summary>The right-click menu over selected text, a null between sections; the markups and
    /// redaction only in the editing edition.</summary>
    public static IEnumerable<TextMenuItem?> ContextMenu(bool pro)
    {
        yield return TextMenuItem.Copy;
        yield return TextMenuItem.Search;
        yield return null;
        if (pro)
        {
            yield return TextMenuItem.Highlight;
            yield return TextMenuItem.Underline;
            yield return TextMenuItem.Strikeout;
            yield return null;
            yield return TextMenuItem.Redact;
            yield return null;
        }
        yield return TextMenuItem.FitPage;
    }

    /// <summary>The markup type a menu item draws; "" for the others.</summary>
    public static string MarkupType(TextMenuItem item) => item switch
    {
        TextMenuItem.Highlight => "highlight",
        TextMenuItem.Underline => "underline",
        TextMenuItem.Strikeout => "strikeout",
        _ => "",
    };

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);
}
