/*
 * Runs the Detect Revisions dialog. Once the dialog is shown, it awaits the supplied find call and
 * copies the proposals into an editable list, which the grid mirrors one row per index. Each
 * committed cell edit replaces the matching proposal through DetectRevisions.Edited, then
 * refreshes the summary, the sheets line, the locked cells and the apply button. Apply builds the
 * arguments from the edited list against the proposals as read, then closes with OK. AskAsync
 * hands those arguments back, or null when the dialog closed another way.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Detect Revisions in the Windows program: reads the revisions from the title blocks (of the open
/// sheet, or of every file of a set), proposes them in an editable table, and hands back what to
/// apply; null when cancelled. What is proposed and applied is <see cref="DetectRevisions"/>'.
/// </summary>
internal sealed class DetectRevisionsDialog : PageToolDialog
{
    /// <summary>
    /// Awaited once the dialog is shown; a non-null error text replaces the summary with the
    /// failure message.
    /// </summary>
    private readonly Func<Task<(DetectedRevisions, string?)>> _find;
    /// <summary>
    /// Zero means the open sheet only: it picks the reading text and gives the Sheets column a
    /// smaller fill weight.
    /// </summary>
    private readonly int _setFiles;
    private readonly DataGridView _grid = new()
    {
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.CellSelect, AccessibleName = "Proposed revisions",
    };
    private readonly Label _summary = Muted("");
    private readonly Label _sheets = Muted("");
    private readonly Button _apply = new() { Text = DetectRevisions.ApplyButton(0), AutoSize = true, Enabled = false };
    private DetectedRevisions _found = DetectedRevisions.Empty;
    /// <summary>
    /// The edited copy of _found.Rows, kept index for index with both it and the grid rows;
    /// ApplyArgs compares the two lists by index to report numbers changed from what was read.
    /// </summary>
    private List<RevisionProposal> _rows = [];
    /// <summary>
    /// Set while Fill adds rows, so the value events those additions raise are not taken as edits.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while the find is awaited: it stops a second find from starting.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set only by Apply, so it stays null when the dialog is cancelled.
    /// </summary>
    private JsonObject? _answer;

    private DetectRevisionsDialog(Func<Task<(DetectedRevisions, string?)>> find, int setFiles)
        : base("Detect Revisions", "", 780)
    {
        _find = find;
        _setFiles = setFiles;
        _grid.Size = new Size(Dp(756), Dp(220));
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Use", FillWeight = 6 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "No.", FillWeight = 8 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Description", FillWeight = 34 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", FillWeight = 14 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Sheets", FillWeight = setFiles > 0 ? 26 : 16, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Note", FillWeight = 22, ReadOnly = true });
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // A checkbox click only dirties the cell. Committing it here raises CellValueChanged
            // at once, so a tick updates the count and the button without the user leaving the
            // cell.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => Edited(e.RowIndex, e.ColumnIndex);
        _apply.Click += (_, _) =>
        {
            if (!DetectRevisions.CanApply(_rows)) return;
            _answer = DetectRevisions.ApplyArgs(_rows, _found.Sheets, _found.Rows);
            // Setting DialogResult closes the modal dialog.
            DialogResult = DialogResult.OK;
        };
        _summary.MaximumSize = _sheets.MaximumSize = new Size(Dp(756), 0);
        Build(_apply, [_summary, _grid, _sheets]);
        Shown += async (_, _) => await FindAsync();
    }

    /// <summary>The arguments of the revisions to apply, or null when cancelled.</summary>
    public static Task<JsonObject?> AskAsync(IWin32Window owner, Func<Task<(DetectedRevisions, string?)>> find, int setFiles = 0)
    {
        // ShowDialog blocks until the dialog closes, so the returned task is already complete.
        using var dialog = new DetectRevisionsDialog(find, setFiles);
        dialog.ShowDialog(owner);
        return Task.FromResult(dialog._answer);
    }

    private async Task FindAsync()
    {
        if (_running || IsDisposed) return;
        _running = true;
        _summary.Text = _setFiles > 0 ? DetectRevisions.LookingSet(_setFiles) : "Reading the title blocks…";
        (DetectedRevisions found, string? error) = await _find();
        // The dialog may have been closed during the find, taking its controls with it.
        if (IsDisposed) return;
        _running = false;
        _found = found;
        // A copy, so that edits leave _found.Rows as read.
        _rows = found.Rows.ToList();
        Fill();
        UpdateState(error);
    }

    private void Fill()
    {
        _loading = true;
        _grid.Rows.Clear();
        foreach (var proposal in _rows)
        {
            int index = _grid.Rows.Add(proposal.Use, proposal.Number, proposal.Description, proposal.Date,
                DetectRevisions.SheetNames(proposal, _found.Sheets), DetectRevisions.Note(proposal, _found.Sheets));
            // Column 5 is Note.
            var note = _grid.Rows[index].Cells[5];
            if (proposal.HasConflict)
            {
                note.Style.ForeColor = Color.Firebrick;
                note.ToolTipText = "The sheets that list this number describe or date it differently; the most common reading is proposed (edit it in place)";
            }
            else note.Style.ForeColor = SystemColors.GrayText;
        }
        _loading = false;
    }

    private void Edited(int row, int column)
    {
        // Header cells report row -1.
        if (_loading || row < 0 || row >= _rows.Count) return;
        var value = _grid.Rows[row].Cells[column].Value;
        // A value that isn't a string reads as empty text.
        var text = value as string ?? "";
        _rows[row] = column switch
        {
            0 => _rows[row] with { Use = value is true },
            1 => DetectRevisions.Edited(_rows[row], DetectRevisions.NumberField, text),
            2 => DetectRevisions.Edited(_rows[row], DetectRevisions.DescriptionField, text),
            3 => DetectRevisions.Edited(_rows[row], DetectRevisions.DateField, text),
            _ => _rows[row],
        };
        UpdateState();
    }

    private void UpdateState(string? error = null)
    {
        // Unticked rows lock their No., Description and Date cells; Sheets and Note are read-only
        // anyway.
        for (int i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
            for (int c = 1; c <= 3; c++) _grid.Rows[i].Cells[c].ReadOnly = !_rows[i].Use;
        _summary.Text = error is not null ? DetectRevisions.Failed(error) : DetectRevisions.Summary(_found, _rows);
        _sheets.Text = DetectRevisions.SheetsLine(_found.Sheets, _rows);
        _apply.Text = DetectRevisions.ApplyButton(DetectRevisions.UseCount(_rows));
        // For example, two ticked rows numbered "a" and "A" keep Apply disabled, since numbers are
        // compared without case.
        _apply.Enabled = !_running && DetectRevisions.CanApply(_rows);
    }
}
