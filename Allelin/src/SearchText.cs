using System.Globalization;

namespace Allelin;

/// <summary>The words of the search panel and Replace in Markups: a hit split around its match, its detail
/// line, what a screen reader says for each row, and the replace dialogs' titles.</summary>
internal static class SearchText
{
    /// <summary>The hit's text before the match, the match, and after it; the whole text before an empty or
    /// out-of-range match.</summary>
    public static (string Before, string Match, string After) Split(TextHit hit)
    {
        var text = hit.Text;
        if (hit.Length <= 0 || hit.Start < 0 || hit.Start >= text.Length) return (text, "", "");
        var length = Math.Min(hit.Length, text.Length - hit.Start);
        return (text[..hit.Start], text.Substring(hit.Start, length), text[(hit.Start + length)..]);
    }

    /// <summary>A markup hit's detail line: its subject and author.</summary>
    public static string Detail(TextHit hit)
        => string.Join(" · ", new[] { hit.Subject, hit.Author }.Where(s => s.Length > 0));

    public static string Spoken(TextHit hit)
        => (hit.IsMarkup ? "Markup: " : hit.IsVisual ? "Symbol: " : "") + hit.Text
           + (hit.Sheet.Length > 0 ? ", sheet " + hit.Sheet : ", page " + (hit.Page + 1).ToString(CultureInfo.InvariantCulture));

    public static string SpokenHeader(string title, int count) => $"{title}, {SetText.Plural(count, "result")}";

    /// <summary>A file heading: its name (the key's file name when the row has no title).</summary>
    public static string FileTitle(SearchRow row) => row.Title.Length > 0 ? row.Title : Path.GetFileName(row.Key);

    public static string ReplaceTitle(string query) => $"Replace “{query}” in markups";

    public static string ReplaceInfo(string document, bool regex)
        => $"Every subject, comment and reply in “{document}” that matches is changed"
           + (regex ? "; $1, $2… in the replacement stand for the expression's groups." : ".");

    public static string ReplaceNoneTitle(string query) => $"No markup text matches “{query}”";

    public static string ReplaceConfirmTitle(int replacements, int markups)
        => $"Make {SetText.Plural(replacements, "replacement")} in {SetText.Plural(markups, "markup")}?";

    public static string ReplaceConfirmBody(string query, string with)
        => $"“{query}” becomes “{with}”. Edit ▸ Undo takes the replacements back.";
}
