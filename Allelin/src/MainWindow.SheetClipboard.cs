using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Adw;
using Gdk;
using Gio;
using Gtk;
using Pango;
using WebKit;
using Widget = Gtk.Widget;
using Directory = System.IO.Directory;
using File = System.IO.File;
using Path = System.IO.Path;
using Window = Gtk.Window;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

internal sealed partial class MainWindow
{
    private TaskCompletionSource<bool>? _loadWaiter;

    async Task<bool> OpenAndWaitAsync(string path)
    {
        // Continuations run asynchronously so that FinishLoadWait does not resume the awaiting
        // batch loop inside its own call.
        var waiter = _loadWaiter = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        RememberFileState();
        OpenDocument(path, here: true, offerRecovery: false);
        Task first = await Task.WhenAny(waiter.Task, Task.Delay(LoadTimeout));
        // A later call may have put its own waiter in place; clear the field only while it still
        // holds this call's waiter.
        if (ReferenceEquals(_loadWaiter, waiter)) _loadWaiter = null;
        // A timeout returns false even if the load finishes later. The result is read only when
        // the waiter won the race, so it never blocks.
        return first == waiter.Task && waiter.Task.Result;
    }

    /// <summary>
    /// Ends a wait from <see cref="OpenAndWaitAsync"/> with the outcome
    /// of the load, if anyone is waiting.
    /// </summary>
    void FinishLoadWait(bool loaded)
    {
        var waiter = _loadWaiter;
        // The field is cleared before the result is set, so a repeated call finds no waiter.
        // TrySetResult ignores a waiter that is already finished.
        _loadWaiter = null;
        waiter?.TrySetResult(loaded);
    }

    /// <summary>
    /// Serve a file's bytes to the page. Every document URL this window
    /// serves is recorded here so it can be dropped again.
    /// </summary>
    string ServeSource(string path)
    {
        string url = DocumentScheme.Register(path);
        // Recorded so DropSources can unregister it later.
        _sourceUrls.Add(url);
        return url;
    }

    void DropSources()
    {
        // Every URL served by this window is unregistered, then the list is emptied so none is
        // dropped twice.
        foreach (string url in _sourceUrls) DocumentScheme.Unregister(url);
        _sourceUrls.Clear();
    }

    async Task SlipSheetFromNewerIssueAsync()
    {
        if (!_loaded || !_hasSlipSheet || !Allowed(Command.SlipSheet)) return;
        string? file = await Dialogs.OpenFileAsync(Window, "Choose the Newer Issue",
            _path is null ? null : Path.GetDirectoryName(_path), Dialogs.PdfFilter());
        if (file is null) return;

        // Match first, show the outcome before touching the file.
        var matched = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
            "return JSON.parse(await window.allelin.matchSheets(url));",
            SlipScripts.Args(ServeSource(file)));
        // The window may have closed while the page was matching.
        if (_closed) return;
        if (!matched.Ok)
        {
            await Dialogs.InfoAsync(Window, "Couldn't read the newer issue", matched.Error);
            return;
        }

        var plan = SlipPlan.For(SheetMatch.Parse(matched.Value), Path.GetFileName(file), _pageIndex, SheetLabelOrEmpty(_pageIndex), PageTotal);
        // A plan of kind None is only reported. Nothing is replaced and no confirmation is asked.
        if (plan.Kind == SlipKind.None)
        {
            await Dialogs.InfoAsync(Window, plan.Title, plan.Body);
            return;
        }
        if (!await Dialogs.ConfirmAsync(Window, plan.Title, plan.Body, "Replace")) return;

