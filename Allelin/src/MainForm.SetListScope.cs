using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

sealed partial class MainForm : Form
{
    /// <summary>Turns each set command on when the edition is pro, a set is open, no other set
    /// operation runs, the drawing view is ready and has what the command needs.</summary>
    void UpdateSetOpsCommands()
    {
        bool pro = Edition.IsPro;
        bool haveSet = _setFolder != null && _setFiles.Count > 0;
        // Idle means no gated set job holds the queue and no progress window is open. A progress
        // window counts as busy on its own.
        bool idle = !_setBusy && _setProgress == null;
        foreach (var (item, command) in _setOpItems)
        {
            bool available = command switch
            {
                SetOpsCommand.Print => _pageHasPrintSet,
                SetOpsCommand.Transmittal => _pageHasTransmittal,
                _ => true,
            };
            bool canUndo = command != SetOpsCommand.UndoRename || RenameFiles.CanUndo(_setFolder);
            bool enabled = pro && haveSet && idle && _ready && available && canUndo
                && (command != SetOpsCommand.Columns || (_model.Columns.Count > 0 && _setFiles.Count > 1));
            item.Enabled = enabled;
            item.ToolTipText = !pro ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings."
                : !haveSet ? "Open a folder as a set first (File ▸ Open Folder as Set…)."
                : !available ? "Needs the drawing view's batch.finishPrint() and transmittal(), which this version doesn't have yet."
                : !canUndo ? "No rename to undo in this set"
                : "";
        }
        // The menu itself stays on even when every command is off, so each item can still show its
        // tooltip.
        if (_setMenu != null) _setMenu.Enabled = true;
        UpdateBatchCompareItem();
        if (_sheetIndexMenuItem != null)
        {
            // The sheet index works on the open document, not the set, so it needs a document id
            // but no open set.
            _sheetIndexMenuItem.Enabled = pro && _ready && _docId != null && _pageHasSheetIndex && idle;
            _sheetIndexMenuItem.ToolTipText = !pro ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings."
                : !_pageHasSheetIndex ? "Needs the drawing view's sheetIndex.detect(), which this version doesn't have yet." : "";
        }
        UpdateScopeItems();
    }

    async Task<T> InSetQueueAsync<T>(Func<Task<T>> job)
    {
        // The same gate serializes LoadSetModelsAsync and RunSetOpAsync, so only one set job runs
        // at a time.
        await _setGate.WaitAsync();
        _setBusy = true;
        UpdateSetOpsCommands();          // the set commands stay off while the job runs
        // If the window closed while this waited for the gate, the job is skipped and the default
        // is returned.
        try { return IsDisposed ? default! : await job(); }
        finally
        {
            _setBusy = false;
            // The gate is released and _setBusy cleared before the refresh, so the commands can
            // come back on.
            _setGate.Release();
            if (!IsDisposed) UpdateSetOpsCommands();
        }
    }

    // The list menu picks between the open file's markups and every set file's.
    void AddListScopeItems()
    {
        _thisFileItem = new ToolStripMenuItem("This File", null, (_, _) => SetListScopeAsync(ListScope.File))
        {
            ToolTipText = "List the open file's markups, or every file of the set's",
        };
        _wholeSetItem = new ToolStripMenuItem("Whole Set", null, (_, _) => SetListScopeAsync(ListScope.Set))
        {
            ToolTipText = "List the open file's markups, or every file of the set's",
        };
        _scopeSeparator = new ToolStripSeparator();
        // Each insert goes at index 0, so the last one inserted ends up first: This File, then
        // Whole Set, then the separator.
        _listMenuButton!.DropDownItems.Insert(0, _scopeSeparator);
        _listMenuButton!.DropDownItems.Insert(0, _wholeSetItem);
        _listMenuButton!.DropDownItems.Insert(0, _thisFileItem);
        UpdateScopeItems();
    }

