using Adw;
using Gio;
using Gtk;
using Pango;

namespace Allelin;

/// <summary>
/// The Sheet Index: the set's index table read into a checklist. Each row holds a sheet number, title
/// and revision. Every cell is editable so that a misread value can be corrected. Each row shows how
/// it matches the set's sheets. Apply returns the edited rows; Cancel or closing the dialog declines.
/// </summary>
internal sealed class SheetIndexDialog
{
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    // The table is one ListBox with one row per index entry. Each row is a horizontal box whose cells
    // share a size group per column, so the columns line up from row to row.
    private readonly Gtk.ListBox _list = Gtk.ListBox.New();
    // Each row's editable cells plus its Matches label, in row order, for refresh and read-out.
    private readonly List<(Gtk.CheckButton Use, Gtk.Entry Number, Gtk.Entry Title, Gtk.Entry Rev, Gtk.Label Match)> _cells = [];
    private readonly Gtk.Label _summary = Gtk.Label.New("");
    private readonly Gtk.Label _missing = Gtk.Label.New("");
    private readonly Gtk.CheckButton _titles = Gtk.CheckButton.NewWithLabel("Store the sheet titles");
    private readonly Gtk.CheckButton _reorder = Gtk.CheckButton.New();
    private readonly Gtk.Button _apply = Gtk.Button.NewWithLabel("Apply");
    private readonly Gtk.Button _cancel = Gtk.Button.NewWithLabel("Cancel");
    private readonly TaskCompletionSource<SheetIndexChoice?> _done = new();
    /// <summary>
    /// One horizontal size group per column, in the order Use, number, title, rev, Matches. Header
    /// and row cells share them, so the widest cell sets each column's width.
    /// </summary>
    private readonly SizeGroup[] _columns =
        [.. Enumerable.Range(0, 5).Select(_ => SizeGroup.New(SizeGroupMode.Horizontal))];

    private List<IndexRow> _rows;
    private readonly IReadOnlyList<IndexSheet> _sheets;
    private readonly bool _set;
    private readonly string _foundOn;
    private bool _loading, _closed;

    private const int NumberChars = 10, RevChars = 5;

    /// The inset of every column's text from the left of its column, in pixels: for the data cells'
    /// entries (CSS padding) and the header and Matches labels (the inset class).
    private const int CellTextInset = 2;

    /// The gap between two columns, and the row's own start and end margins.
    private const int RowInset = 8;

    /// Installed once per process: the entry padding that aligns the cells' text (CellTextInset), the
    /// labels' matching inset, and a bolder face for the sheet numbers.
    private static bool _css;
    private static void EnsureCss()
    {
        // With no default display, return without setting the flag, so a later dialog can still
        // install the CSS.
        if (_css || Gdk.Display.GetDefault() is not { } display) return;
        _css = true;
        var provider = Gtk.CssProvider.New();
        // ``entry … { padding-left }`` is the cells' inset from the column's left edge, and
        // ``.rs-index-inset`` is the labels' padding for the same inset.
        provider.LoadFromString(
            $".rs-index-table entry {{ padding-left: {CellTextInset}px; padding-right: {CellTextInset}px; }}\n" +
            $"label.rs-index-inset {{ padding-left: {CellTextInset}px; }}\n" +
            ".rs-index-table entry.rs-index-number { font-weight: 600; }\n");
        // 601 ranks just above GTK's application priority of 600, so these rules win over other
        // application-level providers.
        Gtk.StyleContext.AddProviderForDisplay(display, provider, 601);
    }

    private SheetIndexDialog(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets,
                             bool set, string foundOn)
    {
        // Match before building, so the first Matches cells and summary reflect the given sheets.
        _rows = SheetIndexModel.Rematch(rows, sheets);
        _sheets = sheets;
        _set = set;
        _foundOn = foundOn;
        Build();
        // Fill must follow Rematch, because it reads _rows. UpdateState must follow Fill, because
        // it writes into _cells.
        Fill();
        UpdateState();
        // Closing the dialog any way declines an unanswered prompt.
        _dialog.OnClosed += (_, _) => { _closed = true; _done.TrySetResult(null); };
    }

    /// ``rows`` are the index rows to show; ``sheets`` are the set's sheets they are matched against.
    public static Task<SheetIndexChoice?> AskAsync(Gtk.Widget parent,
        IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, bool set, string foundOn)
    {
        var dialog = new SheetIndexDialog(rows, sheets, set, foundOn);
        A11y.Present(dialog._dialog, parent);
        // Focus Apply only after Present, so the grab applies to the shown dialog.
        dialog._apply.GrabFocus();
        return dialog._done.Task;
    }

