/*
 * Edits a revision schedule that RevisionActions loads and changes. The editor keeps the last
 * loaded rows as a snapshot, and the list rows are built from it in the same order, so a list
 * index is also a snapshot index. Renumber, add, remove and set-current go through the actions and
 * then reload: the list is rebuilt and the same revision is selected again by its number. Date and
 * description edits patch the snapshot in place without a reload. Each await of the actions or the
 * dialog is followed by a check of the closed flag, so late results touch no widgets.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Gdk;
using Gtk;

namespace Allelin;

/// <summary>
/// The revision schedule editor: a table of revisions (number, date, description, clouds),
/// with add / remove / set current and a button that inserts the schedule as a table.
/// </summary>
internal sealed class RevisionScheduleEditor
{
    private readonly RevisionActions _actions;
    /// <summary>
    /// Opens the add dialog with Root as its parent; a null result means it was dismissed, and
    /// nothing is added.
    /// </summary>
    private readonly Func<Widget, string, string, string, string, Task<JsonObject>> _ask;
    private readonly Action _beep;

    /// <summary>The editor's widget.</summary>
    public Widget Root { get; }

    private readonly ReviewTable _table;
    private readonly ListBox _list;
    private readonly Button _add = Button.NewWithLabel("Add…");
    private readonly Button _remove = Button.NewWithLabel("Remove");
    private readonly Button _setCurrent = Button.NewWithLabel("Set Current");
    private readonly Button _insert = Button.NewWithLabel("Insert Table");

    /// <summary>
    /// The last loaded schedule rows; empty until the first load finishes, so every button starts
    /// disabled.
    /// </summary>
    private IReadOnlyList<RevisionRow> _rows = [];
    /// <summary>
    /// True while the list is rebuilt, so the row-selected events fired by RemoveAll and SelectRow
    /// skip UpdateButtons; ReloadAsync calls it once at the end.
    /// </summary>
    private bool _loading;
    private bool _closed;

    public RevisionScheduleEditor(RevisionActions actions,
        Func<Widget, string, string, string, string, Task<JsonObject>> ask, Action beep)
    {
        _actions = actions;
        _ask = ask;
        _beep = beep;

        // The first, untitled column holds the current mark; only Description expands.
        _table = new ReviewTable([(string.Empty, 2, false), ("No.", 6, false), ("Date", 11, false),
            ("Description", 12, true), ("Clouds", 5, false)], [4]);
        _table.Header.GetFirstChild()?.SetTooltipText(
            "The current revision: new revision clouds are tagged with it");
        _list = _table.List;
        _list.SetSelectionMode(SelectionMode.Single);
        var scroll = _table.Scroll;
        scroll.SetMinContentHeight(180);
        scroll.SetMaxContentHeight(260);
        scroll.SetPropagateNaturalHeight(true);
        _table.View.SetVexpand(false);
        _insert.SetTooltipText(
            "Markups ▸ Insert Revision Schedule: a live table of these revisions on the sheet");

        // The spring takes the spare width, pushing Set Current and Insert Table to the right end
        // of the button row.
        var spring = Box.New(Orientation.Horizontal, 0);
        spring.SetHexpand(true);
        var row = Box.New(Orientation.Horizontal, FormStyle.Sheet.ButtonSpacing / 2);
        foreach (var child in new Widget[] { _add, _remove, spring, _setCurrent, _insert })
            row.Append(child);
        var body = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        body.SetSizeRequest(520, -1);
        body.Append(_table.View);
        body.Append(row);
        Root = body;
        _list.OnRowSelected += (_, _) => { if (!_loading) UpdateButtons(); };

        _add.OnClicked += (_, _) => AddAsync();
        _remove.OnClicked += (_, _) => RemoveAsync();
        _setCurrent.OnClicked += (_, _) => SetCurrentAsync();
        _insert.OnClicked += (_, _) => _actions.InsertTable();
        UpdateButtons();
        // The first load is started here and not awaited.
        _ = ReloadAsync();
    }

    /// <summary>Stops further updates once the editor is closed.</summary>
    public void Close() => _closed = true;

    /// <summary>The selected row's index, or -1 when nothing is selected.</summary>
    private int Selected
    {
        get
        {
            var row = _list.GetSelectedRow();
            var index = row?.GetIndex() ?? -1;
            // A list row outside the snapshot's range counts as no selection.
            return index >= 0 && index < _rows.Count ? index : -1;
        }
    }

    /// <summary>The current revision's number: what Set Current last set.</summary>
    private string Current => _rows.FirstOrDefault(r => r.IsCurrent)?.Number ?? "";

    /// <summary>The selected row, when it is a revision entry rather than an orphan row.</summary>
    private bool SelectedIsEntry => Selected >= 0 && !_rows[Selected].IsOrphan;

    private void UpdateButtons()
    {
        _remove.SetSensitive(SelectedIsEntry);
        // Set Current is also off when the selected revision is already the current one.
        _setCurrent.SetSensitive(SelectedIsEntry && _rows[Selected].Number != Current);
    }

    private async Task ReloadAsync(string? select = null)
    {
        // An explicit number wins over the current selection. Keeping by number means that if "B"
        // sat at index 1 and the reload puts it at index 2, index 2 is selected; a number that is
        // gone leaves nothing selected.
        var keep = select ?? (Selected >= 0 ? _rows[Selected].Number : null);
        var schedule = await _actions.Load();
        if (_closed) return;
        _loading = true;
        try
        {
            _rows = schedule.Rows;
            _list.RemoveAll();
            // Each row's closures capture its index; a rebuild makes new widgets, so indexes stay
            // matched to the new snapshot.
            for (var i = 0; i < _rows.Count; i++) _list.Append(RowWidget(i, _rows[i]));
            var index = keep == null ? -1 : _rows.ToList().FindIndex(r => r.Number == keep);
            if (index >= 0) _list.SelectRow(_list.GetRowAtIndex(index));
        }
        finally
        {
            _loading = false;
        }

        UpdateButtons();
    }

    /// <summary>One revision row: the current mark, then editable cells.
    /// The clouds column is a count to read, the one non-editable cell.</summary>
    private Widget RowWidget(int index, RevisionRow row)
    {
        var mark = ReviewTable.Text(row.CurrentMark, 2);
        mark.AddCssClass("accent");
        var clouds = ReviewTable.Text(row.CloudsText(CultureInfo.CurrentCulture), 5, false, row.IsOrphan);
        clouds.SetXalign(1);
        // A double-click on the mark or the clouds count makes the row current.
        foreach (var cell in new[] { mark, clouds })
        {
            var click = GestureClick.New();
            click.OnPressed += (_, e) =>
            {
                // Single clicks are ignored. The row is selected before SetCurrentAsync because
                // that method acts on the selection.
                if (e.NPress < 2) return;
                _list.SelectRow(_list.GetRowAtIndex(index));
                SetCurrentAsync();
            };
            cell.AddController(click);
        }
        return _table.Row(
            mark,
            Field(index, row.Number, 6, 12, !row.IsOrphan, field: "number"),
            Field(index, row.Date, 11, 40, !row.IsOrphan, field: "date"),
            Field(index, row.DescriptionText, 12, 200, !row.IsOrphan, expand: true, field: "description"),
            clouds);
    }

    // One cell: Enter, or leaving the cell, commits a changed value.
    private Entry Field(int index, string text, int chars, int max, bool editable,
        bool expand = false, string field = "")
    {
        var entry = Entry.New();
        entry.SetText(text);
        entry.SetWidthChars(chars);
        // An expanding field gets no maximum width (-1); the others are capped at their width.
        entry.SetMaxWidthChars(expand ? -1 : chars);
        entry.SetMaxLength(max);
        ReviewTable.EditCell(entry);
        entry.SetEditable(editable);
        entry.SetHexpand(expand);
        if (!editable) entry.AddCssClass("rs-review-muted");
        // The last committed text, so pressing Enter and then leaving the cell commits the change
        // once.
        var shown = text;
        void Commit()
        {
            // The value is trimmed, so " A " against a shown "A" counts as unchanged and is not
            // committed.
            var value = entry.GetText().Trim();
            if (!editable || value == shown) return;
            shown = value;
            _ = CommitAsync(index, field, value);
        }

        entry.OnActivate += (_, _) => Commit();
        var focus = EventControllerFocus.New();
        // Focusing a cell selects its row, so Remove and Set Current act on the row being edited.
        focus.OnEnter += (_, _) => _list.SelectRow(_list.GetRowAtIndex(index));
        focus.OnLeave += (_, _) => Commit();
        entry.AddController(focus);
        return entry;
    }

    /// <summary>One committed cell. An empty number reverts the cell; a refused renumber
    /// reverts it and sounds the failure tone.</summary>
    private async Task CommitAsync(int index, string field, string value)
    {
        // A reload may have left fewer rows than when this cell was built.
        if (_closed || index >= _rows.Count) return;
        var row = _rows[index];
        if (field == "number")
        {
            // The reload rebuilds the cell from the snapshot, which restores the old number.
            if (value.Length == 0) { await ReloadAsync(); return; }
            var ok = await _actions.Renumber(row.Number, value);
            if (!ok) _beep();
            // On success the new number is selected, otherwise the old one.
            await ReloadAsync(ok ? value : row.Number);
        }
        else
        {
            await _actions.Update(row.Number, field, value);
            // No reload, so the list, and the entry being edited, stay in place; only the snapshot
            // row is replaced.
            _rows = _rows.Select((r, i) => i == index
                ? field == "date" ? r with { Date = value } : r with { Description = value }
                : r).ToList();
        }
    }

    private async Task AddAsync()
    {
        // The next number's known before the dialog opens: the Number field shows it.
        var schedule = await _actions.Load();
        if (_closed) return;
        var result = await _ask(
            Root, "Add Revision", "", schedule.NextNumber, "Add");
        if (result == null || _closed) return;
        // An empty string back from Add means the revision was not added: a tone sounds and
        // nothing is selected afterwards.
        var added = await _actions.Add(result);
        if (added.Length == 0) _beep();
        await ReloadAsync(added.Length == 0 ? null : added);
    }

    private async Task RemoveAsync()
    {
        // Needed on the double-click path, which reaches here without the button's sensitivity
        // check and may have an orphan row selected.
        if (!SelectedIsEntry) return;
        await _actions.Remove(_rows[Selected].Number);
        // The kept number is the removed one, so after the reload nothing is selected.
        await ReloadAsync();
    }

    private async Task SetCurrentAsync()
    {
        if (!SelectedIsEntry) return;
        var number = _rows[Selected].Number;
        await _actions.SetCurrent(number);
        await ReloadAsync(number);
    }
}
