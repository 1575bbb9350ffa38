/*
 * Drives the document tools, file opening and saving for one window by running script in the
 * hosted page through PageAsync and handling each call's PageCallResult. A local file reaches the
 * page only as DocumentBase plus an id from _docs.Register, and that id is unregistered when the
 * call ends. The _docToolsBusy flag keeps a second tool from starting while one runs. LoadDocument
 * resets the window's per-document state, then either offers autosave recovery or sends the open;
 * the viewer's page and markup events then finish the load. Saves share one pending
 * TaskCompletionSource in _saving, which OnSaved, OnSaveFailed or the timeout settles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

// Document commands of one PDF window: the document tools, opening files,
// loading a document, and save, save as and revert.

internal sealed partial class MainForm : Form
{
    // MARK: Document

    private ToolStripMenuItem BuildDocumentMenu()
    {
        ToolStripMenuItem doc = new ToolStripMenuItem("&Document");
        _headersItem = Item("&Headers && Footers…", Keys.None, (_, _) => HeadersFootersAsync());
        _removeHeadersItem = Item("&Remove Headers && Footers", Keys.None, (_, _) => RemoveHeadersFootersAsync());
        doc.DropDownItems.Add(_headersItem);
        doc.DropDownItems.Add(_removeHeadersItem);
        // Without this the tooltips that UpdateDocToolsCommands sets on these items would never
        // appear.
        doc.DropDown.ShowItemToolTips = true;
        return doc;
    }

    private void UpdateDocToolsCommands()
    {
        bool pro = Edition.IsPro;
        bool doc = _docId != null;
        void Set(ToolStripMenuItem item, DocToolsItem which)
        {
            // An item is enabled only when DocToolsMenu allows it for the edition, readiness, open
            // document and known path, and it stays off while any document tool runs, so two tools
            // never overlap.
            item.Enabled = DocToolsMenu.Enabled(which, pro, _ready, doc, _path != null) && !_docToolsBusy;
            // The tooltip depends only on the edition, so every tool item gets the same text.
            item.ToolTipText = DocToolsMenu.Tooltip(pro);
        }
        Set(_combineItem, DocToolsItem.Combine);
        Set(_reduceItem, DocToolsItem.Reduce);
        Set(_headersItem, DocToolsItem.Headers);
        Set(_removeHeadersItem, DocToolsItem.RemoveHeaders);
        // This also refreshes the PDF/A command, so the dependent command follows the same state.
        UpdatePdfACommand();
    }

    /// <summary>
    /// Progress that arrives when no progress dialog is registered, before a run or after it ends,
    /// is dropped by the null check.
    /// </summary>
    private void OnDocToolsProgress(DocToolsProgressMessage p) =>
        _docToolsProgress?.Update(PageToolsProgress.Adapt(p));

    private async Task<PageCallResult> PageWithProgressAsync(
        string verb, string cancelScript, string body, JsonObject args, IWin32Window? owner = null)
    {
        using DocToolsProgressDialog progress = new DocToolsProgressDialog(verb, () => ExecAsync(cancelScript));
        try
        {
            _docToolsProgress = progress;
            // The dialog is registered before the call starts, so OnDocToolsProgress can route the
            // run's first progress messages to it.
            Task<PageCallResult> run = PageAsync(body, args, DocToolsPage.Timeout);
            // Only show the dialog when a run looks slow — a quick combine or
            // reduce never flashes one up.
            await Task.WhenAny(run, Task.Delay(250));
            if (!run.IsCompleted && !IsDisposed)
            {
                // The dialog is given the run task, and an owner window can be passed in, as the
                // reduce dialog does, so the progress sits over that dialog and not over the main
                // form.
                progress.Run(owner ?? this, run);
            }
            return await run;
        }
        finally
        {
            // Cleared in finally, so a failed or cancelled run never leaves stale progress routing
            // behind.
            _docToolsProgress = null;
        }
    }

    private async System.Threading.Tasks.Task CombineFilesAsync()
    {
        if (!RequirePro() || !_ready || _docToolsBusy)
        {
            return;
        }
        // Files of the open set are offered to the dialog only when a set folder is active;
        // otherwise the list starts from the current path alone.
        List<string> setPaths = _setFolder != null ? _setFiles.Select(f => f.Path).ToList() : new List<string>();
        string target; CombineOptions options; IReadOnlyList<string> files;
        using (CombineDialog dialog = new CombineDialog(
            CombineList.Initial(_path, setPaths), setPaths,
            DocToolsSettings.Shared.Combine, _path != null ? Path.GetDirectoryName(_path) : null))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Target == null)
            {
                return;
            }
            target = dialog.Target;
            options = dialog.Options;
            // The dialog's values are copied out before it is disposed at the end of the using
            // block.
            files = dialog.Files.ToList();
        }
        // The modal dialog may outlive the window, so this check runs before any state is touched.
        if (IsDisposed)
        {
            return;
        }
        _docToolsBusy = true;
        UpdateCommands();
        // Every registration, including the output's: a failed run must not leave
        // a source URL registered against an input the user no longer has.
        List<string> ids = new List<string>();
        try
        {
            // The output is registered first, so its id is in the list for cleanup even if
            // registering an input fails.
            string outputId = _docs.Register(target);
            ids.Add(outputId);
            // Each input is registered inside the callback as CombineArgs builds the sources, and
            // each id is recorded at once so the finally block can unregister it.
            JsonObject args = DocToolsPage.CombineArgs(files, file =>
            {
                string id = _docs.Register(file);
                ids.Add(id);
                return DocumentBase + id;
            }, options.ForPage(DocumentBase + outputId));
            // Cleared before the call, so a copy error reported during this run replaces the
            // generic result error in the message below.
            _copyError = null;
            PageCallResult result = await PageWithProgressAsync("Combining", "window.allelin.combine.cancel(); 0",
                "return await window.allelin.combine.run(sources, options);", args);
            if (IsDisposed)
            {
                return;
            }
            if (!result.Ok)
            {
                MessageBox.Show(this, "Couldn't combine the files\n\n" + (_copyError ?? result.Error), Edition.DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A page-side cancel still counts as success at the call level, so Cancelled is
            // checked here and ends the run quietly.
            CombineResult done = CombineResult.Parse(result.Value);
            if (done.Cancelled)
            {
                return;
            }
            if (options.OpenAfter)
            {
                // OpenPath reuses this window only if it has no document; otherwise the combined
                // file opens in another window.
                OpenPath(target);
            }
            else
            {
                MessageBox.Show(this, CombineResult.DoneTitle(files.Count) + "\n\n" + done.DoneBody(Path.GetFileName(target)),
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        finally
        {
            // Runs on every path: success, failure, cancel and early return after disposal.
            foreach (string id in ids)
            {
                _docs.Unregister(id);
            }
            _docToolsBusy = false;
            if (!IsDisposed)
            {
                UpdateCommands();
            }
        }
    }

    private async System.Threading.Tasks.Task ReduceFileSizeAsync()
    {
        if (!RequirePro() || !_ready || _docId == null || _path == null || _docToolsBusy)
        {
            return;
        }
        string openedPath = _path;
        // The source's real size, so the estimates and the size tiers
        // reflect this file.
        long originalBytes = 0;
        // If the size can't be read the value stays 0, and the model is built with that.
        try { originalBytes = new FileInfo(openedPath).Length; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        ReduceModel model = new ReduceModel(DocToolsSettings.Shared.Reduce, originalBytes, true);
        // Reset before the dialog opens; ReduceReplaceAsync sets it when the open file is
        // overwritten, and the reload waits until the dialog has closed.
        _reopenAfterReduce = false;
        using (ReduceDialog dialog = new ReduceDialog(model, openedPath,
            (owner, options) => PageWithProgressAsync("Reducing", "window.allelin.optimize.cancel(); 0",
                "return await window.allelin.optimize.run(options);", DocToolsPage.ReduceRunArgs(options), owner),
            ReduceSaveAsAsync, ReduceReplaceAsync))
        {
            dialog.ShowDialog(this);
        }
        if (_reopenAfterReduce && !IsDisposed && _path != null)
        {
            // The file on disk is the optimized one — the reload reads it back in.
            _reopenAfterReduce = false;
            // Clearing dirty before LoadDocument means the reload treats the window as clean, and
            // RememberFileState saves the page and zoom that RestoreFileState reads back once the
            // first page shows.
            SetDirty(false);
            RememberFileState();
            LoadDocument(_path);
        }
    }

    // Write the reduced copy under a different name, then show it in Explorer.
    private async Task<bool> ReduceSaveAsAsync(IWin32Window owner)
    {
        string openedPath = _path;
        // The path is copied once, so the checks and the dialog below all use the same value even
        // if _path changes during the awaits.
        if (openedPath == null || _docId == null)
        {
            return false;
        }
        using SaveFileDialog dialog = new SaveFileDialog
        {
            Title = "Save the reduced file",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = ReducePlan.SaveAsName(openedPath),
            InitialDirectory = Path.GetDirectoryName(openedPath) ?? "",
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "pdf",
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return false;
        }
        string target = CombineList.WithPdfExtension(dialog.FileName);
        // They may have typed the name we already offered, or the original's own.
        if (ReducePlan.For(openedPath, SafeWriter.WasBackedUp(openedPath)).IsDocument(target))
        {
            return await ReduceReplaceAsync(owner);
        }
        // A file that another window (or this one) has open is refused, and the reason comes from
        // Redaction.CopyNameProblem.
        if (_context.WindowFor(target) != null)
        {
            MessageBox.Show(owner, "Choose another name\n\n" + Redaction.CopyNameProblem(target, openedPath, _ => true),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        // The target is exposed to the page only for this write and unregistered in finally,
        // whether the write succeeds or throws.
        string id = _docs.Register(target);
        _copyError = null;
        PageCallResult result;
        try
        {
            result = await PageAsync("return await window.allelin.optimize.write(url);",
                DocToolsPage.ReduceWriteArgs(DocumentBase + id), DocToolsPage.Timeout);
        }
        finally
        {
            _docs.Unregister(id);
        }
        if (IsDisposed)
        {
            return false;
        }
        if (!result.Ok)
        {
            MessageBox.Show(owner, "Couldn't write the reduced file\n\n" + (_copyError ?? result.Error),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        try
        {
            // Opens Explorer with the new file selected. If Explorer can't be started the save
            // still counts as done.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + target + "\"") { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
        return true;
    }

    // Replace the open file with the reduced copy.
    private async Task<bool> ReduceReplaceAsync(IWin32Window owner)
    {
        string openedPath = _path;
        if (openedPath == null || _docId == null)
        {
            return false;
        }
        // The plan supplies the warning's heading and body, and it gets whether SafeWriter backed
        // up this path.
        ReducePlan plan = ReducePlan.For(openedPath, SafeWriter.WasBackedUp(openedPath));
        TaskDialogButton replace = new TaskDialogButton("Replace", true);
        TaskDialogButton cancel = new TaskDialogButton("Cancel", true);
        TaskDialogPage page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = plan.Title,
            Text = plan.Body,
            Icon = TaskDialogIcon.Warning,
            Buttons = { replace, cancel },
            DefaultButton = cancel,
            AllowCancel = true,
        };
        // Cancel is the default button, and closing the dialog also returns something other than
        // replace, so only an explicit Replace continues.
        if (TaskDialog.ShowDialog(owner, page) != replace)
        {
            return false;
        }
        _copyError = null;
        PageCallResult result = await PageAsync("return await window.allelin.optimize.write(url);",
            DocToolsPage.ReduceWriteArgs(null), DocToolsPage.Timeout);
        if (IsDisposed)
        {
            return false;
        }
        if (!result.Ok)
        {
            MessageBox.Show(owner, "Couldn't replace the file\n\n" + (_copyError ?? result.Error),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // The reload is left to ReduceFileSizeAsync after the reduce dialog closes, not done while
        // that dialog is still open.
        _reopenAfterReduce = true;
        return true;
    }

    private async System.Threading.Tasks.Task HeadersFootersAsync()
    {
        if (!RequirePro() || !_ready || _docId == null || _path == null || _docToolsBusy)
        {
            return;
        }
        // Seed the starter strip when the saved spec is empty.
        HeadersSpec seed = DocToolsSettings.Shared.Headers;
        // An empty saved spec gets the starter strip, so the dialog never opens blank.
        if (seed.IsEmpty)
        {
            seed.FillStarter(false);
        }
        using (HeadersDialog dialog = new HeadersDialog(seed, PageTotal,
            json => PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.headers.preview(spec, width);",
                DocToolsPage.PreviewArgs(json), DocToolsText.PreviewTimeout)))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK || IsDisposed)
            {
                return;
            }
            // The busy flag is set only after the user confirms, so the dialog and its previews
            // run while other tools stay enabled.
            _docToolsBusy = true;
            UpdateCommands();
            try
            {
                PageCallResult result = await PageAsync(
                    "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.headers.apply(spec);",
                    DocToolsPage.HeadersArgs(dialog.Spec.ToJson(PageTotal)), DocToolsPage.Timeout);
                if (IsDisposed)
                {
                    return;
                }
                if (!result.Ok)
                {
                    MessageBox.Show(this, "Couldn't add the headers and footers\n\n" + result.Error, Edition.DisplayName,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                _docToolsBusy = false;
                if (!IsDisposed)
                {
                    UpdateCommands();
                }
            }
        }
    }

    private async System.Threading.Tasks.Task RemoveHeadersFootersAsync()
    {
        // This path is unlike add: it needs no file path and does not set the busy flag around its
        // call.
        if (!RequirePro() || !_ready || _docId == null || _docToolsBusy)
        {
            return;
        }
        PageCallResult result = await PageAsync(
            "return await window.allelin.headers.remove();",
            new JsonObject(),
            DocToolsPage.Timeout);
        if (IsDisposed)
        {
            return;
        }
        if (!result.Ok)
        {
            MessageBox.Show(this, "Couldn't remove the headers and footers\n\n" + result.Error, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A successful call that removed nothing gets an information box; one that removed
        // something shows nothing.
        if (HeadersRemoved.Parse(result.Value).None)
        {
            MessageBox.Show(this, "No headers or footers\n\nThis document has no headers or footers that Allelin PDF added.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void LoadDocument(string path, bool offerRecovery = true)
    {
        string previousPath = _path;
        // Read before any reset: a clean previous document means its autosave entry may be dropped
        // below.
        bool discardedCloseTombstone = !_dirty;
        if (_docId != null)
        {
            // The old document's id is released before the new path is registered, so the old file
            // stays exposed to the page for no longer than this.
            _docs.Unregister(_docId);
        }
        DropSources();
        ClearThumbnails();
        ClearOutline();
        SyncReset();
        _path = Path.GetFullPath(path);
        // The autosave of a clean previous document is removed only when the new path is a
        // different file. Reopening the same file keeps its entry for the recovery check below.
        if (previousPath != null && discardedCloseTombstone && !AppSettings.SamePath(previousPath, _path))
        {
            AutosaveStore.Shared.Remove(previousPath);
        }
        ResetRecovery();
        _docId = _docs.Register(_path);
        _model = DocumentModel.Empty;
        _scalePrompt.Reset();
        // Bumping the version marks the empty model as new, so consumers can tell that any older
        // model results are stale.
        _modelVersion++;
        _selection = Array.Empty<string>();
        _pageIndex = _pageCount = 0;
        _pageLabel = "";
        _layers = Array.Empty<LayerInfo>();
        _openError = null;
        ResetSearchForNewDocument();
        // State is cleared before the UI refresh calls below, so title, commands and status bar
        // all show the new, empty document.
        SetDirty(false);
        RebuildSheets(false);
        UpdateTitle();
        UpdateCommands();
        UpdateStatusBar();
        if (_setFolder != null)
        {
            ShowCurrentSetFile();
        }
        // Recovery is offered only when the caller allows it, saving is allowed, and the store has
        // an entry for this path; otherwise the document is opened directly.
        if (offerRecovery && Allowed(Command.Save) && AutosaveStore.Shared.Recoverable(_path) is (string recoveryPath, DateTime when))
        {
            BeginRecovery(recoveryPath, when);
        }
        else
        {
            SendOpen();
        }
        // Runs after either branch, so a recovery offer and a plain open are both noted.
        NoteDocumentOpened();
    }

    // MARK: Files

    private void OnOpen(object? sender, EventArgs e)
    {
        using OpenFileDialog dialog = Program.MakeOpenDialog();
        if (_path != null)
        {
            // The dialog starts in the current document's folder when there is one.
            dialog.InitialDirectory = Path.GetDirectoryName(_path)!;
        }
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        foreach (string name in dialog.FileNames)
        {
            OpenPath(name);
        }
    }

    private void OpenPath(string path)
    {
        // This window takes the file only if it is empty and no window already has it. In every
        // other case the context opens or finds another window.
        if (_path == null && _context.WindowFor(path) == null)
        {
            // Added to the recent list only on this branch; the other branch is left to the
            // context.
            AppSettings.AddRecent(path);
            LoadDocument(path);
        }
        else
        {
            _context.OpenWindow(path);
        }
    }

    // Open Recent. Each entry's tooltip carries its full path because the
    // menu shows only names, and a name repeats across folders.
    private ToolStripMenuItem BuildRecentMenu()
    {
        ToolStripMenuItem recent = new ToolStripMenuItem("Open &Recent");
        recent.DropDown.ShowItemToolTips = true;
        recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });

        recent.DropDownOpening += (_, _) =>
        {
            // Every item is disposed and rebuilt each time the menu opens, so the list reflects
            // the current recent files. The placeholder added at build time is also thrown away
            // here.
            foreach (ToolStripItem old in recent.DropDownItems.Cast<ToolStripItem>().ToList())
            {
                old.Dispose();
            }
            IReadOnlyList<string> paths = AppSettings.RecentFiles;
            for (int i = 0; i < paths.Count; i++)
            {
                string path = paths[i];
                string folder = Path.GetFileName(Path.GetDirectoryName(path)) ?? "";
                // The mnemonic digit counts 1 to 9, then 0 for the tenth entry; an eleventh would
                // get 1 again.
                string number = ((i + 1) % 10).ToString();
                ToolStripMenuItem entry = new ToolStripMenuItem(
                    $"&{number} {Path.GetFileName(path).Replace("&", "&&")}" +
                    (folder.Length > 0 ? "  —  " + folder.Replace("&", "&&") : ""))
                {
                    ToolTipText = path
                };
                // The path is captured per entry, so each click opens its own file.
                entry.Click += (_, _) => OpenRecent(path);
                recent.DropDownItems.Add(entry);
            }
            if (paths.Count == 0)
            {
                recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
            }
            recent.DropDownItems.Add(new ToolStripSeparator());
            recent.DropDownItems.Add(new ToolStripMenuItem("&Clear Menu", null,
                (_, _) => AppSettings.ClearRecent()) { Enabled = paths.Count > 0 });
        };

        return recent;
    }

    private void OpenRecent(string path)
    {
        if (!File.Exists(path))
        {
            // A missing file is dropped from the list before the message, so it is gone the next
            // time the menu opens.
            AppSettings.RemoveRecent(path);
            MessageBox.Show(this, "\"" + Path.GetFileName(path) + "\" can't be found. It may have been moved or deleted.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        OpenPath(path);
    }

    // MARK: Viewer events

    private void OnPageShown(PageShown p)
    {
        // Any change in count counts, including the first report after LoadDocument has set the
        // count to 0, so a new document always rebuilds its sheets.
        bool firstCount = p.Count != _pageCount;
        _pageIndex = p.Index;
        _pageCount = p.Count;
        _pageLabel = p.Label;
        if (_awaitingFirstPage)
        {
            // Cleared first, so later page reports don't restore state or finish the load wait
            // again.
            _awaitingFirstPage = false;
            RestoreFileState();
            FinishLoadWait(true);
        }
        if (firstCount)
        {
            RebuildSheets(false);
        }
        else
        {
            ShowCurrentSheet();
        }
        UpdateCommands();
        UpdateStatusBar();
        UpdateInspector();
    }

    // MARK: Editing

    private void OnMarkups(MarkupsChanged change)
    {
        SetDirty(change.Dirty);
        // For a load, a pushed delta means the model fills in chunks, so the load steps are
        // deferred to FinishChunkedLoad. Without a delta they run at once.
        if (change.Reason == "load" && TryApplyPushedDelta(change))
        {
            // A delta carried the load, so the load steps wait for the
            // chunked load to finish.
            _loadPending = true;
        }
        else if (change.Reason == "load")
        {
            OnLoadedAsync();
        }
        else if (!TryApplyPushedDelta(change))
        {
            // Other changes use a pushed delta when there is one, and fall back to a scheduled
            // full refresh.
            ScheduleModelRefresh();
        }
        // Checked on its own, so a sequence change also refreshes sequences on top of the model
        // update above.
        if (change.Reason == "sequences")
        {
            RefreshSequencesAsync();
        }
    }

    // Resolves once the open document's markups are all loaded.
    // Completes at once when no load is pending.
    private Task WhenModelLoadedAsync()
    {
        if (!_model.Loading.HasValue)
        {
            return Task.CompletedTask;
        }
        // Each caller gets its own waiter, released by FinishChunkedLoad.
        TaskCompletionSource waiter = new TaskCompletionSource();
        _modelLoadedWaiters.Add(waiter);
        return waiter.Task;
    }

    // Runs once a chunked load's rows are all on the model: the deferred load
    // steps run, and everyone waiting for the model is released.
    private void FinishChunkedLoad()
    {
        // Returns early while rows are still arriving, so the waiters and deferred steps wait for
        // the last chunk.
        if (_model.Loading.HasValue)
        {
            return;
        }
        if (_loadPending)
        {
            // Cleared before the steps run, so a later call finds nothing pending and doesn't run
            // the load steps twice.
            _loadPending = false;
            RefreshTotalsAsync();
            OnLoadedAsync();
        }
        if (_modelLoadedWaiters.Count == 0)
        {
            return;
        }
        // The list is copied and cleared before release, so a waiter added while these are
        // released lands in the fresh list and isn't resolved early.
        List<TaskCompletionSource> waiters = _modelLoadedWaiters.ToList();
        _modelLoadedWaiters.Clear();
        foreach (TaskCompletionSource waiter in waiters)
        {
            waiter.TrySetResult();
        }
    }

    private async Task OnLoadedAsync()
    {
        // The model is refreshed before it becomes the baseline, so the save log later diffs
        // against the markups as loaded.
        await RefreshModelAsync();
        _saveLog.SetBaseline(_model);
        RefreshCompactPlanAsync();
        await LoadOutlineAsync();
        RerunSearchAfterLoad();
        // Refresh the Layers panel.
        await RefreshLayersAsync();
        // These run only after the awaited steps above finish, and in this order.
        SyncAutoConnect();
        RunAfterOpen();
    }

    // Reopen a revisited file where the reader left it. Runs once the
    // first page has shown.
    private void RestoreFileState()
    {
        // Nothing is done when the file has no saved state.
        if (_path == null || AppSettings.FileState(_path) is not (int page, double zoom))
        {
            return;
        }
        StringBuilder script = new StringBuilder();
        // Page and zoom are each sent only when positive, so a missing value leaves the viewer's
        // own default.
        if (page > 0)
        {
            script.Append(Js.Statement("goTo", page));
        }
        if (zoom > 0)
        {
            script.Append(Js.Statement("zoomTo", zoom));
        }
        if (script.Length > 0)
        {
            ExecAsync(script.Append(" 0").ToString());
        }
    }

    // Remember where the reader left this file, once the viewer has
    // reported a zoom.
    private void RememberFileState()
    {
        // Skipped while no zoom has been reported, so a placeholder zoom is never stored.
        if (_path != null && _zoom > 0)
        {
            AppSettings.SetFileState(_path, _pageIndex, _zoom);
        }
    }

    // MARK: Save

    private Task<bool> SaveAsync(string target = null)
    {
        // Fails at once when the page isn't ready, no document is open, or saving isn't allowed.
        if (!_ready || _docId == null || !Allowed(Command.Save))
        {
            return Task.FromResult(false);
        }
        // One save in flight: a second call shares the first one's result.
        if (_saving != null)
        {
            return _saving.Task;
        }
        // Continuations run asynchronously, so settling the save inside a viewer event never runs
        // the waiting code inline there.
        TaskCompletionSource<bool> saving = _saving = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        BeginSaveAsync(saving, target);
        return saving.Task;
    }

    // Gives up on a save that never reports back.
    private async Task TimeOutSaveAsync(TaskCompletionSource<bool> saving)
    {
        await Task.Delay(SaveTimeout);
        // The identity check means a timer from an earlier save never settles a later one.
        if (_saving != saving)
        {
            return;
        }
        _saving = null;
        saving.TrySetResult(false);
    }

    // Settles the pending save with its result.
    private void FinishSave(bool saved)
    {
        // Cleared before settling, so code that resumes on the result can start a new save.
        TaskCompletionSource<bool> saving = _saving;
        _saving = null;
        saving?.TrySetResult(saved);
    }

    private void SaveAs()
    {
        if (_docId == null || !Allowed(Command.SaveAs))
        {
            return;
        }
        string target = PickSaveAsPath();
        if (target != null)
        {
            // Fire and forget; success and failure are reported through OnSaved and OnSaveFailed.
            SaveAsync(target);
        }
    }

    // The Save As dialog. Null on cancel or for a name another window has open.
    private string PickSaveAsPath()
    {
        using SaveFileDialog dialog = new SaveFileDialog
        {
            Title = "Save As",
            Filter = "PDF drawings (*.pdf)|*.pdf",
            FileName = DisplayName,
            InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return null;
        }
        MainForm owner = _context.WindowFor(dialog.FileName);
        // Saving over this window's own file is allowed; only a file another window has open is
        // refused.
        if (owner != null && owner != this)
        {
            MessageBox.Show(this, "\"" + Path.GetFileName(dialog.FileName) + "\" is open in another window. Close it first.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return dialog.FileName;
    }

    // Blocking save, shown behind a busy dialog while it runs. False when the
    // save fails or does not complete.
    private bool SaveAndWait()
    {
        Task<bool> save = SaveAsync();
        // A save that finishes right away shows no busy dialog.
        if (!save.IsCompleted)
        {
            BusyDialog.Run(this, "Saving…", save);
        }
        // A faulted or cancelled task counts as not saved rather than throwing.
        return save.IsCompletedSuccessfully && save.Result;
    }

    private void OnSaved(bool dirty = false, bool compacted = false)
    {
        // Dirty state is updated before FinishSave, so code waiting on the save sees the saved
        // state.
        SetDirty(dirty);
        OnSavedCompaction(compacted);
        if (_docId != null)
        {
            _docs.ReleaseSource(_docId);
        }
        _recoveredOpen = false;
        FinishSave(true);

        AppendSaveLogAsync();
        NoteSetFileSaved();
        StoreOcrSidecarAsync();
    }

    private void OnSaveFailed(int status, string text = null)
    {
        // A reason recorded earlier in _saveError wins over the text passed in, and it is cleared
        // so it can't leak into the next failure.
        string reason = _saveError ?? text ?? "";
        _saveError = null;
        FinishSave(false);
        if (_docId != null)
        {
            // The document's target is cleared, so the next save does not reuse the failed
            // destination.
            _docs.SetTarget(_docId, null);
        }
        // The name is read now, before the alert is posted, so the message names the file that
        // failed.
        string name = DisplayName;
        // Posted through BeginInvoke, so the modal alert opens after the current handler returns,
        // not inside it.
        BeginInvoke(new Action(() =>
        {
            // Two failures can arrive together; only one alert shows.
            if (IsDisposed || _saveAlertOpen)
            {
                return;
            }
            _saveAlertOpen = true;
            try
            {
                ShowAlert(SaveTexts.CouldntSave(name), SaveTexts.FailureBody(status, reason), TaskDialogIcon.Warning);
            }
            finally
            {
                _saveAlertOpen = false;
            }
        }));
    }

    // Once per save: refresh the model and append what changed since the
    // baseline to the file's save log.
    private async Task AppendSaveLogAsync()
    {
        // The refresh completes before the path check and the diff, so the log records the model
        // as saved against the baseline from OnLoadedAsync.
        await RefreshModelAsync();
        if (_path == null)
        {
            return;
        }
        try
        {
            // Failure to write the log is ignored; the save itself has already succeeded.
            SaveLog.Append(_path, _saveLog.Diff(_model, AppSettings.Author, DateTimeOffset.UtcNow));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // MARK: Document state

    // Back to the file on disk: drop the autosave and reload.
    private void Revert()
    {
        if (_path == null || !Allowed(Command.Revert))
        {
            return;
        }
        // Confirmation is asked only when there are unsaved markup changes; a clean document
        // reverts without a prompt.
        if (_dirty && MessageBox.Show(this, "Discard the markup changes made since \"" + DisplayName + "\" was last saved?",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            return;
        }
        // The reader's position is stored before the reload, so the reverted document reopens at
        // the same page and zoom.
        RememberFileState();
        // This removal comes before LoadDocument, which checks the store for a recoverable
        // autosave of this path.
        AutosaveStore.Shared.Remove(_path);
        LoadDocument(_path);
    }

    // The selected markups, from a freshly refreshed model.
    private async Task<List<JsonObject>> SelectionFromPageAsync()
    {
        // Refreshing first means the selection reflects markups changed in the page since the last
        // model update.
        await RefreshModelAsync();
        return SelectedMarkups();
    }
}
