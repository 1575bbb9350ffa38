using System.Globalization;

namespace Allelin;

/// <summary>Sheet Labels from Title Block: the numbers and titles read from the boxes drawn on the title
/// block, edited in the dialog, and the labels (and bookmarks) written from them. Partial: the page calls
/// and the report sit beside it.</summary>
internal static partial class TitleBlockLabels
{
    /// <summary>The label formats, in the dropdown's order.</summary>
    public static readonly IReadOnlyList<LabelFormat> Formats = [LabelFormat.NumberTitle, LabelFormat.Number, LabelFormat.Title];

    public const LabelFormat DefaultFormat = LabelFormat.NumberTitle;

    public static string FormatName(LabelFormat format) => format switch
    {
        LabelFormat.Number => "Number (A-101)",
        LabelFormat.Title => "Title (Ground Floor Plan)",
        _ => "Number and title (A-101 Ground Floor Plan)",
    };

    /// <summary>The sheet a row was read on: "Sheet 3".</summary>
    public static string SheetCell(TitleBlockRow row) => "Sheet " + (row.Index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>What is wrong with a row: nothing read, or a label that comes out empty.</summary>
    public static string FlagCell(TitleBlockRow row, LabelPreview.Row? label)
        => row.NoText ? "Nothing read" : label is { Label.Length: 0 } ? "No label" : "";

    public static TitleBlockRow WithNumber(TitleBlockRow row, string number) => row with { Number = number.Trim() };

    public static TitleBlockRow WithTitle(TitleBlockRow row, string title) => row with { Title = title.Trim() };

    /// <summary>The rows of a new read, with the edits made before it kept (matched by sheet).</summary>
    public static IEnumerable<TitleBlockRow> KeepEdits(IReadOnlyList<TitleBlockRow> rows, IReadOnlyDictionary<int, TitleBlockRow> edited)
        => rows.Select(r => edited.TryGetValue(r.Index, out var e) ? e : r);

    /// <summary>The line under the list: sheets read, labels made, bookmarks there are.</summary>
    public static string Summary(TitleBlockRead read, LabelPreview labels)
    {
        var made = labels.Rows.Count(r => r.Label.Length > 0);
        var text = $"{SetText.Plural(read.Rows.Count(r => !r.NoText), "sheet")} read of {read.Count}; {SetText.Plural(made, "label")} to write.";
        return read.Bookmarks > 0 ? text + $" The document has {SetText.Plural(read.Bookmarks, "bookmark")}." : text;
    }

    /// <summary>Applying needs a label to write and something to write it to.</summary>
    public static bool CanApply(LabelPreview labels, bool writeLabels, bool writeBookmarks)
        => (writeLabels || writeBookmarks) && labels.Rows.Any(r => r.Label.Length > 0);
}
