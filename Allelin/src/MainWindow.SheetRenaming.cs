/*
 * Runs the window's set-level operations and the sidebar's in-place sheet renaming. The set
 * operations are applying a sheet index, exporting a transmittal and printing a set. Each one
 * copies the set folder and file list first. Where page counts matter it saves unsaved edits, then
 * calls the page script through PageAsync or RunSetOpAsync and ends with a report dialog; most
 * steps after an await check _closed because the window may have gone. Renaming swaps a row's
 * label for an entry held in _sheetEditors, and BeginSheetRename and EndSheetRename share
 * _renamingSheet, _renameShown and _renameRef. Title block labels and detected sheet numbers come
 * back from the page and are pushed into the model and the sidebar.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GLib;
using Gdk;
using Gtk;
using WebKit;
using ModifierType = global::Gdk.ModifierType;
using DateTime = System.DateTime;
using TimeSpan = System.TimeSpan;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// The three _has flags gate the print set, sheet index and transmittal commands; _renameEnding
    /// blocks re-entry into EndSheetRename, and _printDialogOpen stops a second print dialog while
    /// one is showing.
    /// </summary>
    private bool _hasPrintSet, _hasSheetIndex, _hasTransmittal, _renameEnding, _printDialogOpen;
    /// <summary>
    /// Set to an empty list just before a print run and taken back to null when it returns, so it
    /// is non-null only while a run is in progress.
    /// </summary>
    private List<string>? _printSetCopies;
    /// <summary>The sheet being renamed, as the page knew it when the rename began.</summary>
    private System.Text.Json.Nodes.JsonNode? _renameRef;

    /// <summary>Removes the copies a print run composed and didn't send.</summary>
    private static void DiscardPrintCopies(List<string>? copies)
    {
        // A null list deletes nothing; each copy is handed to PrintComposer.TryDelete on its own.
        foreach (var copy in copies ?? []) PrintComposer.TryDelete(copy);
    }
    /// <summary>
    /// Created by the first ShowSheetMenu call and reused after that, with only its menu model
    /// replaced.
    /// </summary>
    private PopoverMenu? _sheetMenu;

    /// <summary>
    /// Applies the chosen rows to the open document when set is false, or to the files of the set
    /// when it is true; the outcome planned by SheetIndexModel.Plan gathers per-step results and
    /// errors and is shown in one report either way.
    /// </summary>
    private async Task ApplySheetIndexAsync(SheetIndexChoice choice, IReadOnlyList<IndexSheet> sheets, bool set)
    {
        var rows = choice.Rows;
        var outcome = SheetIndexModel.Plan(rows, sheets, set);

        if (!set)
        {
            // The page applies labels, titles and reordering in a single call with a two-minute
            // limit, running ensureLabels first when the page has it.
            var call = await PageAsync(
                "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.sheetIndex.apply(o));",
                SheetIndexBatch.ApplyArgs(rows, sheets, choice.Titles, choice.Reorder), TimeSpan.FromMinutes(2));
            if (_closed) return;
            // A failed call and a failed step are reported alike, step by step
            SheetIndexBatch.ReadApplied(call.Ok ? call.Value : default, call.Ok ? null : call.Error, outcome);
            await ShowSheetIndexReportAsync(outcome, set: false, choice);
            return;
        }

        // The folder and the file keys are captured before any await; the batch shares, the stored
        // order and ReloadSetOrder all use these copies rather than the live fields.
        var folder = _setFolder;
        var keys = _setFiles.Select(f => f.Path).ToList();
        // Only files with a share of the index get a batch entry; if no file has one, no batch
        // runs but the index is still stored below.
        var shares = SheetIndexModel.PerFile(rows, sheets, keys, choice.Titles);
        if (shares.Count > 0)
        {
            // Built with the set's path comparer; byKey[s.Key] relies on every share key coming
            // from keys, which were taken from _setFiles.
            var byKey = _setFiles.ToDictionary(f => f.Path, SetPaths.Comparer);
            var files = shares.Select(s => SheetIndexBatch.SheetInfoFile(FileArg(byKey[s.Key]), s)).ToList();
            var run = await RunSetOpAsync(SetOp.Index,
                "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.batch.runAll(files, 'sheetInfo', args, { save: 'changed' })",
                files);
            if (run == null) return;                                                      // stopped
            await AfterSetRunAsync(run);
            if (_closed) return;
            // A run error takes the place of the per-file results in the outcome; storing the
            // index still goes ahead.
            if (run.Error != null) outcome.Error = run.Error;
            else SheetIndexBatch.AddSetResults(outcome, run.Results);
        }

        // The stored index keeps only the rows marked Use.
        var changes = new List<KeyValuePair<string, JsonNode>>
        {
            new("index", SheetIndexBatch.RowsJson(rows.Where(r => r.Use)))
        };
        if (choice.Reorder)
        {
            // The folder's own file order now continues the index
            var order = SheetIndexModel.FileOrder(rows, sheets, keys);
            outcome.Moved = SheetIndexModel.Moved(keys, order);
            changes.Add(new KeyValuePair<string, JsonNode>("order", SetDefinition.OrderJson(folder, order)));
        }
        // The definition is written off the UI thread; a false result appends to any existing
        // error after a blank line instead of replacing it.
        var stored = await Task.Run(() => SetDefinition.Update(folder, changes));
        if (!stored) outcome.Error = (outcome.Error is { Length: > 0 } ? outcome.Error + "\n\n" : "")
            + "The set's index couldn't be stored: " + SetDefinition.PathIn(folder) + " is not writable.";

        // Only a reorder changes the folder's order, so the panel is reloaded only then.
        if (choice.Reorder) ReloadSetOrder(folder);

        await ShowSheetIndexReportAsync(outcome, set: true, choice);
    }

    private void ReloadSetOrder(string folder)
    {
        // Skips the reload if the window closed or a different folder was opened while the index
        // was applied.
        if (_closed || !string.Equals(_setFolder, folder, StringComparison.Ordinal)) return;
        var files = SheetSets.ListFolder(folder);
        if (files.Count == 0) return;   // keep the open files rather than emptying the panel
        _setFiles = files;
        FillSetList();
        SyncActionStates();
    }

    private Task ShowSheetIndexReportAsync(IndexOutcome outcome, bool set, SheetIndexChoice choice) =>
        ShowSetReportAsync(SheetIndexText.ReportTitle(outcome), SheetIndexText.ReportBody(outcome, set, choice.Titles, choice.Reorder));

    /// <summary>
    /// The index stored in the set definition wins; otherwise, if a document is loaded and has the
    /// sheet index feature, the page detects one. Null means the cover gets no index.
    /// </summary>
    private async Task<JsonArray> CoverIndexAsync()
    {
        var stored = SetDefinition.StoredIndex(_setFolder);
        if (stored is not null) return stored;
        if (!_loaded || !_hasSheetIndex) return null;
        var detect = await PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.sheetIndex.detect({}));",
            new JsonObject(), TimeSpan.FromMinutes(2));
        return detect.Ok ? SheetIndexModel.CoverRows(detect.Value) : null;
    }

    private async Task ExportTransmittalAsync()
    {
        // Both the command flag and CanRunSetOpAsync must allow the export before any dialog
        // opens.
        if (!_hasTransmittal || !await CanRunSetOpAsync()) return;

        var folder = _setFolder;
        var suggested = TransmittalBatch.FileName(folder);
        // Trailing separators are trimmed so the dialog opens in the folder's parent: "/a/b/"
        // becomes "/a/b", whose directory is "/a".
        var onDisk = Path.GetDirectoryName(folder.TrimEnd('/', '\\'));
        var target = await Dialogs.SaveFileAsync(Window, "Export Transmittal…".TrimEnd('…'), onDisk, suggested, [Dialogs.PdfFilter()]);
        if (target == null || _closed) return;
        // A name without .pdf gets it appended, unless a file with that exact name exists. The
        // dialog only confirmed the name as typed, so replacing the extended name is asked about
        // separately.
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
        {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed) return;
        }

        // Writing the transmittal over one of the set's own files is refused.
        if (_setFiles.Any(f => AppSettings.SamePath(f.Path, target)))
        {
            await Dialogs.InfoAsync(Window, "\"" + Path.GetFileName(target) + "\" is a file of the set",
                "Choose another name for the transmittal.");
            return;
        }

        if (_dirty && !await SaveAsync(false)) return;   // a sheet count needs every page
        // Fills _setCache, from which the sheets are read in the set's order.
        await LoadSetModelsAsync();
        if (_closed) return;

        var index = await CoverIndexAsync();
        var sheets = TransmittalBatch.SetSheets(_setCache.Ordered(_setFiles));
        // The target gets a document URL that the page script writes through; it is unregistered
        // as soon as the call returns, whatever the result.
        var url = DocumentScheme.Register(target);
        DocumentScheme.SetExportTarget(url, target, false);
        var options = TransmittalBatch.Options(folder, TransmittalBatch.Today(DateTime.Now), sheets, index);
        var call = await InSetQueueAsync(() => PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.batch.transmittal(url, options)",
            TransmittalBatch.Args(url, options), SetBatch.Timeout));
        DocumentScheme.Unregister(url);
        if (_closed || call == null) return;                    // queue cancelled
        if (!call.Ok)
        {
            await ShowSetReportAsync("Couldn't export the transmittal", call.Error);
            return;
        }
        // Any result that is not an integer number is reported as 0 bytes.
        var pdfBytes = call.Value.ValueKind == JsonValueKind.Number && call.Value.TryGetInt64(out var bytes) ? bytes : 0;
        await ShowSetReportAsync("Transmittal exported", TransmittalBatch.ReportBody(
            Path.GetFileName(target), sheets.Count, _setFiles.Count, index?.Count, pdfBytes));
    }

    private async Task<PrintContext> BuildPrintSetContextAsync()
    {
        // The default printer is only asked for when at least one printer exists, and all
        // printers' details are fetched concurrently.
        var printers = await CupsPrinting.PrintersAsync();
        var systemDefault = printers.Count > 0 ? await CupsPrinting.DefaultPrinterAsync() : null;
        var details = new Dictionary<string, PrinterInfo>();
        foreach (var (printer, info) in await Task.WhenAll(printers.Select(async p => (printer: p, info: await CupsPrinting.InfoAsync(p)))))
            details[printer] = info;

        // SheetCount is the open document's page total, or 0 with no document open; FallbackPaper
        // is A4 in points for metric regions and US Letter otherwise.
        return new PrintContext
        {
            FileTitle = SetFolderName,
            Set = new PrintSetInfo(SetFolderName, _setFiles.Count, 0, SetDefinition.HasIndex(_setFolder)),
            SheetCount = _path != null ? PageTotal : 0,
            Labels = PrintSetLabels(),
            Printers = printers,
            DefaultPrinter = systemDefault,
            PrinterDetails = name => details.GetValueOrDefault(name),

            NoPrinterText = "No printer installed (the PDF opens in your viewer)",
            DeliveryNote = printers.Count == 0
                ? "No CUPS printer was found: Print… opens the composed PDF in your viewer, and Print as PDF… saves it."
                : "",
            DialogFollows = printers.Count == 0 || !CupsPrinting.Available,
            FallbackPaper = System.Globalization.RegionInfo.CurrentRegion.IsMetric ? (595.28, 841.89) : (612, 792),
        };
    }

    private async Task PrintSetAsync()
    {
        // The dialog flag is cleared in the finally below, even when building the context or
        // showing the dialog throws.
        if (!_hasPrintSet || _printDialogOpen || !await CanRunSetOpAsync()) return;

        _printDialogOpen = true;
        PrintDialogResult result;
        PrintModel model;
        try
        {
            var context = await BuildPrintSetContextAsync();
            if (_closed) return;
            model = new PrintModel(context, PrintStore.Get, printAnyway: null, PrintStore.LastPrinter);
            // The target check flags paths that are files of the set or documents open in any
            // window of the app; preview is offered only when a document is open.
            var dialog = new PrintDialog(model, Window, Composer.ComposeAsync, PrintProgressAsync,
                target => _setFiles.Any(f => AppSettings.SamePath(f.Path, target))
                    || _app.Windows.Any(w => w.DocumentPath is { } p && AppSettings.SamePath(p, target)),
                _setFolder, _path != null ? PrintPreviewAsync : null);
            result = await dialog.ShowAsync(Window);
        }
        finally { _printDialogOpen = false; }
        // Only the two set actions continue, and a path is passed only for SetPdf, which selects
        // the PDF branch of the plan.
        if (_closed || result is not { Action: PrintDialogAction.PrintSet or PrintDialogAction.SetPdf }) return;

        await RunPrintSetAsync(model, result.Action == PrintDialogAction.SetPdf ? result.Path : null);
    }

    // An optional integer in the batch's Extra object
    private static int ExtraInt(JsonObject extra, string name) =>
        extra[name] is { } node && Styles.Number(node) is { } value && double.IsFinite(value) ? (int)value : 0;

    // Saves, prints and reports
    private async Task RunPrintSetAsync(PrintModel model, string pdf)
    {
        // The file list is a snapshot, so the send loop's indices match the files that were queued
        // even if the panel changes meanwhile.
        var folder = _setFolder;
        var files = _setFiles.ToList();   // the queue's snapshot
        if (files.Count == 0) return;

        var plan = PrintSetBatch.For(model.SetEach, model.SetCover, pdf != null);
        if (_dirty && !await SaveAsync(false)) return;   // the counts need the saved pages

        // The cover index is looked up only when the plan includes a cover.
        var index = plan.Cover ? await CoverIndexAsync() : null;
        var options = model.SetPageOptions();
        string exportUrl = null;
        string target;
        // For a PDF the page writes to a registered URL; for printing, the first file's document
        // URL serves as the target.
        if (plan.Pdf)
        {
            exportUrl = DocumentScheme.Register(pdf);
            DocumentScheme.SetExportTarget(exportUrl, pdf, false);
            target = exportUrl;
        }
        else target = DocUrl(files[0].Path);
        var fileArgs = files.Select(FileArg).ToList();
        // In Each mode every file entry is marked to print as its own job.
        if (plan.Each) fileArgs = fileArgs.Select(PrintSetBatch.EachFile).ToList();
        var args = PrintSetBatch.Args(options, target,
            PrintSetBatch.Finish(plan.Pdf, SetFolderName, plan.Cover, TransmittalBatch.Today(DateTime.Now), index), plan.Each);
        _printSetCopies = [];
        // In Each mode the page returns the per-file results directly. Otherwise it combines the
        // files and runs finishPrint only if no file was cancelled and at least one printed pages;
        // failing that it returns pages: 0.
        var run = await RunSetOpAsync(SetOp.Print, """
            const B = window.allelin.batch;
            if (args.each) return await B.runAll(files, "print", args.options, { save: "never" });
            B.beginPrint();
            const results = JSON.parse(await B.runAll(files, "print", args.options, { save: "never" }));
            if (results.some(r => r.cancelled) || !results.some(r => r.ok && r.result && r.result.pages > 0)) return JSON.stringify({ results, pages: 0 });
            const fin = JSON.parse(await B.finishPrint(args.target, args.finish));
            return JSON.stringify({ results, ...fin });
            """, fileArgs, args);
        // The last of these callbacks may still be in flight after the call returns
        await Task.Delay(100);
        // The copies are read and the field cleared only after the short delay above.
        var copies = _printSetCopies;
        _printSetCopies = null;
        if (exportUrl != null) DocumentScheme.Unregister(exportUrl);
        // Every early exit from here on deletes the composed copies that weren't sent.
        if (run == null || _closed)
        {
            DiscardPrintCopies(copies);
            return;
        }
        if (await ReportSetFailureAsync(SetOp.Print, run))
        {
            DiscardPrintCopies(copies);
            return;
        }

        // The failure text is read before the cancel check but only appended to reports after it.
        var skipped = SetText.Failures(run.Results);
        if (SetText.Cancelled(run.Results))
        {
            DiscardPrintCopies(copies);
            await ShowSetReportAsync("Print Set stopped", "Nothing was sent to the printer.");
            return;
        }
        // In PDF mode the page, file and cover counts come from the run's Extra object; missing or
        // non-finite values read as 0.
        if (plan.Pdf)
        {
            var (title, body) = PrintSetBatch.PdfReport(Path.GetFileName(pdf),
                ExtraInt(run.Extra, "pages"), ExtraInt(run.Extra, "files"),
                ExtraInt(run.Extra, "cover") > 0, run.Ms, run.Results);
            await ShowSetReportAsync(title, body);
            return;
        }

        if (copies.Count == 0)
        {
            await ShowSetReportAsync("Nothing to print", "No file had the sheets asked for." + skipped);
            return;
        }
        if (skipped.Length > 0) await ShowSetReportAsync("Some files were left out", skipped.Trim());

        // A single copy goes out as one job titled with the folder name.
        if (copies.Count == 1)
        {
            await SendToPrinterAsync(copies[0], model, SetFolderName);
            return;
        }

        // One job per file
        var sent = 0;
        var last = "";
        // Stops early if the window closes; each failure overwrites last, so only the most recent
        // error is reported.
        for (var i = 0; i < copies.Count && !_closed; i++)
        {
            // When copy and file counts match, copy i is titled after file i; with 3 files and 2
            // copies, each copy is titled after its own file name.
            var title = Path.GetFileNameWithoutExtension(files.Count == copies.Count ? files[i].Path : copies[i]);
            var (ok, error) = await SendCopyAsync(copies[i], model, title);
            if (ok) sent++;
            else last = error;
        }
        if (_closed) return;
        await Dialogs.InfoAsync(Window,
            sent == copies.Count ? "Sent to the printer" : "Couldn't print",
            sent == copies.Count
                ? $"{SetText.Plural(sent, "file")} of “{SetFolderName}” went to {(model.Printer.Length > 0 ? model.Printer : "your PDF viewer")}, one job each."
                : $"{sent} of {copies.Count} files were sent. {last}");
    }

    /// <summary>
    /// Wires three controllers to the sheet list: a double-click to rename, a right-click for the
    /// sheet menu, and Return, keypad Enter or F2 to rename the focused row.
    /// </summary>
    private void BuildSheetRenaming()
    {
        // Double-clicking a row renames it in place
        var pick = GestureClick.New();
        // The capture phase sees the press before the row does.
        pick.SetPropagationPhase(PropagationPhase.Capture);
        pick.OnPressed += (g, e) =>
        {
            // Only the second press of a double-click starts a rename.
            if (e.NPress != 2 || !Allowed(Command.RenameSheet)) return;
            var row = _sheetList.GetRowAtY((int)e.Y);
            if (row == null) return;
            var index = row.GetIndex();
            // GTK would select the clicked row after this press, undoing it
            GLib.Functions.TimeoutAdd(0, 60, () => { BeginSheetRename(index); return false; });
        };
        _sheetList.AddController(pick);

        // Right-clicking offers the sheet menu for the clicked row
        var pop = GestureClick.New();
        pop.SetButton(3);
        pop.OnPressed += (g, e) =>
        {
            // A click below the last row gives -1, and the menu then shows only the items that
            // need no sheet.
            _menuSheet = _sheetList.GetRowAtY((int)e.Y)?.GetIndex() ?? -1;
            ShowSheetMenu(e.X, e.Y);
        };
        _sheetList.AddController(pop);

        var key = EventControllerKey.New();
        key.SetPropagationPhase(PropagationPhase.Capture);
        key.OnKeyPressed += (_, e) =>
        {
            // Return, keypad Enter or F2
            if (e.Keyval is not (Gdk.Constants.KEY_Return or Gdk.Constants.KEY_KP_Enter or KeyF2) || _renamingSheet >= 0 || !Allowed(Command.RenameSheet))
                return false;
            // The keys pass through while a rename is open, so the entry gets Return, and also
            // when focus isn't on a row of this list.
            var row = FocusedSheetRow();
            if (row < 0) return false;
            BeginSheetRename(row);
            return true;
        };
        _sheetList.AddController(key);
    }

    /// <summary>
    /// Walks up from the focused widget to a ListBoxRow whose parent is _sheetList, comparing
    /// native handles; returns -1 when focus isn't inside a row of this list.
    /// </summary>
    private int FocusedSheetRow()
    {
        var handle = _sheetList.Handle.DangerousGetHandle();
        for (Widget w = Window.GetFocus(); w != null; w = w.GetParent())
            if (w is ListBoxRow row && row.GetParent() is { } parent && parent.Handle.DangerousGetHandle() == handle)
                return row.GetIndex();
        return -1;
    }

    /// <summary>
    /// Each row's stack shows the label and switches to the entry while renaming. The pairs are
    /// appended to _sheetEditors, so BeginSheetRename finds a row's editor by its position.
    /// </summary>
    private Widget MakeSheetNameEditor(int index, Label name)
    {
        var entry = Entry.New();
        entry.SetHexpand(true);
        entry.SetMaxLength(120);
        A11y.Label(entry, "Sheet name", null);
        // Committing first leaves no rename open, so the focus-leave handler that fires when focus
        // returns to the row does nothing.
        entry.OnActivate += (_, _) =>
        {
            EndSheetRename(commit: true);
            _sheetList.GetRowAtIndex(index)?.GrabFocus();
        };
        var focus = EventControllerFocus.New();
        focus.OnLeave += (_, _) => EndSheetRename(commit: true);   // saved, like a cell
        entry.AddController(focus);
        var key = EventControllerKey.New();
        key.SetPropagationPhase(PropagationPhase.Capture);
        key.OnKeyPressed += (_, e) =>
        {
            // Escape ends the rename without saving the text, and is handled in the capture phase
            // before the entry sees it.
            if (e.Keyval != KeyEscape) return false;
            EndSheetRename(commit: false);
            _sheetList.GetRowAtIndex(index)?.GrabFocus();
            return true;
        };
        entry.AddController(key);
        var stack = Stack.New();
        stack.SetHexpand(true);
        stack.SetHhomogeneous(false);
        stack.AddNamed(name, "label");
        stack.AddNamed(entry, "entry");
        stack.SetVisibleChildName("label");
        _sheetEditors.Add((stack, entry));
        return stack;
    }

    private void BeginSheetRename(int index)
    {
        // Does nothing without _hasSetPageLabel or for a row that has no editor.
        if (!_hasSetPageLabel || index < 0 || index >= _sheetEditors.Count) return;
        // A rename already in progress is committed first, so only one entry is open at a time.
        EndSheetRename(commit: true);
        GoToSheet(index);
        var (stack, entry) = _sheetEditors[index];
        // Keeps the label as it was shown, so EndSheetRename can tell whether the text changed.
        _renameShown = _model.LabelFor(index);
        _renamingSheet = index;
        _renameRef = PageOps.SheetRef(_model.PageInfo(index), index);   // the page's id under the shown numbering
        entry.SetText(_renameShown);
        stack.SetVisibleChildName("entry");
        entry.GrabFocus();
        // Selects all the text so typing replaces the name.
        entry.SelectRegion(0, -1);
    }

    /// <summary>
    /// While a rename is open: a removed page discards it, a page moved to another index commits it
    /// under the reference taken at the start, and an unmoved page keeps editing.
    /// </summary>
    private void FollowSheetRename(PagesChanged change)
    {
        if (_renamingSheet < 0) return;
        // A shifted page's label belongs to the same page; a page removed
        // from the document takes its entry with it
        if (SheetNaming.Follow(change.Order, _renamingSheet) is not { } to) { EndSheetRename(commit: false); return; }
        if (to == _renamingSheet) return;
        EndSheetRename(commit: true);
    }

    private void EndSheetRename(bool commit)
    {
        // Hiding the entry can move focus, and the entry's leave handler calls back here;
        // _renameEnding turns that nested call into a no-op.
        if (_renamingSheet < 0 || _renameEnding) return;
        _renameEnding = true;
        try
        {
        var index = _renamingSheet;
        // Cleared before any early return, so the rename counts as ended even if its editor is
        // gone.
        _renamingSheet = -1;
        // Falls back to a reference built from the current index when none was stored.
        var reference = _renameRef ?? PageOps.SheetRef(_model.PageInfo(index), index);
        _renameRef = null;
        if (index >= _sheetEditors.Count) return;
        var (stack, entry) = _sheetEditors[index];
        var text = entry.GetText();
        stack.SetVisibleChildName("label");
        if (!commit) return;

        // Decide compares the shown label with the typed text; None means there is nothing to
        // send.
        var decision = SheetNaming.Decide(_renameShown, text);
        if (decision.Kind == RenameKind.None || !Allowed(Command.RenameSheet) || !_hasSetPageLabel) return;
        // Only a Set decision updates the sidebar row at once; other kinds still call setPageLabel
        // but leave the row's label as it is.
        if (decision.Kind == RenameKind.Set && index < _sheetRows.Count)
            _sheetRows[index].Item2.SetLabel(decision.Label);
        // The page is addressed by the reference taken when the rename began, so a page that has
        // shifted since then still gets its label.
        Call($"setPageLabel({Js(reference)}, {Js(decision.Label)})");
        }
        finally { _renameEnding = false; }
    }

    private void ShowSheetMenu(double x, double y)
    {
        var model = Gio.Menu.New();
        if (_menuSheet >= 0)
        {
            // The clicked row is selected before the page items are added.
            SelectForMenu(_menuSheet);
            AppendSheetPageItems(model);
        }
        var post = Gio.Menu.New();
        if (_menuSheet >= 0)
            post.AppendItem(Item("Rename Sheet…", "rename-sheet"));
        // The overlay item depends on how many sheets are selected at this point.
        if (OverlayPages.SidebarItemVisible(SelectedSheets.Count))
            post.AppendItem(Item("Overlay These Sheets", "overlay-sheets"));
        post.AppendItem(Item("Detect Sheet Numbers…", "detect-sheet-numbers"));
        post.AppendItem(Item("Sheet Labels from Title Block…", "sheet-labels-from-title-block"));
        model.AppendSection(null, post);
        if (_sheetMenu == null)
        {
            _sheetMenu = PopoverMenu.NewFromModel(model);
            _sheetMenu.SetParent(_sheetList);
            _sheetMenu.SetHasArrow(false);
            _sheetMenu.SetHalign(Align.Start);
        }
        else _sheetMenu.SetMenuModel(model);
        // Points at a 1×1 rectangle at the click, so the popover opens where the pointer was.
        _sheetMenu.SetPointingTo(new Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        _sheetMenu.Popup();
    }

    private void RenameFromMenu()
    {
        var index = _menuSheet;
        if (index < 0) return;
        // Without the IsPro edition the upgrade prompt is shown and no rename starts.
        if (!Edition.IsPro) { _ = UpgradePrompt.ShowAsync(Window, "gated_command"); return; }
        GLib.Functions.TimeoutAdd(0, 80, () => { BeginSheetRename(index); return false; });
    }

    // Labels read from the title blocks: applied to the sidebar, the page
    // indicator and (when saved) to the PDF's page labels
    private void OnSheetLabels(SheetLabelUpdate update)
    {
        _model.ApplyLabels(update.Labels);
        if (update.Titles != null) _model.ApplyTitles(update.Titles);
        // A null label for the current page falls back to its one-based number, so page index 4
        // shows "5".
        if (update.Labels.TryGetValue(_pageIndex, out var label))
            _pageLabel = label ?? (_pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        RefreshSheets();
        UpdateStatusBar();
        ScheduleModelRefresh();
    }

    // Bulk sheet numbering from the drawings' title blocks
    private async Task DetectSheetNumbersAsync()
    {
        // Requires a loaded document, the detect feature and permission for the command.
        if (!_loaded || !_hasDetectSheetNumbers || !Allowed(Command.DetectSheetNumbers)) return;

        if (!await Dialogs.ConfirmAsync(Window, "Detect sheet numbers?",
                "Every sheet whose title block shows a sheet number (like A-101 or A1.01) is renamed to it, replacing names from the file and names edited by hand. Sheets without one keep their names. Save to write the names into the PDF.",
                "Detect"))
            return;

        var call = await PageAsync("return JSON.parse(await window.allelin.detectSheetNumbers());", new JsonObject());
        if (_closed) return;
        // A failed call is reported with zero counts alongside the page's error text.
        var result = call.Ok ? DetectResult.Parse(call.Value) : new DetectResult(0, 0, 0);
        await Dialogs.InfoAsync(Window, SheetNaming.ResultTitle(result, !call.Ok), SheetNaming.ResultBody(result, PageTotal, call.Ok ? null : call.Error));
    }
}
