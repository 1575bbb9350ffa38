using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using WebKit;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

/// <summary>One open PDF: its chrome and the WebView rendering it.</summary>
internal sealed partial class MainWindow
{
    private bool _filterPlaceQueued, _hasRfi, _hasRfiPdf, _hasRfiXlsx, _hasTagRevision;
    private string? _rfiLogTarget;
    private bool? _rfiLogWritten;
    private FormGroup _revisionGroup;
    private string? _rfiTool;
    private bool _filterInline;

    private void BuildRevisionGroup()
    {
        _inspRevision.SetTooltipText("The revision this change belongs to (Markups ▸ Revision Schedule… lists them)");
        _inspRevDescription.SetTooltipText("What changed");
        _revisionGroup = Group("Revision", _inspRevision, _inspRevDescription, _inspRevShape);
        _revisionGroup.SetVisible(false);
        OnInspector(_inspRevision, "selected", CommitRevisionChoice);
        _inspRevDescription.OnApply += (_, _) =>
        {
            // Apply events raised while the inspector is loading values are not edits.
            if (_inspLoading || Revisions.Tag(_selected) is not { } tag) return;
            var patch = Revisions.DescriptionPatch(_inspRevDescription.GetText());
            // Compares against the patch's description rather than the raw field, so text that
            // ends up equal to the stored value writes nothing.
            if (Revisions.DescriptionOf(tag) != patch["description"].GetValue<string>())
                SetTagRevision(patch);
        };
        OnInspector(_inspRevShape, "selected", () => SetTagRevision(Revisions.ShapePatch((int)_inspRevShape.GetSelected())));
    }

    private void ShowRevisionRows(JsonObject tag)
    {
        _revisionGroup.SetVisible(tag != null && _hasTagRevision);
        if (tag == null) return;
        var number = Revisions.NumberOf(tag);
        _inspRevDescription.SetText(Revisions.DescriptionOf(tag));
        _inspRevShape.SetSelected((uint)Revisions.ShapeIndex(tag));
        // The list is filled at once without a schedule so the tag's own number shows.
        // LoadRevisionChoicesAsync replaces it when the schedule arrives.
        SetRevisionChoices(Revisions.Choices(null, number), number);
        LoadRevisionChoicesAsync(number);
    }

    private void SetRevisionChoices(IReadOnlyList<RevisionChoice> choices, string number)
    {
        // The previous flag is restored rather than cleared, so a call made during an outer load
        // leaves that load in force. SetModel and SetSelected below change the selection; with the
        // flag up, that reads as loading, not a user's pick.
        var was = _inspLoading;
        _inspLoading = true;
        try
        {
            // Separators are dropped so a dropdown index maps straight onto _revisionChoices,
            // which CommitRevisionChoice indexes by position.
            _revisionChoices = choices.Where(c => c.Kind != RevisionChoiceKind.Separator).ToList();
            _inspRevision.SetModel(Gtk.StringList.New(_revisionChoices.Select(c => c.Title).ToArray()));
            _inspRevision.SetSelected((uint)Revisions.Selected(_revisionChoices, number));
        }
        finally { _inspLoading = was; }
    }

    private async Task LoadRevisionChoicesAsync(string number)
    {
        if (!_hasRevisions) return;
        var schedule = await LoadRevisionsAsync();
        // After the await the window may be closed or the selection may be another tag. A schedule
        // for a number no longer shown is dropped.
        if (_closed || Revisions.Tag(_selected) is not { } tag || !Revisions.SameNumber(Revisions.NumberOf(tag), number)) return;
        SetRevisionChoices(Revisions.Choices(schedule, number), number);
    }