    // The scope items show only while a set is open.
    void UpdateScopeItems()
    {
        if (_thisFileItem == null) return;
        bool haveSet = _setFolder != null && _setFiles.Count > 0;
        _wholeSetItem!.Visible = _scopeSeparator!.Visible = _thisFileItem.Visible = haveSet;
        _thisFileItem.Checked = _listScope == ListScope.File;
        _wholeSetItem.Checked = _listScope == ListScope.Set;
        _wholeSetItem.Enabled = Edition.IsPro && _ready;
        _wholeSetItem.ToolTipText = Edition.IsPro ? "List the open file's markups, or every file of the set's" : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        // The search follows the list's scope.
        SyncSearchScope();
        foreach (var (item, sort) in _sortItems)
            if (sort == "sheet") item.Text = _listScope == ListScope.Set ? "By Sheet (By File)" : MarkupList.Sorts.First(s => s.Sort == "sheet").Name;
    }

    // The list's rows and columns: the open file's, or every set file's.
    (List<MarkupRow> Rows, List<MarkupColumn> Columns) ListSource()
    {
        if (_listScope == ListScope.Set && _setFolder != null)
        {
            // The empty model is passed as null.
            var set = SetRows.Compose(_setFiles, _setCache, OpenKey, _model == DocumentModel.Empty ? null : _model);
            return (set.Rows, MarkupTable.Columns(set.Rows, set.Columns, true));
        }
        var rows = MarkupTable.Rows(_model);
        return (rows, MarkupTable.Columns(rows, _model.Columns, false));
    }

    // The list's caption, across the whole set when that is the list's scope.
    string ListCaptionText(int total, CultureInfo culture)
    {
        if (_listScope != ListScope.Set) return MarkupList.Caption(_list.Rows.Count, total, culture);
        // While the set loads, the caption shows load progress instead of counts.
        if (_setLoading is var (done, all)) return SetText.LoadingCaption(done, all);
        return SetText.Caption(_list.Rows.Count, total, _setCache.Ordered(_setFiles).Count, culture);
    }

    async Task SetListScopeAsync(ListScope scope)
    {
        // Picking the current scope again only refreshes the check marks.
        if (scope == _listScope) { UpdateScopeItems(); return; }
        if (scope == ListScope.Set && (_setFolder == null || !Edition.IsPro || !_ready)) return;
        _listScope = scope;
        // Collapsed groups don't carry over to the other scope.
        _list.ResetCollapsed();
        if (scope == ListScope.File) { _setLoading = null; RefreshList(force: true); UpdateScopeItems(); return; }
        // (0, 0) marks a load whose size isn't known yet, so the caption shows loading at once.
        _setLoading = (0, 0);
        RefreshList(force: true);
        UpdateScopeItems();
        // Files that can't be read are left out; the rows that could be read are what gets shown.
        await LoadSetModelsAsync();
        if (IsDisposed) return;
        _setLoading = null;
        // The user may have switched back to This File while the load ran. In that case the file
        // list stays as it is.
        if (_listScope == ListScope.Set) RefreshList(force: true);
    }

    /// <summary>The loaded rows of the set, when that is what the list is showing.</summary>
    void RefreshSetList() { if (_listScope == ListScope.Set) RefreshList(force: true); }

    List<MarkupRow> SelectedListRows()
        => _markupList.SelectedItems.Cast<object>().OfType<ListEntry>()
            .Select(e => e.Item.Row).OfType<MarkupRow>().ToList();

    List<string> SelectedOpenFileIds()
        => SelectedListRows().Where(r => SetRows.IsOpenFile(r, OpenKey)).Select(r => r.Id).ToList();

    // Selected rows of another set file open that file and select them there.
    bool RevealOtherFileSelection()
    {
        if (_listScope != ListScope.Set) return false;
        var rows = SelectedListRows();
        // Only the first row's file is opened. If the first row is in the open file, nothing is
        // revealed, even if later rows are in other files.
        if (rows.Count == 0 || SetRows.IsOpenFile(rows[0], OpenKey)) return false;
        var first = rows[0];
        _ = OpenAndRevealAsync(first.File, first.Page,
            rows.Where(r => r.File == first.File).Select(r => r.Id).ToList());
        return true;
    }

    bool ActivateSetRow(MarkupRow row)
    {
        if (_listScope != ListScope.Set) return false;
        if (SetRows.IsOpenFile(row, OpenKey)) ShowSelectedRows();
        else _ = OpenAndRevealAsync(row.File, row.Page, new[] { row.Id });
        return true;
    }

