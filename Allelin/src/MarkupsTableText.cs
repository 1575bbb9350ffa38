using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allelin;

/// <summary>The Markups Table's words: its caption, its headers and filters as read out, and a row as a screen reader says it.</summary>
internal static class MarkupsTableText
{
    public static string CaptionText(int shown, int total, CultureInfo culture) =>
        "Markups Table · " + MarkupList.Caption(shown, total, culture);

    /// <summary>The list's caption while its head sits in the panel row.</summary>
    public static string PanelCaption(string text) => "Markups List · " + text;

    /// <summary>A header as read out: its title, and how it sorts when it is the sorted one.</summary>
    public static string HeaderName(string title, MarkupsTableLayout layout, string id)
    {
        string name = title.Length > 0 ? title : "Colour";
        return id.Length > 0 && layout.SortId == id ? name + (layout.Descending ? ", sorted descending" : ", sorted ascending") : name;
    }

    public static string FilterPlaceholder(string title) => title.Length > 0 ? $"Filter {title}" : "Filter";

    public static string FilterName(string title) => $"Filter the {(title.Length > 0 ? title : "Colour")} column";

    /// <summary>A row as its shown cells, each with its column's title.</summary>
    public static string RowName(MarkupRow row, IEnumerable<MarkupsTableColumn> columns, CultureInfo culture)
    {
        var available = columns.ToList();
        return string.Join(", ", available.Where(c => c.Id != "colour")
            .Select(c => (c.Title, Text: MarkupsTable.CellText(row, c.Id, culture, available)))
            .Where(c => c.Text.Length > 0).Select(c => $"{c.Title} {c.Text}"));
    }
}