    private void CommitRevisionChoice()
    {
        var at = (int)_inspRevision.GetSelected();
        // GetSelected returns a uint; the no-selection value 0xFFFFFFFF cast to int is -1, which
        // this rejects.
        if (at < 0 || at >= _revisionChoices.Count) return;
        var choice = _revisionChoices[at];
        if (choice.Kind == RevisionChoiceKind.New)
        {
            // Finish the dropdown's selection transaction before opening a dialog.
            UpdateInspectorSoon();
            NewRevisionForSelectionAsync();
            return;
        }
        var tag = Revisions.Tag(_selected);
        // Re-picking the tag's current number writes nothing.
        if (tag != null && Revisions.SameNumber(Revisions.NumberOf(tag), choice.Number)) return;
        SetTagRevision(Revisions.NumberPatch(choice.Number));
    }

    private async Task NewRevisionForSelectionAsync()
    {
        if (_selection.Length == 0 || !_hasRevisions || !_hasTagRevision) return;
        var schedule = await LoadRevisionsAsync();
        var draft = await AskRevisionAsync(_inspector, "New Revision", "New revision clouds are tagged with this revision.", schedule.NextNumber, "Add");
        if (draft == null || _closed) return;
        // An empty result means the page did not add and tag the revision.
        if ((await ScriptStringAsync(Revisions.AddAndTagScript(_selection, draft))).Length == 0)
            Window.GetDisplay().Beep();
        UpdateInspectorSoon();
    }

    // MARK: RFIs and submittals ------------------------------

    /// <summary>RFI manager: page features.</summary>
    private void DetectRfiFeatures(HashSet<string> names)
    {
        // The manager needs both making and editing on the page; either alone leaves it off.
        _hasRfi = names.Contains("rfi.make") && names.Contains("rfi.set");
        _hasRfiPdf = names.Contains("rfi.exportPdf");
        _hasRfiXlsx = names.Contains("rfi.exportXlsx");
        SyncActionStates();
    }

    /// The single selected markup's RFI data, or null.
    private RfiSummary SelectionRfi => _selection.Length == 1 && _summary is { } s ? RfiSummary.From(s) : null;

    /// <summary>
    /// True only for one selected markup whose summary says it can become an RFI.
    /// </summary>
    private bool SelectionRfiMakeable => _selection.Length == 1 && _summary is { } s && RfiSummary.Makeable(s);

    /// Menus (Callout tool dropdown, Markups menu), page buttons (canvas popover), tool submenu.
    private void BuildRfiActions()
    {
        Toggle("rfi-tool", () => PickRfiToolAsync("rfi"));
        Toggle("submittal-tool", () => PickRfiToolAsync("submittal"));
        DocAction("make-rfi", () => MakeRfiAsync("rfi"));
        DocAction("make-submittal", () => MakeRfiAsync("submittal"));
        DocAction("rfi-details", () => ShowRfiDetailsAsync(null));
        DocAction("remove-from-rfi-log", () => RemoveFromRfiLogAsync());
        DocAction("show-rfi-log", ShowRfiLog);
        DocAction("export-rfi-log-pdf", Gated(Command.ExportList, () => ExportRfiLogAsync(excel: false)));
        DocAction("export-rfi-log-excel", Gated(Command.ExportList, () => ExportRfiLogAsync(excel: true)));
        // A row's right-click menu acts on its own row, wherever the selection is; a stateless string action so no {id} needs quoting.
        StringAction("rfi-row-details", id => ShowRfiDetailsAsync(id));
    }