    private void Build()
    {
        EnsureCss();
        var style = FormStyle.Sheet;

        var title = FormGrid.Title("Sheet Index");
        _summary.SetXalign(0); _summary.SetWrap(true); _summary.SetMaxWidthChars(80);
        _summary.AddCssClass("rs-dim");           // the read-out's line, under the title
        _missing.SetXalign(0); _missing.SetWrap(true); _missing.SetMaxWidthChars(80);
        _missing.AddCssClass("rs-dim");

        // Columns: Use │ Sheet no. │ Title │ Rev │ Matches.
        FormTable.Style(_list, FormStyle.Sheet);
        _list.SetSelectionMode(Gtk.SelectionMode.None);   // the rows carry no selection to show
        A11y.Label(_list, "Drawing index rows"); _list.AddCssClass("rs-index-table");
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetMinContentHeight(260);
        scroll.SetVexpand(true);                 // a taller dialog grows the table
        scroll.SetChild(_list);
        scroll.AddCssClass("card");

        // The column header sits above the scrolled table, with the same column size groups as the rows.
        var header = Gtk.Box.New(Gtk.Orientation.Horizontal, RowInset);
        header.SetMarginStart(9); header.SetMarginEnd(9);
        var headCells = 0;
        foreach (var (text, chars, wide) in new (string, int, bool)[]
            { ("Use", 3, false), ("Sheet No.", NumberChars, false), ("Title", 24, true), ("Rev", RevChars, false), ("Matches", 26, false) })
        {
            var cell = Gtk.Label.New(text);
            cell.AddCssClass("rs-dim");          // a column name
            cell.SetXalign(0); cell.SetWidthChars(chars); cell.SetHexpand(wide);
            cell.SetEllipsize(Pango.EllipsizeMode.End);
            // Only the text columns take the inset. The Use column holds a check button, so it is
            // left as is.
            if (headCells > 0) cell.AddCssClass("rs-index-inset");   // the same inset as the data cells' text
            // The header fills the size groups in the same order as Fill's cells. Both must stay
            // at five entries to match _columns.
            _columns[headCells++].AddWidget(cell);
            header.Append(cell);
        }
        _titles.SetActive(true);
        _titles.SetTooltipText("Each matched sheet keeps the index's title; the Sheets list, the strip and the status band show it under the number");
        _reorder.SetLabel(SheetIndexText.ReorderBox(_set));
        _apply.AddCssClass("suggested-action");
        _apply.OnClicked += (_, _) => Apply();
        _cancel.OnClicked += (_, _) => Finish(null);
        // Read from the sheets: an alternative to Apply, answered with the checklist's rows and Detect set.
        var detect = Gtk.Button.NewWithLabel("Read Revisions…");
        detect.SetTooltipText(_set
            ? "Document ▸ Detect Revisions…: read each sheet's revision from its title block, in every file of the set, for the Rev column"
            : "Document ▸ Detect Revisions…: read each sheet's revision from its title block for the Rev column");
        detect.SetHexpand(true); detect.SetHalign(Gtk.Align.Start);
        // Detect answers with a copy of the current rows and both check boxes, so the answer does
        // not change after it is given.
        detect.OnClicked += (_, _) => Finish(new SheetIndexChoice(_rows.ToList(), _titles.GetActive(), _reorder.GetActive(), ReadRevisions: true));
        detect.SetHexpand(false);
        var buttons = FormGrid.ButtonRow(style, [detect], [_cancel, _apply]);

        var content = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        content.SetMarginTop(style.MarginTop); content.SetMarginBottom(style.MarginBottom);
        content.SetMarginStart(style.MarginStart); content.SetMarginEnd(style.MarginEnd);
        void add(Gtk.Widget w, int above) { w.SetMarginTop(above); content.Append(w); }
        add(title, 0);
        add(_summary, style.CaptionSpacing);
        add(header, style.SectionSpacing);
        add(scroll, 4);
        add(_missing, style.RowSpacing);
        add(_titles, style.SectionSpacing);
        add(_reorder, style.RowSpacing);
        add(buttons, style.SectionSpacing);

        _dialog.SetTitle("Sheet Index");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(780);
        _dialog.SetContentHeight(560);
        _dialog.SetDefaultWidget(_apply);
    }

