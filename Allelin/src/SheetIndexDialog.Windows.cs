/*
 * Shows the index rows in an editable grid, one grid row per IndexRow, and keeps the grid and
 * _rows in step. Each cell edit builds a new row record in Edited. UpdateState then rematches
 * every row against the sheets and rewrites the Matches column, the summary, the missing-sheets
 * text and whether Apply is enabled. Ask runs the dialog. When either Apply or Read Revisions
 * closes it with OK, Ask returns the rows, the two check boxes and whether the revisions are to be
 * read.
 */
namespace Allelin;

/// <summary>
/// The Sheet Index of the Windows program: the set's index table read into a checklist of sheet
/// number, title and revision. Every cell is editable so that a misread value can be corrected, and
/// each row shows how it matches the set's sheets. Null when cancelled.
/// </summary>
internal sealed class SheetIndexDialog : PageToolDialog
{
    /// <summary>
    /// Rows cannot be added or deleted, so grid row i always stands for _rows[i]. Edited and
    /// UpdateState rely on this.
    /// </summary>
    private readonly DataGridView _grid = new()
    {
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.CellSelect, AccessibleName = "Drawing index rows",
    };
    private readonly Label _summary = Muted("");
    private readonly Label _missing = Muted("");
    private readonly CheckBox _titles = new() { Text = "Store the sheet titles", AutoSize = true, Checked = true };
    private readonly CheckBox _reorder = new() { AutoSize = true };
    private readonly Button _apply = new() { Text = "Apply", AutoSize = true, DialogResult = DialogResult.OK };
    /// <summary>
    /// Replaced by each rematch; these rows are what Ask returns.
    /// </summary>
    private List<IndexRow> _rows;
    private readonly IReadOnlyList<IndexSheet> _sheets;
    private readonly bool _set;
    private readonly string _foundOn;
    /// <summary>
    /// True while code writes cells. Edited ignores the CellValueChanged events those writes raise,
    /// so they do not loop back into UpdateState.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by the Read Revisions… button, which also closes the dialog with OK, so the caller can
    /// tell it apart from Apply.
    /// </summary>
    private bool _readRevisions;

    private SheetIndexDialog(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, bool set, string foundOn)
        : base("Sheet Index", "", 780)
    {
        // Matched before the table is filled, so the first Matches cells and summary reflect the sheets.
        _rows = SheetIndexModel.Rematch(rows, sheets);
        _sheets = sheets;
        _set = set;
        _foundOn = foundOn;
        _grid.Size = new Size(Dp(756), Dp(260));
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Use", FillWeight = 8 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Sheet No.", FillWeight = 16 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Title", FillWeight = 40 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Rev", FillWeight = 8 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Matches", FillWeight = 28, ReadOnly = true });
        _loading = true;
        // The Matches cell starts empty; the UpdateState call at the end of the constructor fills
        // it.
        foreach (var r in _rows) _grid.Rows.Add(r.Use, r.Number, r.Title, r.Rev, "");
        _loading = false;
        // A check box's change is committed at once, so the row is updated as it is clicked.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => Edited(e.RowIndex, e.ColumnIndex);
        Tips.SetToolTip(_titles, "Each matched sheet keeps the index's title; the Sheets list, the strip and the status band show it under the number");
        _reorder.Text = SheetIndexText.ReorderBox(_set);
        var detect = new Button { Text = "Read Revisions…", AutoSize = true, DialogResult = DialogResult.OK };
        Tips.SetToolTip(detect, _set
            ? "Document ▸ Detect Revisions…: read each sheet's revision from its title block, in every file of the set, for the Rev column"
            : "Document ▸ Detect Revisions…: read each sheet's revision from its title block for the Rev column");
        detect.Click += (_, _) => _readRevisions = true;
        _summary.MaximumSize = _missing.MaximumSize = new Size(Dp(756), 0);
        Build(_apply, [_summary, _grid, _missing, _titles, _reorder], [detect]);
        UpdateState();
    }

    public static SheetIndexChoice? Ask(IWin32Window owner, IReadOnlyList<IndexRow> rows,
        IReadOnlyList<IndexSheet> sheets, bool set, string foundOn)
    {
        using var dialog = new SheetIndexDialog(rows, sheets, set, foundOn);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        // Commits any cell still being edited, so its value reaches _rows through Edited before
        // the rows are copied.
        dialog._grid.EndEdit();
        return new SheetIndexChoice(dialog._rows.ToList(), dialog._titles.Checked, dialog._reorder.Checked,
            dialog._readRevisions);
    }

    private void Edited(int row, int column)
    {
        if (_loading || row < 0 || row >= _rows.Count) return;
        var r = _rows[row];
        var value = _grid.Rows[row].Cells[column].Value;
        var text = value as string ?? "";
        // An emptied text cell holds null, which is read as an empty string. The Use column counts
        // as ticked only when its value is true.
        r = column switch
        {
            0 => r with { Use = value is true },
            1 => r with { Number = SheetIndexModel.EditedNumber(text) },
            2 => r with { Title = SheetIndexModel.EditedText(text) },
            3 => r with { Rev = SheetIndexModel.EditedText(text) },
            _ => r,
        };
        _rows[row] = r;
        UpdateState();
    }

    private void UpdateState()
    {
        // All rows are rematched after any edit, so the Matches cells and the counts below follow
        // the latest numbers.
        _rows = SheetIndexModel.Rematch(_rows, _sheets);
        _loading = true;
        for (var i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
        {
            var r = _rows[i];
            var cells = _grid.Rows[i].Cells;
            cells[4].Value = SheetIndexText.MatchCell(r, _sheets, _set);
            // An unused row is quiet; a used row that matches no sheet is shown as an error.
            cells[4].Style.ForeColor = !r.Use ? SystemColors.GrayText : r.Match.Count == 0 ? Color.Firebrick : SystemColors.ControlText;
            // An unused row's number, title and revision are locked. Its Use box stays editable,
            // so it can be ticked again.
            for (var c = 1; c <= 3; c++) cells[c].ReadOnly = !r.Use;
        }
        _loading = false;
        _summary.Text = SheetIndexText.Summary(_rows.Count, _foundOn,
            SheetIndexModel.MatchedCount(_rows), SheetIndexModel.UsedCount(_rows), _set);
        _missing.Text = SheetIndexText.Missing(_rows, _sheets, _set);
        // Only Apply depends on CanApply; the Read Revisions button is not affected.
        _apply.Enabled = SheetIndexModel.CanApply(_rows);
    }
}
