using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Allelin;

/// <summary>The words of a markup's history in the inspector: a line per change and when it was.</summary>
internal static class HistoryText
{
    /// <summary>The change ("Status: Open → Closed", or "Created") and who made it when.</summary>
    public static (string Title, string Subtitle) Describe(HistoryEvent e, CultureInfo culture)
    {
        string title = What(e);
        string who = e.Author.Length > 0 ? e.Author : "Someone";
        string when = e.At is { } at ? at.ToLocalTime().ToString("g", culture) : "";
        return (title, when.Length > 0 ? who + " \u00b7 " + when : who);
    }

    private static string What(HistoryEvent e)
    {
        string action = e.Action.Length > 0 ? char.ToUpperInvariant(e.Action[0]) + e.Action[1..] : "Edited";
        if (e.Field.Length == 0) return action;
        string field = char.ToUpperInvariant(e.Field[0]) + e.Field[1..];
        if (e.From.Length == 0 && e.To.Length == 0) return field;
        if (e.From.Length == 0) return field + ": " + e.To;
        if (e.To.Length == 0) return field + ": " + e.From + " \u2192 (none)";
        return field + ": " + e.From + " \u2192 " + e.To;
    }

    /// <summary>The change read out: "Status: Open → Closed, by Ann, 3/4/2025 10:00".</summary>
    public static string Spoken(HistoryEvent e, CultureInfo culture)
    {
        var (title, _) = Describe(e, culture);
        var sb = new StringBuilder(title.Replace("\u2192", "to"));
        if (e.Author.Length > 0) sb.Append(", by ").Append(e.Author);
        if (e.At is { } at) sb.Append(", ").Append(at.ToLocalTime().ToString("g", culture));
        return sb.ToString();
    }

    public static string ShowAll(int count) =>
        "Show all " + count.ToString(CultureInfo.CurrentCulture) + " changes\u2026";

    /// <summary>Every change, one paragraph each: the change, then who and when.</summary>
    public static string AllText(IEnumerable<HistoryEvent> events, CultureInfo culture) =>
        string.Join("\n\n", events.Select(e =>
        {
            var (title, subtitle) = Describe(e, culture);
            return title + "\n" + subtitle;
        }));

    /// <summary>The note shown when the history server did not answer.</summary>
    public static string ServerUnavailable(string error) =>
        "The full history is unavailable: " + error.Trim().TrimEnd('.') + ".";
}