    /// Enabled/checked state for all three RFI surfaces. Pro unlocks the manager; otherwise it stays read-only.
    private void SyncRfiActions(Action<string, bool> enable, Action<string, bool> check)
    {
        var docOpen = _loaded && _pageReady;
        var pro = Edition.IsPro;
        // The Callout tool doubles as the RFI/submittal markup, so the tool buttons need the Callout tool itself.
        var calloutReady = docOpen && _hasRfi && EditionRules.ToolAllowed("callout", pro);
        enable("rfi-tool", calloutReady);
        enable("submittal-tool", calloutReady);
        check("rfi-tool", _rfiTool == "rfi" && _tool == "callout");
        check("submittal-tool", _rfiTool == "submittal" && _tool == "callout");
        // Making needs Pro and a selection that can become an RFI. Details open without Pro,
        // read-only. Removing needs Pro.
        var makeable = docOpen && _hasRfi && pro && SelectionRfiMakeable;
        enable("make-rfi", makeable);
        enable("make-submittal", makeable);
        var manageable = docOpen && _hasRfi && SelectionRfi != null;
        enable("rfi-details", manageable);
        enable("remove-from-rfi-log", manageable && pro);
        enable("show-rfi-log", docOpen);
        // Exports stay off until the model holds at least one RFI or submittal.
        var canExport = docOpen && Allowed(Command.ExportList) && RfiCounts.FromModel(_model.Markups).Any;
        enable("export-rfi-log-pdf", canExport && _hasRfiPdf);
        enable("export-rfi-log-excel", canExport && _hasRfiXlsx);
        enable("rfi-row-details", docOpen && _hasRfi);
    }

    /// RFIs and submittals submenu: the Callout tool modes, Make actions gated to Allelin Pro, and the log exports.
    private static Gio.Menu RfiMenu()
    {
        var menu = Gio.Menu.New();
        menu.AppendSection(null, Section(
            ("RFI Tool", "rfi-tool", null),
            ("Submittal Tool", "submittal-tool", null)));
        menu.AppendSection(null, Section(
            ("Make RFI", "make-rfi", null),
            ("Make Submittal", "make-submittal", null),
            ("RFI Details…", "rfi-details", null),
            ("Remove from Log", "remove-from-rfi-log", null)));
        menu.AppendSection(null, Section(
            ("Show RFI Log", "show-rfi-log", null),
            ("Export Log as PDF…", "export-rfi-log-pdf", null),
            ("Export Log to Excel…", "export-rfi-log-excel", null)));
        return menu;
    }

    /// The RFIs submenu alone, for the canvas context menu (over a markup) and the Menu Bar mode's Draw menu.
    private static Gio.Menu RfiMenuSection()
    {
        var section = Gio.Menu.New();
        section.AppendSubmenu("RFIs and Submittals", RfiMenu());
        return section;
    }

    /// The RFIs submenu, or nothing when the right-click isn't over a markup.
    private static Gio.Menu RfiContextSection(bool overMarkup) => overMarkup ? RfiMenuSection() : null;

    /// Log exports, appended into the app-wide "⋯" menu.
    private static void AppendRfiListItems(Gio.Menu more)
    {
        more.Append("Export Log as PDF…", "win.export-rfi-log-pdf");
        more.Append("Export Log to Excel…", "win.export-rfi-log-excel");
    }

    /// Pick the Callout tool in RFI or Submittal mode. Chosen from the Callout tool's dropdown.
    private async Task PickRfiToolAsync(string kind)
    {
        if (!_pageReady || !_loaded || !_hasRfi || !EditionRules.ToolAllowed("callout", Edition.IsPro))
        {
            SyncActionStates();
            return;
        }
        await RunScriptAsync(RfiPage.ToolScript(kind, _selection.Length > 0, AppSettings.ToolStyle("callout")) + " 0");
        // The window may close while the script runs; no state is touched after that.
        if (_closed) return;
        // Entering the RFI mode drops any sticky tool and preset left from the previous tool.
        _tool = "callout";
        _sticky = false;
        _preset = null;
        _rfiTool = kind;
        SyncToolButtons();
        UpdateStyleStrip();
        UpdateInspector();
        SyncActionStates();
    }

    /// The page's selected tool is the source of truth: leaving Callout clears our RFI tool mode.
    private void OnRfiPageTool(string name)
    {
        // Only a change away from Callout clears the mode. Re-picking Callout keeps it.
        if (name != "callout" && _rfiTool != null)
        {
            _rfiTool = null;
            SyncActionStates();
        }
    }

