/*
 * Connects the window's document tools to the embedded page: digital signing and the signature
 * list, combining files, reducing file size, headers and footers, the document-folder reveal, the
 * tab context menu, drafting aids, the fill gap and the edit command actions. Most operations
 * follow the same path. They check the edition and load state, ask the user through a sheet, run a
 * script in the page through PageAsync, and test _closed after awaits, since the window may have
 * closed in the meantime. Long page work sets _docToolsBusy or _signing and calls SyncActionStates
 * inside try/finally, so the verbs are disabled while it runs and re-enabled even when it throws.
 * File paths handed to the page are registered with DocumentScheme as URLs and unregistered
 * afterwards; after a tool rewrites the open file, the window clears _dirty and reopens it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gio;
using Adw;
using Application = Gtk.Application;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// The progress sheet of the page call now running, or null. PageWithProgressAsync sets and
    /// clears it, and OnDocToolsProgress forwards page progress to it.
    /// </summary>
    private DocToolsProgressSheet? _docToolsProgress;
    /// <summary>
    /// _replacedByReduce is set by ReduceReplaceAsync and read by ReduceFileSizeAsync to decide on
    /// a reopen. _signing stops a second sign from starting. _editingHooked makes
    /// PushEditingOptions subscribe only once. The two Shown flags mirror the page's drafting aids,
    /// and _hasFillGap gates every fill gap call.
    /// </summary>
    private bool _replacedByReduce, _editingHooked, _protractorShown, _triangleShown, _signing, _hasFillGap;
    /// <summary>
    /// The write error DocumentScheme recorded for the save-as target, captured before that URL is
    /// unregistered so it can still be shown.
    /// </summary>
    private string? _reduceWriteError;
    /// <summary>
    /// Created on the first fill note and reused after that; stopped when the window closes.
    /// </summary>
    private UiTimer? _fillNoteTimer;
    private Gtk.PopoverMenu? _tabMenu;
    /// <summary>
    /// The tab whose right-click opened the shared menu; every tab action runs against it.
    /// </summary>
    private MainWindow? _tabMenuTarget;
    /// <summary>
    /// Built once together with the "tab" action group and kept so their enabled state can be
    /// updated on each popup.
    /// </summary>
    private Gio.SimpleAction? _tabFolderAction, _tabOtherPaneAction, _tabMoveAction;

    // Sign the open document, then reopen it so the signed file is on screen.
    private async System.Threading.Tasks.Task SignDigitallyAsync()
    {
        if (!RequirePro()) return;
        // Needs a ready page and a loaded document with both a path and a document URL; the URL is
        // captured here because the signer is attached to it later.
        if (!_pageReady || !_loaded || _path == null || _docUrl is not { } url) return;
        // A request made while a sign is already running is ignored.
        if (_signing) return;
        var file = System.IO.Path.GetFileName(_path);

        // The script returns a two-element array: the canSign readiness reply and the selected
        // picture for the current selection. Without the signatures module it returns a refusal
        // reason and null, so the same parsing and dialog path reports it.
        var prepared = await PageAsync(
            "const d = window.allelin.digitalSignatures; if (!d) return [JSON.stringify({ ok: false, reason: \"This drawing view can't sign documents.\" }), null]; return [d.canSign(), d.selectedPicture(ids)];",
            DigitalSignPage.PrepareArgs(_selection));
        if (_closed) return;
        JsonObject? prep;
        JsonObject? reply;
        // A failed page call becomes a reply whose reason is the call's error, so it reaches the
        // same "can't sign" dialog as a refusal from the page.
        if (!prepared.Ok)
        {
            prep = null;
            reply = new JsonObject { ["reason"] = prepared.Error };
        }
        else (reply, prep) = DigitalSignPage.ParsePrepare(prepared.Value);
        if (!DigitalSignPage.Ok(reply))
        {
            await Dialogs.InfoAsync(Window, DigitalSignText.CantSignTitle(file),
                DigitalSignPage.Reason(reply, "The document isn't ready."));
            return;
        }

        // Saved signatures from the tool chest, each as a name plus the picture markup of its
        // preset, or null when the entry has no preset; the sign sheet offers these.
        var saved = Signatures.Saved(AppSettings.ToolChestEntries)
            .Select(e => (Name: e.Item2.Name, Image: e.Item2.Preset is { } preset ? Markup.Text(preset, "picture") : null))
            .ToList();
        // Reads an optional boolean "signed" from the reply; a missing or non-boolean value counts
        // as false.
        var placed = reply["signed"] is JsonValue jv && jv.TryGetValue<bool>(out var hasAppearance) && hasAppearance;
        var ask = await SignSheet.AskAsync(Window, prep, placed, AppSettings.DigitalSignOptions, saved,
            _pageIndex);
        if (ask == null || _closed) return;
        var (chosen, options, remembered) = ask.Value;
        // The remembered options are stored at once, so they persist even if resolving the signer
        // or signing is abandoned later.
        AppSettings.DigitalSignOptions = remembered;

        // Resolving the chosen signer can end in null, and then nothing is signed.
        var signer = await SignSheet.ResolveAsync(Window, chosen);
        if (signer == null || _closed) return;
        chosen = signer;

        // Block the signing verbs while sign() runs.
        _signing = true;
        SyncActionStates();
        (bool Signed, string Message) outcome;
        try {
            // The signer is attached to the document URL only for the sign call; the finally block
            // detaches it and clears _signing even if the page call throws.
            SetSigner(url, chosen, 1);
            // Uses the longer SignTimeout. ParseSign turns the page result into a signed flag and
            // a message for the dialog.
            outcome = DigitalSignPage.ParseSign(await PageAsync(
                "return await window.allelin.digitalSignatures.sign(options);",
                DigitalSignPage.SignArgs(options, chosen.Name), DigitalSignPage.SignTimeout));
        }
        finally
        {
            DocumentScheme.SetSigner(url, null);
            _signing = false;
            if (!_closed) SyncActionStates();
        }
        if (_closed) return;
        var (signed, message) = outcome;
        if (!signed)
        {
            // A failed sign is reported and explained; the dialog states that the file on disk is
            // unchanged.
            ReportFailureMessage("sign", message);
            await Dialogs.InfoAsync(Window, DigitalSignText.FailedTitle(file),
                message + "\n\nThe file on disk has not been changed.");
            return;
        }
        Console.Error.WriteLine($"[sign] signed {file} as {chosen.Name}");
        Telemetry.Capture("digital_signature_created", new Dictionary<string, object?>
        {
            ["appearance"] = options.Appearance,
            ["locked"] = options.Lock,
        });
        // _path can become null during the awaits, and then there is nothing to reopen.
        if (_path == null) return;
        // The signed file on disk now replaces what was open, so the document is marked clean and
        // reopened from its path.
        _dirty = false;
        RememberFileState();
        OpenDocument(_path, true, false, true);
    }

    // Every signature in the open document, from the page's own reader,
    // verified against the file on disk.
    private async System.Threading.Tasks.Task ShowDigitalSignaturesAsync()
    {
        // The path is captured here so the background verification reads the file that was open
        // when the list was requested.
        if (!_pageReady || !_loaded || _path is not { } path) return;
        // Without the signatures module the page reports an empty list and no DocMDP entry, which
        // gives an empty sheet instead of an error.
        var list = await PageAsync(
            "const d = window.allelin.digitalSignatures; return d ? d.list() : JSON.stringify({ signatures: [], docMDP: null });",
            new JsonObject());
        if (_closed) return;
        JsonObject reply;
        // A failed page call still opens the sheet, with no signatures and the call's error.
        if (!list.Ok) reply = new JsonObject { ["signatures"] = new JsonArray(), ["error"] = list.Error };
        else
        {
            var parsed = DigitalSign.Parse(list.Value);
            // Reading and verifying run on a thread-pool thread, off the UI thread; the sheet
            // opens afterwards on the awaiting context.
            reply = await System.Threading.Tasks.Task.Run(() =>
            {
                byte[] bytes;
                // Only I/O and access errors turn into an error reply with no signatures; any
                // other exception propagates through the awaited task.
                try { bytes = System.IO.File.ReadAllBytes(path); }
                catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
                {
                    return new JsonObject { ["signatures"] = new JsonArray(), ["error"] = e.Message };
                }
                return DigitalSign.VerifyAll(bytes, parsed);
            });
        }
        if (_closed) return;
        SignaturesSheet.Show(Window, reply);
    }

    // The document tools: combining files, reducing file size, headers and
    // footers, and PDF/A export.
    private void BuildDocToolsActions()
    {
        // Each action starts its task and discards it, so activating the action returns at once.
        Action("combine-files", () => _ = CombineFilesAsync());
        Action("reduce-file-size", () => _ = ReduceFileSizeAsync());
        Action("headers-footers", () => _ = HeadersFootersAsync());
        Action("remove-headers-footers", () => _ = RemoveHeadersFootersAsync());
        Action("export-pdfa", () => _ = ExportPdfAAsync());
    }

    private static Gio.Menu DocumentMenu(bool pro)
    {
        var menu = Gio.Menu.New();
        // Both header and footer items form one section, which AppendGated adds according to the
        // pro flag.
        AppendGated(menu, pro, Section(
            ("Headers & Footers…", "headers-footers", null),
            ("Remove Headers & Footers", "remove-headers-footers", null)));
        return menu;
    }

    // Gate the document actions once a document has loaded, not before.
    private void SyncDocToolsActions(Action<string, bool> enable)
    {
        // Each document tool is enabled when DocToolsMenu allows it for this edition and load
        // state, and never while a document tool is busy.
        foreach (var (item, name) in DocToolsActions)
            enable(name, DocToolsMenu.Enabled(item, Edition.IsPro, _pageReady, _loaded, _path != null) && !_docToolsBusy);
    }

    /// <summary>
    /// A progress message arriving while no sheet is open is dropped by the null-conditional call.
    /// </summary>
    private void OnDocToolsProgress(DocToolsProgressMessage p)
        => _docToolsProgress?.Update(PageToolsProgress.Adapt(p));

    // Runs a page call with a progress sheet that appears only when the work
    // takes longer than a moment; the sheet's Cancel runs the cancel script.
    private async System.Threading.Tasks.Task<PageCallResult> PageWithProgressAsync(
        string verb, string cancelScript, string body, JsonObject args)
    {
        // The sheet's Cancel runs the cancel script in the page without waiting for it.
        var progress = new DocToolsProgressSheet(verb, () => _ = RunScriptAsync(cancelScript));
        _docToolsProgress = progress;
        try
        {
            var run = PageAsync(body, args, DocToolsPage.Timeout);
            // Waits for the call or 250 ms, whichever comes first; a call that finishes within 250
            // ms never shows the sheet.
            await System.Threading.Tasks.Task.WhenAny(run, System.Threading.Tasks.Task.Delay(250));
            if (!run.IsCompleted && !_closed) progress.Present(Window);
            // The same task is awaited again, so its result or exception reaches the caller
            // unchanged.
            return await run;
        }
        finally
        {
            // Cleared before closing, so a late progress message finds no sheet to update.
            _docToolsProgress = null;
            progress.Close();
        }
    }

    private async System.Threading.Tasks.Task CombineFilesAsync()
    {
        // Unlike the other tools, combining needs no loaded document, only a ready page and no
        // running tool.
        if (!Edition.IsPro || !_pageReady || _docToolsBusy) return;
        // With a set folder open, its files' paths are offered to the sheet; otherwise the set is
        // empty.
        var inSet = _setFolder != null ? _setFiles.Select(f => f.Path).ToList() : [];
        var initial = CombineList.Initial(_path, inSet);

        var answer = await CombineSheet.AskAsync(Window, initial, inSet,
            DocToolsSettings.Shared.Combine, _path != null ? System.IO.Path.GetDirectoryName(_path) : null,
            CombineOpenDocs());
        if (answer == null || _closed) return;

        // The busy flag is set only after the user has confirmed the sheet.
        _docToolsBusy = true;
        SyncActionStates();
        // Every URL registered for this run, the target first, so the finally block unregisters
        // all of them, including those registered before a failure.
        var urls = new List<string>();
        try
        {
            var targetUrl = DocumentScheme.Register(answer.Target);
            urls.Add(targetUrl);
            // Each source file is registered as its argument is built, and its URL is added to the
            // cleanup list.
            var args = DocToolsPage.CombineArgs(answer.Files, file =>
            {
                var url = DocumentScheme.Register(file);
                urls.Add(url);
                return url;
            }, answer.Options.ForPage(targetUrl));
            var result = await PageWithProgressAsync("Combining", "window.allelin.combine.cancel(); 0",
                "return await window.allelin.combine.run(sources, options);", args);
            if (_closed) return;
            if (!result.Ok)
            {
                // A write error recorded for the target URL is preferred over the page call's
                // generic error.
                await Dialogs.InfoAsync(Window, "Couldn't combine the files", DocumentScheme.LastError(targetUrl) ?? result.Error);
                return;
            }
            var done = CombineResult.Parse(result.Value);
            // Stopped by the user: not an error and not a report.
            if (done.Cancelled) return;
            if (Program.Debug) Console.Error.WriteLine($"[combine] wrote {answer.Target}: {done.Pages} sheets");
            // OpenAfter opens the combined file in a window; otherwise a dialog reports the number
            // of files and the target's name.
            if (answer.Options.OpenAfter) _app.OpenWindow(answer.Target);
            else await Dialogs.InfoAsync(Window, CombineResult.DoneTitle(answer.Files.Count),
                done.DoneBody(System.IO.Path.GetFileName(answer.Target)));
        }
        finally
        {
            foreach (var url in urls) DocumentScheme.Unregister(url);
            _docToolsBusy = false;
            if (!_closed) SyncActionStates();
        }
    }

    // The windows' own sessions, for the combine sheet's Open-documents
    // group and its save-first pass.
    private CombineOpenDocs CombineOpenDocs()
    {
        // Builds a fresh list on each call, so the callbacks see windows opened or closed since
        // the sheet appeared.
        IReadOnlyList<MainWindow> Windows() => _app.Windows.OfType<MainWindow>().ToList();
        // Three callbacks: the paths of all open documents; the paths of loaded documents with
        // unsaved changes that weren't launched from a picture; and a save pass over given files.
        return new CombineOpenDocs(
            () => Windows().Select(w => w.DocumentPath).OfType<string>().ToList(),
            () => Windows().Where(w => w._dirty && w._loaded && w._picturePath == null).Select(w => w.DocumentPath).OfType<string>().ToList(),
            async files =>
            {
                // For each file, every dirty window showing that path is saved. The pass returns
                // false at the first failed save or at a window still dirty after saving, and
                // returns true otherwise, including for an empty list.
                foreach (var file in files)
                foreach (var w in Windows().Where(c => AppSettings.SamePath(c.DocumentPath, file) && c._dirty).ToList())
                {
                    if (!await w.SaveAsync() || w._dirty) return false;
                }
                return true;
            });
    }

    private async System.Threading.Tasks.Task ReduceFileSizeAsync()
    {
        // Needs a loaded, saved document and no running document tool.
        if (!Edition.IsPro || !_pageReady || !_loaded || _path is not { } path || _docToolsBusy) return;
        // Stays 0 when the size can't be read, so the model then receives 0 as the original size.
        long originalSize = 0;
        try { originalSize = new System.IO.FileInfo(path).Length; }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
        var model = new ReduceModel(DocToolsSettings.Shared.Reduce, originalSize, true);
        // The sheet drives the whole flow. The run callback optimizes in the page behind a
        // progress sheet, and the two write callbacks save a copy or replace the original; the
        // sheet returns whether the user committed a result.
        var committed = await ReduceSheet.AskAsync(Window, model, path,
            options => PageWithProgressAsync("Reducing", "window.allelin.optimize.cancel(); 0",
                "return await window.allelin.optimize.run(options);", DocToolsPage.ReduceRunArgs(options)),
            ReduceSaveAsAsync, ReduceReplaceAsync);
        // Only a replace of the open file needs a reopen, since saving a copy leaves the open
        // document as it is; the flag is reset so a later run starts clear.
        if (!committed || _closed || !_replacedByReduce || _path == null) return;
        _replacedByReduce = false;
        _dirty = false;
        RememberFileState();
        OpenDocument(_path, true, false, true);
    }

    private async System.Threading.Tasks.Task<bool> ReduceSaveAsAsync()
    {
        // The path is captured so that a change to _path while dialogs are open doesn't change the
        // source.
        var path = _path;
        if (path is null || _docUrl is null) return false;
        var chosen = await Dialogs.SaveFileAsync(Window, "Save the reduced file",
            System.IO.Path.GetDirectoryName(path), ReducePlan.SaveAsName(path), [Dialogs.PdfFilter()]);
        if (chosen is null || _closed) return false;
        var target = CombineList.WithPdfExtension(chosen);
        var plan = ReducePlan.For(path, SafeWriter.WasBackedUp(path));
        // If the chosen target is the document itself, as ReducePlan judges it, the save turns
        // into the replace flow with its own confirmation.
        if (plan.IsDocument(target)) return await ReduceReplaceAsync();
        // When adding the extension changed the name, the user must confirm the new name; a
        // refusal, or a window closed meanwhile, ends with false.
        if (target != chosen && !await Dialogs.ReplaceAddedAsync(Window, target) || _closed) return false;
        // CopyNameProblem judges the target against the source path and against every window's
        // open document; any problem is shown and nothing is written.
        var copyProblem = Redaction.CopyNameProblem(target, path,
            p => _app.Windows.Any(w => w.DocumentPath is { } wp && AppSettings.SamePath(wp, p)));
        if (copyProblem != null)
        {
            await Dialogs.InfoAsync(Window, "Choose another name", copyProblem);
            return false;
        }
        // The target is exposed to the page as a URL only for this write; the finally block reads
        // its last error before unregistering it.
        var url = DocumentScheme.Register(target);
        PageCallResult result;
        try
        {
            result = await PageAsync("return await window.allelin.optimize.write(url);", DocToolsPage.ReduceWriteArgs(url),
                DocToolsPage.Timeout);
        }
        finally
        {
            var lastError = DocumentScheme.LastError(url);
            DocumentScheme.Unregister(url);
            _reduceWriteError = lastError;
        }
        if (_closed) return false;
        if (!result.Ok)
        {
            // The recorded write error is preferred over the page call's error.
            await Dialogs.InfoAsync(Window, "Couldn't write the reduced file", _reduceWriteError ?? result.Error);
            return false;
        }
        // Notification-only save: only an error stops this. The user's move is to find the copy.
        if (Program.Debug) Console.Error.WriteLine($"[reduce] wrote {target}");
        // After a successful copy the file's folder is revealed, and the method reports success.
        await RevealAsync(target);
        return true;
    }

    private async System.Threading.Tasks.Task RevealAsync(string file)
    {
        try
        {
            // Asks the file launcher to show the file in its folder; true means it did, and
            // nothing more is needed.
            if (await Gtk.FileLauncher.New(FileHelper.NewForPath(file))
                .OpenContainingFolderAsync(Window)) return;
        }
        catch (GLib.GException) { }
        // No reveal (or no file manager that does it): at least the folder.
        if (System.IO.Path.GetDirectoryName(file) is { Length: > 0 } folder) Xdg.Open(folder);
    }

    private async System.Threading.Tasks.Task<bool> ReduceReplaceAsync()
    {
        if (_path is not { } path || _docUrl is not { } url) return false;
        // The confirmation's title and body depend on whether SafeWriter reports a backup of this
        // path.
        var plan = ReducePlan.For(path, SafeWriter.WasBackedUp(path));
        if (!await Dialogs.ConfirmAsync(Window, plan.Title, plan.Body, "Replace", true) || _closed) return false;
        // Passes null where the save-as path passes a target URL; a failure is explained with the
        // error recorded for the document's own URL.
        var result = await PageAsync("return await window.allelin.optimize.write(url);", DocToolsPage.ReduceWriteArgs(null), DocToolsPage.Timeout);
        if (_closed) return false;
        if (!result.Ok)
        {
            await Dialogs.InfoAsync(Window, "Couldn't replace the file", DocumentScheme.LastError(url) ?? result.Error);
            return false;
        }
        // ReduceFileSizeAsync reads this after the sheet closes and reopens the document.
        _replacedByReduce = true;
        return true;
    }

    private async System.Threading.Tasks.Task HeadersFootersAsync()
    {
        if (!Edition.IsPro || !_pageReady || !_loaded || _path == null || _docToolsBusy) return;
        var current = DocToolsSettings.Shared.Headers;
        // An empty saved header spec gets starter content from FillStarter before the sheet shows
        // it.
        if (current.IsEmpty) current.FillStarter(false);
        // The preview callback lets the page ensure its page labels when it offers ensureLabels,
        // then renders the spec at the given width; it uses the shorter preview timeout.
        var spec = await HeadersSheet.AskAsync(Window, current, _pageCount,
            json => PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.headers.preview(spec, width);",
                DocToolsPage.PreviewArgs(json), DocToolsText.PreviewTimeout));
        if (spec == null || _closed) return;
        // Busy is set only after the sheet closes with a spec, so the sheet's previews run while
        // the tools are still idle.
        _docToolsBusy = true;
        SyncActionStates();
        try
        {
            // The spec is serialized with the page count; labels are ensured first, as in the
            // preview.
            var result = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.headers.apply(spec);",
                DocToolsPage.HeadersArgs(spec.ToJson(_pageCount)), DocToolsPage.Timeout);
            if (_closed) return;
            if (!result.Ok)
            {
                await Dialogs.InfoAsync(Window, "Couldn't add the headers and footers", result.Error);
                return;
            }
            if (Program.Debug) Console.Error.WriteLine($"[headers] applied {result.Value.GetRawText()}");
        }
        finally
        {
            _docToolsBusy = false;
            if (!_closed) SyncActionStates();
        }
    }

    private async System.Threading.Tasks.Task RemoveHeadersFootersAsync()
    {
        // Unlike adding, removing needs no saved path and doesn't mark the tools busy.
        if (!Edition.IsPro || !_pageReady || !_loaded || _docToolsBusy) return;
        var result = await PageAsync("return await window.allelin.headers.remove();", new JsonObject(), DocToolsPage.Timeout);
        if (_closed) return;
        if (!result.Ok)
        {
            await Dialogs.InfoAsync(Window, "Couldn't remove the headers and footers", result.Error);
            return;
        }
        // A successful call that removed nothing gets an explanatory dialog; an actual removal
        // shows no dialog.
        if (HeadersRemoved.Parse(result.Value).None)
            await Dialogs.InfoAsync(Window, "No headers or footers", "This document has no headers or footers that Allelin PDF added.");
    }
    // The folder the Documents button would open for this window: from the document the
    // window has open, then the picture it was launched with. An unsaved blank
    // window has neither, so the result is null and there is nothing to
    // reveal - OpenDocumentFolder beeps then.
    internal string? DocumentFolderTarget
        => DocumentFolder.Target(_path, _picturePath, _cloudOrigin != null, null);

    /// <summary>
    /// The action reveals the folder chosen by DocumentFolderTarget.
    /// </summary>
    private void BuildDocumentFolderActions()
        => Action("open-document-folder", OpenDocumentFolder);

    // Enabled only when there is a folder to reveal.
    private void SyncDocumentFolderActions(Action<string, bool> enable)
        => enable("open-document-folder", DocumentFolderTarget != null);

    // One shared reveal for the toolbar button, the menu item and the tab menu.
    internal void OpenDocumentFolder()
    {
        // The reveal runs without being awaited; with no target the window rings its error bell.
        if (DocumentFolderTarget is { } target) _ = RevealAsync(target);
        else Window.ErrorBell();
    }
    // The tab's right-click menu. Its actions live on the strip, in one group
    // built once and aimed at whichever tab was clicked last.
    private void ShowTabMenu(MainWindow tab, Gtk.Widget from, double x, double y)
    {
        if (_closed) return;
        // The target is updated on every popup, before any action can fire.
        _tabMenuTarget = tab;
        // The first popup builds the group; later popups reuse it and only update enabled states.
        if (_tabFolderAction == null)
        {
            var group = Gio.SimpleActionGroup.New();
            SimpleAction Add(string name, string title, Action<MainWindow> run)
            {
                var action = Gio.SimpleAction.New(name, null);
                // Each activation records a crash-trail entry and a telemetry command from the
                // "context" source, then runs only if the target tab is still set and not closed.
                action.OnActivate += delegate
                {
                    CrashLog.Trail.Record("menu", "tab-" + name);
                    Telemetry.Command(TelemetryModel.CommandId(KeyCatalog.Shared, title, null), title, "context");
                    if (_tabMenuTarget is { _closed: false } t) run(t);
                };
                group.AddAction(action);
                return action;
            }
            _tabFolderAction = Add("open-folder", "Open Document Folder", t => t.OpenDocumentFolder());
            _tabOtherPaneAction = Add("other-pane", "Open in Other Pane", t => OpenTabInOtherPane(t));
            _tabMoveAction = Add("move", "Move Tab to New Window", t => _host.Detach(t));
            Add("close", "Close Tab", t => _ = t.CloseAsync());
            // Inserted under the "tab" prefix, which the menu items below refer to as
            // "tab.open-folder" and so on.
            _tabStrip.InsertActionGroup("tab", group);
        }
        // Folder entry disabled for a tab that has no folder to reveal.
        _tabFolderAction.SetEnabled(tab.DocumentFolderTarget != null);
        // The second pane only opens under a document window, and moving a
        // tab that has no other tab to stay behind would just reopen it.
        _tabOtherPaneAction.SetEnabled(DocumentUp && tab.DocumentUp && _hasViewSync);
        _tabMoveAction.SetEnabled(_host.Count > 1);
        // The menu model is rebuilt on each popup and swapped into a single popover created on
        // first use.
        var menu = Gio.Menu.New();
        var reveal = Gio.Menu.New();
        reveal.Append("Open Document Folder", "tab.open-folder");
        reveal.Append("Open in Other Pane", "tab.other-pane");
        menu.AppendSection(null, reveal);
        var move = Gio.Menu.New();
        move.Append("Move Tab to New Window", "tab.move");
        move.Append("Close Tab", "tab.close");
        menu.AppendSection(null, move);
        if (_tabMenu == null)
        {
            _tabMenu = Gtk.PopoverMenu.NewFromModel(menu);
            _tabMenu.SetParent(_tabStrip);
            _tabMenu.SetHasArrow(false);
            _tabMenu.SetHalign(Gtk.Align.Start);
        }
        else _tabMenu.SetMenuModel(menu);
        // The click lands on the tab; the popover belongs on the strip.
        if (!from.TranslateCoordinates(_tabStrip, x, y, out var sx, out var sy)) { sx = x; sy = y; }
        // A 1×1 rectangle at the click point in strip coordinates; if translation fails, the tab's
        // own coordinates are used as they are.
        _tabMenu.SetPointingTo(new Gdk.Rectangle { X = (int)sx, Y = (int)sy, Width = 1, Height = 1 });
        _tabMenu.Popup();
    }

    private void BuildDraftingActions()
    {
        // The script checks for window.allelin.drafting first, so a page without drafting aids
        // ignores the toggle.
        Toggle("triangle", () => ToggleDraftingAid("window.allelin.drafting && window.allelin.drafting.toggle('triangle')"),
               ["<Control><Alt><Shift>t"]);
        Toggle("protractor", () => ToggleDraftingAid("window.allelin.drafting && window.allelin.drafting.toggle('protractor')"),
               ["<Control><Alt><Shift>a"]);
    }

    // A toggle is ignored until the document has loaded.
    private void ToggleDraftingAid(string script)
    {
        if (!_loaded) return;
        // Only the script runs here; the checked states follow the page's reply, which
        // OnDraftingMessage handles.
        _ = RunScriptAsync(script);
    }

    private void OnDraftingMessage(JsonElement m)
    {
        // The page's message sets both checked states, and DraftingAids.Remember keeps it as well.
        _triangleShown = DraftingAids.ParseTriangle(m);
        _protractorShown = DraftingAids.ParseProtractor(m);
        DraftingAids.Remember(m);
        SyncActionStates();
    }

    /// <summary>Text the page asked to put on the clipboard.</summary>
    private void OnCopyTextMessage(JsonElement m)
    {
        var text = DraftingAids.ParseCopyText(m);
        // A null result puts nothing on the clipboard.
        if (text != null) Window.GetClipboard().SetText(text);
    }

    // A new page starts with both aids hidden and gets the current prefs.
    private void ResetDraftingAids()
    {
        _triangleShown = false;
        _protractorShown = false;
        // The current prefs go to the page only once it is ready.
        if (_pageReady) _ = RunScriptAsync(DraftingAids.CurrentPrefsScript());
        SyncActionStates();
    }

    private void SyncDraftingActions(Action<string, bool> enable,
                                     Action<string, bool> check)
    {
        // Both aids can be toggled only after load; their check marks mirror the flags set from
        // page messages.
        enable("triangle", _loaded);
        check("triangle", _triangleShown);
        enable("protractor", _loaded);
        check("protractor", _protractorShown);
    }
    // The page call that sets the fill gap, in invariant notation.
    private static string FillGapCall() => "setFillGap(" + DynamicFillRules.Clamp(AppSettings.FillGap)
        .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ")";

    // The panel edits the global setting; the leader click adds a leader.
    private void HookFillGap()
    {
        // The gap edit changes the shared setting, which raises FillGapChanged in every window,
        // this one included.
        _options.GapChanged = gap => AppSettings.FillGap = gap;
        _options.LeaderClicked = () => AddLeader(null);
        AppSettings.FillGapChanged += OnFillGapChanged;
        // Unsubscribes on close so the shared settings event stops calling this window, and stops
        // any pending note timer.
        Closed += delegate
        {
            AppSettings.FillGapChanged -= OnFillGapChanged;
            _fillNoteTimer?.Stop();
        };
    }

    // Another open window changed the gap: this one's panel and page follow.
    private void OnFillGapChanged()
    {
        if (_closed) return;
        _options.SetGap(AppSettings.FillGap);
        // The page hears of the change only when it is ready and supports the fill gap.
        if (_pageReady && _hasFillGap) Call(FillGapCall());
    }

    // Sends the saved gap to the page when it needs sending.
    private void ApplyFillGap()
    {
        // The panel always shows the saved gap; the page gets it only when NeedsSending says this
        // value needs sending.
        _options.SetGap(AppSettings.FillGap);
        if (_pageReady && _hasFillGap && DynamicFillRules.NeedsSending(AppSettings.FillGap))
            Call(FillGapCall());
    }

    // The fill's note shows in the status bar and goes away on its own.
    private void OnDynamicFill(DynamicFillResult? result)
    {
        // A null note becomes an empty string, which shows nothing.
        _fillNote = DynamicFillRules.Note(result) ?? "";
        // Created once; on expiry it clears the note and refreshes the status bar unless the
        // window has closed.
        _fillNoteTimer ??= new UiTimer(DynamicFillRules.NoteTime, () =>
        {
            _fillNote = "";
            if (!_closed) UpdateStatusBar();
        });
        // A new note restarts the timer; an empty note stops it so no pending expiry remains.
        if (_fillNote.Length > 0) _fillNoteTimer.Start();
        else _fillNoteTimer.Stop();
        UpdateStatusBar();
    }
    private void PushEditingOptions()
    {
        // The settings subscriptions are added once per window, on the first push, and removed
        // when the window closes.
        if (!_editingHooked)
        {
            _editingHooked = true;
            AppSettings.CheckSpellingChanged += OnCheckSpellingChanged;
            AppSettings.ToolsStayOnChanged += OnCheckSpellingChanged;
            Closed += delegate
            {
                AppSettings.CheckSpellingChanged -= OnCheckSpellingChanged;
                AppSettings.ToolsStayOnChanged -= OnCheckSpellingChanged;
            };
        }
        // Both option scripts are sent on each push while the page is ready; before that nothing
        // is sent.
        if (_pageReady) _ = RunScriptAsync(EditingOptions.Script());
        if (_pageReady) _ = RunScriptAsync(ToolOptions.Script());
    }

    // The preferences changed: this window re-sends its editing options.
    private void OnCheckSpellingChanged()
    {
        // One handler serves both the spelling and the tools-stay-on events, and each event
        // re-sends both scripts.
        if (!_closed) PushEditingOptions();
    }

    // The edit verbs the page reports it supports.
    private void DetectEditOpsFeatures(HashSet<string> names)
    {
        // Keeps the given set itself, not a copy.
        _editOpsFunctions = names;
    }

    // Built-in commands keep their id; the rest get an "edit-" prefix.
    private static string EditActionName(EditCommand command)
        => command.Builtin ? command.Id : "edit-" + command.Id;

    private void BuildEditOpsActions()
    {
        foreach (var c in EditOps.All)
        {
            // Text style commands are stateful actions.
            if (c.Needs == EditNeeds.TextStyle)
            {
                var name = EditActionName(c);
                // Stateful with a boolean state that starts false, so menus can show the style as
                // checked.
                var act = Gio.SimpleAction.NewStateful(name, null, GLib.Variant.NewBoolean(false));
                act.OnActivate += delegate
                {
                    CrashLog.Trail.Record("menu", name);
                    CountAction(name);
                    // The command's task is started and not awaited.
                    RunEditCommandAsync(c);
                };
                // An empty Gtk accelerator string means the action is registered with no shortcut.
                Register(act, true, c.Gtk.Length > 0 ? [c.Gtk] : []);
                continue;
            }
            // All other commands go through DocAction with the same naming and accelerator rule.
            DocAction(EditActionName(c), () => RunEditCommandAsync(c), c.Gtk.Length > 0 ? [c.Gtk] : []);
        }
    }

    private static Gio.MenuItem EditItem(EditCommand command, char mnemonic = '\0')
        => Item(mnemonic == 0 ? command.Title : Mnemonic(command.Title, mnemonic),
                EditActionName(command),
                command.Gtk.Length > 0 ? command.Gtk : null);

    private static Gio.Menu EditOrderMenu()
    {
        var order = Gio.Menu.New();
        // Each arrange command gets a fixed mnemonic letter by its id; any id not listed gets 'b'.
        foreach (var c in EditOps.Arrange)
            order.AppendItem(EditItem(c, c.Id switch
            {
                "bring-front" => 'f',
                "bring-forward" => 'r',
                "send-backward" => 's',
                _ => 'b',
            }));
        return order;
    }
}
