/*
 * Shows the revision schedule from `_actions.Load` in a grid and sends each edit or button action
 * back through `_actions`. `_rows` mirrors the grid row for row, so a grid row index is used
 * directly as an index into `_rows`. Most actions end with `ReloadAsync`, which rebuilds both the
 * grid and `_rows` and restores the selection by revision number. Date and description edits
 * instead patch `_rows` in place. The first load runs when the form is first shown.
 */
using System.Globalization;

namespace Allelin;

/// <summary>
/// The Revision Schedule of the Windows program: the document's revisions in a table whose number,
/// date and description are edited in place, with Add, Remove, Set Current (also a double click) and
/// Insert Table. Every change goes through <see cref="RevisionActions"/> to the drawing view and the
/// table is read again after it. Rows of clouds tagged with a revision not in the schedule are shown
/// but can't be edited.
/// </summary>
internal sealed class RevisionScheduleForm : Form
{
    private readonly RevisionActions _actions;
    private readonly DataGridView _grid = new()
    {
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        Dock = DockStyle.Fill, AccessibleName = "Revisions",
    };
    private readonly Button _add = new() { Text = "Add…", AutoSize = true };
    private readonly Button _remove = new() { Text = "Remove", AutoSize = true };
    private readonly Button _setCurrent = new() { Text = "Set Current", AutoSize = true };
    private readonly Button _insert = new() { Text = "Insert Table", AutoSize = true };
    private readonly Button _close = new() { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
    private readonly ToolTip _tips = new();
    /// <summary>
    /// Kept in the same order as the grid's rows; `Selected`, `UpdateButtons` and `CommitAsync` all
    /// index it with grid row indexes.
    /// </summary>
    private IReadOnlyList<RevisionRow> _rows = [];
    /// <summary>
    /// True while `ReloadAsync` rebuilds the grid, so events raised by clearing and adding rows are
    /// ignored. Those events arrive while the grid and `_rows` are out of step.
    /// </summary>
    private bool _loading;

    public RevisionScheduleForm(RevisionActions actions)
    {
        _actions = actions;
        Text = "Revision Schedule";
        ShowInTaskbar = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(LogicalToDeviceUnits(560), LogicalToDeviceUnits(320));
        Padding = new Padding(12);
        // Column indexes matter: 0 mark, 1 number, 2 date, 3 description, 4 clouds. `CommitAsync`,
        // the double-click handler and the reselection in `ReloadAsync` all test these positions.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "", FillWeight = 5, ReadOnly = true,
            ToolTipText = "The current revision: new revision clouds are tagged with it" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "No.", FillWeight = 14, MaxInputLength = 12 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", FillWeight = 20, MaxInputLength = 40 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Description", FillWeight = 50, MaxInputLength = 200 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Clouds", FillWeight = 11, ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.SelectionChanged += (_, _) => { if (!_loading) UpdateButtons(); };
        // Started without awaiting; `CommitAsync` checks the row, column and disposal itself.
        _grid.CellEndEdit += (_, e) => _ = CommitAsync(e.RowIndex, e.ColumnIndex);
        _grid.CellDoubleClick += (_, e) =>
        {
            // The mark and cloud count aren't editable, so a double click there makes it current.
            if (e.RowIndex >= 0 && (e.ColumnIndex == 0 || e.ColumnIndex == 4)) _ = SetCurrentAsync();
        };
        _tips.SetToolTip(_insert, "Markups ▸ Insert Revision Schedule: a live table of these revisions on the sheet");
        _add.Click += (_, _) => _ = AddAsync();
        _remove.Click += (_, _) => _ = RemoveAsync();
        _setCurrent.Click += (_, _) => _ = SetCurrentAsync();
        // Not followed by a reload, since inserting the table does not change the schedule's rows.
        _insert.Click += (_, _) => _actions.InsertTable();
        var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 3, Padding = new Padding(0, 8, 0, 0) };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.Controls.Add(Line(_add, _remove), 0, 0);
        buttons.Controls.Add(Line(_setCurrent, _insert), 1, 0);
        buttons.Controls.Add(_close, 2, 0);
        Controls.Add(_grid);
        Controls.Add(buttons);
        CancelButton = _close;
        FormClosed += (_, _) => _tips.Dispose();
        UpdateButtons();
        Shown += async (_, _) => await ReloadAsync();
    }

    private static FlowLayoutPanel Line(params Control[] controls)
    {
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        line.Controls.AddRange(controls);
        return line;
    }

