using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private async Task<bool> OpenSetFileAsync(string path)
    {
        // Asking for the file already shown counts as success without reloading it.
        if (_path is not null && AppSettings.SamePath(path, _path))
            return true;

        // A set member that's already open in its own window is shown rather than opened again.
        var owner = _context.WindowFor(path);
        // The other window is brought forward, and this window's set list returns to its own file.
        // False tells the caller nothing was opened here.
        if (owner is not null && !ReferenceEquals(owner, this))
        {
            owner.Activate();
            ShowCurrentSetFile();
            return false;
        }

        if (!await SaveBeforeSwitchingAsync())
        {
            ShowCurrentSetFile();    // put the highlight back on the file we're staying on
            return false;
        }

        // The outgoing file's state is recorded before LoadDocument replaces it.
        RememberFileState();
        AppSettings.AddRecent(path);
        LoadDocument(path);
        ShowCurrentSetFile();
        return true;
    }

    /// <summary>
    /// Saves the open document before another one replaces it, or refuses to. <c>true</c> also when
    /// there is nothing to save.
    /// </summary>
    private async Task<bool> SaveBeforeSwitchingAsync()
    {
        // Nothing to save: there are no edits, no document, or the viewer isn't ready.
        if (!(_dirty && _docId is not null && _ready))
            return true;
        // A save that succeeds but still leaves _dirty set refuses the switch all the same.
        if (Allowed(Command.Save))
            return await SaveAsync() && !_dirty;
        // This host can't save, so it can only offer to discard.
        return ConfirmSaveChanges();
    }

    /// <summary>
    /// Opens one file and waits for the viewer to report onDocumentReady or onDocumentError. A file
    /// that fails to open resolves to false rather than hanging, via the timeout. Only one open can
    /// be pending at a time, since LoadDocument replaces _docId; callers must not overlap two.
    /// </summary>
    private async Task<bool> OpenAndWaitAsync(string path)
    {
        // Continuations run asynchronously, so completing the waiter from FinishLoadWait doesn't
        // resume this method inside that call.
        var waiter = _loadWaiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        RememberFileState();
        AppSettings.AddRecent(path);
        LoadDocument(path, offerRecovery: false);
        ShowCurrentSetFile();

        var finished = await Task.WhenAny(waiter.Task, Task.Delay(LoadTimeout));
        // Only clear the slot if it is still ours; a normal open may have replaced it since the timeout.
        if (ReferenceEquals(_loadWaiter, waiter))
            _loadWaiter = null;
        // A timeout gives false even if the document finishes loading later. Result is read only
        // after the waiter itself has completed, so it never blocks.
        return finished == waiter.Task && waiter.Task.Result;
    }

    private void FinishLoadWait(bool loaded)
    {
        // Exchange takes the waiter and empties the slot in one step. If two results arrive, only
        // the first reaches the waiter; the second finds null and does nothing.
        var waiter = Interlocked.Exchange(ref _loadWaiter, null);
        waiter?.TrySetResult(loaded);
    }

    /// <summary>Registers a file so the document's pane can fetch it at the URL that's returned.</summary>
    private string ServeSource(string path)
    {
        var id = _docs.Register(path);
        // Each id is kept so DropSources can unregister every file served this way.
        _sourceIds.Add(id);
        return DocumentBase + id;
    }

    private void DropSources()
    {
        foreach (var id in _sourceIds)
            _docs.Unregister(id);
        _sourceIds.Clear();
    }

    /// <summary>
    /// Slip-sheets the open document from a newer issue the user picks, matching by sheet number.
    /// This does the picking and the matching itself and hands the viewer an explicit mapping.
    /// </summary>
    private async Task SlipSheetFromNewerIssueAsync()
    {
        if (_docId is null || !Allowed(Command.SlipSheet))
            return;
        if (!HasPageFunction("matchSheets") || !HasPageFunction("slipSheet"))
            return;

        string file;
        using (var dialog = Program.MakeOpenDialog())
        {
            dialog.Title = "Choose the Newer Issue";
            dialog.Multiselect = false;
            if (_path is not null)
                dialog.InitialDirectory = Path.GetDirectoryName(_path);
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            file = dialog.FileName;
        }

        // The newer issue stays registered until DropSources runs.
        var url = ServeSource(file);
        var matchTask = PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.matchSheets(url));",
            SlipScripts.Args(url));
        // The busy dialog appears only when the script hasn't already finished, so a quick result
        // doesn't flash it.
        if (!matchTask.IsCompleted)
            BusyDialog.Run(this, "Reading sheet numbers…", matchTask);
        var matched = await matchTask;
        // The window may have closed while the script ran.
        if (IsDisposed)
            return;

        if (!matched.Ok)
        {
            MessageBox.Show(this, $"Couldn't read the newer issue\n\n{matched.Error}", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var plan = SlipPlan.For(SheetMatch.Parse(matched.Value), Path.GetFileName(file),
                                _pageIndex, SheetLabelOrEmpty(_pageIndex), SheetCount);

        // A Problem plan only informs. Any other plan slip-sheets only after the user confirms
        // with OK.
        switch (plan.Kind)
        {
            case SlipKind.None:
                MessageBox.Show(this, $"{plan.Title}\n\n{plan.Body}", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            default:
                if (MessageBox.Show(this, $"{plan.Title}\n\n{plan.Body}", Edition.DisplayName,
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;
                break;
        }

        // The viewer receives the plan's explicit mapping, not the raw match result.
        Call("slipSheet", new object[] { plan.Mapping });
    }

    /// <summary>
    /// Empty when the page has no info, no label, or a label that isn't a string.
    /// </summary>
    private string SheetLabelOrEmpty(int index) =>
        (_model.PageInfo(index)?["label"] as JsonValue)?.TryGetValue<string>(out var label) == true ? label : "";

    /// <summary>
    /// Slip-sheets every file of the open set from the newer issue's folder the user picks. A file
    /// that can't be opened or saved is left as it was and reported afterwards with the rest.
    /// </summary>
    private async Task SlipSheetSetAsync()
    {
        // A non-null _batch means a set slip-sheet is already running, so a second one can't
        // start.
        if (_setFolder is null || _setFiles.Count == 0 || _batch is not null)
            return;
        if (!Allowed(Command.SlipSheetSet))
            return;
        if (!HasPageFunction("matchSheets"))
            return;

        string folder;
        using (var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder with the newer issue. Files are matched by name; revision suffixes are ignored.",
            UseDescriptionForTitle = true,
        })
        {
            // Starts in the folder that holds the set's folder. A drive root has no parent, so the
            // empty string is used.
            dialog.InitialDirectory = Path.GetDirectoryName(_setFolder) ?? "";
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            folder = dialog.SelectedPath;
        }

        var newer = SheetSets.NewerIssues(folder);
        var pairs = SheetSets.Pair(_setFiles, newer, AppSettings.SamePath);
        // Trimming trailing separators first keeps GetFileName from returning an empty name. For
        // example, "D:\Issue 3\" gives "Issue 3" rather than "".
        var folderName = Path.GetFileName(folder.TrimEnd('\\', '/'));
        if (pairs.Count == 0)
        {
            MessageBox.Show(this, $"No matching files\n\n{SheetSets.NoMatchingFiles(newer.Count, folderName)}",
                            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show(this, $"{SheetSets.ConfirmBatchTitle(pairs.Count, _setFiles.Count)}\n\n{SheetSets.ConfirmBatch(pairs.Count, _setFiles.Count)}",
                            Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        // Before _batch switches anything, or it would clobber an unsaved edit without asking.
        if (!await SaveBeforeSwitchingAsync())
            return;

        // _batch is set before UpdateCommands so the commands reflect the running batch.
        var batch = _batch = new SlipBatch(pairs);
        UpdateCommands();
        try
        {
            var run = RunBatchAsync(batch);
            if (!run.IsCompleted)
                BusyDialog.Run(this, $"Slip-sheeting {pairs.Count} sheets…", run);
            await run;
        }
        finally
        {
            // Cleared in finally so a failing batch doesn't leave _batch set and block every later
            // run.
            _batch = null;
            if (!IsDisposed)
                UpdateCommands();
        }
        if (IsDisposed)
            return;

        MessageBox.Show(this, $"Slip-sheet finished\n\n{batch.Summary}",
                        Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Slip-sheets every pair in turn in this window; a file open in another window is skipped.</summary>
    private async Task RunBatchAsync(SlipBatch batch)
    {
        foreach (var pair in batch.Pairs)
        {
            if (IsDisposed)
                return;

            var replaced = 0;
            var saved = false;
            // A file owned by another window isn't opened here. It is still recorded below, with
            // nothing replaced and not saved.
            var mine = _context.WindowFor(pair.Current);
            if (mine is null || ReferenceEquals(mine, this))
                if (await OpenAndWaitAsync(pair.Current))
                {
                    var url = ServeSource(pair.Newer);
                    // Labels are read before matching; a single sheet against a single sheet is
                    // paired even without a matching number.
                    var result = await PageAsync(
                        "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); if (window.allelin.detectSheetLabels) { try { await window.allelin.detectSheetLabels(); } catch (e) {} } const m = JSON.parse(await window.allelin.matchSheets(url)); let map = m.matches; if (!map.length && m.source.length === 1 && window.allelin.state.pageCount === 1) map = [{ from: 0, to: 0, label: '' }]; return map.length ? await window.allelin.slipSheet(map) : 0;",
                        SlipScripts.Args(url));
                    // Anything other than a number that fits in an int, including a failed script,
                    // counts as zero sheets replaced.
                    if (result.Ok && result.Value.ValueKind == System.Text.Json.JsonValueKind.Number && result.Value.TryGetInt32(out var count))
                        replaced = count;

                    // Only a file that actually had sheets replaced is saved; a file with no
                    // matches is left unsaved.
                    if (replaced > 0)
                        saved = await SaveAsync();
                }

            // Every pair is recorded, including skipped and failed ones, so the summary covers the
            // whole batch.
            batch.Record(pair, replaced, saved);
        }
    }

    private void OnSlipSheeted()
    {
        SetDirty(true);
        ScheduleModelRefresh();
        OfferSyncUpload();
    }

    /// <summary>The document's pages against another file's, in one pane each (Pro).</summary>
    private async Task CompareWithAsync()
    {
        if (_docId is null || !Allowed(Command.Compare))
            return;
        if (!HasPageFunction("compare.open"))
            return;

        string file;
        using (var dialog = Program.MakeOpenDialog())
        {
            dialog.Title = "Compare With";
            dialog.Multiselect = false;
            if (_path is not null)
                dialog.InitialDirectory = Path.GetDirectoryName(_path);
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            file = dialog.FileName;
        }

        var url = ServeSource(file);
        // The name is keyed by the served URL, which CompareStatus looks up from the comparison
        // state.
        _compareNames[url] = Path.GetFileName(file);    // before the call, so a view that loads at once is named
        var opened = await PageAsync("await window.allelin.compare.open(url, page); return true;",
                                     new JsonObject { ["url"] = url, ["page"] = _pageIndex });
        if (!opened.Ok && !IsDisposed)
            MessageBox.Show(this, $"Couldn't compare with \"{Path.GetFileName(file)}\"\n\n{opened.Error}",
                            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void CompareStep(int delta)
    {
        // Does nothing when no comparison is open. The invariant culture writes the page number as
        // a plain script literal whatever the locale.
        if (_compare is not null)
            ExecAsync($"window.allelin.compare.setPage({_compare.Step(delta).ToString(System.Globalization.CultureInfo.InvariantCulture)}); 0");
    }

    private void StopComparing()
    {
        if (_compare is not null)
            ExecAsync("window.allelin.compare.close(); 0");
    }

    private void OnCompare(CompareState state)
    {
        // An inactive state clears _compare, which disables the compare commands and removes the
        // status text.
        _compare = state.Active ? state : null;
        UpdateStatusBar();
        UpdateCommands();
    }

    private string CompareStatus
    {
        get
        {
            if (_compare is null)
                return "";
            var name = _compareNames.GetValueOrDefault(_compare.Url);
            return " · " + _compare.StatusText(name);
        }
    }

    private void ToggleSnap()
    {
        if (Allowed(Command.Snap))
            AppSettings.Snap = !AppSettings.Snap;
    }

    private void ApplySnap()
    {
        _snapMenuItem.Checked = AppSettings.Snap;
        ApplySnapMode();
    }

    /// <summary>Set and compare commands follow a document being open.</summary>
    private void UpdateSetCommands()
    {
        var open = _ready && _docId is not null;
        var pro = Edition.IsPro;

        foreach (var item in _compareItems)
            item.Enabled = open && pro && _compare is not null;
        _slipSetMenuItem.Enabled = open && pro && _setFolder is not null && _batch is null
            && HasPageFunction("matchSheets");
        _snapMenuItem.Checked = AppSettings.Snap;
        UpdateSetOpsCommands();
    }

    /// <summary>
    /// Reads whether the viewer supports sheetIndex.detect, batch.finishPrint and batch.transmittal
    /// in one tiny evaluation, and records each that it does.
    /// </summary>
    private async Task DetectSheetIndexFeaturesAsync()
    {
        // One evaluation returns all three flags as a JSON array, decoded from the script's string
        // result.
        var (index, print, transmittal) = SheetIndexBatch.ParseDetect(Js.DecodeString(await ExecAsync(
            "JSON.stringify([!!(window.allelin && window.allelin.sheetIndex && typeof window.allelin.sheetIndex.detect === 'function')," +
            " !!(window.allelin && window.allelin.batch && typeof window.allelin.batch.finishPrint === 'function')," +
            " !!(window.allelin && window.allelin.batch && typeof window.allelin.batch.transmittal === 'function')])")));
        _pageHasSheetIndex = index;
        _pageHasPrintSet = print;
        _pageHasTransmittal = transmittal;
        if (index)
            _pageFunctions.Add("sheetIndex.detect");
        if (print)
            _pageFunctions.Add("batch.finishPrint");
        if (transmittal)
            _pageFunctions.Add("batch.transmittal");
        UpdateSetOpsCommands();
    }

    /// <summary>Adds the "Sheet Index…" item to the tools menu, tied to the viewer's sheetIndex support.</summary>
    private void AddSheetIndexItem(ToolStripMenuItem tools)
    {
        _sheetIndexMenuItem = Doc(Feature(Item("Sheet &Index…", Keys.None, (_, _) => _ = ShowSheetIndexAsync()), "sheetIndex.detect"));
        tools.DropDownItems.Add(_sheetIndexMenuItem);
    }

    /// <summary>
    /// The sheets a batch runs over: the open document alone, or every member of the set. A document
    /// not named by the viewer falls back to its file name.
    /// </summary>
    private List<IndexSheet> SheetIndexSheets(bool set) =>
        set
            ? TransmittalBatch.SetSheets(_setCache.Ordered(_setFiles))
            : [.. SheetIndexBatch.DocumentSheets(_model, Path.GetFileName(_path ?? ""), SheetCount)];

    private async Task ShowSheetIndexAsync()
    {
        if (_docId is null || _path is null || !HasPageFunction("sheetIndex.detect") || !RequirePro())
            return;

        var set = _setFolder is not null && _setFiles.Count > 0;
        if (set)
        {
            // While a set operation is busy or showing progress, this one returns without doing
            // anything.
            if (_setBusy || _setProgress is not null)
                return;

            // The batch reads the files' own labels, so the open document's edits have to be saved first.
            if (_dirty && !await SaveAsync())
                return;
            // The set's models load after the save, so they match what is on disk.
            await LoadSetModelsAsync();
            if (IsDisposed)
                return;
        }

        var sheets = SheetIndexSheets(set);

        var detect = PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels();" +
            " return JSON.parse(await window.allelin.sheetIndex.detect({ sheets }));",
            SheetIndexBatch.DetectArgs(sheets),
            timeout: TimeSpan.FromMinutes(5));
        if (!detect.IsCompleted)
            BusyDialog.Run(this, "Looking for the drawing index…", detect);
        var result = await detect;
        if (IsDisposed)
            return;

        // A failed read becomes an empty index, so the single check below covers both failure and
        // nothing found.
        var found = result.Ok
            ? SheetIndexModel.ParseDetected(result.Value, sheets)
            : new DetectedIndex([], null);

        if (!result.Ok || found.Rows.Count == 0)
        {
            MessageBox.Show(this,
                $"{(result.Ok ? "No drawing index found" : "Couldn't read the sheets")}\n\n{(result.Ok ? SheetIndexText.NoIndexBody(set) : result.Error)}",
                Edition.DisplayName, MessageBoxButtons.OK, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            return;
        }

        var source = SheetIndexText.FoundOn(found.Page, i => _model.RawLabelFor(i));
        var choice = SheetIndexDialog.Ask(this, found.Rows, sheets, set, source);
        if (choice is null) return;

        // This choice goes to DetectRevisionsAsync instead, and the index is not applied.
        if (choice.ReadRevisions)
        {
            await DetectRevisionsAsync();
            return;
        }
        await ApplySheetIndexAsync(choice, sheets, set);
    }

    /// <summary>Records the index — and optionally the order — and says what those did.</summary>
    private async Task ApplySheetIndexAsync(SheetIndexChoice choice, IReadOnlyList<IndexSheet> sheets, bool set)
    {
        var rows = choice.Rows;
        // The outcome is planned first; the viewer's or batch's results are then filled into it.
        var outcome = SheetIndexModel.Plan(rows, sheets, set);

        if (!set)
        {
            var applied = await PageAsync(
                "if (window.allelin.ensureLabels) await window.allelin.ensureLabels();" +
                " return JSON.parse(await window.allelin.sheetIndex.apply(o));",
                SheetIndexBatch.ApplyArgs(rows, sheets, choice.Titles, choice.Reorder),
                timeout: TimeSpan.FromMinutes(2));
            if (IsDisposed)
                return;
            // On failure the value passed is default, and the error is passed with it.
            SheetIndexBatch.ReadApplied(applied.Ok ? applied.Value : default, applied.Ok ? null : applied.Error, outcome);
            ShowSheetIndexReport(outcome, set: false, choice);
            return;
        }

        // captured before it's written: the folder may belong to a later set by the time this returns
        var folder = _setFolder;
        // Paths in the set's current order. FileOrder and Moved work against this order.
        var keys = _setFiles.Select(f => f.Path).ToList();

        var shares = SheetIndexModel.PerFile(rows, sheets, keys, choice.Titles);
        if (shares.Count > 0)
        {
            // Uses the set's path comparer so each share's key finds its file. ToDictionary throws
            // if two set files compare equal.
            var byKey = _setFiles.ToDictionary(f => f.Path, SetPaths.Comparer);
            var files = shares
                .Select(s => SheetIndexBatch.SheetInfoFile(FileArg(byKey[s.Key]), s)).ToList();
            var run = await RunSetOpAsync(SetOp.Index,
                "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.batch.runAll(files, 'sheetInfo', args, { save: 'changed' })",
                files);
            // Null means the run didn't happen, and no report is shown.
            if (run is null)
                return;
            await AfterSetRunAsync(run);
            if (IsDisposed)
                return;
            // A batch error replaces the per-file results in the report.
            if (run.Error is not null)
                outcome.Error = run.Error;
            else
                SheetIndexBatch.AddSetResults(outcome, run.Results);
        }

        // The index is stored with the set even when no file needed changes. Only rows marked Use
        // are kept.
        var updates = new List<KeyValuePair<string, JsonNode>>
        {
            new("index", SheetIndexBatch.RowsJson(rows.Where(r => r.Use))),
        };
        if (choice.Reorder)
        {
            var order = SheetIndexModel.FileOrder(rows, sheets, keys);
            outcome.Moved = SheetIndexModel.Moved(keys, order);
            updates.Add(new KeyValuePair<string, JsonNode>("order", SetDefinition.OrderJson(folder, order)));
        }
        // A failed write is appended to any earlier error, separated by a blank line.
        if (!SetDefinition.Update(folder, updates))
            outcome.Error = (string.IsNullOrEmpty(outcome.Error) ? "" : outcome.Error + "\n\n") +
                            $"The set's index couldn't be stored: {SetDefinition.PathIn(folder)} is not writable.";

        if (choice.Reorder)
            ReloadSetOrder(folder);
        ShowSheetIndexReport(outcome, set: true, choice);
    }

    /// <summary>Refreshes the loaded order from the reordered files, unless the user already moved on.</summary>
    private void ReloadSetOrder(string folder)
    {
        // If a different set was opened while the batch ran, the reordered folder isn't loaded
        // over it. Folder names are compared ordinally.
        if (IsDisposed || !string.Equals(_setFolder, folder, StringComparison.Ordinal))
            return;
        var files = SheetSets.ListFolder(folder);
        // An empty listing keeps the order already loaded.
        if (files.Count == 0)
            return;
        _setFiles = files;
        FillSetList();
        UpdateSetOpsCommands();
    }

    private void ShowSheetIndexReport(IndexOutcome outcome, bool set, SheetIndexChoice choice) =>
        ShowSetReport(SheetIndexText.ReportTitle(outcome),
            SheetIndexText.ReportBody(outcome, set, choice.Titles, choice.Reorder),
            warning: !string.IsNullOrEmpty(outcome.Error));

    /// <summary>
    /// The index the cover sheet lists: the set's stored one, else the open document's detected
    /// one, else none.
    /// </summary>
    private async Task<JsonArray> CoverIndexAsync()
    {
        // A stored index wins over detection and needs no open document.
        var stored = SetDefinition.StoredIndex(_setFolder);
        if (stored is not null)
            return stored;

        // Null means the cover lists no index.
        if (_docId is null || !_pageHasSheetIndex)
            return null;

        var detected = await PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels();" +
            " return JSON.parse(await window.allelin.sheetIndex.detect({}));",
            new JsonObject(), timeout: TimeSpan.FromMinutes(2));
        // A failed detection also leaves the cover without an index.
        return detected.Ok ? SheetIndexModel.CoverRows(detected.Value) : null;
    }

    /// <summary>Writes the set's transmittal to a chosen PDF: a cover page listing the set's sheets.</summary>
    private async Task ExportTransmittalAsync()
    {
        if (!CanRunSetOp() || !_pageHasTransmittal)
            return;
        // The folder is captured once for the dialog, the options and the report.
        var folder = _setFolder;

        string target;
        using (var dialog = new SaveFileDialog
        {
            Title = "Export Transmittal…".TrimEnd('…'),
            Filter = "PDF documents (*.pdf)|*.pdf",
            OverwritePrompt = true,
            FileName = TransmittalBatch.FileName(folder),
            InitialDirectory = Path.GetDirectoryName(folder.TrimEnd('\\', '/')) ?? "",
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
            // The transmittal must not overwrite one of the set's own files.
            if (_setFiles.Any(f => AppSettings.SamePath(f.Path, dialog.FileName)))
            {
                MessageBox.Show(this, $"\"{Path.GetFileName(dialog.FileName)}\" is a file of the set. Choose another name for the transmittal.",
                                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            target = dialog.FileName;
        }

        // Saved first so the set's models include the open document's current edits.
        if (_dirty && !await SaveAsync())
            return;
        await LoadSetModelsAsync();
        if (IsDisposed)
            return;

        var index = await CoverIndexAsync();
        var sheets = TransmittalBatch.SetSheets(_setCache.Ordered(_setFiles));

        // The target is served under its own id and marked as the export destination. The id is
        // unregistered once the call returns, whatever the result.
        var id = _docs.Register(target);
        _docs.SetExportTarget(id, target, false);
        // Reset so only an error from this export is added to the failure message.
        _copyError = null;
        var options = TransmittalBatch.Options(folder, TransmittalBatch.Today(DateTime.Now), sheets, index);

        var result = await InSetQueueAsync(() => PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.batch.transmittal(url, options)",
            TransmittalBatch.Args(DocumentBase + id, options),
            timeout: SetBatch.Timeout));
        _docs.Unregister(id);
        // A null result means the queue didn't run the export.
        if (IsDisposed || result is null)
            return;
        if (!result.Ok)
        {
            ShowSetReport("Couldn't export the transmittal", result.Error + (string.IsNullOrEmpty(_copyError) ? "" : $" ({_copyError})"), warning: true);
            return;
        }

        // A result that isn't a number is reported as zero items.
        var items = result.Value.ValueKind == System.Text.Json.JsonValueKind.Number && result.Value.TryGetInt64(out var value) ? value : 0;
        ShowSetReport("Transmittal exported", TransmittalBatch.ReportBody(Path.GetFileName(target), sheets.Count, _setFiles.Count, index?.Count, items));
    }

    /// <summary>The selected set files, in panel order.</summary>
    private List<SetFile> SelectedSetFiles() =>
        _setList.SelectedItems.OfType<ListViewItem>()
                .Select(i => i.Tag as string)
                .Select(path => _setFiles.FirstOrDefault(f => path is not null && SetPaths.Comparer.Equals(f.Path, path)))
                .OfType<SetFile>()
                .ToList();

    /// <summary>The Print Set… dialog's options for the folder actually open.</summary>
    private PrintContext BuildPrintSetContext() => BuildPrintSetContext(InstalledPrinters());

    /// <summary>Everything the Print Set… dialog needs, built from the listed printers and defaults.</summary>
    private PrintContext BuildPrintSetContext(IReadOnlyList<string> printers) =>
        new()
        {
            FileTitle = Path.GetFileName(_setFolder.TrimEnd('\\', '/')),
            Set = new(Path.GetFileName(_setFolder.TrimEnd('\\', '/')), _setFiles.Count, SelectedSetFiles().Count,
                      SetDefinition.HasIndex(_setFolder)),
            SheetCount = _path is not null ? PageTotal : 0,
            Labels = PrintSetLabels(),
            Printers = printers,
            DefaultPrinter = DefaultPrinterName(),
            PrinterDetails = PrinterDetailsOf,
            CopiesCarried = DrivesPrinters(printers),
            DialogFollows = !DrivesPrinters(printers),
            DeliveryNote = PrintDeliveryNote(printers),
            SetJobPerFileDialog = !DrivesPrinters(printers),
            FallbackPaper = System.Globalization.RegionInfo.CurrentRegion.IsMetric
                ? (595.28, 841.89) : (612, 792),
        };
}
