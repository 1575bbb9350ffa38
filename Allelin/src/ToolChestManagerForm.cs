/*
 * A single window for browsing and editing the tool chest kept in the application settings. A
 * ChestEditor loaded from those settings holds the working copy, and the list is rebuilt from its
 * sets and tools, with _items kept index for index beside the rows so a row leads back to its
 * object. Edits in the three boxes are taken when a box loses focus or the window closes.
 * Duplicate, Delete, applied edits and Import are then flattened back into the settings by Commit,
 * and a settings change made elsewhere reloads the editor. Importing Revu sets and exporting a set
 * both run scripts in the drawing view through the page delegate.
 */
using System.Text.Json.Nodes;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

/// <summary>
/// Tool Chest ▸ Manage…: the sets and their tools listed on the left, the Name, Subject and Comment
/// of the selected tool on the right, Duplicate, Delete, Import…, Export Tool Set… and Export Tool
/// Chest… under them. Every edit is stored in the application settings' tool chest entries, through
/// the shared <see cref="ChestEditor"/>.
/// </summary>
internal sealed class ToolChestManagerForm : Form
{
    /// <summary>There is at most one window.</summary>
    private static ToolChestManagerForm? _open;

    /// <summary>
    /// Runs a script in the drawing view with a JSON argument object and an optional timeout; set
    /// export passes five minutes, import passes null.
    /// </summary>
    private readonly Func<string, JsonObject, TimeSpan?, Task<PageCallResult>> _page;
    /// <summary>
    /// _canExport gates Export Tool Set… (a beep when false); _canImportSets decides whether
    /// non-chest files go to importToolSet or are reported as one error.
    /// </summary>
    private readonly bool _canExport, _canImportSets;
    /// <summary>
    /// Starting folder for every file dialog; null is passed as "".
    /// </summary>
    private readonly string? _folder;
    /// <summary>
    /// Filled from the settings' entries when the form is built; OnSettingsChanged reloads it when
    /// the settings change from elsewhere.
    /// </summary>
    private readonly ChestEditor _editor = new(AppSettings.ToolChestEntries);
    /// <summary>
    /// Rebuild fills this and _list.Items together, so a list index is also an index here; Selected
    /// still checks the bounds.
    /// </summary>
    private readonly List<object> _items = [];   // parallel to the list rows: ChestSet or ChestTool
    private readonly ListBox _list = new() { Width = 260, Height = 360, IntegralHeight = false, AccessibleName = "Tool Chest" };
    private readonly TextBox _name = new() { Width = 280, AccessibleName = "Name" };
    private readonly TextBox _subject = new() { Width = 280, AccessibleName = "Subject" };
    private readonly TextBox _comment = new() { Width = 280, Height = 80, Multiline = true, AccessibleName = "Comment" };
    /// <summary>
    /// _loading makes ShowSelection and ApplyFields do nothing while rows or boxes are filled by
    /// code; _writing marks this form's own settings write so OnSettingsChanged skips the echo.
    /// </summary>
    private bool _loading, _writing;

    /// <summary>Show it, or raise the one already open (a second Show ignores the new arguments).
    /// <paramref name="page"/> runs scripts in the drawing view; <paramref name="canExport"/>/<paramref name="canImportSets"/>
    /// say whether it can export or import Revu sets.</summary>
    public static void Show(Form owner, Func<string, JsonObject, TimeSpan?, Task<PageCallResult>> page, bool canExport, bool canImportSets,
        string? folder, Func<ProjectToolsContext>? project = null)
    {
        if (_open is not null) { _open.Activate(); return; }
        // Cleared in FormClosed only while it still refers to this instance.
        _open = new ToolChestManagerForm(page, canExport, canImportSets, folder);
        _open.Show(owner);
    }

    private ToolChestManagerForm(Func<string, JsonObject, TimeSpan?, Task<PageCallResult>> page, bool canExport, bool canImportSets, string? folder)
    {
        _page = page;
        _canExport = canExport;
        _canImportSets = canImportSets;
        _folder = folder;
        Text = "Tool Chest";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var fields = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        fields.Controls.AddRange([new Label { Text = "Name:", AutoSize = true }, _name, new Label { Text = "Subject:", AutoSize = true }, _subject,
            new Label { Text = "Comment:", AutoSize = true }, _comment]);
        var top = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        top.Controls.AddRange([_list, fields]);
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        buttons.Controls.AddRange([Button("Duplicate", DuplicateSelected), Button("Delete", DeleteSelected), Button("Import…", () => _ = ImportAsync()),
            Button("Export Tool Set…", () => _ = ExportSetAsync()), Button("Export Tool Chest…", ExportChest)]);
        var close = Button("Close", Close);
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        layout.Controls.AddRange([top, buttons, close]);
        Controls.Add(layout);
        // Escape closes the window through the normal close path, so FormClosing still applies a
        // pending edit.
        CancelButton = close;

        _list.SelectedIndexChanged += (_, _) => ShowSelection();
        // Edits are taken when focus leaves a box, not on each keystroke.
        foreach (var box in new[] { _name, _subject, _comment }) box.Leave += (_, _) => ApplyFields();
        // A static event: the FormClosed handler unsubscribes, otherwise the event would keep
        // referring to the closed form.
        AppSettings.Changed += OnSettingsChanged;
        // Stores an edit still sitting in a box when the window closes.
        FormClosing += (_, _) => ApplyFields();
        FormClosed += (_, _) =>
        {
            AppSettings.Changed -= OnSettingsChanged;
            if (ReferenceEquals(_open, this)) _open = null;
        };
        // Starts on the first tool of the first set that has any; with no tools, null lets Rebuild
        // pick row 0 or nothing.
        Rebuild(_editor.Sets.SelectMany(s => s.Tools).FirstOrDefault());
    }

