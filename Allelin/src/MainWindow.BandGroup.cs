using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GLib;
using Gdk;
using Gio;
using Gtk;
using WebKit;
using Action = System.Action;
using Uri = System.Uri;
using Task = System.Threading.Tasks.Task;
using DateTime = System.DateTime;
using TimeSpan = System.TimeSpan;
using File = System.IO.File;

namespace Allelin;

sealed partial class MainWindow
{
    async Task DeleteListSelectionAsync()
    {
        var ids = SelectedListIds();
        // Nothing selected, no document, or a selection reaching outside the open file only rings
        // the bell.
        if (ids.Count == 0 || !_loaded || !SelectionIsOpenFileOnly())
        { Window.ErrorBell(); return; }
        if (!Allowed(Command.Delete))
        { await UpgradePrompt.ShowAsync(Window, "gated_command"); return; }
        // A single markup is deleted without asking.
        if (ids.Count > 1 && !await Dialogs.ConfirmAsync(Window,
            $"Delete {ids.Count} markups?", "Edit → Undo (Ctrl+Z) brings them back.", "Delete"))
            return;
        // The script ends in 0 so its result is a plain number whatever deleteSelection returns.
        await RunScriptAsync("window.allelin.select(" + Js(ids.ToArray())
            + "); window.allelin.deleteSelection(); 0");
    }

    void StepListGroup(int step)
    {
        // Header rows map to their group number and markup rows to null; the list is index-aligned
        // with _list.Items.
        var groups = _list.Items.Select(i => i.IsHeader ? i.Group : (int?)null).ToList();
        int target;
        if (!_list.Grouped || _list.Groups.Count == 0)
            target = ListKeys.EdgeRow(groups, step);
        else
        {
            int cursor = -1;
            // The first selected row is the starting point; -1 when nothing is selected.
            for (int i = 0; i < _list.Items.Count && cursor < 0; i++) if (_listSelection.IsSelected((uint)i)) cursor = i;
            int group = ListKeys.GroupStepTarget(groups, cursor, _list.Groups.Count, step);
            if (group < 0) { Window.ErrorBell(); return; }
            // Opening a closed group refills the list and shifts rows, so the header is looked up
            // only after this.
            if (!_list.IsOpen(group)) { _list.Open(group); FillList(); }
            int header = -1;
            for (int i = 0; i < _list.Items.Count && header < 0; i++)
                if (_list.Items[i].IsHeader && _list.Items[i].Group == group) header = i;
            // The target is the first markup row under the header. A header followed by another
            // header, or at the end, has nothing to land on.
            target = header >= 0 && header + 1 < _list.Items.Count && !_list.Items[header + 1].IsHeader
                ? header + 1 : -1;
        }
        if (target < 0) { Window.ErrorBell(); return; }
        _listView.ScrollTo((uint)target, ListScrollFlags.Focus | ListScrollFlags.Select, null);
    }

    void BeginAxDump()
    {
        Window.Maximize();
        // Nothing that gets stuck may keep the dump from ending.
        GLib.Functions.TimeoutAdd(0, 60000, () =>
        {
            Console.Error.WriteLine("[axdump] timed out");
            Environment.Exit(2);
            return false;
        });
        GLib.Functions.TimeoutAdd(0, 3500, () =>
        {
            // The pane that has the keyboard when the document opens is
            // recorded now, before the probes below move focus around.
            _axLaunchPane = CurrentPane() is { } pane ? PaneName(pane)
                : Window.GetFocus()?.GetType().Name ?? "none";
            var marked = _model.Markups.FirstOrDefault(m => Markup.Type(m) != "unknown");
            // Selects one markup of a known type so the audit sees a selection-dependent state;
            // the 1 s wait below gives it time to show.
            if (marked != null) Call($"select({Js(new[] { Markup.Id(marked) })})");
            GLib.Functions.TimeoutAdd(0, 1000, () =>
            {
                var lines = new List<string>();
                A11y.LabelTree(Window);
                var audit = A11y.Audit(Window, [("Sheets strip", _filmstrip.Widget)]);
                lines.AddRange(audit.Lines.Select(l => "[ax] " + l));
                lines.AddRange(audit.Unlabeled.Select(u => "[ax] unlabeled: " + u));
                lines.Add(AccessibleText.AuditSummary(audit.Elements, audit.Named,
                    audit.UnlabeledByRole));
                ProbeKeys(lines);
                foreach (var line in lines) Console.Error.WriteLine(line);
                // Exit 0 marks a finished dump; the timeout sources return false so each runs
                // once.
                Environment.Exit(0);
                return false;
            });
            return false;
        });
    }

