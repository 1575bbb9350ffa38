/*
 * Runs the form's markup editing and export commands. Each command follows the same path: it
 * builds a script or request, sends it to the page with ExecAsync or PageAsync, decodes the
 * answer, checks IsDisposed once the await returns, and then updates controls or shows a message.
 * The Position row keeps shared state: _positionAsked is a counter that lets a refresh detect that
 * a newer one has started, _positionShown holds the text last shown in each box, and _positionIds
 * holds the ids that a commit targets. Both Excel exports run in the same order: refresh the list,
 * ask for options, ask for a file, wait for the markups to finish loading, then ask the page to
 * build the output.
 */
namespace Allelin;

using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Reads the page's current tool and style. A parse that yields null only beeps. Otherwise the
    /// style is merged into both the session map and the stored setting, through separate
    /// ToolStyleDefault helpers.
    /// </summary>
    private async Task SetToolDefaultAsync()
    {
        var info = ToolStyleDefault.Parse(Js.DecodeString(await ExecAsync(EditOps.ToolStyleExpression)));
        // The form may have closed while the script was running, so nothing is touched after that.
        if (IsDisposed)
        {
            return;
        }
        if (info is not { } d)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        var (tool, style) = d;
        _sessionStyles[tool] = ToolStyleDefault.ForSession(_sessionStyles.GetValueOrDefault(tool), style);
        AppSettings.SetToolStyle(tool, ToolStyleDefault.ForStorage(AppSettings.ToolStyle(tool), style));
        // The shown style is refreshed only when nothing is selected and the changed tool is the
        // current one.
        if (_selection.Count == 0 && _tool == tool)
        {
            ShowStyle(ToolStyleView(tool));
        }
    }

    /// <summary>
    /// Asks the page for its layer names and preselects a layer derived from the selected markups'
    /// layers. It runs the move script only for a name the dialog returns.
    /// </summary>
    private async Task MoveToLayerAsync()
    {
        var names = LayerChoice.Names(Js.DecodeString(await ExecAsync(EditOps.LayersExpression)));
        if (IsDisposed)
        {
            return;
        }
        var initial = LayerChoice.Initial(LayerChoice.LayersOf(SelectedMarkups()));
        var name = MoveToLayerDialog.Ask(this, names, initial);
        // A null name means the dialog was cancelled. Disposal is checked again after the dialog.
        if (name is null || IsDisposed)
        {
            return;
        }
        await ExecAsync(EditOps.MoveToLayerScript(name));
    }

    /// <summary>
    /// Where the selection's geometry goes, one box per dimension and the scaled
    /// size below them.
    /// </summary>
    private void BuildPositionRow()
    {
        AddSection("Position", "position");
        // Each field adds two controls, a label and a boxed text box, so four columns hold two
        // fields per row.
        var fields = new TableLayoutPanel { ColumnCount = 4, AutoSize = true, Margin = Padding.Empty };
        var tips = new ToolTip();
        foreach (var field in PositionFields.Fields)
        {
            var (key, label) = field;
            var box = new TextBox { Width = LogicalToDeviceUnits(64) };
            // The refresh and commit code look boxes up by this key.
            _positionBoxes[key] = box;
            tips.SetToolTip(box, PositionFields.Tooltip(field));
            A11y.Name(box, label, PositionFields.Tooltip(field));
            // Enter commits the box. Escape throws away the typing and puts back the last text
            // shown, or empty if none was shown. SuppressKeyPress keeps either key from reaching
            // the box.
            box.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = CommitPositionAsync(key); }
                else if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    box.Text = _positionShown.GetValueOrDefault(key) ?? "";
                }
            };
            // Leaving a box commits it too. PositionFields.Plan then decides whether the text
            // calls for any action.
            box.Leave += (_, _) => _ = CommitPositionAsync(key);
            fields.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Tag = Chrome.MutedTag,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 0, LogicalToDeviceUnits(4), 0)
            });
            fields.Controls.Add(new PillHost(box, 64)
            {
                Margin = new Padding(0, LogicalToDeviceUnits(2), LogicalToDeviceUnits(8), LogicalToDeviceUnits(2))
            });
        }
        // The width is capped at 200 logical units. A height of 0 leaves the height unconstrained.
        _positionScaled.MaximumSize = new Size(LogicalToDeviceUnits(200), 0);
        // Top-down without wrapping places the scaled-size label under the grid of fields.
        var row = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty
        };
        row.Controls.Add(fields);
        row.Controls.Add(_positionScaled);
        _positionRow = row;
        AddRow("", row);
    }

    /// <summary>
    /// Hiding the row bumps _positionAsked, so any refresh still in flight sees a stale token and
    /// drops its answer.
    /// </summary>
    private void ShowPositionRow(bool shown)
    {
        ShowRow(_positionRow, shown);
        if (shown)
        {
            _ = RefreshPositionAsync(false);
        }
        else
        {
            _positionAsked++;
        }
    }

    /// <summary>
    /// Each call takes a new token. For example, refresh A holds 5; a new selection starts refresh
    /// B with 6; when A's answer arrives, 5 ≠ 6 and A returns without writing anything.
    /// </summary>
    private async Task RefreshPositionAsync(bool includeFocused)
    {
        var token = ++_positionAsked;
        var ids = _selection.ToList();
        var editable = EditionRules.InspectorEditable(Edition.IsPro) && Allowed(Command.EditOps);
        // Before the page answers, the boxes are enabled from the previous geometry. A null or
        // locked geometry disables them.
        foreach (var box in _positionBoxes.Values)
        {
            box.Enabled = editable && _positionGeometry is { Locked: false };
        }
        // With no selection, or a page without selectionGeometry, the boxes keep their old text.
        if (ids.Count == 0 || !HasPageFunction("selectionGeometry"))
        {
            return;
        }
        var geometry = PositionFields.Parse(
            Js.DecodeString(await ExecAsync(PositionFields.Expression(ids))));
        // A newer request, a closed form or an unparsable answer leaves the earlier geometry and
        // text in place.
        if (token != _positionAsked || IsDisposed || geometry is null)
        {
            return;
        }
        _positionGeometry = geometry;
        // Commits target these ids, the ones the shown numbers belong to, and not whatever
        // _selection holds at commit time.
        _positionIds = ids;
        var texts = PositionFields.Texts(geometry);
        foreach (var (key, box) in _positionBoxes)
        {
            // includeFocused is true only after a commit, so the committed box then shows the
            // value the page reports back.
            if (box.Focused && !includeFocused)
            {
                continue;   // a refresh never rewrites what's being typed
            }
            box.Text = texts[key];
            _positionShown[key] = texts[key];
            box.Enabled = PositionFields.Editable(editable, geometry);
        }
        // A null scaled label hides the line entirely.
        var scaled = PositionFields.ScaledLabel(geometry);
        _positionScaled.Text = scaled ?? "";
        _positionScaled.Visible = scaled is not null;
    }

    /// <summary>
    /// Does nothing for an unknown key, before any refresh has supplied ids, or when edits aren't
    /// allowed. Plan compares the trimmed text with the text last shown. Restore and Reject both
    /// put the shown text back, and Reject also beeps. Nothing leaves the box as it is. Any other
    /// case sends the value.
    /// </summary>
    private async Task CommitPositionAsync(string key)
    {
        if (!_positionBoxes.TryGetValue(key, out var box) || _positionIds.Count == 0 || !Allowed(Command.EditOps))
        {
            return;
        }
        var text = box.Text.Trim();
        var shown = _positionShown.GetValueOrDefault(key);
        switch (PositionFields.Plan(text, shown))
        {
            case PositionAction.Restore:
                box.Text = shown ?? "";
                return;
            case PositionAction.Nothing:
                return;
            case PositionAction.Reject:
                System.Media.SystemSounds.Beep.Play();
                box.Text = shown ?? "";
                return;
            default:
                // The new text is recorded before the await. A second commit of the same box, such
                // as Leave firing after Enter, is then planned against the text already sent.
                _positionShown[key] = text;
                var error = Js.DecodeString(await ExecAsync(
                    PositionFields.SetExpression(key, text, _positionIds)));
                if (IsDisposed)
                {
                    return;
                }
                // A non-empty decoded answer counts as an error and only beeps. The refresh runs
                // either way, so the boxes show what the page actually holds.
                if (!string.IsNullOrEmpty(error))
                {
                    System.Media.SystemSounds.Beep.Play();
                }
                await RefreshPositionAsync(includeFocused: true);
                return;
        }
    }

    // Shows the page's note about text editing in the status bar for a while.
    private void OnEditText(JsonElement m)
    {
        if (EditTextNote.Note(m) is not { } note)
        {
            return;
        }
        _editTextNote = note;
        // The timer is created on the first note only. Stopping and restarting it gives each new
        // note the full EditTextNote.Time. Removing the handler before adding it keeps exactly one
        // Tick handler however many notes arrive.
        _editTextNoteTimer ??= new System.Windows.Forms.Timer { Interval = (int)EditTextNote.Time.TotalMilliseconds };
        _editTextNoteTimer.Stop();
        _editTextNoteTimer.Tick -= EditTextNoteTick;
        _editTextNoteTimer.Tick += EditTextNoteTick;
        _editTextNoteTimer.Start();
        UpdateStatusBar();
    }

    /// <summary>
    /// Fires once: it stops the timer and clears the note. The status bar is redrawn only while the
    /// form is alive.
    /// </summary>
    private void EditTextNoteTick(object? sender, EventArgs e)
    {
        _editTextNoteTimer?.Stop();
        _editTextNote = "";
        if (!IsDisposed)
        {
            UpdateStatusBar();
        }
    }

    private ToolStripMenuItem BuildExcelListItem()
    {
        // This Markups-list item has no Gate wrapper. UpdateExcelItems sets its enabled state and
        // tooltip.
        _excelListItem = new ToolStripMenuItem("Export to E&xcel…", null, (_, _) => _ = ExportExcelAsync());
        return _excelListItem;
    }

    private ToolStripMenuItem BuildExcelFileItem()
    {
        // The File-menu item is wrapped by Gate, Doc and Feature, keyed to exportXlsx and
        // Command.ExportList. UpdateExcelItems changes only its tooltip.
        _excelFileItem = Gate(Doc(Feature(Item("Export Markups to &Excel…", Keys.None,
            (_, _) => _ = ExportExcelAsync()), "exportXlsx")), Command.ExportList);
        return _excelFileItem;
    }

    /// <summary>
    /// Replace turns the title into "Export &amp;Take-off Summary…", making T the access key.
    /// </summary>
    private ToolStripMenuItem BuildTakeoffFileItem() => Gate(Doc(Feature(
        Item("Export Take-off Summary…".Replace("Take-off", "&Take-off"), Keys.None,
            (_, _) => _ = ExportTakeoffAsync()), "exportTakeoff")), Command.ExportList);

    /// <summary>
    /// Returns until the list item has been built. The File item's tooltip is set only when export
    /// isn't allowed, and is otherwise left as built.
    /// </summary>
    private void UpdateExcelItems()
    {
        if (_excelListItem is null)
        {
            return;
        }
        var allowed = Allowed(Command.ExportList);
        var enabled = allowed && _ready && _docId is not null && HasPageFunction("exportXlsx");
        _excelListItem.Enabled = enabled;
        _excelListItem.ToolTipText = allowed
            ? "Save the listed markups as an Excel workbook (.xlsx)"
            : "Buy Allelin PDF to export";
        if (_excelFileItem is not null && !allowed)
        {
            _excelFileItem.ToolTipText = "Buy Allelin PDF to export";
        }
    }

    /// <summary>
    /// Shows the Markups list if it is hidden and switches it to the Set scope. The export runs
    /// only if the scope really became Set after the switch.
    /// </summary>
    private async Task ExportSetExcelAsync()
    {
        if (!CanRunSetOp())
        {
            return;
        }
        if (!_listShown)
        {
            ToggleMarkupsList();
        }
        await SetListScopeAsync(ListScope.Set);
        if (_listScope == ListScope.Set)
        {
            await ExportExcelAsync();
        }
    }

    /// <summary>
    /// Same sequence as ExportSetExcelAsync, but for the take-off export.
    /// </summary>
    private async Task ExportSetTakeoffAsync()
    {
        if (!CanRunSetOp())
        {
            return;
        }
        if (!_listShown)
        {
            ToggleMarkupsList();
        }
        await SetListScopeAsync(ListScope.Set);
        if (_listScope == ListScope.Set)
        {
            await ExportTakeoffAsync();
        }
    }

    /// <summary>Write the Take-off Summary: the listed measurements summed per subject, a column per the chosen grouping.</summary>
    private async Task ExportTakeoffAsync()
    {
        if (_docId is null || !Allowed(Command.ExportList) || !HasPageFunction("exportTakeoff"))
        {
            return;
        }
        // The list is refreshed before the dialog, so the rows exported match the list.
        RefreshList(true);
        // singleDoc is true only for the Set scope with a known folder. It makes the file name and
        // title use the folder, and adds an ExcelSet of each set file's path and name, with
        // OpenKey or an empty string.
        var singleDoc = _listScope == ListScope.Set && _setFolder is not null;
        var choices = ExcelText.TakeoffChoices(singleDoc, asWorkbook: false);
        var chosen = ExcelOptionsDialog.Ask(this, null, false, null, "Group columns by:",
            choices, ExcelText.TakeoffIndex(AppSettings.TakeoffBy, singleDoc, false),
            "Export Take-off Summary",
            "The listed measurements, a row per subject with its units and totals, a column per:");
        // Null means the dialog was cancelled. The second item of the tuple is the index into
        // choices, and the first item is ignored here.
        if (chosen is not var (_, idx))
        {
            return;
        }
        // Item1 of the chosen entry is saved as TakeoffBy, so TakeoffIndex preselects it next
        // time.
        var groupBy = choices[idx].Item1;
        AppSettings.TakeoffBy = groupBy;
        using var dialog = new SaveFileDialog
        {
            Title = "Export Take-off Summary",
            Filter = "Excel workbooks (*.xlsx)|*.xlsx|CSV files (*.csv)|*.csv",
            FileName = ExcelExport.TakeoffFileName(_path, singleDoc ? _setFolder : null),
            InitialDirectory = _path is null ? null : Path.GetDirectoryName(_path),
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // As with the Markups export: wait for the markups to load before
        // reading them.
        if (_model.Loading is not null)
        {
            // Once loading finishes, the form and document are checked again. The list is rebuilt
            // because the earlier refresh may have read only part of the markups.
            await WhenModelLoadedAsync();
            if (IsDisposed || _docId is null)
            {
                return;
            }
            RefreshList(true);
        }
        var file = dialog.FileName;
        var o = ExcelExport.TakeoffRequest(_list.CsvRows, _list.Sort, _columns,
            ExcelExport.Title(_path, singleDoc ? _setFolder : null), groupBy,
            singleDoc ? new ExcelSet([.. _setFiles.Select(f => (f.Path, Path.GetFileName(f.Path)))], OpenKey ?? "") : null);
        // The script awaits ensureLabels when the page defines it, then calls exportTakeoff with
        // the request bound to the argument o.
        var run = PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportTakeoff(o)",
            new JsonObject { ["o"] = o }, ExcelExport.Timeout);
        // The busy dialog is shown only when the call hasn't already completed.
        if (!run.IsCompleted)
        {
            BusyDialog.Run(this, "Exporting the take-off…", run);
        }
        var result = await run;
        if (IsDisposed)
        {
            return;
        }
        // takeoffError starts as the page's error. TakeoffBytes and then WriteBytes overwrite it
        // through out, so the message comes from whichever step failed. IsCsv(file) picks CSV or
        // workbook bytes from the chosen name.
        string? takeoffError = result.Error;
        var bytes = result.Ok
            ? ExcelExport.TakeoffBytes(result.Value, ExcelExport.IsCsv(file), out takeoffError)
            : null;
        if (bytes is null || !ExcelExport.WriteBytes(file, bytes, out takeoffError))
        {
            MessageBox.Show(this, "Couldn't export the take-off\n\n" + takeoffError,
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private async Task ExportExcelAsync()
    {
        // Needs an open document, export permission and the page's exportXlsx function.
        if (_docId is null || !Allowed(Command.ExportList) || !HasPageFunction("exportXlsx"))
        {
            return;
        }
        // Refresh the list for the export to read.
        RefreshList(true);
        var singleDoc = _listScope == ListScope.Set && _setFolder is not null;
        var summaryChoices = ExcelText.TakeoffChoices(singleDoc, asWorkbook: true);
        // The sheet-per-group box starts checked only when the list is grouped and the setting is
        // on. The list's grouped state is also passed to the dialog.
        var chosen = ExcelOptionsDialog.Ask(this,
            _list.Grouped && AppSettings.XlsxSheetPerGroup, _list.Grouped,
            ExcelText.SheetPerGroupTip(_list.Sort),
            "Take-off sheet by:", summaryChoices,
            ExcelText.TakeoffIndex(AppSettings.XlsxTakeoffBy, singleDoc, true),
            "Export Markups to Excel",
            "Add a Take-off sheet after the Markups sheet (the measurements summed per subject)?");
        // sheets is the sheet-per-group answer, and summaryIndex indexes summaryChoices. Null
        // means the dialog was cancelled.
        if (chosen is not var (sheets, summaryIndex))
        {
            return;
        }
        // The preference is saved only from a grouped list, so exporting an ungrouped list never
        // changes it.
        if (_list.Grouped)
        {
            AppSettings.XlsxSheetPerGroup = sheets;
        }
        var summary = summaryChoices[summaryIndex].Item1;
        AppSettings.XlsxTakeoffBy = summary;
        using var dialog = new SaveFileDialog
        {
            Title = "Export Markups to Excel",
            Filter = "Excel workbooks (*.xlsx)|*.xlsx",
            FileName = singleDoc ? ExcelExport.SetFileName(_setFolder) : ExcelExport.FileName(_path),
            InitialDirectory = _path is null ? null : Path.GetDirectoryName(_path),
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // Wait for the markups to load before reading them.
        if (_model.Loading is not null)
        {
            await WhenModelLoadedAsync();
            if (IsDisposed || _docId is null)
            {
                return;
            }
            RefreshList(true);
        }
        // As in the take-off export, the list may have been rebuilt after loading, and the request
        // reads it only now.
        var file = dialog.FileName;
        var o = ExcelExport.Request(_list.CsvRows, _list.CsvGroups, _list.Sort, _columns, sheets,
            ExcelExport.Title(_path, singleDoc ? _setFolder : null),
            singleDoc ? new ExcelSet([.. _setFiles.Select(f => (f.Path, Path.GetFileName(f.Path)))], OpenKey ?? "") : null, summary);
        var run = PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportXlsx(o)",
            new JsonObject { ["o"] = o }, ExcelExport.Timeout);
        if (!run.IsCompleted)
        {
            BusyDialog.Run(this, "Exporting to Excel…", run);
        }
        var result = await run;
        if (IsDisposed)
        {
            return;
        }
        // parseError is passed along the same chain as in the take-off export: page error, then
        // Parse, then Write.
        string? parseError = result.Error;
        var write = result.Ok ? ExcelExport.Parse(result.Value, out parseError) : null;
        if (write is null || !ExcelExport.Write(file, write, out parseError))
        {
            MessageBox.Show(this, "Couldn't export to Excel\n\n" + parseError,
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The informational note is shown only when MissingNote returns non-empty text for
        // write.Missing.
        var note = ExcelExport.MissingNote(write.Missing);
        if (note is { Length: > 0 })
        {
            MessageBox.Show(this, note,
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // --- Exchange: Bluebeam .bax and Allelin .json ----------------

    /// <summary>Add the Exchange commands to the Markups menu.</summary>
    private void AddExchangeItems(ToolStripMenuItem markups)
    {
        // Both items are re-enabled or disabled each time the Markups menu opens. AllowDrop turns
        // on drag and drop for the form.
        markups.DropDownItems.Add(new ToolStripSeparator());
        _exportMarkupsMenuItem = Gate(Doc(Feature(Item("E&xport Markups…",
            Keys.None, (_, _) => _ = ExportMarkupsAsync()), "exportMarkups")), Command.Exchange);
        _importMarkupsMenuItem = Gate(Doc(Feature(Item("Im&port Markups…",
            Keys.None, (_, _) => _ = ImportMarkupsAsync()), "importMarkups")), Command.Exchange);
        markups.DropDownItems.Add(_exportMarkupsMenuItem);
        markups.DropDownItems.Add(_importMarkupsMenuItem);
        markups.DropDownOpening += (_, _) => UpdateExchangeItems();
        AllowDrop = true;
    }

    /// <summary>Build the Manage Tool Chest item for the File menu.</summary>
    private ToolStripMenuItem BuildManageToolChestItem() => Gate(Doc(Item("&Manage Tool Chest…",
        Keys.None, (_, _) => ManageToolChest())), Command.ToolChest);

    /// <summary>Enable the Markups items by document, page support and entitlement; the export is disabled while there's nothing to export.</summary>
    private void UpdateExchangeItems()
    {
        // Returns until the items exist. AddExchangeItems sets both together, so the import item
        // is assumed built as well.
        if (_exportMarkupsMenuItem is null)
        {
            return;
        }
        // Exchange also needs a file path, not just an open document.
        var open = _ready && _docId is not null && _path is not null;
        var allowed = Allowed(Command.Exchange);
        // Export stays disabled while the model holds no countable markups.
        _exportMarkupsMenuItem.Enabled = open && allowed && HasPageFunction("exportMarkups")
            && MarkupExchange.Countable(_model.Markups) > 0;
        _importMarkupsMenuItem!.Enabled = open && allowed && HasPageFunction("importMarkups");
    }

    /// <summary>Tool Chest management needs a document to control and an edition that runs Tool Chests.</summary>
    private bool CanManageToolChest => _docId is not null && _path is not null && Allowed(Command.ToolChest);

    /// <summary>Ask what to export, then write the markups file.</summary>
    private async Task ExportMarkupsAsync()
    {
        // Needs a file path, a document id, permission and the page's exportMarkups function. The
        // dialog gets the countable count and the selection count.
        if (_path is not { } path || _docId is not { } id || !Allowed(Command.Exchange) || !HasPageFunction("exportMarkups"))
        {
            return;
        }
        var choice = ExportMarkupsDialog.Ask(this, MarkupExchange.Countable(_model.Markups), _selection.Count);
        if (choice is null)
        {
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = "Export Markups",
            Filter = "Bluebeam Markups (*.bax)|*.bax|Allelin PDF Markups (*.json)|*.json",
            FilterIndex = choice.Format == MarkupFormat.Bax ? 1 : 2,
            FileName = MarkupExchange.SaveName(path, choice.Format),
            InitialDirectory = Path.GetDirectoryName(path),
            OverwritePrompt = true,
            AddExtension = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // AddExtension is off, so Resolve settles the final format and file name from the typed
        // name and the chosen format.
        var (format, file) = MarkupExchange.Resolve(dialog.FileName, choice.Format);
        // An open tab owns its path: writing it from under a live viewer would
        // race two writers on one file.
        if (AppSettings.SamePath(file, path) || _context.WindowFor(file) is not null)
        {
            MessageBox.Show(this, $"\"{Path.GetFileName(file)}\" is open. Choose another name for the export.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A null ids list stands for every markup, and is used unless the dialog asked for the
        // selection only.
        var ids = choice.SelectedOnly ? _selection.ToList() : null;
        // The export target is set only for the duration of the page call. The finally block
        // clears it even if the call throws. _exportedPath and _copyError are reset first, so an
        // earlier export's values can't leak in.
        _docs.SetExportTarget(id, file, true);
        _exportedPath = null;
        _copyError = null;
        PageCallResult result;
        try
        {
            result = await PageAsync(
                "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.exportMarkups(ids, { format });",
                MarkupExchange.ExportArgs(ids, format), TimeSpan.FromMinutes(5));
        }
        finally
        {
            _docs.SetExportTarget(id, null, false);
        }
        // ExportError combines the page result with _copyError. A null error means success and
        // shows nothing.
        var error = MarkupExchange.ExportError(result, _copyError);
        _copyError = null;
        if (IsDisposed || error is null)
        {
            return;
        }
        MessageBox.Show(this, "Couldn't export the markups\n\n" + error,
            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>Ask for a markups file and show it on top.</summary>
    private async Task ImportMarkupsAsync()
    {
        if (_docId is null || !Allowed(Command.Exchange) || !HasPageFunction("importMarkups"))
        {
            return;
        }
        string file;
        // The using block disposes the dialog before the import begins.
        using (var dialog = new OpenFileDialog
        {
            Title = "Choose markups exported from Bluebeam Revu (.bax) or from Allelin PDF (.json).",
            Filter = "Markups (*.bax;*.xml;*.json)|*.bax;*.xml;*.json|Bluebeam markups (*.bax;*.xml)|*.bax;*.xml|Allelin PDF markups (*.json)|*.json|All files|*.*",
            InitialDirectory = _path is null ? null : Path.GetDirectoryName(_path)
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            file = dialog.FileName;
        }
        await ImportMarkupFileAsync(file);
    }

    /// <summary>Show a chosen or dropped file's markups on top.</summary>
    private async Task ImportMarkupFileAsync(string path)
    {
        var name = Path.GetFileName(path);
        // Read the file off the UI thread and hand its text to the page.
        var (data, openError) = await Task.Run(() => MarkupExchange.ReadImportFile(path));
        if (IsDisposed)
        {
            return;
        }
        ImportReport report;
        // A file that couldn't be read produces a report from its open error, without calling the
        // page.
        if (data is null)
        {
            report = ImportReport.From(null, name, openError);
        }
        else
        {
            // The page gets up to five minutes. The busy dialog appears only if the call is still
            // running.
            var run = PageAsync(
                "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.importMarkups(text, options);",
                MarkupExchange.ImportArgs(data), TimeSpan.FromMinutes(5));
            if (!run.IsCompleted)
            {
                BusyDialog.Run(this, "Importing markups…", run);
            }
            report = ImportReport.FromAnswer(await run, name);
        }
        if (!IsDisposed)
        {
            ShowImportReport(report);
        }
    }

    private void ShowImportReport(ImportReport report)
    {
        // The icon is Information when at least one markup was added, and Warning otherwise.
        MessageBox.Show(this, report.Title + "\n\n" + report.Body, Edition.DisplayName,
            MessageBoxButtons.OK, report.Added > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Report a finished import, or show the upgrade screen where the edition
    /// has no Exchange.
    /// </summary>
    private void OnMarkupsImported(ImportReport report)
    {
        if (IsDisposed)
        {
            return;
        }
        // An edition without Exchange gets the upgrade screen instead of the report.
        if (!Allowed(Command.Exchange))
        {
            UpgradePrompt.Show(this);
            return;
        }
        ShowImportReport(report);
    }
}