    /// Make RFI/Submittal from the selected callout (or the one the page's tool last drew).
    private async Task MakeRfiAsync(string kind)
    {
        if (!_loaded || !_hasRfi || !Edition.IsPro) return;
        var made = await PageAsync("return JSON.parse(window.allelin.rfi.make(null, kind));", new JsonObject { ["kind"] = kind });
        if (_closed) return;
        // A failed page call has no result to parse, so its error stands in as the message.
        var (ok, id, message) = made.Ok ? RfiPage.MakeResult(made.Value) : (false, "", made.Error);
        if (!ok || id.Length == 0)
        {
            // An empty refusal message falls back to the call's error text.
            await Dialogs.InfoAsync(Window, "Couldn't make the RFI", message.Length > 0 ? message : made.Error);
            return;
        }
        await ShowRfiDetailsAsync(id);
    }

    /// The verification dialog. `id` null = the single current selection.
    private async Task ShowRfiDetailsAsync(string id)
    {
        // A null id falls back to the selection only when exactly one markup is selected.
        id ??= _selection.Length == 1 ? _selection[0] : null;
        if (id == null || !_loaded || !_hasRfi) return;
        var got = await PageAsync("return JSON.parse(window.allelin.rfi.get(id));", new JsonObject { ["id"] = id });
        if (_closed || !got.Ok || RfiLogRow.Parse(got.Value) is not { } row) return;
        var log = await PageAsync("return JSON.parse(window.allelin.rfi.log(options));",
            new JsonObject { ["options"] = new JsonObject { ["kind"] = "all" } });
        if (_closed) return;
        // If the log can't be read, the dialog still opens with no assignee names.
        var assigned = log.Ok ? RfiLogRow.AssignedNames(log.Value) : new List<string>();
        // A locked entry stays read-only even with Pro.
        var readOnly = !Edition.IsPro || row.Locked;
        await RfiDetailsSheet.AskAsync(Window, row, assigned, readOnly,
            async edit =>
            {
                var set = await PageAsync("return JSON.parse(window.allelin.rfi.set(id, fields));", new JsonObject { ["id"] = row.Id, ["fields"] = edit.ToJson(row) });
                return set.Ok ? RfiPage.SetRefusal(set.Value) : set.Error;
            },
            // Reply on this entry: add a commented reply and hand back the refreshed row.
            async over =>
            {
                if (!Allowed(Command.Reply)) return null;
                var text = await Dialogs.AskTextAsync(over, "Reply", $"Your reply is added under {RfiText.DetailsTitle(row.Kind, row.Number)}.", "", "Reply");
                if (string.IsNullOrWhiteSpace(text) || _closed) return null;
                AddReply(text, row.Id);
                // The reply is re-read after a short pause so the refreshed row can include it.
                await Task.Delay(150);
                var again = await PageAsync("return JSON.parse(window.allelin.rfi.get(id));", new JsonObject { ["id"] = row.Id });
                return again.Ok ? RfiLogRow.Parse(again.Value) : null;
            });
        if (!_closed) UpdateInspectorSoon();
    }

    private async Task RemoveFromRfiLogAsync()
    {
        if (!_loaded || !_hasRfi || !Edition.IsPro) return;
        await PageAsync("return JSON.parse(window.allelin.rfi.unmake(null));", new JsonObject());
    }

    /// Open the Markups list showing the RFI Log (showing it is not the same as listing every canvas item).
    private void ShowRfiLog()
    {
        if (!_loaded) return;
        if (!_listOn) ToggleMarkupsList();
        // A stored view named "RFI Log" wins over the built-in one.
        ApplyListView(ListViews.Find(ListViews.Stored, "RFI Log") ?? RfiRules.View);
    }

    private bool IsRfiRow(MarkupRow row) => row != null && row.Rfi != null && SetRows.IsOpenFile(row, OpenKey) && _hasRfi;