    /// <summary>
    /// For the build to judge, not the user to feel: lets keyboard focus actually
    /// move, so that R can be shown to go to a text field without ever
    /// reaching the drawing.
    /// </summary>
    void ProbeKeys(List<string> lines)
    {
        // Each field is focused in turn and the key is judged by where the
        // focus ends up: in the drawing it chooses a tool, anywhere else it
        // belongs to the field.
        lines.Add("[keys] keyboard at open: " + _axLaunchPane);
        var fields = new List<(string, Widget)>
        {
            ("Search", _searchBox), ("Markups filter", _listFilter),
        };
        if (FirstField(_inspector) is { } property) fields.Add(("Properties field", property));
        fields.Add(("Drawing", _web));
        int misrouted = 0;
        foreach (var (name, field) in fields)
        {
            var took = field.GrabFocus();
            // Focus on the drawing or on anything inside it counts as the drawing taking the key.
            var stolen = Window.GetFocus() is { } held
                && (Same(held, _web) || held.IsAncestor(_web));
            // A field is misrouted when it took focus but the drawing's hold on the keyboard
            // disagrees with whether that field is the drawing. For the drawing itself, focus held
            // elsewhere counts as wrong too.
            if (took && stolen != Same(field, _web)) misrouted++;
            lines.Add($"[keys] R with {name} focused{(took ? "" : " (could not focus)")}: "
                + (stolen ? "chose a tool" : "went to the field")
                + (took && stolen != Same(field, _web) ? "   <-- WRONG" : ""));
        }

        // Ctrl+Tab from the drawing, once for each pane: where each press lands.
        _web.GrabFocus();
        var walk = new List<string>();
        // One press per pane, so the walk can show whether the cycle comes back round.
        var budget = FocusPanes().Count;
        for (var i = 0; i < budget; i++)
        {
            CyclePane(true);
            walk.Add(CurrentPane() is { } p ? PaneName(p) : "?");
        }

        lines.Add("[keys] Ctrl+Tab from the drawing: " + string.Join(" → ", walk));
        lines.Add($"[keys] tool keys reaching text fields: {misrouted}");
    }

    // Whether the page offers the area program; when it does, the saved
    // firm table is handed to it.
    async Task DetectAreaProgramFeaturesAsync()
    {
        // !! coerces to a boolean, so the page returns "true" or "false"; anything else counts as
        // no program.
        _hasProgram = await ScriptStringAsync(
            "JSON.stringify(!!(window.allelin && window.allelin.program"
            + " && typeof window.allelin.program.toggle === 'function'))") == "true";
        var firm = AreaProgramSettings.FirmTable;
        if (_hasProgram && firm != null)
            await RunScriptAsync(AreaProgramText.FirmTableScript(firm));
    }

    // The document menu is one list, so the area program item is appended
    // to it with the same gating as the other Pro items.
    static Gio.Menu WithAreaProgram(Gio.Menu document, bool pro)
    {
        AppendGated(document, pro,
            Section(("Area Program…", "area-program", null)));
        return document;
    }

    void BuildAreaProgramActions()
    {
        DocAction("area-program", Gated(Command.AreaProgram, () =>
        {
            RunScriptAsync("window.allelin.program && window.allelin.program.toggle(); 0");
        }));
    }

    void SyncAreaProgramActions(System.Action<string, bool> enable)
    {
        // The item is enabled only with a loaded document, a page that offers the program, and the
        // command allowed.
        enable("area-program", _loaded && _hasProgram && Allowed(Command.AreaProgram));
    }