    HashSet<string> OtherFileSelection()
    {
        if (_listScope == ListScope.Set)
            return SelectedListRows().Where(r => !SetRows.IsOpenFile(r, OpenKey))
                .Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        return new HashSet<string>();
    }

    bool SelectionIsOpenFileOnly() => SelectedListRows().All(r => SetRows.IsOpenFile(r, OpenKey));

    // Opens a set file and reveals the given markups once it is the open one.
    async Task OpenAndRevealAsync(string file, int page, IReadOnlyList<string> ids)
    {
        // Unsaved edits are saved before another file opens.
        if (_dirty && !await SaveAsync()) return;
        // The jump is stored before the open starts so it is waiting when the file finishes
        // opening. goTo is added only when the page differs from the current one.
        _afterOpen = (file, () => ExecAsync((page != _pageIndex ? Js.Statement("goTo", page) : "")
            + Js.Statement("reveal", new JsonArray([.. ids.Select(id => (JsonNode)id)])) + " 0"));
        // A failed open drops the waiting jump.
        if (!await OpenSetFileAsync(file)) _afterOpen = null;
    }

    // Runs the waiting jump if its file is the one that opened.
    void RunAfterOpen()
    {
        if (_afterOpen is not var (file, run)) return;
        // The jump is cleared before the path check, so a different file opening in between
        // discards it rather than keeping it.
        _afterOpen = null;
        if (_path != null && AppSettings.SamePath(file, _path)) run();
    }

    // A set folder opened: a different folder drops the last one's cached rows and documents, and the
    // markup counts are read from the set's index.
    void SetOpened()
    {
        if (_setFolder != null)
        {
            // The comparison is ordinal, so reopening the same folder keeps its cached rows and
            // registered documents.
            if (!string.Equals(_setOpsFolder, _setFolder, StringComparison.Ordinal))
            {
                _setOpsFolder = _setFolder;
                _setCache.Clear();
                foreach (var id in _setDocIds.Values) _docs.Unregister(id);
                _setDocIds.Clear();
                _setCounts = new(SetPaths.Comparer);
                ExecAsync("window.allelin.batch.forget(); 0");   // the browser keeps set files' decoded models too
                _setLoading = null;
                // A new folder starts with the open file's list.
                if (_listScope != ListScope.File) { _listScope = ListScope.File; RefreshList(force: true); }
            }
            _list.ResetCollapsed();
            // A missing index is read as an empty one.
            var index = (SetIndex.Read(_setFolder) ?? new SetIndex("", "", 0, [])).Counts(
                _setFolder, _setFiles, FileStamp.Of);
            _setCounts = index.ByPath.ToDictionary(kv => kv.Key, kv => kv.Value, SetPaths.Comparer);
            ShowSetCounts();
            // The recents entry gets a total only when the counts cover every file.
            if (index.All) RecentsStore.Shared.NoteSetMarkups(_setFolder, index.Total);
            UpdateSetOpsCommands();
        }
    }

    void ShowSetCounts()
    {
        if (_setList.Columns.Count < 3) return;   // the pane has no count column
        foreach (ListViewItem item in _setList.Items)
        {
            while (item.SubItems.Count < 3) item.SubItems.Add("");
            item.SubItems[2].Text = item.Tag is string path && _setCounts!.TryGetValue(path, out int n)
                ? SetIndexCounts.Text(n) : "";
        }
    }

    // A new page drops the set's cached rows.
    void ResetSetOpsForNewPage()
    {
        _setCache.Clear();
        _setLoading = null;
        ResetSearchForNewPage();
    }

    // A new page holds none of the text indexes the last one was given.
    void ResetSearchForNewPage() => _searchIndexes.Clear();

    // A saved file's text index is stale, here and in the page.
    void NoteSearchFileSaved(string key)
    {
        if (!_searchIndexes.Has(key)) return;
        _searchIndexes.Forget(key);
        _ = ExecAsync(SearchScripts.ForgetScript(key));
    }