    /// The faded second line with "Overdue" in error-red; null when the row isn't overdue.
    private static string RfiDetailMarkup(MarkupRow row, string detail)
    {
        if (!RfiRules.IsOverdue(row, RfiRules.Today)) return null;
        // Both the detail and the label are escaped because the result is Pango markup. With
        // detail "Due Friday" it reads "Due Friday · Overdue"; with empty detail, just "Overdue".
        var d = GLib.Markup.EscapeText(detail);
        return $"{d}{(d.Length > 0 ? " · " : "")}<span foreground=\"{RfiRules.ErrorHex(Chrome.IsDark)}\">{GLib.Markup.EscapeText("Overdue")}</span>";
    }

    /// Right-click on an RFI row: a details menu at the pointer.
    private void ShowRfiRowMenu(Gtk.Widget rowWidget, MarkupRow row, double x, double y)
    {
        var menu = Gio.Menu.New();
        var details = Gio.MenuItem.New("RFI Details…", null);
        // The row id travels as the action target, so this menu acts on its own row whatever is
        // selected.
        details.SetActionAndTargetValue("win.rfi-row-details", GLib.Variant.NewString(row.Id));
        menu.AppendItem(details);
        var pop = Gtk.PopoverMenu.NewFromModel(menu);
        pop.SetParent(rowWidget);
        pop.SetHasArrow(false);
        pop.SetPointingTo(new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        // Unparenting waits for idle rather than running inside the closed signal, so a chosen
        // item can still activate first.
        pop.OnClosed += (_, _) => GLib.Functions.IdleAdd(IdlePriority, () => { pop.Unparent(); return false; });
        pop.Popup();
    }

    // MARK: Export the RFI log as its own PDF / Excel file --------------------

    private async Task ExportRfiLogAsync(bool excel)
    {
        // Captured up front: the options sheet can outlive the window's current document.
        if (!_loaded || _path is not { } path || _docUrl == null || !Allowed(Command.ExportList)
            || (excel ? !_hasRfiXlsx : !_hasRfiPdf)) return;
        // The dialog explains what it writes and lets you trim it; cancel writes nothing.
        var counts = await PageAsync("return JSON.parse(window.allelin.rfi.counts());", new JsonObject());
        if (_closed) return;
        var available = counts.Ok ? RfiCounts.Parse(counts.Value) : RfiCounts.FromModel(_model.Markups);
        var options = await RfiExportSheet.AskAsync(Window, !excel, RfiExportOptions.Defaults(available));
        // The sheet is modal but the window may have moved to another document meanwhile. The
        // captured path must still match or nothing is written.
        if (options == null || _closed || _path != path || _docUrl == null) return;
        // Only the PDF sheet has a page size, so only it is remembered.
        if (!excel) AppSettings.RfiLogPageSize = options.PageSize;
        var file = await Dialogs.SaveFileAsync(Window, excel ? "Export RFI Log to Excel" : "Export RFI Log as PDF",
            Path.GetDirectoryName(path), RfiText.FileName(path, options.Kind, DateTime.Today, excel),
            excel ? Dialogs.Filter("Excel workbooks", "*.xlsx") : Dialogs.PdfFilter());
        if (file == null || _closed || _path != path || _docUrl == null) return;
        var ext = excel ? ".xlsx" : ".pdf";
        // The extension is added only when missing and no file of the typed name exists. "log"
        // becomes "log.pdf"; "log.PDF" is kept as typed.
        if (!file.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && !File.Exists(file))
        {
            file += ext;
            if (!await Dialogs.ReplaceAddedAsync(Window, file) || _closed || _path != path || _docUrl == null) return;
        }
        if (excel) await ExportRfiLogExcelAsync(file, options); else await ExportRfiLogPdfAsync(path, file, options);
    }

    private async Task ExportRfiLogExcelAsync(string file, RfiExportOptions options)
    {
        var made = await PageAsync("return JSON.parse(window.allelin.rfi.exportXlsx(options));",
            new JsonObject { ["options"] = options.ExcelJson(AppSettings.Author) }, RfiPage.ExportTimeout);
        if (_closed) return;
        var detail = made.Error;
        // On success the out parameter replaces the page error with the workbook's own detail.
        var bytes = made.Ok ? RfiPage.WorkbookBytes(made.Value, out detail) : null;
        if (bytes == null || !ExcelExport.WriteBytes(file, bytes, out detail))
        {
            ReportFailureMessage("export", detail);
            await Dialogs.InfoAsync(Window, "Couldn't export the RFI log", detail);
            return;
        }
        Telemetry.Capture("export_completed", new Dictionary<string, object?> { ["export_kind"] = "rfiLogXlsx", ["file_count"] = 1 });
    }

    private async Task ExportRfiLogPdfAsync(string path, string file, RfiExportOptions options)
    {
        // Never write over the open document, nor over another open window's document.
        if (AppSettings.SamePath(file, path)
            || _app.Windows.Any(w => w.DocumentPath is { } p && AppSettings.SamePath(p, file)))
        {
            await Dialogs.InfoAsync(Window, "Couldn't export the RFI log.",
                $"\"{Path.GetFileName(file)}\" is open. Choose another name for the log.");
            return;
        }
        // Mark the file as this document's export target before the page writes it.
        DocumentScheme.SetExportTarget(_docUrl, file, false);
        _rfiLogTarget = file;
        _rfiLogWritten = null;
        var made = await PageAsync("return await window.allelin.rfi.exportPdf(options);",
            new JsonObject { ["options"] = options.PdfJson(AppSettings.Author, AppSettings.ProfileFirm) }, RfiPage.ExportTimeout);
        if (_closed) return;
        // Read and reset together, so a late page callback after this point finds no target and
        // changes nothing. Only true counts as written; null (the page never reported) or false
        // both fall through to the failure dialog.
        var wrote = _rfiLogWritten; _rfiLogTarget = null; _rfiLogWritten = null;
        if (wrote == true)
        {
            var choice = await Dialogs.ChooseAsync(Window, "RFI log saved", $"“{Path.GetFileName(file)}”",
                [("ok", "OK"), ("show", "Show in Files")]);
            if (choice == "show" && !_closed) await RevealAsync(file);
            return;
        }
        if (!made.Ok) ReportFailureMessage("export", made.Error);
        // When the call itself succeeded but no file was reported, there is no error text and the
        // dialog shows only its title.
        await Dialogs.InfoAsync(Window, "Couldn't export the RFI log.", made.Ok ? "" : made.Error);
    }

    /// The page delivered one of the log PDFs we asked for, so the file is really on disk.
    private void OnRfiLogExported()
    {
        // Deliveries outside an export started here are ignored, so _rfiLogWritten stays null.
        if (_rfiLogTarget == null) return;
        if (Program.Debug) Console.Error.WriteLine("[rfi-log] " + _rfiLogTarget);
        _rfiLogWritten = true;
    }

    private void OnRfiLogFailed()
    {
        if (_rfiLogTarget != null) _rfiLogWritten = false;
    }

    // MARK: Right column layout (Properties / Markups list / Layers) ---------

    /// Where the saved Properties/List order puts the Inspector: above (true) or below (false) the list.
    private bool InspectorFirst => RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder);

