using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The Standards section of the profile editor: what /corporate/profiles/&lt;name&gt;.json asks the computers
/// that use it to keep the same. Like the rest of the editor it works on the file on disk, one save per change,
/// each followed by a fresh read of the file; "Capture Current Defaults" is the one exception, it snapshots
/// this computer now.
/// </summary>
internal sealed class StandardsSection : Panel
{
    private readonly Label _caption = new Label { Text = "STANDARDS", AutoSize = true, ForeColor = SystemColors.GrayText };
    private readonly Label _info = new Label { AutoSize = true, ForeColor = SystemColors.GrayText };
    private readonly DataGridView _grid = new DataGridView
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        MultiSelect = false, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        CellBorderStyle = DataGridViewCellBorderStyle.None,
        EditMode = DataGridViewEditMode.EditOnEnter,
    };
    private readonly Button _edit = new Button { Text = "Edit…", AutoSize = true };
    private readonly Button _capture = new Button { Text = "Capture Current Defaults", AutoSize = true };
    private readonly Button _remove = new Button { Text = "Remove Standards", AutoSize = true };
    private readonly Button _toDocument = new Button { Text = "Apply to Document", AutoSize = true };
    private readonly Button _toComputer = new Button { Text = StandardsText.ApplyToComputer(true), AutoSize = true };
    private readonly ToolTip _tips = new ToolTip();

    /// <summary>One entry per grid row, in order: the item and tool it shows; a null item marks a group header.</summary>
    private readonly List<(StandardItem? Item, string? Tool)> _rows = new List<(StandardItem?, string?)>();

    /// <summary>The main window this section lives in; resolved lazily for the document-bound actions.</summary>
    private readonly Func<MainForm> _owner;

    /// <summary>The profile being edited (a .json under /corporate/profiles) or null (no profile file selected).</summary>
    private string? _path;

    /// <summary>The profile's current contents, null when no profile file is selected.</summary>
    private JsonObject? _profile;

    /// <summary>True while the grid is being filled, so changes to it are not treated as the writer's edits.</summary>
    private bool _filling;

    public StandardsSection(Func<MainForm> owner)
    {
        _owner = owner;
        Height = 330;
        Padding = new Padding(0, 10, 0, 0);

        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Standard", Width = 190, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Value", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Locked", Width = 62 });
        _grid.RowTemplate.Height = 24;
        _grid.AccessibleName = "Standards";
        _grid.CellValueChanged += (_, e) =>
        {
            // Column 2 is the lock column; header rows (index -1) and changes made by Fill are
            // ignored, so refilling the grid never writes the file.
            if (!_filling && e.ColumnIndex == 2 && e.RowIndex >= 0)
                LockChanged(e.RowIndex);
        };
        // Commits a checkbox click at once, so CellValueChanged fires on the click rather than
        // only when the cell loses focus; without it a lock change would wait until the writer
        // moved to another cell.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex != 2) // a double-click on the lock checkbox is not a request to edit the value next to it
                Edit();
        };

        _tips.SetToolTip(_edit, "Change the selected item");
        _tips.SetToolTip(_capture, "Put this computer's tool styles, colours, lists, scale, author rule and stamps into the profile's standards");
        _tips.SetToolTip(_remove, "Take the standards out of this profile");
        _tips.SetToolTip(_toDocument, "Add the profile's custom columns to the document and give sheets without a scale the default scale");
        _tips.SetToolTip(_toComputer, StandardsText.ApplyToComputerTip);
        _edit.Click += (_, _) => Edit();
        _capture.Click += (_, _) => CaptureDefaults();
        _remove.Click += (_, _) => RemoveAll();
        _toDocument.Click += (_, _) => ToDocument();
        _toComputer.Click += (_, _) => ToComputer();

        FlowLayoutPanel caption = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        caption.Controls.Add(_caption);
        caption.Controls.Add(_info);

        FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        actions.Controls.AddRange(new Control[] { _edit, _capture, _remove });
        FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false };
        bottom.Controls.AddRange(new Control[] { _toDocument, _toComputer });
        Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 36 };
        buttons.Controls.Add(actions);
        buttons.Controls.Add(bottom);

        Controls.Add(_grid);
        Controls.Add(buttons);
        Controls.Add(caption);
        Disposed += (_, _) => _tips.Dispose();

        ShowProfile(null); // disabled until a profile file is selected, same as every other field in the editor
    }

    /// <summary>The profile's "standards" object, or null when the profile has no file or no standards.</summary>
    private JsonObject? Std => _profile?["standards"] as JsonObject;

    /// <summary>The profile's name, for messages.</summary>
    private string ProfileName => _profile == null ? "" : ProfileFile.Name(_profile);

    /// <summary>
    /// Shows the profile file at path, or empty, disabled, when path is null (the editor calls this whenever
    /// the selection changes). Reads the file each call because the rest of the editor writes the same file,
    /// one save per change, and the section has to show what is on disk rather than what it last wrote.
    /// </summary>
    public void ShowProfile(string? path)
    {
        _path = path;
        _profile = null;
        if (path != null)
        {
            try { _profile = ProfileFile.Read(path); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { _profile = null; }
        }
        Fill();
    }

    /// <summary>Fills the grid, the summary line and the buttons from the selected profile, keeping the selection.</summary>
    private void Fill()
    {
        // The selection is kept by row index, which stays meaningful only because every fill
        // builds the rows in the same group and item order; a tool-style row can shift when tools
        // are added or removed.
        int keepRow = _grid.CurrentCell?.RowIndex ?? -1;
        // Set before Rows.Clear so that none of the cell changes made while rebuilding reach
        // LockChanged; the finally block clears it even when a summary throws.
        _filling = true;
        try
        {
            _grid.Rows.Clear();
            _rows.Clear();
            JsonObject? std = Std;
            bool have = _profile != null;
            bool pro = Edition.IsPro; // changing the standards needs the Professional Edition
            _info.Text = StandardsText.SectionInfo(have ? ProfileName : null, std)
                + (have && Standards.SourceName == ProfileName && Standards.Installed != null ? " · in use here" : "");

            foreach ((string group, IReadOnlyList<StandardItem> items) in StandardItems.Groups)
            {
                AddRow(null, null, group.ToUpperInvariant(), "", null); // a group header row: just the group's name in the grid
                foreach (StandardItem item in items)
                {
                    if (item == StandardItem.ToolStyles)
                    {
                        // Tool styles are one row, with its own lock box, per styled tool.
                        IReadOnlyList<string> toolNames = StandardRules.StyledTools(std);
                        if (toolNames.Count == 0)
                            AddRow(StandardItem.ToolStyles, null, "  No tool styles", "", null);
                        foreach (string toolName in toolNames)
                        {
                            // The null-forgiving operator relies on StyledTools listing only tools
                            // that ToolEntry can find in the same standards object.
                            JsonObject entry = StandardRules.ToolEntry(std, toolName)!;
                            AddRow(item, toolName, "  " + (Tools.Find(toolName)?.Title ?? toolName),
                                   StandardRules.StyleSummary(entry["style"] as JsonObject ?? new JsonObject()),
                                   (entry["locked"] as JsonValue)?.TryGetValue(out bool l) == true && l);
                        }
                        continue;
                    }
                    bool set = StandardRules.Item(std, item) != null; // the key is there
                    // An item whose key is absent gets no lock box (null), except tool sets, which
                    // always show their lock; std may be null here, so Summary is given an empty
                    // object.
                    AddRow(item, null, "  " + StandardItems.Title(item), StandardRules.Summary(item, std ?? new JsonObject()), set || item == StandardItem.ToolSets ? StandardRules.IsLocked(std, item) : (bool?)null);
                }
            }

            foreach (Button b in new[] { _edit, _capture }) b.Enabled = have && pro;
            // Remove is enabled only when the profile has a "standards" key, even one holding an
            // empty object.
            _remove.Enabled = have && pro && std != null;
            // Applying to the computer needs a standards object with at least one key; an empty
            // object counts as nothing to install.
            _toComputer.Enabled = have && pro && std is { Count: > 0 };
            _toDocument.Enabled = have && pro;
            _grid.Enabled = have;
            if (keepRow >= 0 && keepRow < _grid.Rows.Count)
                _grid.CurrentCell = _grid.Rows[keepRow].Cells[0];
        }
        finally { _filling = false; }
    }

    private void AddRow(StandardItem? item, string? tool, string title, string value, bool? locked)
    {
        int i = _grid.Rows.Add(title, value, locked == true);
        DataGridViewRow row = _grid.Rows[i];
        _rows.Add((item, tool));
        if (item == null)
        {
            row.DefaultCellStyle.ForeColor = SystemColors.GrayText;
            row.DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
            row.Height = 30;
            // Header rows swap the checkbox for an empty text cell so that no lock box is drawn
            // and none can be clicked.
            row.Cells[2] = new DataGridViewTextBoxCell { Value = "" };
            row.ReadOnly = true;
        }
        else if (locked == null)
        {
            // Items with no value set get the same blank cell, read-only, so they can't be locked
            // before they have a value.
            row.Cells[2] = new DataGridViewTextBoxCell { Value = "" };
            row.Cells[2].ReadOnly = true;
            // "—" is the value shown for nothing set, greyed out like the headers.
            if (value == "—") row.Cells[1].Style.ForeColor = SystemColors.GrayText;
        }
    }

    /// <summary>Writes the standards back to the selected profile file and refreshes (file may change under us).</summary>
    private void Save(JsonObject? std)
    {
        if (_path == null) return;
        try { Standards.WriteToProfile(_path, std); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            MessageBox.Show(FindForm(), ex.Message, "Couldn't save the profile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The file is read back even after a failed save, so the grid shows what is actually on
        // disk and not the edit that failed.
        ShowProfile(_path);
    }

    private void LockChanged(int row)
    {
        // Header rows have no item and give nothing to lock; the count check guards against a row
        // index beyond the rows recorded by the last fill.
        if (row >= _rows.Count || _rows[row].Item is not { } item) return;
        bool locked = _grid.Rows[row].Cells[2].Value is true;
        JsonObject? std = Std;
        string? tool = _rows[row].Tool;
        // A tool-style row locks its tool's entry, which keeps its current style; if the entry is
        // gone (the file changed under us), the item-level lock for tool styles is set instead.
        if (tool != null && StandardRules.ToolEntry(std, tool) is { } toolEntry)
            std = StandardRules.WithToolStyle(std, tool, toolEntry["style"] as JsonObject ?? new JsonObject(), locked);
        else
            std = StandardRules.WithLock(std, item, locked);
        // Deferred so the save, whose ShowProfile clears and rebuilds the grid, runs after the
        // grid has finished handling this value change and not in the middle of it.
        BeginInvoke(new Action(() => Save(std))); // after the checkbox's own value has been set
    }

    private void Edit()
    {
        if (_profile is null || !Edition.IsPro) { System.Media.SystemSounds.Beep.Play(); return; } // the button is disabled then; a double-click on the grid still gets here
        int row = _grid.CurrentCell?.RowIndex ?? -1;
        (StandardItem? item, string? tool) = row >= 0 && row < _rows.Count ? _rows[row] : (StandardItem.ToolStyles, (string?)null);
        JsonObject? std = StandardEditDialog.Ask(FindForm(), item ?? StandardItem.ToolStyles, tool, Std, ProfileName);
        if (std != null) Save(std);
    }

    private void CaptureDefaults()
    {
        if (_profile is null) return;
        if (MessageBox.Show(FindForm(), "The locks stay as they are.",
                "Replace the standards with this computer's current defaults?", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question) != DialogResult.OK) return;
        // The owner is resolved only when needed, because the section is created before, or apart
        // from, the window that shows it.
        MainForm? app = _owner();
        // The font list comes from the main window when it is still open; otherwise the capture
        // goes on with none.
        IReadOnlyList<string> fonts = app is { IsDisposed: false } ? app.StandardsDocumentSubjects() : Array.Empty<string>();
        Save(StandardRules.Capture(Std, Standards.CaptureInput(fonts)));
    }

    private void RemoveAll()
    {
        if (_profile is null) return;
        if (MessageBox.Show(FindForm(), "Seats that use it keep the defaults it wrote, unlocked.",
                "Remove the standards from this profile?", MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        // Passing null to Save asks WriteToProfile to drop the standards rather than write an
        // empty set.
        Save(null);
    }

    private void ToComputer()
    {
        if (_profile is null) return;
        List<string> applied = Standards.InstallFromProfile(_profile);
        // Fill is enough here: installing changes this computer's state (the "in use here" note),
        // not the profile file.
        Fill();
        MessageBox.Show(FindForm(), (applied.Count > 0 ? string.Join("\n", applied) + "\n\n" : "")
            + "Locked items show disabled in Properties, the options row and the tool palette, “" + Standards.LockTip + "”.",
            "“" + ProfileName + "” standards in use on this PC", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ToDocument()
    {
        if (_profile is null) return;
        MainForm? app = _owner();
        string? message = app is { IsDisposed: false }
            ? app.ApplyStandardsToDocument(Std, ProfileFile.Columns(_profile))
            : null;
        // A null message means there was no live main window, or ApplyStandardsToDocument returned
        // null, which is read as no open document.
        if (message is null)
            MessageBox.Show(FindForm(), "Apply to Document writes the profile's custom columns and the default scale into the document in front.",
                "Open a document first", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
            MessageBox.Show(FindForm(), message, "Applied to the document", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