    // A saved set file's cached rows are dropped, and reloaded when the list shows the set.
    void NoteSetFileSaved()
    {
        if (_setFolder == null || _path == null
            || !_setFiles.Any(f => AppSettings.SamePath(f.Path, _path))) return;
        var key = OpenKey;
        // Both this side's cache and the browser's decoded copy are dropped, so the next load
        // reads the saved file.
        _setCache.Forget(key);
        ExecAsync(SetBatch.ForgetScript([key]));
        NoteSearchFileSaved(key);
        if (_listScope == ListScope.Set) _ = ReloadSetListAsync();
    }

    async Task ReloadSetListAsync()
    {
        await LoadSetModelsAsync();
        RefreshSetList();
    }

    // A set file's address in the document service, registered on first use.
    string DocUrl(string path)
    {
        // Each path is registered once per folder. The ids are unregistered when a different
        // folder opens.
        if (!_setDocIds.TryGetValue(path, out var id)) _setDocIds[path] = id = _docs.Register(path);
        return DocumentBase + id;
    }

    JsonObject FileArg(SetFile file) => SetBatch.FileArg(DocUrl(file.Path), file.Path);

    // Reads the markups of the set files whose cached rows are stale, 25 files per call, then writes
    // the set's index.
    async Task LoadSetModelsAsync()
    {
        await _setGate.WaitAsync();
        _setBusy = true;
        try
        {
            if (IsDisposed || _setFolder == null) return;
            var files = _setFiles.ToList();
            // Stamps are taken once, so the stale check and the cached model agree. A file changed
            // during the load shows as stale next time.
            var stamps = files.ToDictionary(f => f.Path, f => FileStamp.Of(f.Path), SetPaths.Comparer);
            var stale = _setCache.Stale(files, p => stamps[p]);
            if (stale.Count > 0)
            {
                // Stale files are read 25 per call. For example, 60 stale files make calls of 25,
                // 25 and 10, with a load base of 0, 25 and 50.
                for (int offset = 0; offset < stale.Count; offset += 25)
                {
                    var part = stale.Skip(offset).Take(25).ToList();
                    _setLoadBase = offset;
                    _setLoading = (offset, stale.Count);
                    var args = new JsonObject { ["files"] = SetBatch.FilesArg(part.Select(FileArg)) };
                    var page = await PageAsync("return await window.allelin.batch.runAll(files, 'markups', {}, { save: 'never' })",
                        args, SetBatch.Timeout);
                    // Results with an empty key are dropped. For a path reported twice, the first
                    // result is kept.
                    var runs = (page.Ok ? BatchResult.Parse(page.Value, out _) : []).Where(r => r.Key.Length > 0)
                        .GroupBy(r => r.Key, SetPaths.Comparer).ToDictionary(g => g.Key, g => g.First(), SetPaths.Comparer);
                    foreach (var f in part)
                    {
                        runs.TryGetValue(f.Path, out var run);
                        var model = SetFileModel.From(f.Path, Path.GetFileName(f.Path), stamps[f.Path], run);
                        // Failed reads are not cached, so those files stay stale and are read
                        // again on the next load.
                        if (run != null && run.Ok) _setCache.Put(model);   // only a successful read is worth keeping
                    }
                    // Stopping leaves the remaining files stale. The index is still written from
                    // whatever is cached.
                    if (!page.Ok || IsDisposed) break;   // a failed call or a closed window stops here
                }
                _setLoading = null;
            }
            // The index is written even when nothing was stale or a call failed.
            await WriteSetIndexAsync();
        }
        finally
        {
            _setLoading = null;
            _setBusy = false;
            _setGate.Release();
            if (!IsDisposed) UpdateSetOpsCommands();
        }
    }

