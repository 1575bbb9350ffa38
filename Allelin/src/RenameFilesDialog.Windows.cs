/*
 * Shows, before anything is renamed, how each file of a set would be named from its first sheet,
 * planning the names again from the current pattern on every keystroke. Refresh_ asks RenameFiles
 * for a plan over the fixed sources and redraws the list and summary from it. Rows always holds
 * the latest plan. Clicking Rename copies that plan and the pattern into Result and ends the
 * dialog with OK, leaving the renaming to the caller.
 */
namespace Allelin;

/// <summary>
/// Rename Files from Sheets: each set file gets the number and title of its first
/// sheet. The pattern box re-plans the rows as it is typed; nothing touches the disk
/// here. Rename hands the rows and the pattern on.
/// </summary>
internal sealed class RenameFilesDialog : SheetForm
{
    private readonly IReadOnlyList<RenameSource> _sources;
    private readonly string _setFolder;
    private readonly TextBox _pattern = new() { Text = "{number} - {title}", AccessibleName = "Name pattern" };
    private readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
        MultiSelect = false, ShowItemToolTips = true, AccessibleName = "Files and their new names",
    };
    private readonly Label _summary = new() { AutoSize = true, ForeColor = SystemColors.GrayText };
    private readonly Button _apply = new() { Text = "Rename", AutoSize = true };
    private readonly ToolTip _tips = new();

    /// <summary>The rows as renamed and the pattern behind them; null when nothing was renamed.</summary>
    public (IReadOnlyList<RenameRow> Rows, string Pattern)? Result { get; private set; }
    /// <summary>The plan as last evaluated.</summary>
    public IReadOnlyList<RenameRow> Rows { get; private set; } = Array.Empty<RenameRow>();

    public RenameFilesDialog(IReadOnlyList<RenameSource> sources, string setFolder)
    {
        _sources = sources;
        _setFolder = setFolder;
        Text = "Rename Files from Sheets";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        // Sizes are given in logical pixels and scaled to the current DPI.
        ClientSize = new Size(LogicalToDeviceUnits(760), LogicalToDeviceUnits(520));
        MinimumSize = new Size(LogicalToDeviceUnits(600), LogicalToDeviceUnits(400));

        var heading = new Label { Text = "Rename Files from Sheets", AutoSize = true, Font = new Font("Segoe UI Semibold", 11F) };
        var hint = new Label
        {
            AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(LogicalToDeviceUnits(720), 0),
            Text = "Each PDF of the set is named from its first sheet's number and title (Tools ▸ Sheet Index…, Detect Sheet Numbers, or the sheet names). "
                 + "Nothing moves until you click Rename; File ▸ Set ▸ Undo Rename puts the names back.",
        };
        var tokens = new Label
        {
            AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(LogicalToDeviceUnits(720), 0),
            Text = "{number} the sheet number, {title} its title, {rev} the revision (empty without a revision schedule), {file} the file's name now. "
                 + "Characters a file name can't hold become “-”.",
        };
        _summary.MaximumSize = new Size(LogicalToDeviceUnits(720), 0);
        _tips.SetToolTip(_pattern, "{number} the sheet number, {title} its title, {rev} the revision (empty without a revision schedule), {file} the file's name now. "
            + "Characters a file name can't hold become “-”.");
        _tips.SetToolTip(_apply, "Rename the files in black; the ones in red stay as they are");

        var patternRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        patternRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        patternRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        patternRow.Controls.Add(new Label { Text = "Pattern:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        _pattern.Dock = DockStyle.Fill;
        patternRow.Controls.Add(_pattern, 1, 0);

        _list.Columns.Add("Current name", LogicalToDeviceUnits(240));
        _list.Columns.Add("New name", LogicalToDeviceUnits(280));
        _list.Columns.Add("Status", LogicalToDeviceUnits(190));
        _list.Dock = DockStyle.Fill;

        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // Captures the plan that the list currently shows, together with the pattern in effect,
        // which may be the default if the box was left blank.
        _apply.Click += (_, _) => { Result = (Rows, Pattern); DialogResult = DialogResult.OK; };
        var actions = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        actions.Controls.AddRange(new Control[] { _apply, cancel });

        var root = new TableLayoutPanel { ColumnCount = 1, RowCount = 7, Dock = DockStyle.Fill, Padding = new Padding(LogicalToDeviceUnits(16)) };
        // Only row 4, the list, takes a percentage height, so it absorbs all the space left over
        // when the window is resized.
        for (int i = 0; i < 7; i++)
            root.RowStyles.Add(i == 4 ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
        root.Controls.Add(heading, 0, 0);
        root.Controls.Add(hint, 0, 1);
        root.Controls.Add(patternRow, 0, 2);
        root.Controls.Add(tokens, 0, 3);
        root.Controls.Add(_list, 0, 4);
        root.Controls.Add(_summary, 0, 5);
        root.Controls.Add(actions, 0, 6);
        Controls.Add(root);

        AcceptButton = _apply; CancelButton = cancel;
        _pattern.TextChanged += (_, _) => Refresh_();
        // The first plan is built immediately so the list is filled before the dialog appears.
        Refresh_();
    }

    /// <summary>
    /// An empty or whitespace-only box falls back to the default pattern, so the plan always has
    /// tokens to fill.
    /// </summary>
    private string Pattern => string.IsNullOrWhiteSpace(_pattern.Text) ? "{number} - {title}" : _pattern.Text;

    private void Refresh_()
    {
        Rows = RenameFiles.Plan(_sources, Pattern, RenameFiles.Listing);
        // Suspends redrawing so that clearing and refilling many rows repaints only once.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var row in Rows)
        {
            // A row without a sheet number has no target name, so it shows a dash instead of a
            // path; every other row shows its target relative to the set folder.
            string after = row.Status == RenameStatus.NoNumber ? "—" : SetPaths.Relative(_setFolder, row.To);
            // Conflicts are shown in red and planned renames in normal text; every other status is
            // grey.
            var item = new ListViewItem(new[] { SetPaths.Relative(_setFolder, row.From), after, RenameFiles.StatusText(row) })
            { ForeColor = row.Status == RenameStatus.Conflict ? Color.Firebrick : row.Status == RenameStatus.Rename ? SystemColors.WindowText : SystemColors.GrayText,
              ToolTipText = row.Status is RenameStatus.Rename or RenameStatus.Same ? after : RenameFiles.StatusText(row) };
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        _summary.Text = RenameFiles.Summary(Rows);
        // Rename is enabled only when at least one row would actually change; a plan made entirely
        // of conflicts, unchanged names or missing numbers disables it.
        _apply.Enabled = Rows.Any(r => r.Status == RenameStatus.Rename);
    }
}
