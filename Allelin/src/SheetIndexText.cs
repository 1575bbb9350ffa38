namespace Allelin;

/// <summary>The words of the drawing index and of sheet titles: the Sheet Index dialog's cells and lines,
/// its report, and a sheet's number with its title wherever both show.</summary>
internal static class SheetIndexText
{
    /// <summary>A sheet with its title in the status band: "A-101 · Ground Floor Plan".</summary>
    public static string Band(string label, string title) => label + " · " + title;

    /// <summary>The status bar's label cell: the sheet's label with its title; empty when the label is just
    /// the sheet's number and there is no title.</summary>
    public static string StatusLabel(string label, string number, string title)
    {
        string page = label.Length > 0 ? label : number;
        return title.Length > 0 ? Band(page, title) : page != number ? page : "";
    }

    public static string Tooltip(string label, string title) => label + " — " + title;

    /// <summary>What a document's card remembers of its first sheet: "A-001 Cover", or just the number.</summary>
    public static string FirstSheet(string label, string title)
        => (label.Trim(), title.Trim()) switch { ({ Length: > 0 } l, { Length: > 0 } t) => l + " " + t, (var l, _) => l };

    /// <summary>The welcome card's chip, the number over the title of what <see cref="FirstSheet"/> kept;
    /// null when the first sheet has no name worth showing.</summary>
    public static (string Number, string Title)? CardChip(string? firstSheet)
    {
        if (string.IsNullOrWhiteSpace(firstSheet)) return null;
        var text = firstSheet.Trim();
        var gap = text.IndexOf(' ');
        return gap < 0 ? (text, "") : (text[..gap], text[(gap + 1)..].Trim());
    }

    public static string FoundOn(int? page, Func<int, string> labelFor)
        => page is { } p ? "Sheet Index — read on " + labelFor(p) : "Sheet Index";

    public static string NoIndexBody(bool set)
        => "No sheet lists the drawings with their numbers and titles"
           + (set ? " in the set's files." : " in this document.")
           + " Put a drawing index (a table of sheet numbers and titles) on a cover sheet, then try again.";

    public static string UseLabel(string number) => "Use the index row " + number;

    public static string ReorderBox(bool set) => set ? "Order the set's files as the index lists them" : "Order the sheets as the index lists them";

    /// <summary>The Matches cell: the sheet (and its file in a set) the row names, or why none.</summary>
    public static string MatchCell(IndexRow row, IReadOnlyList<IndexSheet> sheets, bool set)
        => row.Match.Count switch
        {
            0 => "No such sheet",
            1 => Name(sheets[row.Match[0]], set),
            var n => $"{n} sheets: " + string.Join(", ", row.Match.Select(i => Name(sheets[i], set))),
        };

    private static string Name(IndexSheet s, bool set)
        => (set && s.File.Length > 0 ? s.File + " · " : "") + (s.Number.Length > 0 ? s.Number : "page " + (s.Page + 1));

    public static string Summary(int rows, string foundOn, int matched, int used, bool set)
        => $"{SetText.Plural(rows, "row")} read; {matched} of {used} ticked match a sheet" + (set ? " of the set." : ".");

    /// <summary>The sheets no ticked row names.</summary>
    public static string Missing(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, bool set)
    {
        var named = rows.Where(r => r.Use).SelectMany(r => r.Match).ToHashSet();
        var missing = Enumerable.Range(0, sheets.Count).Where(i => !named.Contains(i)).Select(i => Name(sheets[i], set)).ToList();
        return missing.Count == 0 ? "Every sheet is in the index."
            : "Not in the index: " + string.Join(", ", missing.Take(12)) + (missing.Count > 12 ? $" and {missing.Count - 12} more" : "") + ".";
    }

    public static string ReportTitle(IndexOutcome o) => o.Error is { Length: > 0 } ? "The index was applied in part" : "Sheet index applied";

    public static string ReportBody(IndexOutcome o, bool set, bool titles, bool reorder)
    {
        var lines = new List<string>();
        if (o.Renumbered > 0) lines.Add(SetText.Plural(o.Renumbered, "sheet") + " renumbered.");
        if (titles) lines.Add(SetText.Plural(o.Retitled, "sheet") + " retitled.");
        if (set && o.Files > 0) lines.Add(SetText.Plural(o.Files, "file") + " saved.");
        if (reorder) lines.Add(set ? SetText.Plural(o.Moved, "file") + " moved in the set's order." : "The sheets follow the index.");
        if (o.Unmatched > 0) lines.Add(SetText.Plural(o.Unmatched, "index row") + " named no sheet.");
        if (o.Failures.Count > 0) lines.Add("Not changed: " + string.Join(", ", o.Failures) + ".");
        if (o.Error is { Length: > 0 } e) lines.Add(e);
        return lines.Count == 0 ? "Nothing needed changing." : string.Join("\n", lines);
    }
}