    static Button Button(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Null for no selection (-1) or an index past _items.
    /// </summary>
    private object? Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _items.Count ? _items[_list.SelectedIndex] : null;
    /// <summary>
    /// A set row gives that set, a tool row gives the set the editor files it under; anything else
    /// gives null.
    /// </summary>
    private ChestSet? SetOfSelection => Selected as ChestSet ?? (Selected is ChestTool t ? _editor.SetOf(t) : null);

    /// <summary>Refill the list from the editor, selecting <paramref name="select"/> (else the first row).</summary>
    private void Rebuild(object? select)
    {
        // Clearing and refilling raise SelectedIndexChanged; with _loading set those calls return
        // at once, and ShowSelection runs once at the end.
        _loading = true;
        _list.BeginUpdate();
        _list.Items.Clear();
        _items.Clear();
        foreach (var set in _editor.Sets)
        {
            _items.Add(set);
            // A set row shows its title and tool count; its tools follow, indented four spaces.
            _list.Items.Add(ChestText.SetRow(set.Title, set.Tools.Count));
            foreach (var tool in set.Tools) { _items.Add(tool); _list.Items.Add("    " + tool.Name); }
        }
        _list.EndUpdate();
        // Picks the row of select when it is still in _items, else row 0 when there are rows, else
        // -1 (no selection).
        _list.SelectedIndex = select != null && _items.IndexOf(select) is >= 0 and var i ? i : _items.Count > 0 ? 0 : -1;
        _loading = false;
        ShowSelection();
    }

    private void ShowSelection()
    {
        if (_loading) return;
        var tool = Selected as ChestTool;
        // The flag guards ApplyFields while the boxes are being overwritten with the new
        // selection's values.
        _loading = true;
        _name.Text = tool?.Name ?? "";
        _subject.Text = tool?.Subject ?? "";
        _comment.Text = tool?.Comment ?? "";
        _loading = false;
        // Set rows and an empty selection leave the boxes blank and disabled.
        _name.Enabled = _subject.Enabled = _comment.Enabled = tool != null;
    }

    private void ApplyFields()
    {
        // Does nothing while loading, when a set row is selected, or when the editor no longer
        // files the tool under any set (deleted, or dropped by a reload).
        if (_loading || Selected is not ChestTool tool || _editor.SetOf(tool) is null) return;
        // When SetFields reports false, nothing is stored and the list is left as it is.
        if (!_editor.SetFields(tool, _name.Text, _subject.Text, _comment.Text)) return;
        Commit();
        // Rebuilding with the same tool refreshes its row text and keeps it selected.
        Rebuild(tool);
    }

    /// <summary>Store the chest in the settings; our own echo of Changed is ignored.</summary>
    private void Commit()
    {
        _writing = true;
        // The finally clears the flag even when the write throws, so later outside changes are not
        // ignored.
        try { AppSettings.SetToolChestEntries(_editor.Flatten()); }
        finally { _writing = false; }
    }

    private void OnSettingsChanged()
    {
        // Skipped for this form's own write, after disposal, or when the settings already match
        // the editor.
        if (_writing || IsDisposed || _editor.SameAs(AppSettings.ToolChestEntries)) return;
        // The reload is posted to the form's thread and runs after the current event; disposal is
        // checked again because the window may close before it runs.
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            _editor.Load(AppSettings.ToolChestEntries);
            Rebuild(null);
        }));
    }

    private void DuplicateSelected()
    {
        // Each command applies a pending box edit first so it acts on the editor as the user sees
        // it.
        ApplyFields();
        // Duplicate returns the new copy, which becomes the selected row before it is stored.
        if (Selected is ChestTool tool) Rebuild(_editor.Duplicate(tool));
        else if (Selected is ChestSet set) Rebuild(_editor.Duplicate(set));
        else return;
        Commit();
    }

    private void DeleteSelected()
    {
        ApplyFields();
        // A tool goes without asking; a set goes only after OK on the warning, and Cancel returns
        // before anything is rebuilt or stored.
        if (Selected is ChestTool tool) _editor.Delete(tool);
        else if (Selected is ChestSet set
            && MessageBox.Show(this, ChestText.DeleteSetBody(set.Tools.Count), ChestText.DeleteSetTitle(set.Title), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
            _editor.Delete(set);
        else return;
        Rebuild(null);
        Commit();
    }

    private void Report(string title, string body) => MessageBox.Show(this, body, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Ask before a transfer takes a tool's signature picture with it. True = go ahead.</summary>
    private bool ConfirmSignaturePictures(IEnumerable<JsonObject> entries) =>
        SignatureVault.ExportWarning(entries) is not { } warning
        || MessageBox.Show(this, warning, "Tool Chest", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;

    private void ExportChest()
    {
        ApplyFields();
        // The signature warning comes before the save dialog; cancelling either writes nothing.
        if (!ConfirmSignaturePictures(_editor.FlattenEntries())) return;
        using var dialog = new SaveFileDialog { Title = "Export Tool Chest", InitialDirectory = _folder ?? "", FileName = "Tool Chest" + ChestFile.Extension,
            Filter = "Allelin PDF Tool Chest (*.json)|*.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { ChestFile.Write(dialog.FileName, _editor.FlattenEntries()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        { Report("Couldn't export the Tool Chest", ex.Message); }
    }

    private async Task ExportSetAsync()
    {
        ApplyFields();
        // Beeps when exporting is unavailable or when no set is selected or the selected set has
        // no tools.
        if (!_canExport || SetOfSelection is not { Tools.Count: > 0 } set) { System.Media.SystemSounds.Beep.Play(); return; }
        if (!ConfirmSignaturePictures(ChestEditor.ExportEntries(set))) return;
        string path;
        using (var dialog = new SaveFileDialog { Title = "Export Tool Set", InitialDirectory = _folder ?? "", FileName = ToolSetExport.FileName(set.Title) + ".btx",
            Filter = "Revu tool sets (*.btx)|*.btx", AddExtension = true, DefaultExt = "btx" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }
        // The page builds the .btx; ToolSetExport.Parse turns its answer into Ok, Error, Skipped,
        // Tools and the file bytes.
        var result = ToolSetExport.Parse(await _page("return await window.allelin.exportToolSet(entries, { title });",
            ToolSetExport.Args(ChestEditor.ExportEntries(set), set.Title), TimeSpan.FromMinutes(5)));
        int tools = 0;
        string? error = result.Error;
        if (result.Ok)
        {
            // tools is set only after the write succeeds, so a failed write reports zero tools
            // with the I/O message.
            try { File.WriteAllBytes(path, result.FileBytes()); tools = result.Tools; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { error = ex.Message; }
        }
        // The window may have closed while the script ran.
        if (IsDisposed) return;
        Report(ToolSetExport.ReportTitle(tools, $"“{Path.GetFileName(path)}”"), ToolSetExport.ReportBody(tools, result.Skipped, error));
    }

    private async Task ImportAsync()
    {
        ApplyFields();
        string[] files;
        using (var dialog = new OpenFileDialog { Title = "Import", InitialDirectory = _folder ?? "", Multiselect = true,
            Filter = "Tool chests and tool sets|*.json;*.btx;*.zip;*.xml;*.bpx|All files|*.*" })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            files = dialog.FileNames;
        }
        var incoming = new List<JsonObject>();
        var errors = new List<string>();
        // Allelin chest files are read here; every other file goes through the Revu import below.
        foreach (var file in files.Where(ChestFile.IsChestFile))
        {
            try { incoming.AddRange(ChestFile.Read(file)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
            {
                // An InvalidDataException's own message is shown; other failures get a line naming
                // the file.
                errors.Add(ex is InvalidDataException ? ex.Message : $"Couldn't read {Path.GetFileName(file)}.");
            }
        }
        var sets = files.Where(f => !ChestFile.IsChestFile(f)).ToList();
        if (sets.Count > 0)
        {
            // Without importToolSet one error covers every such file and none of them is read.
            if (!_canImportSets)
                errors.Add("Importing Revu tool sets needs the drawing view's importToolSet(), which this version doesn't have yet.");
            else
            {
                // Files that can't be read give errors; the rest give (name, text) pairs, each
                // sent to the page in turn.
                var (texts, readErrors) = ToolSetFiles.Read(sets);
                var import = new ToolSetImport();
                foreach (var error in readErrors) import.AddError(error);
                foreach (var (name, text) in texts)
                {
                    // Checked before each awaited call; closing mid-import stores nothing.
                    if (IsDisposed) return;
                    import.AddAnswer(name, await _page("return await window.allelin.importToolSet(text, name);", ToolChest.ImportArgs(text, name), null));
                }
                foreach (string json in import.Tools)
                    if (JsonNode.Parse(json) is JsonObject entry) incoming.Add(entry);
                errors.AddRange(import.Errors);
                // All skipped tools are summed up in one error line.
                if (import.Skipped.Count > 0) errors.Add(ChestText.NotImported(import.Skipped));
            }
        }
        if (IsDisposed) return;
        // Import returns how many entries were added; the report compares this with how many came
        // in.
        int added = _editor.Import(incoming);
        Rebuild(null);
        Commit();
        var (title, message) = ChestText.ImportReport(incoming.Count, added, errors);
        Report(title, message);
    }
}