    /// Docked Properties card: shown only when the toggle is on and it hasn't been split off.
    private bool ColumnHasInspector => _inspectorOn && !AppSettings.PropertiesDetached;

    /// Docked Markups list card: shown only when the toggle is on and it hasn't been split off.
    private bool ColumnHasList => _listOn && !AppSettings.ListDetached;

    /// Docked Layers card: shown only when the toggle is on and it hasn't been split off.
    private bool ColumnHasLayers => _layersOn && !AppSettings.LayersDetached;

    /// Which cards the column holds and how they arrange — the one function that settles the layout.
    /// <see cref="Allelin.RightColumnRules.ColumnPlan"/>.
    private RightColumnRules.ColumnPlan ColumnPlan =>
        RightColumnRules.Plan(_inspectorOn, _listOn, AppSettings.PropertiesDetached,
            AppSettings.ListDetached, AppSettings.RightColumnOrder,
            _layersOn, AppSettings.LayersDetached);

    /// True when Layers sits under both Properties and list: they share one bottom stack, whatever their order.
    private bool LayersUnderAnother => ColumnPlan.LayersUnder;

    /// Compares the native handles, so two wrappers of one widget count as the same.
    private static bool SameWidget(Gtk.Widget a, Gtk.Widget b) => a != null
        ? b != null && a.Handle.DangerousGetHandle() == b.Handle.DangerousGetHandle()
        : b == null;