        // Mapping is relied on to be non-null whenever the plan is not of kind None.
        await Call($"slipSheet({plan.Mapping!.ToJsonString()})");
    }

    // The page's label, or an empty string when it has none.
    string SheetLabelOrEmpty(int index)
        => (_model.PageInfo(index)?["label"] as JsonValue)?.TryGetValue<string>(out string? label) == true ? label! : "";

    /// <summary>
    /// Slip-sheets every file of the open set with its matching newer
    /// issue from a chosen folder, saving each one that changed and
    /// reporting the outcome. One dialog up front, one summary at the end.
    /// Files open in another window are left alone.
    /// </summary>
    async Task SlipSheetSetAsync()
    {
        // A batch already running, or a set with no files, makes this a no-op.
        if (_setFolder is null || _setFiles.Count == 0 || _batch is not null ||
            !_hasSlipSheet || !Allowed(Command.SlipSheetSet)) return;
        string? folder = await Dialogs.SelectFolderAsync(Window,
            "Choose the Folder with the Newer Issue",
            Path.GetDirectoryName(_setFolder));
        if (folder is null) return;

        var newer = SheetSets.NewerIssues(folder);
        var pairs = SheetSets.Pair(_setFiles, newer, AppSettings.SamePath);
        if (pairs.Count == 0)
        {
            await Dialogs.InfoAsync(Window, "No matching files",
                SheetSets.NoMatchingFiles(newer.Count, Path.GetFileName(folder.TrimEnd('/'))));
            return;
        }
        if (!await Dialogs.ConfirmAsync(Window, SheetSets.ConfirmBatchTitle(pairs.Count, _setFiles.Count),
            SheetSets.ConfirmBatch(pairs.Count, _setFiles.Count), "Slip-Sheet", default)) return;
        // The batch opens other files in this window, so unsaved changes are dealt with first. A
        // cancelled save stops the run.
        if (!await SaveBeforeSwitchingAsync()) return;

        // _batch is set before any await in the loop. The guard above then refuses a second batch
        // started while this one runs.
        var batch = _batch = new SlipBatch(pairs);
        // The set list is disabled so the user cannot switch files while the batch is opening
        // them.
        _setList.SetSensitive(false);
        SyncActionStates();
        try
        {
            foreach (var pair in pairs)
            {
                // Returning here still runs the finally block. It skips the summary dialog, which
                // needs an open window.
                if (_closed) return;
                int replaced = 0;
                bool saved = false;
                UpdateStatusBar();

                // A file open in another window is not opened here. It is still recorded below,
                // with nothing replaced and nothing saved.
                bool ready = !_app.Windows.Any(w => !ReferenceEquals(w, this) &&
                    w.DocumentPath is { } p && AppSettings.SamePath(p, pair.Current));
                // A load that fails or times out leaves ready false, so the pair is recorded as
                // untouched.
                if (ready) ready = await OpenAndWaitAsync(pair.Current);
                if (ready)
                {
                    // The labels are made sure of before matching. The
                    // fallback replaces a one-page document whole with a
                    // one-page newer issue.
                    var applied = await PageAsync(
                        "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
                        "if (window.allelin.detectSheetLabels) { try { await window.allelin.detectSheetLabels(); } catch (e) {} } " +
                        "const m = JSON.parse(await window.allelin.matchSheets(url)); " +
                        "let map = m.matches; " +
                        "if (!map.length && m.source.length === 1 && window.allelin.state.pageCount === 1) map = [{ from: 0, to: 0, label: '' }]; " +
                        "return map.length ? await window.allelin.slipSheet(map) : 0;",
                        SlipScripts.Args(ServeSource(pair.Newer)));
                    // Only a whole number from the page counts as sheets replaced. Any other
                    // answer leaves the count at 0.
                    if (applied.Ok && applied.Value.ValueKind == JsonValueKind.Number &&
                        applied.Value.TryGetInt32(out int count)) replaced = count;
                    else if (!applied.Ok && Program.Debug)
                        Console.Error.WriteLine($"[batch] {pair.Current}: {applied.Error}");
                    // A file is saved only when at least one sheet changed, so unchanged files
                    // keep their timestamps.
                    if (replaced > 0) saved = await SaveAsync(false);
                }
                // Every pair is recorded, whether it was skipped, replaced or failed, so the
                // summary covers the whole list.
                batch.Record(pair, replaced, saved);
            }
        }
        finally
        {
            // The batch is cleared even when the loop throws or returns early. Widgets are touched
            // only while the window still exists.
            _batch = null;
            if (!_closed)
            {
                _setList.SetSensitive(true);
                UpdateStatusBar();
                SyncActionStates();
            }
        }
        await Dialogs.InfoAsync(Window, "Slip-sheet finished", batch.Summary);
    }

    /// <summary>
    /// Counts the file being worked on: handled pairs plus one, capped at the total. With 4 pairs,
    /// 2 replaced and 1 skipped this shows "3 of 4". Once all 4 are handled the cap keeps it at "4
    /// of 4".
    /// </summary>
    string BatchStatus
        => _batch is { } b
            ? string.Create(CultureInfo.CurrentCulture,
                $"slip-sheeting {Math.Min(b.Replaced + b.Skipped.Count + 1, b.Pairs.Count)} of {b.Pairs.Count}")
            : "";

    /// <summary>
    /// Compares this document with another one. The other document is
    /// picked from those open in other windows and tabs, or failing that
    /// chosen in the Open dialog. The comparison starts on the current page.
    /// </summary>
    async Task CompareWithAsync()
    {
        if (!_loaded || !_hasCompare || !Allowed(Command.Compare)) return;

        var open = CompareWith.Candidates(_path, _host.Tabs.Concat(_app.Windows)
            .Where(w => !ReferenceEquals(w, this)).Select(w => w.DocumentPath));

        // Other documents open: ask which of them to compare with. An
        // answer past the list falls through to the Open dialog.
        string? file = null;
        if (open.Count > 0)
        {
            int? chosen = await AskCompareWithAsync(open);
            // Null means the question was cancelled.
            if (chosen is null || _closed) return;
            // Answer 0 ("A file…", CompareWith.Titles) leaves file null, so the Open dialog is shown.
            if (chosen > 0) file = open[chosen.Value - 1];
        }
        file ??= await Dialogs.OpenFileAsync(Window, "Compare With",
            _path is null ? null : Path.GetDirectoryName(_path), Dialogs.PdfFilter());
        if (file is null || _closed) return;

        // Served as a document URL like every other source.
        string url = ServeSource(file);
        // The URL is mapped to a file name so the status bar can name the other document.
        _compareNames[url] = Path.GetFileName(file);
        var started = await PageAsync(
            "await window.allelin.compare.open(url, page); return true;",
            new JsonObject { ["url"] = url, ["page"] = _pageIndex });
        if (!started.Ok && !_closed)
            await Dialogs.InfoAsync(Window, $"Couldn't compare with \"{Path.GetFileName(file)}\"", started.Error);
    }

    /// <summary>
    /// Steps to the next or previous page of the comparison. Does nothing
    /// while no comparison is shown.
    /// </summary>
    void CompareStep(int delta)
    {
        var state = _compare;
        // Nothing is sent before the page is ready, even when a comparison state exists.
        if (state is null || !_pageReady) return;
        int page = state.Step(delta);
        // Invariant culture keeps the page number free of locale separators in the script.
        RunScriptAsync($"window.allelin.compare.setPage({page.ToString(CultureInfo.InvariantCulture)}); 0");
    }

    /// <summary>
    /// Leaves the comparison, if one is shown.
    /// </summary>
    void StopComparing()
    {
        if (_compare is not null && _pageReady) RunScriptAsync("window.allelin.compare.close(); 0");
    }

    void OnCompare(CompareState state)
    {
        // Only an active comparison is kept. An inactive state clears it.
        _compare = state.Active ? state : null;
        UpdateStatusBar();
        SyncActionStates();
    }

    string CompareStatus
        => _compare is { } state
            ? state.StatusText(_compareNames.GetValueOrDefault(state.Url))
            : "";

    void ToggleSnap()
    {
        if (!Allowed(Command.Snap)) return;
        AppSettings.Snap = !AppSettings.Snap;
    }

    void ApplySnap()
    {
        // The setting is pushed only to a ready page with the snap feature. Action states are
        // synced either way.
        if (_pageReady && _hasSnap) Call(SnapModel.Call(AppSettings.Snap, AppSettings.SnapSources));
        SyncActionStates();
    }

    /// <summary>
    /// Shows a link to this document on the sync server it is following,
    /// or why no link is available.
    /// </summary>
    async Task ShareLinkAsync()
    {
        if (!_loaded || _docUrl is null) return;
        var result = await PageAsync(
            "if (!window.allelin.share) return null; const v = window.allelin.share.status(); return typeof v === 'string' ? JSON.parse(v) : v;",
            new JsonObject());
        // _docUrl is checked again because it may have changed during the page call.
        if (_closed || _docUrl is null) return;
        // A failed page call becomes an unavailable status whose reason describes the problem.
        var status = result.Ok ? ShareStatus.Parse(result.Value) : new(false, ShareLinkWords.Problem(result.Error), "");
        if (!status.Available) { await Dialogs.InfoAsync(Window, "Share Link", status.Reason); return; }
        ShareLinkSheet.Show(Window, status, (body, args, timeout) => PageAsync(body, args, timeout));
    }

    void BuildSheetClipboardActions()
    {
        DocAction("copy-sheets", Gated(Command.PageOps, () => RunSheetCommandAsync(SheetCommand.CopySheets)));
        DocAction("paste-sheets", Gated(Command.PageOps, () => RunSheetCommandAsync(SheetCommand.PasteAfter)));
        DocAction("paste-sheets-before", Gated(Command.PageOps, () => RunSheetCommandAsync(SheetCommand.PasteBefore)));
        DocAction("paste-new-document", Gated(Command.PageOps, () => NewFromCopiedSheetsAsync()));
        Action("new-from-copied-sheets", Gated(Command.PageOps, () => NewFromCopiedSheetsAsync()));
    }

    void SyncSheetClipboardActions(Action<string, bool> enable)
    {
        bool held = SheetClipboard.Count > 0;
        enable("copy-sheets", _loaded && PageTotal > 0 && _hasCopyPages);
        enable("paste-sheets", _loaded && held && _hasInsertPages);
        enable("paste-sheets-before", _loaded && held && _hasInsertPages);
        // Pasting a document needs no page feature in this window: the sheets
        // are handed over as a file.
        enable("paste-new-document", held);
        enable("new-from-copied-sheets", held);
    }

    /// <summary>
    /// The clipboard changed for the app: every window's Paste items move
    /// with it, not just this one's.
    /// </summary>
    void SheetClipboardChanged()
    {
        // Closed windows still in the list are skipped.
        foreach (var window in _app.Windows)
        {
            if (window._closed) continue;
            window.SyncActionStates();
            window.UpdateSheetsMenus();
        }
    }

    Menu SheetClipboardMenuSection()
    {
        // The counted titles are used only for more than one sheet.
        int pages = TargetSheets.Count, held = SheetClipboard.Count;
        return Section(
            (pages > 1 ? SheetClipboard.CopyTitle(pages) : "Copy Sheets", "copy-sheets", default),
            (held > 1 ? SheetClipboard.PasteTitle(held) : "Paste Sheets", "paste-sheets", default));
    }

    Menu SheetClipboardContextSection(int n)
    {
        int held = SheetClipboard.Count;
        return Section(
            (SheetClipboard.CopyTitle(n), "copy-sheets", default),
            (SheetClipboard.PasteTitle(held), "paste-sheets", default),
            (SheetClipboard.PasteBeforeTitle(held), "paste-sheets-before", default),
            ("Paste as New Document…", "paste-new-document", default));
    }

    async Task RunSheetClipboardCommandAsync(SheetCommand command, IReadOnlyList<int> sel)
    {
        switch (command)
        {
            case SheetCommand.CopySheets:
                await CopySheetsAsync(sel);
                break;
            case SheetCommand.PasteAfter:
                await PasteSheetsAsync(SheetPastePlace.After, sel);
                break;
            case SheetCommand.PasteBefore:
                await PasteSheetsAsync(SheetPastePlace.Before, sel);
                break;
            case SheetCommand.PasteNew:
                await NewFromCopiedSheetsAsync();
                break;
        }
    }

    /// <summary>
    /// Remembers whether the keyboard was on the thumbnail strip at the last
    /// look, refreshing the enables when that changes. Focus inside a menu
    /// or popover is not counted.
    /// </summary>
    void NoteSheetsFocus()
    {
        // Focus inside a menu is ignored, so opening a menu does not make the window forget that
        // the strip had the keyboard.
        if (_closed || Window.GetFocus() is not { } f || InMenu(f)) return;
        bool now = FocusInSheets();
        // Action states are refreshed only when the answer changes.
        if (now == _sheetsHadKeyboard) return;
        _sheetsHadKeyboard = now;
        SyncActionStates();
    }

    bool InMenu(Widget f)
        => f.GetAncestor(Popover.GetGType()) is not null || Same(f, _menuBar) || f.IsAncestor(_menuBar);

    /// <summary>
    /// Whether the ⌘C / ⌘V a shortcut just claimed is for the thumbnail
    /// strip: on it now, or last on it while the focus has since gone to
    /// nothing, the menu bar or a popover.
    /// </summary>
    bool SheetsKeyboard
        => FocusInSheets() || _sheetsHadKeyboard && (Window.GetFocus() is not { } f || InMenu(f));

    /// <summary>
    /// Copies or pastes the thumbnail sheets when ⌘C / ⌘V belongs to them;
    /// false when the key is not theirs.
    /// </summary>
    bool CopyOrPasteSheetsIfFocused(bool paste)
    {
        // False lets ⌘C / ⌘V fall through to the normal handling, for example while a sheet is
        // being renamed.
        if (!_loaded || _renamingSheet >= 0 || !SheetsKeyboard || !Edition.IsPro) return false;
        if (paste)
        {
            if (!SheetClipboard.PasteTakesSheets(true) || !_hasInsertPages) return false;
            // Fire and forget: the shortcut handler must answer at once.
            _ = PasteSheetsAsync(SheetPastePlace.After, TargetSheets);
        }
        else
        {
            // With a selection present the key is left to the ordinary copy.
            if (!_hasCopyPages || _selection.Length > 0) return false;
            _ = CopySheetsAsync(TargetSheets);
        }
        return true;
    }

    /// <summary>
    /// Copies the given sheets into a clipboard document, and says whether
    /// that left a file behind. Quiet when a drag is copying, so no note is
    /// shown.
    /// </summary>
    async Task<bool> CopySheetsAsync(IReadOnlyList<int> sel, bool quiet = false)
    {
        if (!_loaded || _docUrl is null || sel.Count == 0 || !_hasCopyPages) return false;
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command"); return false; }

        string file = SheetClipboard.NewFile();
        string exportUrl = DocumentScheme.RegisterExport(file);
        PageCallResult result;
        try
        {
            result = await PageAsync("return await window.allelin.copyPages(indexes, opts);",
                SheetClipboard.CopyArgs(SheetRefs(sel), exportUrl), TimeSpan.FromMinutes(5));
        }
        finally { DocumentScheme.Unregister(exportUrl); }
        if (_closed) return false;
        if (!result.Ok)
        {
            // A failed copy may have left a partial file, so it is removed.
            SheetClipboard.TryDelete(file);
            await Dialogs.InfoAsync(Window, "Couldn't copy the sheets", result.Error);
            return false;
        }
        var copied = SheetClipboard.FromAnswer(result.Value, file, _path);
        // A copy with no readable answer or no file on disk fails without a dialog.
        if (copied is null || !File.Exists(file)) return false;

        // The clipboard is updated before windows are told, so their Paste items read the new
        // count.
        SheetClipboard.Keep(copied, quiet);
        if (Program.Debug) Console.Error.WriteLine($"[sheets] copied {copied.Count} sheets");
        if (!quiet) ShowToolDefaultsNote(SheetClipboard.CopiedNote(copied.Count));
        SheetClipboardChanged();
        return true;
    }

    /// <summary>
    /// Inserts the copied sheets at the given place relative to the
    /// selection, and selects them once they are in.
    /// </summary>
    async Task PasteSheetsAsync(SheetPastePlace place, IReadOnlyList<int> sel)
    {
        if (!_loaded || !_hasInsertPages) return;
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command"); return; }
        // Nothing has ever been copied, so the bell sounds with no dialog.
        if (SheetClipboard.Current is null) { Window.ErrorBell(); return; }
        // Re-read from disk: the clipboard file may be gone.
        if (SheetClipboard.Available is not { } copy)
        {
            await Dialogs.InfoAsync(Window, "The copied sheets are no longer there",
                SheetClipboard.GoneBody(Edition.DisplayName));
            // The file is gone, so every window's Paste items are refreshed to match.
            SheetClipboardChanged();
            return;
        }
        // Refused before anything is served or inserted.
        if (PageOps.RefusedWhileSynced(SheetCommand.PasteAfter, _syncLink, _syncStatus))
        {
            await Dialogs.InfoAsync(Window, "Sheets can't be changed on this sync server",
                "This document is synced through an older sync server that keeps only markup changes, so a sheet that turns, moves or disappears can't be sent. Extract Sheets… still works. Ask whoever runs the server to update it, or disconnect the document (Sync ▸ Disconnect Document) to reorganise its sheets; the project then stops following this file.");
            return;
        }
        var (at, filePos) = SheetClipboard.Place(place, sel, PageTotal, i => PageOps.SheetRef(_model.PageInfo(i), i));
        // The selection is set before the insert runs, so it can be applied once the sheets are
        // in.
        _pendingSheetSelection = SheetClipboard.SelectionAfterPaste(filePos, copy.Count);
        await RunPageOpAsync(
            "return await window.allelin.insertPages(source, at, opts);",
            SheetClipboard.PasteArgs(ServeSource(copy.File), at, copy));
    }

    /// <summary>
    /// Saves the copied sheets as a document of their own and opens it.
    /// Refused when the chosen file is open in a window.
    /// </summary>
    async Task NewFromCopiedSheetsAsync()
    {
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command"); return; }
        if (SheetClipboard.Current is null) { Window.ErrorBell(); return; }
        // Re-read from disk, and say so when the file is gone.
        if (SheetClipboard.Available is not { } copy)
        {
            await Dialogs.InfoAsync(Window, "The copied sheets are no longer there",
                SheetClipboard.GoneBody(Edition.DisplayName));
            SheetClipboardChanged();
            return;
        }
        string? target = await Dialogs.SaveFileAsync(Window, "New Document from Copied Sheets",
            _path is null ? copy.Folder : Path.GetDirectoryName(_path),
            SheetClipboard.NewName(copy), Dialogs.PdfFilter());
        if (target is null || _closed) return;
        // ".pdf" is added only when the name lacks it and no file of that exact name exists. An
        // existing file without the extension keeps its name.
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
        {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, target)) return;
            if (_closed) return;
        }
        // This window is included in the check, so the current document cannot be overwritten
        // either.
        if (_app.Windows.Any(w => w.DocumentPath is { } p && AppSettings.SamePath(p, target)))
        {
            await Dialogs.InfoAsync(Window, "That document is open", SheetClipboard.NewOpenBody(Path.GetFileName(target)));
            return;
        }
        // The copy runs off the UI thread. Only I/O and permission errors are reported; other
        // exceptions propagate.
        try { await Task.Run(() => File.Copy(copy.File, target, overwrite: true)); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { await Dialogs.InfoAsync(Window, "Couldn't copy the sheets", ex.Message); return; }
        if (!_closed) _app.OpenWindow(target);
    }

    /// <summary>
    /// True when thumbnails from another window are being dragged and
    /// their sheets may be dropped here.
    /// </summary>
    bool SheetDragFromElsewhere()
        => s_sheetDragFrom is { } from && !ReferenceEquals(from, this)
            && !from._closed && from._dragSheets is { Count: > 0 } && _loaded
            && Edition.IsPro && _hasInsertPages;

    /// <summary>
    /// Copies the dragged sheets into this document, at the drop point.
    /// The source is left untouched: a drag between windows duplicates
    /// sheets rather than moving them.
    /// </summary>
    async Task DropSheetsFromAsync(MainWindow from, IReadOnlyList<int> sheets, int row)
    {
        // The drop reuses the app-wide clipboard, so dropping replaces whatever was copied before.
        // A failed copy in the source window ends the drop.
        if (from._closed || !await from.CopySheetsAsync(sheets, quiet: true)) return;
        if (_closed) return;
        // A row at or past the last page appends at the end instead of inserting before a sheet.
        if (row < PageTotal) await PasteSheetsAsync(SheetPastePlace.Before, new[] { row });
        else await PasteSheetsAsync(SheetPastePlace.End, Array.Empty<int>());
    }

    /// <summary>
    /// Asks the page whether it offers the sheet index, set printing and
    /// transmittal features.
    /// </summary>
    async Task DetectSheetIndexFeaturesAsync()
    {
        (_hasSheetIndex, _hasPrintSet, _hasTransmittal) = SheetIndexBatch.ParseDetect(await ScriptStringAsync(
            "JSON.stringify([!!(window.allelin && window.allelin.sheetIndex && typeof window.allelin.sheetIndex.detect === 'function'), " +
            "!!(window.allelin && window.allelin.batch && typeof window.allelin.batch.finishPrint === 'function'), " +
            "!!(window.allelin && window.allelin.batch && typeof window.allelin.batch.transmittal === 'function')])"));
        SyncActionStates();
    }

    void BuildSheetIndexActions()
    {
        DocAction("sheet-index", () => ShowSheetIndexAsync());
        DocAction("set-print", () => PrintSetAsync());
        DocAction("set-transmittal", () => ExportTransmittalAsync());
    }

    void SyncSheetIndexActions(Action<string, bool> enable)
        => enable("sheet-index", _loaded && Edition.IsPro && _hasSheetIndex && !_setBusy && _setProgress is null);

    /// <summary>The sheets the index is checked against: the whole set's, or this document's.</summary>
    List<IndexSheet> SheetIndexSheets(bool set)
        => set
            ? TransmittalBatch.SetSheets(_setCache.Ordered(_setFiles))
            : SheetIndexBatch.DocumentSheets(_model, Path.GetFileName(_path ?? ""), PageTotal).ToList();

    /// <summary>Detects the drawing index, asks about it, then applies it.</summary>
    async Task ShowSheetIndexAsync()
    {
        if (!_loaded || _path is null || !_hasSheetIndex) return;
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command"); return; }
        // Set mode needs both a set folder and at least one file in it.
        bool set = _setFolder is not null && _setFiles.Count > 0;
        if (set)
        {
            if (_setBusy || _setProgress is not null) return;
            // A failed or cancelled save stops the index before anything is read.
            if (_dirty && !await SaveAsync(false)) return;
            await LoadSetModelsAsync();
            if (_closed) return;
        }
        var sheets = SheetIndexSheets(set);
        var detected_ = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
            "return JSON.parse(await window.allelin.sheetIndex.detect({ sheets }));",
            SheetIndexBatch.DetectArgs(sheets), TimeSpan.FromMinutes(5));
        if (_closed) return;
        // A failed read becomes an empty index, so the check below reports it.
        var detected = detected_.Ok ? SheetIndexModel.ParseDetected(detected_.Value, sheets) : new DetectedIndex([], null);
        if (!detected_.Ok || detected.Rows.Count == 0)
        {
            await Dialogs.InfoAsync(Window, detected_.Ok ? "No drawing index found" : "Couldn't read the sheets",
                detected_.Ok ? SheetIndexText.NoIndexBody(set) : detected_.Error);
            return;
        }
        // The window title names the page the index was read from.
        string windowTitle = SheetIndexText.FoundOn(detected.Page,
            i => _model.RawLabelFor(i));
        var chosen = await SheetIndexDialog.AskAsync(Window, detected.Rows, sheets, set, windowTitle);
        if (chosen is null || _closed) return;
        // Reading revisions replaces applying the index. Nothing is applied on that path.
        if (chosen.ReadRevisions)
        {
            await DetectRevisionsAsync();
            return;
        }
        await ApplySheetIndexAsync(chosen, sheets, set);
    }
}