    void OnAreaProgramMessage(string type, JsonElement m)
    {
        switch (type)
        {
            case "programOpen":
                _ = OpenForAreaProgramAsync(AreaProgramText.ParseOpen(m));
                break;
            case "programSave":
                _ = SaveForAreaProgramAsync(AreaProgramText.ParseSave(m));
                break;
            case "programFirmTable":
                var firm = AreaProgramText.ParseFirmTable(m);
                // A firm table that fails to parse leaves the saved one as it was.
                if (firm != null) AreaProgramSettings.FirmTable = firm;
                break;
        }
    }

    // The page asks for file work through the messages OnAreaProgramMessage
    // routes here. Open hands the chosen workbook to the page; Save writes
    // the page's bytes under a name the user picks.
    async Task OpenForAreaProgramAsync((string Kind, string Title) ask)
    {
        // With the window closed or no document, the request is dropped without a reply to the
        // page.
        if (_closed || !_loaded) return;
        var file = await Dialogs.OpenFileAsync(Window, ask.Title,
            _path != null ? Path.GetDirectoryName(_path) : null,
            Dialogs.Filter("Excel workbooks and CSV files",
                "*.xlsx", "*.XLSX", "*.csv", "*.CSV", "*.txt"),
            Dialogs.Filter("All files", "*"));
        if (file == null)
        {
            // Cancelling is reported so the page knows the request has ended.
            await RunScriptAsync(AreaProgramText.CancelledScript(ask.Kind));
            return;
        }
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(Window, "Couldn't read the file", e.Message);
            return;
        }
        var r = await PageAsync(
            "return await window.allelin.program.opened(kind, file);",
            AreaProgramText.OpenedArgs(ask.Kind, Path.GetFileName(file), bytes));
        if (!r.Ok && Program.Debug)
            Console.Error.WriteLine("[program] opened: " + r.Error);
    }

    async Task SaveForAreaProgramAsync(AreaProgramText.SaveRequest r)
    {
        if (_closed || r.Bytes == null) return;
        var save = await Dialogs.SaveFileAsync(Window,
            "Export "
            + (r.SavedTitle == "Code table saved" ? "Table" : "Code Summary"),
            _path != null ? Path.GetDirectoryName(_path) : null, r.Name,
            Dialogs.Filter(r.FilterName, r.FilterPattern));
        if (save == null) return;
        // A name pointed at an open document would overwrite it.
        if ((_path != null && AppSettings.SamePath(save, _path))
            || _app.Windows.Any(w => w.DocumentPath is { } d
                && AppSettings.SamePath(d, save)))
        {
            await Dialogs.InfoAsync(Window, "That is the open document. Choose another name.", "");
            return;
        }
        // why carries the failure text for both the report and the dialog.
        if (!AreaProgramText.Write(save, r.Bytes, out var why))
        {
            ReportFailureMessage("export", why);
            await Dialogs.InfoAsync(Window, "Couldn't save the file", why);
            return;
        }
        await Dialogs.InfoAsync(Window, r.SavedTitle,
            AreaProgramText.SavedText(Path.GetFileName(save),
                Path.GetFileName(Path.GetDirectoryName(save) ?? "")));
    }

    // ------------------------------------------------------------ lifecycle

    void ResetRecovery()
    {
        _awaitingRecovery = false;
        _recoveredOpen = false;
        _protectedShown = false;
    }

    // Shared by every page load so the configured autosave interval
    // reaches a fresh page.
    void PushAutosave()
    {
        // Nothing is sent before the page is ready; the next load calls this again.
        if (!_pageReady) return;
        var seconds = AutosaveSetting.Seconds(
            AppSettings.AutosaveMinutes, Edition.IsPro)
            .ToString(CultureInfo.InvariantCulture);
        // The typeof guard lets a page without setAutosave ignore the call. Seconds are formatted
        // invariantly so the decimal separator is always a dot.
        RunScriptAsync("if (typeof window.allelin.setAutosave === 'function') "
            + $"window.allelin.setAutosave({seconds}); 0");
        RunScriptAsync(Compaction.SetScript(AppSettings.CompactAfter));
    }

    /// <summary>
    /// async void, so every failure must be caught here; an escaping exception would reach no
    /// caller.
    /// </summary>
    async void BeginRecovery(string path, string autosave, DateTime time)
    {
        try
        {
            // Only when the document path is the autosave copy itself does recovery go through the
            // page's edited-copy check.
            var viaEdited = path == autosave;
            // Without a check code for that time, the autosave is opened directly with an empty
            // checksum.
            var (openPath, checksum) = viaEdited && RecoveryCheckCode.Has(time)
                ? await AcquireRecoveryCheckerAsync(autosave) : (autosave, "");
            if (!viaEdited)
            {
                await OpenQuietlyAsync("openForRecovery", path, autosave, time);
                return;
            }
            // The page reads documents through the document scheme: the copy is served under the
            // document's own save target. checkPath is sent only when the checker moved the file;
            // an empty string becomes undefined through ||. A page without openForRecovery falls
            // back to a plain open. The wait is up to 600 s.
            if (_docUrl != null) DocumentScheme.Unregister(_docUrl);
            _docUrl = DocumentScheme.RegisterRecovered(path, openPath);
            await PageAsync("const cb = window.allelin && "
                + "typeof window.allelin.openForRecovery === 'function'\n"
                + "  ? window.allelin.openForRecovery(path, title, "
                + "checkPath || undefined, checksum)"
                + ": window.allelin.open(path, title);\n"
                + "return await Promise.resolve(cb);",
                new JsonObject { ["path"] = _docUrl, ["title"] = time.ToString("F"),
                      ["checkPath"] = openPath != autosave ? autosave : "", ["checksum"] = checksum },
                TimeSpan.FromSeconds(600));
            if (Program.Debug) Console.Error.WriteLine("[recovery] unsaved edits opened");
        }
        catch (Exception e)
        {
            if (Program.Debug)
                Console.Error.WriteLine($"[recovery] edited copy failed: {e.Message}");
            // Any failure, the timeout included, is reported to the page and ends recovery as
            // failed.
            Call($"openEditedCheckFailed({Js($"Allelin could not read the unsaved copy of {path}")})");
            FinishRecovery(false);
        }
    }

    /// <summary>A still copy of the autosave to open, and its check code: the autosave can be
    /// rewritten while the page reads. Without a copy, the autosave itself and an empty code.</summary>
    async Task<(string, string)> AcquireRecoveryCheckerAsync(string autosave)
    {
        try
        {
            return await Task.Run(() =>
            {
                var copy = Path.Combine(Path.GetTempPath(), "allelin-recovery-" + Guid.NewGuid().ToString("N") + Path.GetExtension(autosave));
                File.Copy(autosave, copy);
                return (copy, RecoveryCheckCode.Of(copy));
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            if (Program.Debug) Console.Error.WriteLine($"[recovery] checker: {e.Message}");
            return (autosave, "");
        }
    }

    /// <summary>Offers the document's newer autosave back: Recover opens it in the document's
    /// place as unsaved changes, Discard deletes it and opens the file as it is on disk.</summary>
    async Task OpenQuietlyAsync(string function, string path, string autosave, DateTime time)
    {
        _awaitingRecovery = true;
        CrashLog.Trail.Record("recovery", function);
        var choice = await Dialogs.ChooseAsync(Window, SaveTexts.RecoverTitle(time, DateTime.Now),
            SaveTexts.RecoverBody(Path.GetFileName(path)),
            [("discard", SaveTexts.Discard), ("recover", SaveTexts.Recover)], "recover");
        // Another document may have opened while the question was up.
        if (_closed || _path != path) return;
        var recover = choice == "recover" && File.Exists(autosave);
        if (recover)
        {
            if (_docUrl != null) DocumentScheme.Unregister(_docUrl);
            _docUrl = DocumentScheme.RegisterRecovered(path, autosave);
        }
        else AutosaveStore.Shared.Remove(path);
        FinishRecovery(recover);
    }

    /// <summary>Ends the wait for recovery and opens the document: recovered, or as it is on disk.</summary>
    void FinishRecovery(bool recovered)
    {
        _awaitingRecovery = false;
        _recoveredOpen = recovered;
        if (Program.Debug) Console.Error.WriteLine(recovered ? "[recovery] unsaved edits recovered" : "[recovery] opened as saved");
        if (_pageReady) SendOpen();
    }

    void OnProtected(string message)
    {
        // Shown once until ResetRecovery clears the flag.
        if (_protectedShown) return;
        _protectedShown = true;
        _ = Dialogs.InfoAsync(Window,
            SaveTexts.ProtectedTitle(_path != null ? DisplayName : null), message);
    }

    // ------------------------------------------------------ editor Fit Band
    // The fit button: a plain click is Fit Page, an Alt-click Fit Width and
    // a right-click the preset menu.

    Button BuildFitBandButton()
    {
        var button = Button.NewFromIconName("zoom-fit-best-symbolic");
        button.AddCssClass("flat");
        button.AddCssClass("rs-momentary");
        button.SetValign(Align.Center);
        button.SetFocusOnClick(false);
        button.SetTooltipText(
            "Fit Page (Ctrl+0); Alt-click: Fit Width (Ctrl+1); right-click: Actual Size (Ctrl+2)");
        // The labelled presentation of the action: Fit Page by default,
        // its description naming Alt-click.
        A11y.Label(button, AccessibleText.Button("Fit Page", "Ctrl+0"),
            "Fit the sheet in the window; Alt-click fits its width");
        // width is set by the Alt state of the press and cleared after each click, so it never
        // carries over.
        var width = false;
        var alt = GestureClick.New();
        alt.SetButton(1);
        // Capture phase so the Alt state is read before the button's own click handling fires
        // OnClicked.
        alt.SetPropagationPhase(PropagationPhase.Capture);
        alt.OnPressed += (g, _) =>
            width = (g.GetCurrentEventState() & ModifierType.AltMask) != 0;
        button.AddController(alt);
        button.OnClicked += (_, _) =>
        {
            Toolbar(width ? "view.fitWidth" : "view.fitPage");
            Call(width ? "fitWidth()" : "fit()");
            width = false;
        };
        var right = GestureClick.New();
        right.SetButton(3);
        right.OnPressed += (g, _) =>
        {
            // With no document the right-click is left unclaimed and does nothing.
            if (!_loaded) return;
            g.SetState(EventSequenceState.Claimed);
            ShowFitBandMenu(button);
        };
        button.AddController(right);
        _needsDocument.Add(button);
        return button;
    }

    void ShowFitBandMenu(Widget parent)
    {
        // The menu is built once and stays parented to the first button passed in.
        if (_fitBandMenu == null)
        {
            var menu = Section(("Fit Page", "fit-page", "<Control>0"),
                ("Fit Width", "fit-width", "<Control>1"),
                ("Actual Size", "actual-size", "<Control>2"));
            _fitBandMenu = PopoverMenu.NewFromModel(menu);
            _fitBandMenu.SetParent(parent);
            _fitBandMenu.SetHasArrow(false);
        }
        _fitBandMenu.Popup();
    }

    // ------------------------------------------------------ slim editor band

    // A narrow band shows the panel toggles as glyphs; a toggle without a
    // glyph keeps its word. A wide band spells every toggle out.
    void SetBandTerse(bool terse)
    {
        // Repeated calls with the same width are no-ops.
        if (_bandTerse == terse) return;
        _bandTerse = terse;
        foreach (var (toggle, word) in _bandWords)
        {
            var key = word.ToLowerInvariant();
            if (terse && BandGlyph.For(key) is { } steps)
            {
                toggle.RemoveCssClass("rs-band-word");
                toggle.SetChild(PopOutGlyphArea.New(steps, 14));
                continue;
            }
            // A toggle with no glyph keeps whatever word it already shows.
            if (terse) continue;

            toggle.SetLabel(word);
            toggle.AddCssClass("rs-band-word");
            PadWord(toggle);
        }
        // Words are wider than glyphs, so the band is fitted again.
        if (!terse) QueueFitBand();
        if (Program.Debug) Console.Error.WriteLine(
            "[band] panel toggles " + (terse ? "glyphs" : "words"));
    }

    // A word toggle's label gets margins that make up what its drawn ink
    // falls short of 8px on either side.
    static void PadWord(ToggleButton toggle)
    {
        if (toggle.GetChild() is not Label label) return;
        var (roleW, plainW) = LabelInk(label);
        // Ink wider than 8px gives a negative under-fill.
        var (start, end) = EvenPads(8 - roleW, 8 - plainW);
        if (label.GetMarginStart() != start) label.SetMarginStart(start);
        if (label.GetMarginEnd() != end) label.SetMarginEnd(end);
    }

    // Whole-pixel margins for the two under-fills: of the floor and ceiling
    // combinations, the one whose two roundings differ least, and among
    // those the one with the least rounding overall.
    static (int Start, int End) EvenPads(double startUnder, double endUnder)
    {
        // Rounding each under-fill on its own is the fallback, clamped at 0; it stands only when
        // every floor/ceiling pair has a negative side, e.g. both under-fills below -1.
        var best = (Start: Math.Max(0, (int)Math.Round(startUnder)),
            End: Math.Max(0, (int)Math.Round(endUnder)));
        var bestOver = double.MaxValue;
        var bestSpread = double.MaxValue;
        foreach (var s in new[] { (int)Math.Floor(startUnder), (int)Math.Ceiling(startUnder) })
        foreach (var e in new[] { (int)Math.Floor(endUnder), (int)Math.Ceiling(endUnder) })
        {
            // A negative margin is never chosen. An under-fill between -1 and 0 still offers 0 as
            // its ceiling.
            if (s < 0 || e < 0) continue;
            // over is how unevenly the two sides round. With 2.4 and 1.6, (2,1) and (3,2) both
            // give 0.2 and both give spread 1.0; the strict comparisons keep the first found,
            // (2,1).
            var over = Math.Abs(s - startUnder - (e - endUnder));
            var spread = Math.Abs(s - startUnder) + Math.Abs(e - endUnder);
            // The 1e-9 tolerance treats floating-point near-ties as ties, so spread decides them.
            if (over < bestOver - 1e-9
                || (Math.Abs(over - bestOver) <= 1e-9 && spread < bestSpread))
            { best = (s, e); bestOver = over; bestSpread = spread; }
        }
        return best;
    }

    // Each group of band controls sits in its own well.
    static Box BandWell(params Widget[] cells)
    {
        // A well holding a rule has no spacing; its controls are spaced by
        // margins instead, so the rule sits flush.
        var tight = cells.Any(c => c is Gtk.Separator);
        var well = Box.New(Orientation.Horizontal, tight ? 0 : 3);
        well.AddCssClass("rs-band-well");
        well.SetValign(Align.Center);
        Widget prev = null;
        foreach (var cell in cells)
        {
            // A rule is the well's own seam, not a cell.
            if (cell is not Gtk.Separator) cell.AddCssClass("rs-band-cell");
            cell.SetValign(Align.Center);
            // Neighbouring controls in such a well keep a small gap; a rule
            // and the controls beside it do not.
            if (tight && prev != null && prev is not Gtk.Separator && cell is not Gtk.Separator)
                cell.SetMarginStart(3);
            well.Append(cell);
            prev = cell;
        }
        return well;
    }

    // Records a band command for telemetry.
    static void Toolbar(string id) => Telemetry.Command(id, null, "toolbar");

    Box BuildBandGroup()
    {
        var undo = IconButton("edit-undo-symbolic", "Undo (Ctrl+Z)",
            () => { Toolbar("edit.undo"); Call("undo()"); });
        var redo = IconButton("edit-redo-symbolic", "Redo (Ctrl+Shift+Z)",
            () => { Toolbar("edit.redo"); Call("redo()"); });
        _needsDocument.Add(undo);
        _needsDocument.Add(redo);
        var wellUndo = BandWell(undo, redo);
        _undoRedo.Add(wellUndo);

        // 0.8 and 1.25 are reciprocals, so zooming out then in returns to the same level.
        _bandZoomOut = IconButton("zoom-out-symbolic", "Zoom out (Ctrl+−)",
            () => { Toolbar("view.zoomOut"); Call("zoomBy(0.8)"); });
        // The zoom level is a menu of presets.
        _zoomMenu = MenuButton.New();
        _zoomMenu.SetChild(_zoomLabel);
        _zoomMenu.SetTooltipText("Zoom presets");
        _zoomMenu.AddCssClass("flat");
        _zoomMenu.AddCssClass("rs-band-level");
        _zoomMenu.SetMenuModel(ZoomMenu());
        _zoomMenu.SetDirection(ArrowType.Up);
        _bandZoomIn = IconButton("zoom-in-symbolic", "Zoom in (Ctrl++)",
            () => { Toolbar("view.zoomIn"); Call("zoomBy(1.25)"); });
        foreach (var w in new Widget[] { _bandZoomOut, _zoomMenu, _bandZoomIn })
            _needsDocument.Add(w);
        _fitBandButton = BuildFitBandButton();
        var wellFit = BandWell(_bandZoomOut, _zoomMenu, _bandZoomIn, _fitBandButton);

        _paletteToggle = WordToggle("Palette",
            "Tool Palette (Ctrl+Shift+T): the tools in a floating window",
            () => { Toolbar("view.toolPalette"); ToggleToolPalette(); });
        _paletteSeparator = Separator();
        _paletteSeparator.AddCssClass("rs-band-rule");
        _sidebarToggle = WordToggle("Sheets", "Sheets and Search (Ctrl+Alt+S)",
            () => { Toolbar("view.showSheets"); ToggleSidebar(); });
        _listToggle = WordToggle("Markups", "Markups List (Ctrl+Alt+M)",
            () => { Toolbar("view.showMarkupsList"); ToggleMarkupsList(); });
        _inspectorToggle = WordToggle("Properties", "Properties (Ctrl+Alt+P)",
            () => { Toolbar("view.showProperties"); ToggleInspector(); });
        _layersToggle = WordToggle("Layers", "Show or hide the Layers panel",
            () => { Toolbar("view.layersPanel"); ToggleLayersPanel(); UpdateToolbar(); });
        var wellPanels = BandWell(_paletteToggle, _paletteSeparator,
            _sidebarToggle, _listToggle, _inspectorToggle, _layersToggle);
        // The palette and panel toggles read as one cluster.
        wellPanels.AddCssClass("rs-band-cluster");

        _bandGroup = Box.New(Orientation.Horizontal, 4);
        _bandGroup.AddCssClass("rs-band-group");
        _bandGroup.SetValign(Align.Center);
        _bandGroup.SetMarginStart(12);
        A11y.Role(_bandGroup, AccessibleRole.Group);
        A11y.Label(_bandGroup, "Undo, zoom and panels", null);
        _bandGroup.Append(wellUndo);
        _bandGroup.Append(wellFit);
        _bandGroup.Append(wellPanels);
        InstallBandGroupFocus();
        return _bandGroup;
    }

    // The band is one focusable region: Tab lands on a single control and
    // the arrows move between them, rather than Tab crossing every control.
    // A focus that arrives another way makes its control the next stop.
    List<Widget> BandGroupMembers()
    {
        var found = new List<Widget>();
        // Controls are found one level inside each well; separators and anything not a button are
        // skipped. Toggle buttons count because they are buttons.
        for (var el = _bandGroup.GetFirstChild(); el != null; el = el.GetNextSibling())
            for (var ctl = el.GetFirstChild(); ctl != null; ctl = ctl.GetNextSibling())
                if (ctl is Button or MenuButton) found.Add(ctl);
        return found;
    }

    void UpdateBandRoving()
    {
        if (_bandGroup == null) return;
        var members = BandGroupMembers();
        var reachable = members.Where(Reachable).ToList();
        // The roving stop is kept while it stays reachable; otherwise the first reachable control
        // takes over.
        if (_bandRovingStop == null || !reachable.Any(m => Same(m, _bandRovingStop)))
            _bandRovingStop = reachable.FirstOrDefault();
        // Only the stop can take focus, so Tab lands on one control. None can when nothing is
        // reachable.
        foreach (var m in members)
            m.SetCanFocus(_bandRovingStop != null && Same(m, _bandRovingStop));
    }

    void InstallBandGroupFocus()
    {
        foreach (var m in BandGroupMembers())
        {
            // Clicks must not move focus into the band; a MenuButton's inner button is covered
            // too.
            m.SetFocusOnClick(false);
            for (var ctl = m.GetFirstChild(); ctl != null; ctl = ctl.GetNextSibling())
                if (ctl is Button b) b.SetFocusOnClick(false);
        }
        var keys = EventControllerKey.New();
        // Capture phase takes the arrows before the focused control handles them.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            var members = BandGroupMembers();
            var focused = Window.GetFocus();
            var current = focused == null ? null
                : members.FirstOrDefault(m => Same(m, focused) || focused.IsAncestor(m));
            // Keys pressed while focus is outside the band's controls pass through.
            if (current == null) return false;
            // Arrows with Ctrl, Alt or Shift are left to other handlers.
            if ((e.State & (ModifierType.ControlMask | ModifierType.AltMask
                | ModifierType.ShiftMask)) != 0) return false;
            var step = e.Keyval is KeyLeft or KeyUp ? -1
                : e.Keyval is KeyRight or KeyDown ? 1 : 0;
            if (step == 0) return false;
            var reachable = members.Where(Reachable).ToList();
            var at = reachable.FindIndex(m => Same(m, current));
            if (at < 0 || reachable.Count == 0) return false;
            // C# % keeps the sign of the dividend, so the count is added back before the second %.
            // With at 0, step -1 and 5 reachable, (-1 % 5 + 5) % 5 = 4, which wraps to the last
            // control.
            var next = reachable[((at + step) % reachable.Count + reachable.Count) % reachable.Count];
            _bandRovingStop = next;
            _keyboardNav = true;
            UpdateBandRoving();
            next.GrabFocus();
            return true;
        };
        _bandGroup.AddController(keys);
        var focus = EventControllerFocus.New();
        focus.OnEnter += (_, _) =>
        {
            var focused = Window.GetFocus();
            if (focused == null) return;
            var hit = BandGroupMembers().FirstOrDefault(m => Same(m, focused) || focused.IsAncestor(m));
            if (hit != null) _bandRovingStop = hit;
        };
        _bandGroup.AddController(focus);
        UpdateBandRoving();
    }

    void QueueFitBand()
    {
        // Only one fit is pending at a time, and none after the window closes.
        if (_bandFitQueued || _closed || _bandGroup == null) return;
        _bandFitQueued = true;
        // Runs after GTK's resize processing, so the labels reflect the
        // window being fit rather than its request a frame earlier.
        GLib.Functions.IdleAdd(100, () => { _bandFitQueued = false; if (!_closed) FitBand(); return false; });
    }

    // The width a widget would like, or 0 while it is hidden.
    static int Natural(Widget w)
    {
        if (!w.GetVisible()) return 0;
        w.Measure(Orientation.Horizontal, -1, out _, out var natural, out _, out _);
        return natural;
    }

    Widget[] BandLeftGroups() =>
        new Widget[] { _statusSheet, _statusLabel, _statusScale, _statusForm, _statusExtra };

    void BandOwnerShows(bool shows, params Widget[] widgets)
    {
        foreach (var w in widgets)
        {
            if (w == null) continue;
            // _bandOwnerHidden holds the widgets the band's owner has hidden; ApplyBandVisible
            // takes it into account.
            if (shows) _bandOwnerHidden.Remove(w);
            else _bandOwnerHidden.Add(w);
            ApplyBandVisible(w);
        }
    }
}