    /// Seat the column's children in <see cref="RightColumnRules.Plan"/>'s order — the Properties/Markups list stacking, and the bottom pane's contents.
    private void ApplyRightColumnOrder()
    {
        // An unchanged child stays put; a changed one is detached first so it never sits in two places at once.
        var end = AppSettings.LayersDetached ? null : LayersSection;
        // Two nulls count as the same, so a detached Layers pane stays empty without re-seating.
        if (!SameWidget(_layersPaned.GetEndChild(), end))
        {
            var was = _layingOut;
            _layingOut = true;
            // Clearing first makes GTK drop the old child before the new one is seated.
            try { _layersPaned.SetEndChild(null); _layersPaned.SetEndChild(end); }
            finally { _layingOut = was; }
        }

        var first = InspectorFirst;
        var inspector = AppSettings.PropertiesDetached ? null : (Gtk.Widget)_inspector;
        var markups = AppSettings.ListDetached ? null : (Gtk.Widget)_markupsPanel;

        var top = first ? inspector : markups;   // the smaller card
        var bottom = first ? markups : inspector; // the one that grows
        if (SameWidget(_rightPaned.GetStartChild(), top) && SameWidget(_rightPaned.GetEndChild(), bottom)) return;
        var wasLaying = _layingOut;
        _layingOut = true;
        try
        {
            // Gtk.Paned keeps a widget as one of two children; detach both before re-seating so neither is left in two places.
            _rightPaned.SetStartChild(null);
            _rightPaned.SetEndChild(null);
            _rightPaned.SetStartChild(top);
            _rightPaned.SetEndChild(bottom);
            _rightPaned.SetResizeStartChild(first);
            _rightPaned.SetResizeEndChild(!first);
            // Neither card may shrink below its own minimum.
            _rightPaned.SetShrinkStartChild(false);
            _rightPaned.SetShrinkEndChild(false);
        }
        finally { _layingOut = wasLaying; }
        // The divider is placed again after re-seating, since which card sits on top decides the
        // position.
        PlaceInspectorDivider();
        UpdatePins();
    }

    /// The Properties card keeps its own splitter height; the list card stacks underneath it.
    private void PlaceInspectorDivider()
    {
        // Only a stack of both cards, docked and shown, has a divider to place.
        if (!ColumnHasInspector || !ColumnHasList || !_inspector.GetVisible() || !_markupsPanel.GetVisible()) return;
        var height = _rightPaned.GetHeight();
        // Before the column is allocated its height is 0 and any position would be wrong.
        if (height <= 0) return;
        var inspectorHeight = Math.Max(120, AppSettings.InspectorHeight);
        var wasLaying = _layingOut;
        _layingOut = true;
        try
        {
            // Re-asserted each pass so a column resize keeps the card's height fixed and gives the rest to the list.
            _rightPaned.SetPosition(Math.Max(120,
                InspectorFirst ? inspectorHeight : height - inspectorHeight - 1));
        }
        finally { _layingOut = wasLaying; }
    }