    // The set's totals and markup counts, off whatever each file last read.
    async Task WriteSetIndexAsync()
    {
        if (_setFolder == null) return;
        // The folder is captured because _setFolder can change across the awaits below.
        var folder = _setFolder;
        var models = _setCache.Ordered(_setFiles);
        var script = SetTotals.IndexScript(models.Select(m => (m.Path, m.Listed.Select(Markup.Id))));
        // With no loaded file there is nothing to ask the view.
        var source = models.Count > 0 ? Js.DecodeString(await ExecAsync(script)) : null;
        var totals = SetTotals.ParseIndex(source, models.Count);
        // A different set was opened by now: leave its index alone.
        if (IsDisposed || !string.Equals(folder, _setFolder, StringComparison.Ordinal)) return;
        var entries = models.Select((m, i) => SetIndexEntry.From(folder, m, totals[i])).ToList();
        var files = _setFiles.ToList();
        // Merging and writing the index runs off the UI thread.
        var all = await Task.Run(() =>
        {
            // The index on disk is read again inside the task, and the new entries are merged into
            // it.
            var merged = SetIndex.Merge(folder, SetIndex.Read(folder), entries, files, FileStamp.Of, DateTimeOffset.UtcNow);
            merged.Write(folder);
            return merged;
        });
        if (IsDisposed) return;
        var counts = all.Counts(folder, files, FileStamp.Of);
        _setCounts = counts.ByPath.ToDictionary(kv => kv.Key, kv => kv.Value, SetPaths.Comparer);
        ShowSetCounts();                       // the counts read what this load just settled
        if (counts.All) RecentsStore.Shared.NoteSetMarkups(folder, counts.Total);
    }

    string ListTotalsScript(IReadOnlyList<IReadOnlyList<string>> sets)
        => _listScope == ListScope.Set && _setFolder != null
        ? SetTotals.Script(sets, _setFiles.Select(f => f.Path), OpenKey)
        : MeasureTotals.BatchScript(sets);

    // The CSV's default name: the open file's, or the set's for the set scope.
    string ListCsvName() => _listScope == ListScope.Set && _setFolder != null
        ? SetRows.CsvName(_setFolder)
        : Path.GetFileNameWithoutExtension(_path ?? "Markups") + " Markups.csv";

    /// <summary>Shows a running set operation's progress while its batch call is still going.</summary>
    void OnBatchProgress(BatchProgressMessage p)
    {
        // A running set operation's window takes the progress. Otherwise it goes to a markup load,
        // if one is running.
        if (_setProgress != null) _setProgress.Update(p);
        else if (_setLoading is var (_, total))
        {
            // A markup-load batch reports out of one batch's own files; rebase onto the set's total.
            if (p.Total.HasValue && p.Done is { } done)
            {
                // For example, the second batch (base 25) reporting 10 done out of 60 stale files
                // shows 35 of 60.
                _setLoading = (_setLoadBase + done, total);
                if (_listScope == ListScope.Set) _listCaption.Text = Theme.Caption(SetText.LoadingCaption(_setLoadBase + done, total));
            }
        }
    }

    /// <summary>Runs one set operation's batch with the progress window and returns its results,
    /// errors, time taken and problem, if any.</summary>
    async Task<SetRun?> RunSetOpAsync(SetOp op, string body,
        IReadOnlyList<JsonObject> files, JsonObject? args = null)
    {
        // Unsaved edits of the open file are saved first.
        if (_dirty && _docId != null && !await SaveAsync()) return null;
        await _setGate.WaitAsync();
        _setBusy = true;
        UpdateSetOpsCommands();
        try
        {
            if (IsDisposed) return null;
            var t0 = Stopwatch.StartNew();
            var batchArgs = new JsonObject { ["files"] = SetBatch.FilesArg(files), ["args"] = args ?? new() };
            // The call starts before the progress window opens, and the window runs against it.
            var call = PageAsync(body, batchArgs, SetBatch.Timeout);
            // The progress window runs until the call settles; Cancel asks the view to stop.
            using (var progress = new SetProgressDialog(op, files.Count, () => ExecAsync("window.allelin.batch.cancel(); 0")))
            {
                _setProgress = progress;
                // _setProgress is cleared even if the window throws, so later progress messages
                // don't reach a disposed window.
                try { progress.Run(this, call); } finally { _setProgress = null; }
            }
            var page = await call;
            var errors = new JsonObject();
            // A failed call gives no results and an empty errors object.
            var results = page.Ok ? BatchResult.Parse(page.Value, out errors) : [];
            // The copy error, when there is one, is added in parentheses after the call's error.
            string? problem = page.Ok ? null : page.Error + (_copyError is { Length: > 0 } ? " (" + _copyError + ")" : "");
            return new SetRun(results, errors, (int)t0.ElapsedMilliseconds, problem);
        }
        finally
        {
            _setBusy = false;
            _setGate.Release();
            if (!IsDisposed) UpdateSetOpsCommands();
        }
    }
}