    private int Selected
    {
        get
        {
            // Falls back to -1 when there is no current row or the grid has more rows than
            // `_rows`.
            var index = _grid.CurrentRow?.Index ?? -1;
            return index >= 0 && index < _rows.Count ? index : -1;
        }
    }

    private string Current => _rows.FirstOrDefault(r => r.IsCurrent)?.Number ?? "";

    private bool SelectedIsEntry => Selected >= 0 && !_rows[Selected].IsOrphan;

    private void UpdateButtons()
    {
        _remove.Enabled = SelectedIsEntry;
        // `Current` is empty when no row is current, so then any entry can be made current.
        _setCurrent.Enabled = SelectedIsEntry && _rows[Selected].Number != Current;
    }

    /// <summary>Reads the schedule again, keeping the given (or the selected) revision selected.</summary>
    private async Task ReloadAsync(string? select = null)
    {
        // The number to reselect is taken before the await. An explicit `select`, such as a
        // renumbered revision's new number, overrides the selected row's number.
        var keep = select ?? (Selected >= 0 ? _rows[Selected].Number : null);
        var schedule = await _actions.Load();
        // The form may have closed while the schedule was loading.
        if (IsDisposed) return;
        _loading = true;
        try
        {
            _rows = schedule.Rows;
            _grid.Rows.Clear();
            foreach (var row in _rows)
            {
                int i = _grid.Rows.Add(row.CurrentMark, row.Number, row.Date, row.DescriptionText,
                    row.CloudsText(CultureInfo.CurrentCulture));
                var line = _grid.Rows[i];
                line.Cells[0].Style.ForeColor = SystemColors.Highlight;
                if (row.IsOrphan)
                {
                    line.ReadOnly = true;
                    line.DefaultCellStyle.ForeColor = SystemColors.GrayText;
                }
            }
            _grid.ClearSelection();
            var index = keep == null ? -1 : _rows.ToList().FindIndex(r => r.Number == keep);
            // Reselects by setting the current cell in the number column. If the number is no
            // longer there, as after a removal, nothing stays selected.
            if (index >= 0) _grid.CurrentCell = _grid.Rows[index].Cells[1];
        }
        finally
        {
            _loading = false;
        }
        UpdateButtons();
    }

    private async Task CommitAsync(int index, int column)
    {
        // Only columns 1 to 3 are editable, and edits ending during a rebuild are skipped.
        if (_loading || IsDisposed || index < 0 || index >= _rows.Count || column < 1 || column > 3) return;
        var row = _rows[index];
        if (row.IsOrphan) return;
        var value = (_grid.Rows[index].Cells[column].Value as string ?? "").Trim();
        var shown = column == 1 ? row.Number : column == 2 ? row.Date : row.DescriptionText;
        // An unchanged or only re-spaced value makes no call; for entries, `DescriptionText` is
        // the description itself.
        if (value == shown) return;
        if (column == 1)
        {
            // An emptied number is put back; a number the view refuses beeps and is put back too.
            if (value.Length == 0) { await ReloadAsync(); return; }
            var ok = await _actions.Renumber(row.Number, value);
            if (!ok) System.Media.SystemSounds.Beep.Play();
            // Renaming "B" to "C": on success, "C" is reselected. On refusal, the reload restores
            // "B" in the cell and keeps it selected.
            await ReloadAsync(ok ? value : row.Number);
        }
        else
        {
            var field = column == 2 ? "date" : "description";
            await _actions.Update(row.Number, field, value);
            // No reload here. `_rows` gets a copy with only this row's field changed, so a later
            // edit compares against the new value.
            _rows = _rows.Select((r, i) => i == index
                ? field == "date" ? r with { Date = value } : r with { Description = value }
                : r).ToList();
        }
    }

    private async Task AddAsync()
    {
        // A fresh load supplies the offered next number rather than the possibly stale `_rows`.
        var schedule = await _actions.Load();
        if (IsDisposed) return;
        var result = RevisionEntryForm.Ask(this, "Add Revision", "", schedule.NextNumber, "Add");
        if (result == null || IsDisposed) return;
        var added = await _actions.Add(result);
        // An empty answer means the page added nothing. The reload then keeps the previous
        // selection.
        if (added.Length == 0) System.Media.SystemSounds.Beep.Play();
        await ReloadAsync(added.Length == 0 ? null : added);
    }

    private async Task RemoveAsync()
    {
        if (!SelectedIsEntry) return;
        // The reload then finds the removed number gone and leaves no row selected.
        await _actions.Remove(_rows[Selected].Number);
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