    private void Fill()
    {
        _loading = true;
        for (var i = 0; i < _rows.Count; i++)
        {
            // Copy the index for the handlers. A captured loop variable would read as _rows.Count
            // when they fire, and Edited's bounds check would drop every edit.
            var row = i;
            var r = _rows[i];
            // One horizontal box per row; its five cells join the column size groups.
            var box = Gtk.Box.New(Gtk.Orientation.Horizontal, RowInset);
            box.SetMarginStart(RowInset); box.SetMarginEnd(RowInset);
            var use = Gtk.CheckButton.New();
            use.SetActive(r.Use);
            A11y.Label(use, SheetIndexText.UseLabel(r.Number));
            // The sheet-number column: a bold number face so the numbers stand out from the titles.
            var number = Cell(r.Number, NumberChars, expand: false, "Sheet number");
            number.AddCssClass("rs-index-number");
            var title = Cell(r.Title, 24, expand: true, "Sheet title");
            var rev = Cell(r.Rev, RevChars, expand: false, "Revision");
            var match = Gtk.Label.New("");
            // 26 characters, matching the Matches header label, so the column width does not
            // change with the text.
            match.SetXalign(0); match.SetWidthChars(26); match.SetMaxWidthChars(26);
            match.SetEllipsize(Pango.EllipsizeMode.End);
            // Handlers are attached only after the initial SetActive and SetText, so filling a row
            // does not count as an edit.
            use.OnToggled += (_, _) => Edited(row, use: use.GetActive());
            number.OnChanged += (_, _) => Edited(row, number: number.GetText());
            title.OnChanged += (_, _) => Edited(row, title: title.GetText());
            rev.OnChanged += (_, _) => Edited(row, rev: rev.GetText());
            use.SetValign(Gtk.Align.Center);
            match.SetValign(Gtk.Align.Center);
            match.AddCssClass("rs-index-inset");   // the inset every column shares
            var w = 0;
            foreach (var cell in (Gtk.Widget[])[use, number, title, rev, match])
            {
                _columns[w++].AddWidget(cell);
                box.Append(cell);
            }
            _list.Append(box);
            _cells.Add((use, number, title, rev, match));
        }
        _loading = false;
    }

    private static Gtk.Entry Cell(string text, int chars, bool expand, string name)
    {
        var entry = Gtk.Entry.New();
        entry.SetText(text); entry.SetWidthChars(chars); entry.SetHexpand(expand);
        entry.SetHasFrame(false);         // the column header names it
        entry.SetValign(Gtk.Align.Center);
        A11y.Label(entry, name);
        return entry;
    }

    private void Edited(int row, bool? use = null, string? number = null, string? title = null, string? rev = null)
    {
        // Ignore changes made while Fill builds the rows, and any row index outside the list.
        if (_loading || row < 0 || row >= _rows.Count) return;
        var r = _rows[row];
        if (use is { } u) r = r with { Use = u };
        if (number is not null) r = r with { Number = SheetIndexModel.EditedNumber(number) };
        if (title is not null) r = r with { Title = SheetIndexModel.EditedText(title) };
        if (rev is not null) r = r with { Rev = SheetIndexModel.EditedText(rev) };
        _rows[row] = r;
        UpdateState();
    }

    /// Re-run the match after any edit and refresh everything that depends on it: the Matches cells,
    /// the summary, the missing-sheets line and whether Apply is enabled.
    private void UpdateState()
    {
        // Rematch replaces _rows, so every read of r.Match below must come after this line.
        _rows = SheetIndexModel.Rematch(_rows, _sheets);
        // Bound by both lists, since the constructor's first UpdateState runs only after Fill has
        // added one cell tuple per row.
        for (var i = 0; i < _rows.Count && i < _cells.Count; i++)
        {
            var r = _rows[i];
            var match = _cells[i].Match;
            match.SetLabel(SheetIndexText.MatchCell(r, _sheets, _set));
            // Clear both state classes first, so a row that changes state never carries both.
            match.RemoveCssClass("error"); match.RemoveCssClass("rs-dim");
            if (!r.Use) match.AddCssClass("rs-dim");
            else if (r.Match.Count == 0) match.AddCssClass("error");
            // Only the entries follow Use. The check button stays sensitive, so an unused row can
            // be turned back on.
            _cells[i].Number.SetSensitive(r.Use);
            _cells[i].Title.SetSensitive(r.Use);
            _cells[i].Rev.SetSensitive(r.Use);
        }
        var used = SheetIndexModel.UsedCount(_rows);
        var matched = SheetIndexModel.MatchedCount(_rows);
        _summary.SetLabel(SheetIndexText.Summary(_rows.Count, _foundOn, matched, used, _set));
        _missing.SetLabel(SheetIndexText.Missing(_rows, _sheets, _set));
        // Only Apply depends on CanApply. Read Revisions and Cancel stay enabled.
        _apply.SetSensitive(SheetIndexModel.CanApply(_rows));
    }

    /// <summary>
    /// The same answer as Read Revisions, with Detect false.
    /// </summary>
    private void Apply() => Finish(new SheetIndexChoice(_rows.ToList(), _titles.GetActive(), _reorder.GetActive(), false));

    private void Finish(SheetIndexChoice? answer)
    {
        // Set the answer before closing. The OnClosed handler then finds the task already settled,
        // and its null does not replace a chosen answer.
        _done.TrySetResult(answer);
        // Skip Close when the dialog is already closed, e.g. when this runs after the user closed
        // it.
        if (!_closed) _dialog.Close();
    }
}
