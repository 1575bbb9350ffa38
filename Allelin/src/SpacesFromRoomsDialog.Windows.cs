namespace Allelin;

/// <summary>
/// Create Spaces from Rooms in the Windows program: looks for rooms on this sheet or on every
/// sheet, proposes a space for each in an editable table, and hands back the ones to create; null
/// when cancelled. While the search runs, Cancel stops it after the current sheet. What is found
/// and proposed is <see cref="RoomSpaces"/>'.
/// </summary>
internal sealed class SpacesFromRoomsDialog : PageToolDialog
{
    private readonly Func<bool, Action<string>, Func<bool>, Task<RoomSpaces.Search>> _find;
    private readonly bool _multi;
    private readonly ComboBox _scope = Popup("Find rooms on", ["This Sheet", "All Sheets"], 0);
    private readonly DataGridView _grid = new()
    {
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.CellSelect, AccessibleName = "Proposed spaces",
    };
    private readonly Label _summary = Muted("");
    private readonly Button _create = new() { Text = RoomSpaces.CreateButton(0), AutoSize = true, Enabled = false };
    private List<RoomProposal> _rows = [];
    private bool _loading;
    private bool _running;
    private bool _stop;
    private IReadOnlyList<RoomProposal>? _answer;

    private SpacesFromRoomsDialog(int sheetCount, Func<bool, Action<string>, Func<bool>, Task<RoomSpaces.Search>> find)
        : base("Create Spaces from Rooms", "", 700)
    {
        _find = find;
        _multi = sheetCount > 1;
        _scope.Enabled = _multi;
        Tips.SetToolTip(_scope, _multi ? "Look for rooms on the sheet on screen or on every sheet" : "This document has one sheet");
        _scope.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading) _ = FindAsync();
        };
        _grid.Size = new Size(Dp(676), Dp(240));
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Create", FillWeight = 8 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "", FillWeight = 4, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", FillWeight = 36 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Area", FillWeight = 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Sheet", FillWeight = 14, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Note", FillWeight = 22, ReadOnly = true });
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => Edited(e.RowIndex, e.ColumnIndex);
        _create.Click += (_, _) =>
        {
            if (!RoomSpaces.CanCreate(_rows)) return;
            _answer = _rows.ToList();
            DialogResult = DialogResult.OK;
        };
        // While the search runs, closing (Cancel, Escape, the close box) stops it after this sheet.
        FormClosing += (_, e) =>
        {
            if (!_running) return;
            e.Cancel = true;
            _stop = true;
            _summary.Text = "Stopping after this sheet…";
        };
        _summary.MaximumSize = new Size(Dp(676), 0);
        Row("Find rooms on:", _scope);
        Build(_create, [_summary, _grid]);
        Shown += async (_, _) => await FindAsync();
    }

    /// <summary>The rooms to make spaces of, or null when cancelled.</summary>
    public static Task<IReadOnlyList<RoomProposal>?> AskAsync(IWin32Window owner, int sheetCount,
        Func<bool, Action<string>, Func<bool>, Task<RoomSpaces.Search>> find)
    {
        using var dialog = new SpacesFromRoomsDialog(sheetCount, find);
        dialog.ShowDialog(owner);
        return Task.FromResult(dialog._answer);
    }

    private async Task FindAsync()
    {
        if (_running || IsDisposed) return;
        _running = true;
        _scope.Enabled = false;
        _create.Enabled = false;
        _rows = [];
        Fill();
        var all = _scope.SelectedIndex == 1;
        _summary.Text = RoomSpaces.Looking(all);
        _stop = false;
        var result = await _find(all,
            text => { if (!IsDisposed && !_stop) _summary.Text = text; },
            () => _stop || IsDisposed);
        if (IsDisposed) return;
        _running = false;
        _scope.Enabled = _multi;
        _rows = result.Rows.ToList();
        Fill();
        UpdateState(result.Error);
        if (result.Stopped && result.Error == null) _summary.Text = RoomSpaces.StoppedSummary(_rows);
    }

    private void Fill()
    {
        _loading = true;
        _grid.Rows.Clear();
        foreach (var item in _rows)
        {
            int index = _grid.Rows.Add(item.Use, "●", item.Name, item.AreaText, item.Label, RoomSpaces.Note(item));
            var cells = _grid.Rows[index].Cells;
            cells[1].Style.ForeColor = Chrome.Hex(item.Colour);
            cells[4].Style.ForeColor = cells[5].Style.ForeColor = SystemColors.GrayText;
            if (item.Skip != null)
                cells[5].ToolTipText = "A space already covers more than half of this room; tick it to make another anyway";
        }
        _loading = false;
    }

    private void Edited(int row, int column)
    {
        if (_loading || row < 0 || row >= _rows.Count) return;
        var value = _grid.Rows[row].Cells[column].Value;
        if (column == 0) _rows[row] = _rows[row] with { Use = value is true };
        else if (column == 2) _rows[row] = RoomSpaces.Renamed(_rows[row], value as string ?? "");
        UpdateState(null);
    }

    private void UpdateState(string? error)
    {
        for (var row = 0; row < _rows.Count && row < _grid.Rows.Count; row++)
        {
            var cells = _grid.Rows[row].Cells;
            cells[2].ReadOnly = !_rows[row].Use;
            cells[3].Style.ForeColor = _rows[row].Use ? SystemColors.ControlText : SystemColors.GrayText;
        }
        _summary.Text = error != null ? RoomSpaces.Failed(error) : RoomSpaces.Summary(_rows);
        _create.Text = RoomSpaces.CreateButton(RoomSpaces.UseCount(_rows));
        _create.Enabled = !_running && RoomSpaces.CanCreate(_rows);
    }
}
