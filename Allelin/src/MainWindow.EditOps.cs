/*
 * Wires the window's markup edit commands, tool-style defaults, position fields, Excel and takeoff
 * exports, and exchange actions to a page that runs scripts. Menus and action enablement come from
 * the EditOps tables, checked against an EditContext snapshot and against the function names the
 * page reported in _editOpsFunctions. Commands run as page scripts through RunScriptAsync or
 * ScriptStringAsync, and each await is followed by a _closed check before the window is touched.
 * Position refreshes use the _positionAsked counter so that only the newest reply is applied. Both
 * exports follow the same steps: ask for options, pick a file, wait for the model to load, have
 * the page build the workbook, then write it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;
using Menu = Gio.Menu;

namespace Allelin;
internal sealed partial class MainWindow
{
    /// <summary>
    /// Inspector group with one entry row per position field and the scaled-size row;
    /// BuildPositionGroup creates it hidden and ShowPosition toggles it.
    /// </summary>
    private FormGroup _positionGroup;
    // Page features found when the page loads, and the tool-defaults row's buttons and notes.
    private bool _hasExportMarkups, _hasExportTakeoff, _hasExportToolSet, _hasExportXlsx, _hasImportMarkups;
    private Button _inspSetDefault, _inspResetDefault;
    /// <summary>
    /// Clears the tool-defaults status note when it fires; created on the first note and stopped
    /// when the window closes.
    /// </summary>
    private UiTimer _toolDefaultsNoteTimer;
    /// <summary>
    /// Created on the first edit-text note by OnEditText and reused for every later note.
    /// </summary>
    private UiTimer? _editTextNoteTimer;
    /// <summary>
    /// Generation counter for position replies: each refresh, and each hide, increments it, and a
    /// reply is applied only if no later increment happened while it was pending.
    /// </summary>
    private int _positionAsked;

    /// <summary>
    /// Yields one menu per EditOps section. Commands with no submenu name go straight into the
    /// menu. The first command naming a submenu builds that whole submenu at its place, and later
    /// commands with the same name are skipped. Inside a submenu, SeparatorBefore starts a new
    /// section only when the current one already has items, so a leading separator makes no empty
    /// section. Example: items A, B (separator), C give two sections, [A] and [B, C].
    /// </summary>
    static IEnumerable<Menu> EditMarkupsSections()
    {
        foreach (var section in EditOps.MarkupsSections)
        {
            var menu = Menu.New();
            var submenusMade = new HashSet<string>();
            foreach (var c in section)
            {
                var sub = c.Submenu;
                if (sub.Length == 0)
                {
                    menu.AppendItem(EditItem(c));
                    continue;
                }
                // HashSet.Add returns false for a name already built, so that submenu is not
                // appended twice.
                if (!submenusMade.Add(sub))
                    continue;
                var root = Menu.New();
                var current = Menu.New();
                foreach (var inner in EditOps.InSubmenu(section, sub))
                {
                    if (inner.SeparatorBefore && current.GetNItems() > 0)
                    {
                        root.AppendSection(null, current);
                        current = Menu.New();
                    }
                    current.AppendItem(EditItem(inner));
                }
                // The last section is appended whether or not a separator closed it.
                root.AppendSection(null, current);
                menu.AppendSubmenu(sub, root);
            }
            yield return menu;
        }
    }
    /// <summary>
    /// A single menu with the Selecting commands in table order.
    /// </summary>
    static Menu EditSelectSection()
    {
        var menu = Menu.New();
        foreach (var c in EditOps.Selecting)
            menu.AppendItem(EditItem(c));
        return menu;
    }
    /// <summary>
    /// Snapshot of the state the EditOps rules read, built fresh on each call. Selected ids the
    /// model can't find are dropped by OfType, so the object list can be shorter than the selection
    /// count passed beside it.
    /// </summary>
    EditContext EditContextNow() => EditContext.From(
        Edition.IsPro, _loaded, _selection.Length,
        _selection.Select(_model.Find).OfType<JsonObject>().ToList(),
        StyleClipboard.Has, _tool, _textStyle);
    /// <summary>
    /// An action is enabled only when its rule allows it and the page provides every function the
    /// command lists. Text-style commands also get their checked state pushed as a boolean, but
    /// only if the action is registered in _actions.
    /// </summary>
    void SyncEditOpsActions(Action<string, bool> enable)
    {
        var context = EditContextNow();
        foreach (var c in EditOps.All)
        {
            enable(EditActionName(c),
                EditOps.Enabled(c, context) && c.Functions.All(_editOpsFunctions.Contains));
            if (c.Needs == EditNeeds.TextStyle && _actions.TryGetValue(EditActionName(c), out var action))
                action.SetState(GLib.Variant.NewBoolean(EditOps.Checked(c, context)));
        }
    }
    /// <summary>
    /// Rechecks the same gate as SyncEditOpsActions at run time, because action state can lag
    /// behind the selection. A few ids are handled in C#, and every other command runs its own
    /// script.
    /// </summary>
    async Task RunEditCommandAsync(EditCommand command)
    {
        // Not loaded or not permitted returns silently; a command that is permitted but disabled
        // rings the bell instead.
        if (!_loaded || !Allowed(Command.EditOps))
            return;
        if (!EditOps.Enabled(command, EditContextNow()) ||
            !command.Functions.All(_editOpsFunctions.Contains))
        {
            Window.ErrorBell();
            return;
        }
        switch (command.Id)
        {
            case "copy-style":
                await CopyStyleAsync();
                break;
            case "paste-style":
                // With an empty style clipboard, paste-style does nothing.
                if (StyleClipboard.Copied is { } copied)
                    await RunScriptAsync(EditOps.PasteStyleScript(copied));
                break;
            case "set-tool-default":
                await SetToolDefaultAsync();
                break;
            case "reset-tool-default":
                // The tool to reset is taken from a context built at this moment, not from the one
                // checked above.
                await ResetToolDefaultAsync(EditContextNow().ResetTool);
                break;
            case "move-to-layer":
                await MoveToLayerAsync();
                break;
            default:
                await RunScriptAsync(command.Script);
                break;
        }
    }
    /// <summary>
    /// Reads the selection's style JSON from the page. StyleClipboard.Set returning false rings the
    /// bell. SyncActionStates runs in both cases, so paste-style enablement follows the clipboard.
    /// </summary>
    async Task CopyStyleAsync()
    {
        var json = await ScriptStringAsync(EditOps.CopyStyleExpression);
        // The window may close while the page script is pending.
        if (_closed)
            return;
        if (!StyleClipboard.Set(json))
            Window.ErrorBell();
        SyncActionStates();
    }
    /// <summary>
    /// Also reached from the inspector button, which skips RunEditCommandAsync, hence its own
    /// Allowed check. Parse yields a tool name and a stored style, or nothing, which rings the
    /// bell. ForStorage combines the new style with the tool's current setting before saving, then
    /// the strip, inspector and note are refreshed.
    /// </summary>
    async Task SetToolDefaultAsync()
    {
        if (!Allowed(Command.EditOps))
            return;
        var parsed = ToolStyleDefault.Parse(await ScriptStringAsync(ToolStyleDefault.FromExpression(null)));
        if (_closed)
            return;
        if (parsed is not var (name, stored))
        {
            Window.ErrorBell();
            return;
        }
        TipsState.MarkSeen("setDefault");
        AppSettings.SetToolStyle(name, ToolStyleDefault.ForStorage(AppSettings.ToolStyle(name), stored));
        UpdateStyleStrip();
        UpdateInspector();
        ShowToolDefaultsNote(ToolStyleDefault.UpdatedNote(name));
    }
    /// <summary>
    /// An empty tool name rings the bell. The reset value comes from the current standard's entry
    /// for the tool and is saved to settings first. The page is told only when it offers
    /// resetToolStyle, so without that function only the setting changes.
    /// </summary>
    async Task ResetToolDefaultAsync(string tool)
    {
        if (tool.Length == 0 || !Allowed(Command.EditOps))
        {
            Window.ErrorBell();
            return;
        }
        var stored = ToolStyleDefault.ResetStorage(StandardRules.ToolEntry(Standards.Current, tool));
        AppSettings.SetToolStyle(tool, stored);
        if (_editOpsFunctions.Contains("resetToolStyle"))
            await ScriptStringAsync(ToolStyleDefault.ResetExpression(tool, stored));
        if (_closed)
            return;
        UpdateStyleStrip();
        UpdateInspector();
        ShowToolDefaultsNote(ToolStyleDefault.ResetNote(tool));
    }
    /// <summary>
    /// Appends the set and reset items for whichever of the two ids EditOps defines; a missing id
    /// is skipped.
    /// </summary>
    static void AddToolDefaultItems(Menu section)
    {
        foreach (var id in new[] { "set-tool-default", "reset-tool-default" })
        {
            var command = EditOps.Find(id);
            if (command is not null)
                section.AppendItem(EditItem(command));
        }
    }
    /// <summary>
    /// Adds both buttons as suffixes of the existing _inspToolDefaults row and returns that row.
    /// The click handlers drop the returned tasks. Reset reads _inspDefaultsTool at click time, so
    /// it acts on whatever tool ShowToolDefaultsRow last set.
    /// </summary>
    FormAction BuildToolDefaultsRow()
    {
        _inspSetDefault = Button.NewWithLabel("Set as Default");
        _inspSetDefault.SetTooltipText(
            "The next markup you draw with this tool looks like this one (its colours, line, text and ends; not its text, place or author)");
        _inspSetDefault.OnClicked += (_, _) => SetToolDefaultAsync();
        _inspResetDefault = Button.NewWithLabel("Reset Defaults");
        _inspResetDefault.SetTooltipText("Put this tool's look back to how it starts (a firm standard's style stays)");
        _inspResetDefault.OnClicked += (_, _) => ResetToolDefaultAsync(_inspDefaultsTool);
        foreach (var b in new[] { _inspSetDefault, _inspResetDefault })
        {
            b.SetValign(Align.Center);
            _inspToolDefaults.AddSuffix(b);
        }
        return _inspToolDefaults;
    }
    /// <summary>
    /// With a selection, the tool comes from the selected markups. Otherwise it is the active tool
    /// if that is non-empty, not "place", and creates markups. Example: no selection and tool
    /// "place" gives null, so the row hides and _inspDefaultsTool becomes "". Set appears only with
    /// a selection and is clickable only if the page offers toolStyleFrom.
    /// </summary>
    void ShowToolDefaultsRow(IReadOnlyList<JsonObject> selected, string tool)
    {
        var row = selected.Count > 0
            ? ToolStyleDefault.ToolOf(selected)
            : tool is { Length: > 0 } && tool != "place" && Tools.CreatesMarkups(tool) ? tool : null;
        _inspDefaultsTool = row ?? "";
        _inspToolDefaults.SetVisible(row != null && EditionRules.InspectorEditable(Edition.IsPro));
        _inspSetDefault.SetVisible(selected.Count > 0);
        _inspSetDefault.SetSensitive(_editOpsFunctions.Contains("toolStyleFrom"));
    }
    /// <summary>
    /// Each call replaces the note text and calls Start on one shared timer. The Closed hook is
    /// added only once, together with the timer. When the timer fires, the note is cleared and the
    /// status bar is redrawn unless the window has closed.
    /// </summary>
    void ShowToolDefaultsNote(string text)
    {
        _toolDefaultsNote = text;
        if (_toolDefaultsNoteTimer == null)
        {
            _toolDefaultsNoteTimer = new UiTimer(ToolStyleDefault.NoteTime, () =>
            {
                _toolDefaultsNote = "";
                if (!_closed)
                    UpdateStatusBar();
            });
            Closed += () => _toolDefaultsNoteTimer.Stop();
        }
        _toolDefaultsNoteTimer.Start();
        UpdateStatusBar();
    }
    /// <summary>
    /// Lists the page's layer names and prefills the entry from the layers of the selected markups.
    /// The dialog settles a TaskCompletionSource: closing or Cancel gives null, and Move gives the
    /// trimmed text. TrySetResult keeps the first value, so the null from OnClosed after Move's
    /// ForceClose is ignored. An empty string means no layer, which is different from null
    /// (cancelled).
    /// </summary>
    async Task MoveToLayerAsync()
    {
        var names = LayerChoice.Names(await ScriptStringAsync(EditOps.LayersExpression));
        if (_closed)
            return;
        var initial = LayerChoice.Initial(LayerChoice.LayersOf(_selection.Select(_model.Find).OfType<JsonObject>()));
        var form = FormStyle.Sheet;
        var dialog = Adw.Dialog.New();
        var reply = new TaskCompletionSource<string>();
        dialog.OnClosed += (_, _) => reply.TrySetResult(null);
        var entry = Entry.New();
        entry.SetText(initial);
        entry.SetPlaceholderText("No layer");
        entry.SetActivatesDefault(true);
        A11y.Label(entry, "Layer", null);
        FormGrid.FixWidth(entry, form.Wide);
        var content = new List<Widget>
        {
            FormGrid.Head("Move to Layer",
                "The selected markups go on this layer; a new name makes a new layer. " +
                "Leave it empty for no layer. View ▸ Layers ▸ Layers Panel lists, shows and hides the layers.",
                48),
            entry
        };
        // The picker appears only when layers exist, and clicking a name copies it into the entry.
        if (names.Count > 0)
        {
            var list = Box.New(Orientation.Vertical, 0);
            foreach (var layer in names)
            {
                var row = Button.NewWithLabel(layer);
                row.AddCssClass("flat");
                row.SetHalign(Align.Fill);
                if (row.GetChild() is Label child)
                    child.SetXalign(0);
                row.OnClicked += (_, _) => entry.SetText(layer);
                list.Append(row);
            }
            var scroll = ScrolledWindow.New();
            scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
            // Shows up to five rows before scrolling: eight names give a height of 5 ×
            // ButtonHeight.
            scroll.SetSizeRequest(form.Wide, Math.Min(names.Count, 5) * form.ButtonHeight);
            scroll.SetHalign(Align.Start);
            scroll.SetChild(list);
            content.Add(scroll);
        }
        var apply = Button.NewWithLabel("Move");
        apply.AddCssClass("suggested-action");
        var cancel = Button.NewWithLabel("Cancel");
        cancel.OnClicked += (_, _) =>
        {
            reply.TrySetResult(null);
            dialog.ForceClose();
        };
        apply.OnClicked += (_, _) =>
        {
            reply.TrySetResult(entry.GetText().Trim());
            dialog.ForceClose();
        };
        content.Add(FormGrid.ButtonRow(form, [], [cancel, apply]));
        dialog.SetTitle("Move to Layer");
        dialog.AddCssClass(form.CssClass);
        dialog.SetChild(FormGrid.SheetContent(content.ToArray()));
        dialog.SetFollowsContentSize(true);
        dialog.SetDefaultWidget(apply);
        A11y.Present(dialog, Window);
        entry.GrabFocus();
        // Resumes only after the dialog has settled the reply.
        var name = await reply.Task;
        if (name is null || _closed)
            return;
        await RunScriptAsync(EditOps.MoveToLayerScript(name));
    }
    /// <summary>
    /// Builds one entry row per field, keyed by the field's first item in _positionRows, and
    /// applying a row commits that key. The scaled row goes last, is hidden until a scaled label
    /// exists, and the whole group starts hidden.
    /// </summary>
    void BuildPositionGroup()
    {
        var rows = new List<FormRowBase>();
        foreach (var field in PositionFields.Fields)
        {
            var key = field.Item1;
            var row = EntryRow(field.Item2);
            row.SetTooltipText(PositionFields.Tooltip(field));
            row.OnApply += (_, _) => CommitPositionAsync(key);
            _positionRows[key] = row;
            rows.Add(row);
        }
        _positionScaled.SetSubtitleLines(2);
        _positionScaled.SetVisible(false);
        rows.Add(_positionScaled);
        _positionGroup = Group("Position", [.. rows]);
        _positionGroup.SetVisible(false);
    }
    /// <summary>
    /// Hiding increments _positionAsked, so a refresh still pending is discarded when it returns.
    /// </summary>
    void ShowPosition(bool shown)
    {
        _positionGroup.SetVisible(shown);
        if (shown)
            RefreshPositionAsync();
        else
            _positionAsked++;
    }
    bool PositionRowHasFocus(FormEntry row) => row.Holds(Window.GetFocus());
    /// <summary>
    /// Takes a token first, so even a call that then returns early makes older pending replies
    /// stale. A reply is used only if it is still current, the window is open, and it parsed. A
    /// focused row is skipped unless includeFocused is set, so text being typed isn't overwritten.
    /// _inspLoading stays true while the texts are written and gets its earlier value back in
    /// finally.
    /// </summary>
    async Task RefreshPositionAsync(bool includeFocused = false)
    {
        var token = ++_positionAsked;
        var ids = _selection.ToList();
        var editable = EditionRules.InspectorEditable(Edition.IsPro) && Allowed(Command.EditOps);
        if (ids.Count == 0 || !_editOpsFunctions.Contains("selectionGeometry"))
            return;
        var recorded = PositionFields.Parse(await ScriptStringAsync(PositionFields.Expression(ids)));
        if (token != _positionAsked || _closed || recorded is null)
            return;
        // CommitPositionAsync acts on the ids from the last accepted reply, not on the live
        // selection.
        _positionIds = ids;
        var texts = PositionFields.Texts(recorded);
        var loading = _inspLoading;
        _inspLoading = true;
        try
        {
            foreach (var (key, row) in _positionRows)
            {
                row.SetSensitive(PositionFields.Editable(editable, recorded));
                if (!includeFocused && PositionRowHasFocus(row))
                    continue;
                row.SetText(texts[key]);
                _positionShown[key] = texts[key];
            }
            var scaled = PositionFields.ScaledLabel(recorded);
            _positionScaled.SetVisible(scaled != null);
            _positionScaled.SetSubtitle(GLib.Markup.EscapeText(scaled ?? ""));
        }
        finally
        {
            _inspLoading = loading;
        }
    }
    /// <summary>
    /// PositionFields.Plan compares the typed text with the text last shown. Restore falls through
    /// to the SetText after the switch, Nothing leaves the row as it is, and Reject rings the bell
    /// and restores the shown text. Any other plan records the typed text, sends it, treats a
    /// non-empty reply as failure, and then refreshes including the focused row so it shows the
    /// page's resulting value.
    /// </summary>
    async Task CommitPositionAsync(string key)
    {
        if (!_positionRows.TryGetValue(key, out var row) || _positionIds.Count == 0 || !Allowed(Command.EditOps))
            return;
        var typed = row.GetText().Trim();
        var shown = _positionShown.GetValueOrDefault(key);
        switch (PositionFields.Plan(typed, shown))
        {
            case PositionAction.Restore:
                break;
            case PositionAction.Nothing:
                return;
            case PositionAction.Reject:
                Window.ErrorBell();
                row.SetText(shown ?? "");
                return;
            default:
                _positionShown[key] = typed;
                var failed = await ScriptStringAsync(PositionFields.SetExpression(key, typed, _positionIds));
                if (_closed)
                    return;
                if (failed.Length > 0)
                    Window.ErrorBell();
                await RefreshPositionAsync(includeFocused: true);
                return;
        }
        row.SetText(shown ?? "");
    }
    /// <summary>
    /// Messages that yield no note are ignored. The timer is made once through ??= and checks
    /// _closed itself when it fires.
    /// </summary>
    void OnEditText(JsonElement m)
    {
        if (EditTextNote.Note(m) is not { } note)
            return;
        _editTextNote = note;
        _editTextNoteTimer ??= new UiTimer(EditTextNote.Time, () =>
        {
            _editTextNote = "";
            if (!_closed)
                UpdateStatusBar();
        });
        _editTextNoteTimer.Start();
        UpdateStatusBar();
    }
    /// <summary>
    /// Records which export functions the page reported, and both exports check these flags before
    /// running.
    /// </summary>
    void DetectExcelFeatures(HashSet<string> names)
    {
        _hasExportXlsx = names.Contains("exportXlsx");
        _hasExportTakeoff = names.Contains("exportTakeoff");
    }
    /// <summary>
    /// Only the single-file exports are wrapped in Gated; the set versions go through
    /// CanRunSetOpAsync instead.
    /// </summary>
    void BuildExcelActions()
    {
        DocAction("export-excel", Gated(Command.ExportList, () => ExportExcelAsync()));
        DocAction("set-export-excel", () => ExportSetExcelAsync());
        DocAction("export-takeoff", Gated(Command.ExportList, () => ExportTakeoffAsync()));
        DocAction("set-export-takeoff", () => ExportSetTakeoffAsync());
    }
    /// <summary>
    /// The set versions also need a set folder with files and no set operation busy or in progress.
    /// </summary>
    void SyncExcelActions(Action<string, bool> enable)
    {
        var allowed = EditionRules.Allowed(Command.ExportList, Edition.IsPro) && _hasExportXlsx;
        enable("export-excel", allowed && _loaded);
        enable("set-export-excel",
            allowed && _loaded && _setFolder != null && _setFiles.Count > 0 && !_setBusy && _setProgress == null);
        var tallyAllowed = EditionRules.Allowed(Command.ExportList, Edition.IsPro) && _hasExportTakeoff;
        enable("export-takeoff", tallyAllowed && _loaded);
        enable("set-export-takeoff",
            tallyAllowed && _loaded && _setFolder != null && _setFiles.Count > 0 && !_setBusy && _setProgress == null);
    }
    /// <summary>
    /// Opens the markups list if it is closed and switches it to set scope, then exports only if
    /// the scope actually became Set.
    /// </summary>
    async Task ExportSetExcelAsync()
    {
        if (!await CanRunSetOpAsync())
            return;
        if (!_listOn)
            ToggleMarkupsList();
        await SetListScopeAsync(ListScope.Set);
        if (_listScope == ListScope.Set)
            await ExportExcelAsync();
    }
    /// <summary>
    /// Uses the set view only when the list is in set scope and a folder is open. The
    /// sheet-per-group choice is saved only while the list is grouped, so an ungrouped export keeps
    /// the earlier choice. Waiting for the model happens after the save dialog and is followed by a
    /// _closed check.
    /// </summary>
    async Task ExportExcelAsync()
    {
        if (!_loaded || !_hasExportXlsx || !EditionRules.Allowed(Command.ExportList, Edition.IsPro))
            return;
        var setView = _listScope == ListScope.Set && _setFolder != null;
        var takeoffOptions = ExcelText.TakeoffChoices(setView, asWorkbook: true);
        var defaultTakeoff = ExcelText.TakeoffIndex(AppSettings.XlsxTakeoffBy, setView, asWorkbook: true);
        var options = await AskExcelOptionsAsync(takeoffOptions, defaultTakeoff);
        if (options is not var (sheets, takeoffChoice))
            return;
        if (_list.Grouped)
            AppSettings.XlsxSheetPerGroup = sheets;
        var takeoffBy = takeoffOptions[takeoffChoice].Item1;
        AppSettings.XlsxTakeoffBy = takeoffBy;
        var target = await Dialogs.SaveFileAsync(Window, "Export Markups to Excel",
            _path != null ? Path.GetDirectoryName(_path) : null,
            setView ? ExcelExport.SetFileName(_setFolder!) : ExcelExport.FileName(_path),
            [Dialogs.Filter("Excel workbooks", "*.xlsx", "*.xlsx".ToUpperInvariant())]);
        if (target is null)
            return;
        if (_model.Loading != null)
        {
            await WhenModelLoadedAsync();
            if (_closed)
                return;
        }
        var title = ExcelExport.Title(_path, setView ? _setFolder : null);
        var set = setView ? new ExcelSet(_setFiles.Select(f => (f.Path, Path.GetFileName(f.Path))).ToList(), OpenKey ?? "") : null;
        var request = ExcelExport.Request(_list.CsvRows, _list.CsvGroups, _list.Sort, _listColumns, sheets, title, set, takeoffBy);
        // The page script awaits ensureLabels only when the page defines it, then builds the
        // workbook.
        var result = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportXlsx(o)",
            new JsonObject { ["o"] = request }, ExcelExport.Timeout);
        if (_closed)
            return;
        var kind = result.Error;
        // kind starts as the page error and is overwritten by Parse or Write through their out
        // parameters, so the message shown names the step that failed.
        var workbook = result.Ok ? ExcelExport.Parse(result.Value, out kind) : null;
        if (workbook is null || !ExcelExport.Write(target, workbook, out kind))
        {
            ReportFailureMessage("export", kind);
            await Dialogs.InfoAsync(Window, "Couldn't export to Excel", kind);
            return;
        }
        Telemetry.Capture("export_completed", new Dictionary<string, object?>
        {
            ["export_kind"] = "xlsx",
            ["file_count"] = 1
        });
        // Shown after a successful write only when the workbook reports missing items that give a
        // non-empty note.
        var note = ExcelExport.MissingNote(workbook.Missing);
        if (note is { Length: > 0 })
            await Dialogs.InfoAsync(Window, "Export Markups to Excel", note);
    }
    // Whether to put each group on its own worksheet (only when the list is grouped) and which column
    // grouping the takeoff uses.
    async Task<(bool sheets, int takeoffChoice)?> AskExcelOptionsAsync(
        IReadOnlyList<(string By, string Label)> choices, int selected)
    {
        var sheet = CheckButton.NewWithLabel("One worksheet per group");
        // Shows the saved choice only while the list is grouped, and the box is disabled
        // otherwise.
        sheet.SetActive(_list.Grouped && AppSettings.XlsxSheetPerGroup);
        sheet.SetSensitive(_list.Grouped);
        sheet.SetTooltipText(ExcelText.SheetPerGroupTip(_list.Sort));
        var view = TakeoffRow("Takeoff sheet by:", choices, selected);
        var box = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        sheet.SetHalign(Align.Start);
        box.Append(sheet);
        box.Append(view.Row);
        var body = _list.Grouped
            ? "The list is grouped. Put each group on a worksheet of its own, after an All Markups sheet, each with its totals?"
            : "Add a Takeoff sheet after the Markups sheet (the measurements summed per subject)?";
        var choice = await AskSheetAsync("Export Markups to Excel", body, box,
            [], [("cancel", "Cancel"), ("ok", "Continue…")], "ok");
        if (choice != "ok")
            return null;
        // GetSelected is clamped to the last choice, so with four choices and an out-of-range
        // value the index becomes 3.
        return (_list.Grouped && sheet.GetActive(), (int)Math.Min(view.DropDown.GetSelected(), (uint)(choices.Count - 1)));
    }
    // The takeoff's group-by picker, with its label.
    static (Box Row, DropDown DropDown) TakeoffRow(string label, IReadOnlyList<(string By, string Label)> choices, int selected)
    {
        var dropDown = A11y.Named(DropDown.NewFromStrings([.. choices.Select(c => c.Label)]), "Takeoff layout");
        // A negative default index selects the first choice.
        dropDown.SetSelected((uint)Math.Max(0, selected));
        dropDown.SetTooltipText(
            "Group the takeoff's columns by the markups' space, layer, sheet or status");
        var row = FormGrid.Line(FormStyle.Sheet.SubGap, Label.New(label), dropDown);
        row.SetHalign(Align.Start);
        return (row, dropDown);
    }
    /// <summary>
    /// Same steps as ExportSetExcelAsync, ending in the takeoff export.
    /// </summary>
    async Task ExportSetTakeoffAsync()
    {
        if (!await CanRunSetOpAsync())
            return;
        if (!_listOn)
            ToggleMarkupsList();
        await SetListScopeAsync(ListScope.Set);
        if (_listScope == ListScope.Set)
            await ExportTakeoffAsync();
    }
    /// <summary>
    /// Same steps as ExportExcelAsync, but with a single picker. The group-by is saved before the
    /// file dialog, so it is remembered even if the save is cancelled. The target may be .xlsx or
    /// .csv, and IsCsv(target) picks the format of the bytes.
    /// </summary>
    async Task ExportTakeoffAsync()
    {
        if (!_loaded || !_hasExportTakeoff || !EditionRules.Allowed(Command.ExportList, Edition.IsPro))
            return;
        var setView = _listScope == ListScope.Set && _setFolder != null;
        var choices = ExcelText.TakeoffChoices(setView, asWorkbook: false);
        var defaultChoice = ExcelText.TakeoffIndex(AppSettings.TakeoffBy, setView, asWorkbook: false);
        var view = TakeoffRow("Group columns by:", choices, defaultChoice);
        var choice = await AskSheetAsync("Export Takeoff Summary",
            "The listed measurements, a row per subject with its units and totals, a column per:", view.Row,
            [], [("cancel", "Cancel"), ("ok", "Continue…")], "ok");
        if (choice != "ok")
            return;
        // Clamped as in AskExcelOptionsAsync.
        var groupBy = choices[(int)Math.Min(view.DropDown.GetSelected(), (uint)(choices.Count - 1))].Item1;
        AppSettings.TakeoffBy = groupBy;
        var target = await Dialogs.SaveFileAsync(Window, "Export Takeoff Summary",
            _path != null ? Path.GetDirectoryName(_path) : null,
            ExcelExport.TakeoffFileName(_path, setView ? _setFolder : null),
            [Dialogs.Filter("Excel workbooks", "*.xlsx", "*.xlsx".ToUpperInvariant()), Dialogs.Filter("CSV files", "*.csv", "*.csv".ToUpperInvariant())]);
        if (target is null)
            return;
        if (_model.Loading != null)
        {
            await WhenModelLoadedAsync();
            if (_closed)
                return;
        }
        var title = ExcelExport.Title(_path, setView ? _setFolder : null);
        var set = setView ? new ExcelSet(_setFiles.Select(f => (f.Path, Path.GetFileName(f.Path))).ToList(), OpenKey ?? "") : null;
        var request = ExcelExport.TakeoffRequest(_list.CsvRows, _list.Sort, _listColumns, title, groupBy, set);
        var result = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportTakeoff(o)",
            new JsonObject { ["o"] = request }, ExcelExport.Timeout);
        if (_closed)
            return;
        var kind = result.Error;
        var bytes = result.Ok ? ExcelExport.TakeoffBytes(result.Value, ExcelExport.IsCsv(target), out kind) : null;
        if (bytes is null || !ExcelExport.WriteBytes(target, bytes, out kind))
        {
            ReportFailureMessage("export", kind);
            await Dialogs.InfoAsync(Window, "Couldn't export the takeoff", kind);
            return;
        }
        Telemetry.Capture("export_completed", new Dictionary<string, object?>
        {
            ["export_kind"] = "takeoff",
            ["file_count"] = 1
        });
    }
    /// <summary>
    /// Records the page's exchange functions, which SyncExchangeActions checks.
    /// </summary>
    void DetectExchangeFeatures(HashSet<string> names)
    {
        _hasExportMarkups = names.Contains("exportMarkups");
        _hasImportMarkups = names.Contains("importMarkups");
        _hasExportToolSet = names.Contains("exportToolSet");
    }
    /// <summary>
    /// Import and export are gated by Exchange and the tool chest by ToolChest, and then the drop
    /// target is set up.
    /// </summary>
    void BuildExchangeActions()
    {
        DocAction("export-markups", Gated(Command.Exchange, () => ExportMarkupsAsync()));
        DocAction("import-markups", Gated(Command.Exchange, () => ImportMarkupsAsync()));
        DocAction("manage-tool-chest", Gated(Command.ToolChest, ManageToolChest));
        InitExchangeDrop();
    }
    /// <summary>
    /// Export also needs at least one markup that MarkupExchange counts.
    /// </summary>
    void SyncExchangeActions(Action<string, bool> enable)
    {
        var canExchange = Allowed(Command.Exchange);
        enable("export-markups",
            _loaded && canExchange && _hasExportMarkups && MarkupExchange.Countable(_model.Markups) > 0);
        enable("import-markups", _loaded && canExchange && _hasImportMarkups);
        enable("manage-tool-chest", CanManageToolChest);
    }
    bool CanManageToolChest => _loaded && Allowed(Command.ToolChest);
}
