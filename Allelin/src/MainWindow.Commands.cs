/*
 * Builds the inspector's slope controls and registers every window action with its keyboard
 * shortcuts. For slopes, ShowSlopeRow shows one of two rows: a single slope entry, or a
 * per-segment table that FillSlopeTable fills. Edits from either row are checked with
 * MeasureSlope.Valid and then written through PatchSelection. Action, DocAction, Toggle and
 * StringAction each wrap their callback so it first records a crash-trail entry and counts
 * telemetry. Register then stores the action, adds it to the action group and queues its
 * accelerators in _shortcuts. BuildActions creates every action and calls InstallShortcuts last,
 * after all accelerators have been queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>A markup's slope, or its rows: the slope line and the segments table are alternatives.</summary>
    private FormRowBase BuildSlopeRow()
    {
        _inspSlope.SetPlaceholderText("1:12, 8 %, 4.5° or a rise");
        _inspSlope.SetTooltipText("A slope (1:12, 8 %, 4.5°) or a rise (3'-6\"): the measurement shows its true 3D length too, and the list and totals use it");
        _inspSlope.SetVisible(false);
        // Skipped while the inspector is loading values or when the edition can't edit, so filling
        // the entry in code never writes back. The text "mixed" is ignored, and invalid text beeps
        // and leaves the markup unchanged.
        _inspSlope.OnApply += (_, _) =>
        {
            if (_inspLoading || !EditionRules.InspectorEditable(Edition.IsPro)) return;
            string s = _inspSlope.GetText().Trim();
            if (s == "mixed") return;
            if (!MeasureSlope.Valid(s)) { Gdk.Display.GetDefault()?.Beep(); return; }
            // A blank entry stores null rather than an empty string. Rise and the per-segment list
            // are also set to null, so a single slope replaces either of them.
            PatchSelection(new JsonObject
            {
                ["slope"] = s.Length > 0 ? s : null,
                ["rise"] = null,
                ["slopes"] = null,
            });
        };
        _slopeGrid.SetRowSpacing(4);
        _slopeGrid.SetColumnSpacing(6);
        // The segment grid sits as a suffix of the segments row, which stays hidden until
        // ShowSlopeRow picks the table.
        _inspSlopeSegments.AddSuffix(_slopeGrid);
        _inspSlopeSegments.SetVisible(false);
        _slopeAllEntry.SetPlaceholderText("1:12, 8 %, 4.5° or a rise");
        _slopeAllEntry.SetTooltipText("Give every segment the slope or rise typed here (blank makes the whole run flat)");
        _slopeAllEntry.SetWidthChars(8);
        Allelin.A11y.Label(_slopeAllEntry, "Apply to all", null);
        // Enter in the apply-all field and the button both commit with index -1, which
        // CommitSlopeSegments treats as every segment.
        _slopeAllEntry.OnActivate += (_, _) => CommitSlopeSegments(-1, _slopeAllEntry.GetText());
        _slopeAllButton.OnClicked += (_, _) => CommitSlopeSegments(-1, _slopeAllEntry.GetText());
        _slopeTotal.SetXalign(0);
        _slopeTotal.AddCssClass("rs-dim");
        // Only the single-slope row is returned; the segments row is set up here but not returned.
        return _inspSlope;
    }

    /// <summary>
    /// Keeps the markup in _slopeMarkup for later commits. Grid layout for three segments: rows 0–2
    /// hold the segments (plan, entry, 3D length); row 3 holds the apply-all field and button in
    /// columns 1–2; row 4 holds the total across all three columns.
    /// </summary>
    private void FillSlopeTable(JsonObject markup, bool editable)
    {
        _slopeMarkup = markup;
        var segs = MeasureSlope.Segments(markup);
        // Widgets are rebuilt only when the segment count changes. Otherwise the existing cells
        // are reused, and their handlers read _slopeMarkup when they fire, so they see the newest
        // markup.
        if (_slopeCells.Count != segs.Count)
        {
            while (_slopeGrid.GetFirstChild() is { } child) _slopeGrid.Remove(child);
            _slopeCells.Clear();
            for (int i = 0; i < segs.Count; i++)
            {
                // The for-loop variable is shared across iterations, so each cell's handlers
                // capture this copy to keep their own index.
                int idx = i;
                var plan = global::Gtk.Label.New(""); plan.SetXalign(0);
                var cell = global::Gtk.Entry.New();
                cell.SetWidthChars(8); cell.SetPlaceholderText("flat");
                cell.SetTooltipText("This segment's slope (1:12, 8 %, 4.5°) or rise (3'-6\"); blank is flat");
                Allelin.A11y.Label(cell, "Segment " + (i + 1) + " slope", null);
                var length3D = global::Gtk.Label.New(""); length3D.SetXalign(0);
                length3D.AddCssClass("rs-dim");
                cell.OnActivate += (_, _) => CommitSlopeSegments(idx, cell.GetText());
                var focus = global::Gtk.EventControllerFocus.New();
                focus.OnLeave += (_, _) =>
                {
                    // The markup may have been cleared, or may now have fewer segments than when
                    // this cell was made; either way nothing is committed.
                    if (_slopeMarkup is null || idx >= MeasureSlope.Segments(_slopeMarkup).Count) return;
                    // Commits only when the text differs from the stored slope, so tabbing through
                    // unchanged cells makes no patch.
                    if (cell.GetText().Trim() != MeasureSlope.Segments(_slopeMarkup)[idx].Slope)
                        CommitSlopeSegments(idx, cell.GetText());
                };
                cell.AddController(focus);
                // Baseline alignment keeps the label, entry and 3D text on one text line within
                // each row.
                foreach (var w in new global::Gtk.Widget[] { plan, cell, length3D }) w.SetValign(global::Gtk.Align.BaselineFill);
                _slopeGrid.Attach(plan, 0, i, 1, 1);
                _slopeGrid.Attach(cell, 1, i, 1, 1);
                _slopeGrid.Attach(length3D, 2, i, 1, 1);
                _slopeCells.Add((plan, cell, length3D));
            }
            _slopeGrid.Attach(_slopeAllEntry, 1, segs.Count, 1, 1);
            _slopeGrid.Attach(_slopeAllButton, 2, segs.Count, 1, 1);
            _slopeGrid.Attach(_slopeTotal, 0, segs.Count + 1, 3, 1);
        }
        for (int i = 0; i < segs.Count; i++)
        {
            var (plan, cell, length3D) = _slopeCells[i];
            // Segments are shown 1-based, e.g. index 1 reads "2.  " followed by its plan length.
            plan.SetLabel(i + 1 + ".  " + segs[i].Plan);
            // A cell the user is typing in keeps its text instead of being overwritten by the
            // refresh.
            if (!cell.HasFocus) cell.SetText(segs[i].Slope);
            // Flat segments (empty slope) show no 3D length.
            length3D.SetLabel(segs[i].Slope.Length > 0 ? "3D " + segs[i].Length3D : "");
            cell.SetEditable(editable);
        }
        _slopeAllEntry.SetEditable(editable);
        _slopeAllButton.SetSensitive(editable);
        _slopeTotal.SetLabel(MeasureSlope.TotalLine(markup));
    }

    /// <summary>-1 sets every segment from the wide field; a cell does its own.</summary>
    private void CommitSlopeSegments(int index, string text)
    {
        // Same guards as the single entry. Exactly one markup must be selected, so table edits do
        // nothing with several selected.
        if (_inspLoading || !EditionRules.InspectorEditable(Edition.IsPro)) return;
        if (_slopeMarkup is null || _selection.Length != 1) return;
        if (!MeasureSlope.Valid(text)) { Gdk.Display.GetDefault()?.Beep(); return; }
        // Example with texts ["1:12", "", "8 %"]: index 1 with "4.5°" gives ["1:12", "4.5°", "8
        // %"], while index -1 with "" gives ["", "", ""], a flat run.
        var texts = MeasureSlope.SegmentTexts(_slopeMarkup);
        if (index < 0) texts = Enumerable.Repeat(text.Trim(), texts.Count).ToList();
        else if (index < texts.Count) texts[index] = text.Trim();
        else return;
        PatchSelection(MeasureSlope.SegmentsPatch(texts));
    }

    /// <summary>
    /// Returns whether either slope row is shown. An empty selection, or any markup whose type
    /// doesn't take a slope, hides both rows.
    /// </summary>
    private bool ShowSlopeRow(IReadOnlyList<JsonObject> selected)
    {
        bool any = selected.Count > 0 && selected.All(m => MeasureSlope.Applies(Markup.Type(m)));
        bool table = any && MeasureSlope.UsesTable(selected);
        _inspSlopeSegments.SetVisible(table);
        if (table)
            FillSlopeTable(selected[0],
                EditionRules.InspectorEditable(Edition.IsPro) && !Markup.Locked(selected[0]));
        _inspSlope.SetVisible(any && !table);
        if (table) return true;
        if (!any) return false;
        // When all selected markups share one slope text it is shown; otherwise the entry is
        // blank.
        var distinct = selected.Select(MeasureSlope.Text).Distinct().ToList();
        _inspSlope.SetText(distinct.Count == 1 ? distinct[0] : "");
        // Editable only when no selected markup is locked.
        _inspSlope.SetEditable(EditionRules.InspectorEditable(Edition.IsPro) && !selected.Any(Markup.Locked));
        return true;
    }

    private void OnTypedLength(TypedLengthMessage m) { if (m.ShouldBeep) Gdk.Display.GetDefault()?.Beep(); }

    // ---- commands ----

    /// <summary>Whether the current edition allows the command.</summary>
    private static bool Allowed(Command command) => EditionRules.Allowed(command, Edition.IsPro);

    /// <summary>An action that runs anywhere, menu or keyboard.</summary>
    private global::Gio.SimpleAction Action(string name, System.Action run, params string[] accels)
        => Add(name, run, document: false, accels);

    /// <summary>An action about the open document.</summary>
    private global::Gio.SimpleAction DocAction(string name, System.Action run, params string[] accels)
        => Add(name, run, document: true, accels);

    /// <summary>
    /// Shared by Action and DocAction, which differ only in the document flag. Each activation
    /// records a crash-trail entry, counts telemetry, then runs the callback.
    /// </summary>
    private global::Gio.SimpleAction Add(string name, System.Action run, bool document, string[] accels)
    {
        var action = global::Gio.SimpleAction.New(name, null);
        action.OnActivate += (_, _) =>
        {
            CrashLog.Trail.Record("menu", name);
            CountAction(name);
            run();
        };
        Register(action, document, accels);
        return action;
    }

    /// <summary>A two-state item, drawing its check straight off the action's own state.</summary>
    private void Toggle(string name, System.Action run, params string[] accels)
    {
        // The boolean state starts false. This handler only runs the callback and does not change
        // the state itself.
        var action = global::Gio.SimpleAction.NewStateful(name, null, GLib.Variant.NewBoolean(false));
        action.OnActivate += (_, _) =>
        {
            CrashLog.Trail.Record("menu", name);
            CountAction(name);
            run();
        };
        Register(action, document: false, accels);
    }

    /// <summary>An action that takes an argument: the sheet scales, the zoom levels, the settings pages.</summary>
    private void StringAction(string name, Action<string> run)
    {
        // Takes a string parameter ("s"). A missing parameter means the callback is not run, and
        // no accelerators are registered.
        var action = global::Gio.SimpleAction.New(name, GLib.VariantType.New("s"));
        action.OnActivate += (sender, e) =>
        {
            CrashLog.Trail.Record("menu", name);
            CountAction(name);
            string? s = e.Parameter?.GetString(out var _);
            if (s is not null) run(s);
        };
        Register(action, document: false, System.Array.Empty<string>());
    }

    /// <summary>
    /// Moves one feature's count on the way out, noting when it was reached from a context menu. The tools are left
    /// out: every change of tool passes through here.
    /// </summary>
    private void CountAction(string name)
    {
        // Tool switches aren't counted.
        if (name is "tool" or "pro-tool") return;

        // Tagged "context" while a context menu is open; otherwise the context is null.
        Telemetry.Command(ShortcutBindings.CommandId(name), name, _contextMenuOpen ? "context" : null);
    }

    private void Register(global::Gio.SimpleAction action, bool document = false, string[]? accels = null)
    {
        // Keyed by name, so registering a second action with the same name replaces the first in
        // _actions.
        _actions[action.GetName()!] = action;
        _actionGroup.AddAction(action);
        // Each accelerator is queued with its action name and document flag; no accels means none
        // are queued.
        foreach (var a in accels ?? []) _shortcuts.Add((a, action.GetName()!, document));
        if (document) _documentActions.Add(action.GetName()!);
    }

    // ---- menus ----

    /// <summary>A command forbidden to Personal does nothing rather than pretending to work.</summary>
    private static System.Action Gated(Command command, System.Action run)
        => () => { if (Allowed(command)) run(); };

    /// <summary>
    /// Every action and toggle is created here. The order among them only matters for
    /// InstallShortcuts, which must come after all of them.
    /// </summary>
    private void BuildActions()
    {
        // Each behaviour lives in one action: the menu reads it from there, and so can a customised shortcut.
        Action("new-window", () => _app.OpenWindow(null), "<Control>n");
        Action("new-tab", () => WelcomeWindow.ShowForNewTab(_host), "<Control>t");
        Action("open", () => OpenWithDialogAsync(), "<Control>o");
        Action("open-set", () => OpenFolderAsSetAsync(), "<Control><Shift>o");
        Action("open-from-cloud", () => OpenFromCloudAsync());
        Action("open-set-from-cloud", () => OpenSetFromCloudAsync());
        // An existing file opens in a window. Otherwise a cloud restore is tried, and if that
        // fails the entry is removed from both recent stores, the menus are rebuilt and the user
        // is told.
        StringAction("open-recent", path =>
        {
            if (File.Exists(path)) _app.OpenWindow(path);
            else if (!RestoreCloudRecent(path))
            {
                AppSettings.RemoveRecent(path); RecentsStore.Shared.Remove(new RecentItem(path, false, default));
                _app.RefreshMenus();
                Dialogs.InfoAsync(Window, "\"" + Path.GetFileName(path) + "\" isn't there any more", path);
            }
        });
        StringAction("open-recent-set", folder => WelcomeWindow.OpenRecentSet(folder, Window));
        Action("clear-recent", () => { RecentsStore.Shared.Clear(); AppSettings.ClearRecent(); _app.RefreshMenus(); });
        // Gated commands silently do nothing when the edition forbids them.
        DocAction("save", Gated(Command.Save, () => SaveAsync(false)), "<Control>s");
        DocAction("save-as", Gated(Command.SaveAs, () => SaveAsAsync()), "<Control><Shift>s");
        DocAction("save-to-cloud", Gated(Command.SaveToCloud, () => SaveToCloudAsync()));
        DocAction("share-link", () => ShareLinkAsync());
        DocAction("compact", Gated(Command.Save, () => CompactFileAsync()));
        DocAction("revert", Gated(Command.Revert, Revert));
        DocAction("export-csv", Gated(Command.ExportCsv, () => ExportCsvAsync()));
        DocAction("slip-sheet", Gated(Command.SlipSheet, () => SlipSheetFromNewerIssueAsync()));
        DocAction("slip-sheet-set", Gated(Command.SlipSheetSet, () => SlipSheetSetAsync()));
        BuildSetOpsActions();
        DocAction("export-flattened", Gated(Command.ExportFlattened, () => ExportCopyAsync(false)));
        DocAction("export-summary", Gated(Command.ExportSummary, () => ExportCopyAsync(true)));
        DocAction("send-to-client", Gated(Command.SendToClient, () => SendToClientAsync()));
        BuildSitePhotoActions();
        BuildRfiActions();
        // The DXF and both SVG exports share the ExportCsv permission.
        DocAction("export-dxf", Gated(Command.ExportCsv, () => ExportDxfAsync()));
        DocAction("export-svg", Gated(Command.ExportCsv, () => ExportSvgAsync(false)));
        DocAction("export-svg-trace", Gated(Command.ExportCsv, () => ExportSvgAsync(true)));
        // Printing is not gated by edition.
        DocAction("print", () => PrintAsync(), "<Control>p");
        Action("settings", () => SettingsWindow.ShowShared(Window), "<Control>comma");
        Action("connected-accounts", () => SettingsWindow.ShowShared(Window, "connected-accounts"));
        Action("ai-activity", () => McpApp.ShowActivity(Window));
        Action("close", () => CloseAsync(), "<Control>w");
        Action("quit", () => _app.QuitAll(), "<Control>q");

        // Undo and redo run in the page view through Call, with the method named as a script
        // string.
        DocAction("undo", Gated(Command.Undo, () => Call("undo()")), "<Control>z");
        DocAction("redo", Gated(Command.Redo, () => Call("redo()")), "<Control><Shift>z", "<Control>y");
        DocAction("cut", Gated(Command.Cut, () => CopySelectionAsync(cut: true)), "<Control>x");
        // Copy tries sheets in a focused sheet list first, then page text, and only then copies
        // the markup selection; copy is not gated.
        DocAction("copy", () => { if (!CopyOrPasteSheetsIfFocused(paste: false) && !CopyPageText()) CopySelectionAsync(false); }, "<Control>c");
        // Paste sends sheets to a focused sheet list first, otherwise pastes markups at the
        // pointer.
        DocAction("paste", Gated(Command.Paste, () => { if (!CopyOrPasteSheetsIfFocused(paste: true)) PasteAsync(PasteAt.Pointer); }), "<Control>v");
        DocAction("paste-in-place", Gated(Command.Paste, () => PasteAsync(PasteAt.InPlace)), "<Control><Shift>v");
        DocAction("paste-here", Gated(Command.Paste, () => PasteAsync(PasteAt.Context)));
        DocAction("paste-on-sheets", Gated(Command.PasteOnSheets, () => PasteOnSheetsAsync()), "<Control><Alt><Shift>v");
        DocAction("duplicate", Gated(Command.Duplicate, () => Call("duplicateSelection()")), "<Control>d");
        DocAction("delete", Gated(Command.Delete, () => Call("deleteSelection()")));
        // In a focused sheet list this selects all sheets; otherwise it selects all markups on the
        // sheet.
        DocAction("select-all", () => { if (SelectAllSheetsIfFocused()) return; Call("selectAllOnSheet()"); }, "<Control>a");
        DocAction("deselect", () => Call("select([])"), "<Control><Shift>a");
        DocAction("find", () => ShowSearch(), "<Control>f");
        BuildSearchActions();
        BuildTextActions();
        // 0.8 is 1/1.25, so zooming in then out returns to the same zoom.
        DocAction("zoom-in", () => Call("zoomBy(1.25)"), "<Control>plus", "<Control>equal", "<Control>KP_Add");
        DocAction("zoom-out", () => Call("zoomBy(0.8)"), "<Control>minus", "<Control>KP_Subtract");
        StringAction("zoom-to", z => Call("zoomTo(" + z + ")"));
        DocAction("fit-page", () => Call("fit()"), "<Control>0", "<Control>KP_0");
        DocAction("fit-width", () => Call("fitWidth()"), "<Control>1");
        DocAction("actual-size", () => Call("zoomTo(1)"), "<Control>2");
        DocAction("sheet-corner", () => Call("sheetCorner()"));
        // The sheet is chosen by offset from _pageIndex; the last sheet is _pageCount - 1.
        DocAction("next-sheet", () => GoToSheet(_pageIndex + 1), "<Control>Down");
        DocAction("prev-sheet", () => GoToSheet(_pageIndex - 1), "<Control>Up");
        DocAction("first-sheet", () => GoToSheet(0), "<Control>Home");
        DocAction("last-sheet", () => GoToSheet(_pageCount - 1), "<Control>End");
        DocAction("go-to-sheet", () => GoToSheetAsync(), "<Control><Alt>g");
        // ViewHistory.Function supplies the script function's name for back (-1) or forward (1).
        DocAction("previous-view", () => Call(ViewHistory.Function(-1) + "()"), "<Alt>Left");
        DocAction("next-view", () => Call(ViewHistory.Function(1) + "()"), "<Alt>Right");
        Toggle("sidebar", ToggleSidebar, "<Control><Alt>s");
        Toggle("markups-list", ToggleMarkupsList, "<Control><Alt>m");
        Toggle("properties", ToggleInspector, "<Control><Alt>p");
        Toggle("markups-table", ToggleMarkupsTable, "<Control><Shift>m");
        Toggle("tool-palette", ToggleToolPalette, "<Control><Shift>t");
        BuildLayoutActions();
        BuildDetachActions();
        // Flips the local flag, tells the view, then updates the action states.
        Toggle("show-markups", () => { _markupsVisible = !_markupsVisible; Call("setMarkupsVisible(" + (_markupsVisible ? "true" : "false") + ")"); SyncActionStates(); });
        DocAction("compare-with", Gated(Command.Compare, () => CompareWithAsync()), "<Control><Shift>k");
        DocAction("compare-prev", Gated(Command.Compare, () => CompareStep(-1)));
        DocAction("compare-next", Gated(Command.Compare, () => CompareStep(1)));
        DocAction("compare-stop", Gated(Command.Compare, StopComparing));
        BuildCompareActions();
        BuildOverlayActions();
        Toggle("presentation", TogglePresentation, "F5");
        Toggle("fullscreen", ToggleFullScreen, "F11");
        // Tool actions are created directly rather than through Add, so they leave no crash-trail
        // entry. They are stateful with a string state that starts at "select", and count as
        // document actions.
        foreach (var tool in new[] { "tool", "pro-tool" })
        {
            var a = global::Gio.SimpleAction.NewStateful(tool, GLib.VariantType.New("s"), GLib.Variant.NewString("select"));
            a.OnActivate += (_, e) => { if (e.Parameter?.GetString(out var _) is { } name) ActivateToolAsync(name, false); };
            Register(a, document: true, System.Array.Empty<string>());
        }
        // StringAction takes a string callback, so the edition check is done inside it instead of
        // through Gated.
        StringAction("set-scale", name => { if (Allowed(Command.SetScale)) SetScalePresetAsync(_pageIndex, name); });
        DocAction("custom-scale", Gated(Command.SetScale, () => CustomScaleAsync()));
        DocAction("remove-viewports", Gated(Command.ScaleRegions, RemoveScaleRegions));
        DocAction("auto-link", Gated(Command.AutoLink, () => LinkSheetReferencesAsync()));
        DocAction("detect-sheet-numbers", Gated(Command.DetectSheetNumbers, () => DetectSheetNumbersAsync()));
        BuildTitleBlockLabelsActions();
        DocAction("rename-sheet", () => RenameFromMenu());
        DocAction("import-tool-set", Gated(Command.ToolChest, () => ImportToolSetAsync()));
        DocAction("manage-columns", Gated(Command.ManageColumns, () => ManageColumnsAsync()));
        Toggle("snap", ToggleSnap, "<Control><Alt>n");
        BuildPenActions();
        BuildPresenceActions();
        BuildSplitActions();
        BuildExcelActions();
        BuildSnapActions();
        BuildEditOpsActions();
        // Lock and unlock patch only the "locked" field of the selection.
        DocAction("lock", Gated(Command.Lock, () => PatchSelection(new JsonObject { ["locked"] = true }, null)));
        DocAction("unlock", Gated(Command.Unlock, () => PatchSelection(new JsonObject { ["locked"] = false }, null)));
        // The selected ids are passed as a script literal via Js.
        DocAction("flatten-selected", Gated(Command.FlattenSelected, () => Call("flatten(" + Js(_selection) + ")")));
        DocAction("flatten-all", Gated(Command.FlattenAll, () => FlattenAllAsync()));
        DocAction("unflatten", Gated(Command.Unflatten, () => Call("unflatten()")));
        StringAction("status", SetStatus);
        BuildTableActions();
        DocAction("reply", Gated(Command.Reply, () => ReplyAsync()));
        DocAction("add-to-chest", Gated(Command.AddToToolChest, () => AddSelectionToToolChestAsync()));
        BuildMoreChestActions();
        BuildStampActions();
        BuildSignatureActions();
        BuildBookmarkActions();
        BuildLegendActions();
        BuildTraceActions();
        BuildRulerActions();
        BuildDraftingActions();
        BuildGuidesActions();
        BuildLayersActions();
        BuildPlacePdfActions();
        BuildStencilActions();
        BuildCalloutActions();
        BuildColumnActions();
        BuildRevisionActions();
        BuildSetCheckActions();
        BuildAreaProgramActions();
        BuildIssueActions();
        BuildLinkActions();
        BuildSpaceActions();
        BuildRedactionActions();
        BuildSequenceActions();
        BuildFormActions();
        BuildDocToolsActions();
        BuildPageToolsActions();
        BuildRasterizeActions();
        BuildDigitalSignatureActions();
        BuildSealActions();
        BuildOcrActions();
        BuildSyncActions();
        BuildExchangeActions();
        BuildProfileActions();
        BuildHistoryActions();
        BuildPageActions();
        Action("welcome", WelcomeWindow.Show, "<Control><Shift>1", "<Control>exclam");
        BuildHelpActions();
        Action("keyboard-shortcuts", ToggleKeyboardShortcuts, "<Control>slash");
        BuildPaletteActions();
        BuildTabActions();
        BuildDocumentFolderActions();
        BuildInvertActions();
        BuildWheelActions();
        Action("check-updates", () => _app.CheckForUpdatesAsync(Window));
        Action("license", () => LicenseWindow.ShowShared(Window));
        BuildLicenseActions();
        Action("about", () => AboutApp.Show(Window));
        // Called last so every accelerator queued above is in _shortcuts first.
        InstallShortcuts();
    }

    private void InstallShortcuts()
    {
        // The old controller is removed first so the overlay never holds two shortcut controllers
        // at once.
        if (_shortcutController is not null)
            _rootOverlay.RemoveController(_shortcutController);

        _shortcutController = NewShortcutController(Window);
        _rootOverlay.AddController(_shortcutController);
    }
}
