using Gtk;

namespace Allelin;

/// The tables the review sheets show, one behaviour in one place: a header above rows that share
/// one size group per column so the columns line up, plus the cell styling they share and an
/// editable cell.
internal sealed class ReviewTable
{
    /// Whether the table's stylesheet is installed yet.
    private static bool _cssInstalled;

    /// <summary>
    /// One horizontal size group per column; header and row cells join it, so a column's cells
    /// share one width.
    /// </summary>
    private readonly Gtk.SizeGroup[] _columns;
    private readonly bool[] _expand;

    public Box Header { get; }
    public ListBox List { get; } = ListBox.New();
    public Box View { get; } = Box.New(Orientation.Vertical, 0);
    public ScrolledWindow Scroll { get; } = ScrolledWindow.New();

    /// Each column is a title with its width in characters (0 fills the width) and whether its
    /// cells take any width left over; indices in rightAligned put their header at the end.
    public ReviewTable(IReadOnlyList<(string Title, int Chars, bool Expand)> columns, params int[] rightAligned)
    {
        InstallCss();
        _columns = columns.Select(_ => SizeGroup.New(SizeGroupMode.Horizontal)).ToArray();
        _expand = columns.Select(c => c.Expand).ToArray();

        // ---- the header ----

        var head = Line();
        head.AddCssClass("rs-review-head");
        for (var i = 0; i < columns.Count; i++)
        {
            var label = Text(columns[i].Title, columns[i].Chars);
            if (rightAligned.Contains(i)) label.SetXalign(1);
            head.Append(Cell(i, label));
        }
        Header = head;

        // ---- the list: as many rows as fit, scrolling past that ----

        FormTable.Style(List, FormStyle.Sheet);
        List.AddCssClass("rs-review-table");
        // Never scrolls sideways; wide cells ellipsize instead.
        Scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        Scroll.SetVexpand(true);
        Scroll.SetChild(List);

        // A header above the rows reads as one frame rather than two stacked ones.
        View.AddCssClass("card");
        View.AddCssClass("rs-review-frame");
        View.SetVexpand(true);
        View.Append(Header);
        View.Append(Separator.New(Orientation.Horizontal));
        View.Append(Scroll);
    }

    /// A row's cells, in the table's column order; the row's own widget, to select and act on.
    public Box Row(params Widget[] cells)
    {
        var line = Line();
        // Cells past the last column are dropped; a short row leaves its trailing columns empty.
        for (var i = 0; i < cells.Length && i < _columns.Length; i++) line.Append(Cell(i, cells[i]));
        return line;
    }

    private Widget Cell(int i, Widget w)
    {
        _columns[i].AddWidget(w);
        w.SetHexpand(_expand[i]);
        w.SetValign(Align.Center);
        return w;
    }

    private static Box Line() => Box.New(Orientation.Horizontal, 12);

    /// A cell label, optionally strong or muted.
    public static Label Text(string text, int chars = 0, bool highlight = false, bool muted = false)
    {
        var label = Label.New(text);
        label.SetXalign(0);
        label.SetSingleLineMode(true);
        label.SetEllipsize(Pango.EllipsizeMode.End);
        if (chars > 0)
        {
            label.SetWidthChars(chars);
            label.SetMaxWidthChars(chars);
        }
        else label.SetMaxWidthChars(120);
        if (highlight) label.AddCssClass("rs-review-strong");
        if (muted) label.AddCssClass("rs-review-muted");
        return label;
    }

    /// A name as a row edits it: borderless until the cursor is on it.
    public static void EditCell(Entry entry)
    {
        entry.SetHasFrame(false);
        entry.AddCssClass("rs-review-cell");
    }

    private static void InstallCss()
    {
        // Installed once per process. With no display yet, the flag stays unset and a later table
        // tries again.
        if (_cssInstalled || Gdk.Display.GetDefault() is not { } display) return;
        _cssInstalled = true;

        var provider = CssProvider.New();
        // Every rule is scoped under rs-review-frame, so only these tables are restyled. The muted
        // colour comes from the named colour rs_text_muted.
        provider.LoadFromString("""
            .rs-review-frame > .rs-review-head { min-height: 24px; padding: 0 8px; }
            .rs-review-frame > .rs-review-head label { font-size: 11px; font-weight: 600; color: @rs_text_muted; }
            .rs-review-frame list.rs-review-table { background: none; }
            .rs-review-frame list.rs-review-table > row { min-height: 24px; padding: 0 8px; }
            .rs-review-frame .rs-review-strong { font-weight: 600; }
            .rs-review-frame .rs-review-muted { color: @rs_text_muted; }
            .rs-review-frame entry.rs-review-cell { padding-left: 0; padding-right: 0; background: none; box-shadow: none; }
            """);
        StyleContext.AddProviderForDisplay(display, provider,
            Gtk.Constants.STYLE_PROVIDER_PRIORITY_APPLICATION);
    }
}