    /// Keeps the outer column open while any of its cards are, and Layers shown while it's on, leaving sliding widgets alone.
    private void SyncColumnStack()
    {
        // While a slide animates a pane, its visibility is left to the slide.
        if (!_slides.ContainsKey(_layersPaned)) _rightPaned.SetVisible(ColumnHasInspector || ColumnHasList);
        // A detached Layers card is not in the column, so its visibility is not set here.
        if (!AppSettings.LayersDetached && !_slides.ContainsKey(LayersSection)) LayersSection.SetVisible(_layersOn);
        // During a slide the pane heights change each frame, so the divider waits until the slide
        // ends.
        if (!ColumnSliding) PlaceLayersDivider();
    }

    private void PlaceLayersDivider()
    {
        if (!LayersUnderAnother || !_rightPaned.GetVisible() || !LayersSection.GetVisible()) return;
        var height = _layersPaned.GetHeight();
        if (height <= 0) return;
        // The stored height is clamped to what the pane can hold before it becomes a divider
        // position.
        var layersHeight = RightColumnRules.ClampLayersHeight(AppSettings.LayersHeight, height, true);
        var wasLaying = _layingOut;
        _layingOut = true;
        try { _layersPaned.SetPosition((int)Math.Round(RightColumnRules.LayersDividerDistance(height, 1, layersHeight))); }
        finally { _layingOut = wasLaying; }
    }

    /// Layers' height for a given splitter position.
    private int LayersHeightAt(int position, int total) => Math.Max(120, total - position - 1);

    private int InspectorHeightAt(int position, int total) // the Properties height for a given splitter position
        => (int)RightColumnRules.PropertiesHeight(InspectorFirst, total, 1, position);

    // MARK: Markups list: search toolbar and inline filter ---------

    private void QueuePlaceListFilter()
    {
        // Coalesce requests into one placement on idle.
        if (_filterPlaceQueued || _closed) return;
        _filterPlaceQueued = true;
        GLib.Functions.IdleAdd(100, () => { _filterPlaceQueued = false; if (!_closed) PlaceListFilter(); return false; });
    }

    /// Inline caption-bar field where it fits, the pulldown's subtitle line when it doesn't; focus travels with the widget.
    private void PlaceListFilter()
    {
        // A head slot forces the inline field even when the list is narrower than
        // FilterInline's width.
        var wantInline = RightColumnRules.FilterInline(_listWidth) || _listHeadSlot != null;
        // An unchanged placement moves nothing, so repeated requests keep focus and the caret.
        if (wantInline == _filterInline) return;
        _filterInline = wantInline;
        var focus = Window.GetFocus();
        // Focus is checked before the field is removed, because removing it loses focus.
        var hadFocus = focus != null && (SameWidget(focus, _listFilter) || focus.IsAncestor(_listFilter));
        (_listFilter.GetParent() as Gtk.Box)?.Remove(_listFilter);

        if (wantInline)
        {
            _listHead.InsertChildAfter(_listFilter, _listCaption);
            _listFilter.AddCssClass("rs-inline");
            _listFilter.SetHexpand(true);
            _listCaption.SetHexpand(false);
            _listCaption.SetEllipsize(Pango.EllipsizeMode.None);
        }
        else
        {
            _listTools.Prepend(_listFilter);
            _listFilter.RemoveCssClass("rs-inline");
            _listFilter.SetHexpand(true);
            _listCaption.SetHexpand(true);
            _listCaption.SetEllipsize(Pango.EllipsizeMode.End);
        }

        PlaceListPullDowns();
        UpdatePins();
        // Focus is handed back only if the field or one of its children had it.
        if (hadFocus) _listFilter.GrabFocus();
    }

    /// The Properties and Markup lists share one row pitch (View Options), so one switch retightens both.
    private void ApplyRowPitch()
    {
        foreach (var panel in new Gtk.Widget[] { _inspector, _markupsPanel })
        {
            // Both panels follow the one setting, so they never disagree on row pitch.
            if (RightColumnRules.IsCompact(AppSettings.RowPitch)) panel.AddCssClass("rs-compact");
            else panel.RemoveCssClass("rs-compact");
        }
        // Rows are refitted after the pitch change, since their height changes with it.
        FitListRows();
    }
}
