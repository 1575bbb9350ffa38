using System.Text.Json.Nodes;
using GObject;
using Allelin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;

namespace Allelin
{
    /// <summary>
    /// Window for one document. It drives a viewer page in a web view, sending it
    /// commands and receiving markup changes.
    /// </summary>
    internal sealed partial class MainWindow
    {
        private TaskCompletionSource<bool>? _saveWaiter;
        private string? _picturePath;
        private JsonObject? _pictureOpen;
        private bool _closeConfirmed, _closeDiscarded, _keepAutosave, _saveAlertOpen;
        private Gio.Menu? _panelsMenu;
        // The page writes the document back through its allelin-doc:// address and answers with a
        // saved or saveFailed message.
        private const string SaveScript = "window.allelin.save(); 0";

        /// <summary>The open file this window is showing; null when nothing is opened.</summary>
        public string? DocumentPath => _path;
        /// <summary>True when nothing is open here, so a document can take this window.</summary>
        public bool IsEmpty => _path == null;
        /// <summary>True when nothing is open and no set folder is being paged through.</summary>
        public bool IsBlank => _path == null && _setFolder == null;

        public bool IsActive => Window.IsActive && IsCurrentTab;

        public void Present()
        {
            // The tab is selected first so the window comes up showing this document.
            _host.Select(this);
            Window.Present();
        }

        /// <summary>Fires when the window is closing for good.</summary>
        public event Action? Closed;

        private void Cleanup()
        {
            // Cleanup runs from more than one close path; the second call returns at once.
            if (_closed)
            {
                return;
            }
            // Set first, so handlers and scripts that check _closed stop before teardown
            // continues.
            _closed = true;
            CrashLog.SetDocument(this, null);
            _modelTimer.Stop();
            _thumbnailPriorityTimer.Stop();
            StopSlides();
            AppSettings.Changed -= OnSettingsChanged;
            AppSettings.LayoutChanged -= OnUiSettingsChanged;
            AppSettings.SectionsChanged -= OnUiSettingsChanged;
            AppSettings.ThumbnailSizeChanged -= OnUiSettingsChanged;
            Edition.Changed -= OnEditionChanged;
            DocumentScheme.CopyWritten -= OnCopyWritten;
            // A caller awaiting a save gets false instead of waiting for an answer that can no
            // longer come.
            _saveWaiter?.TrySetResult(false);
            FinishLoadWait(false);
            OnPageLost("The window closed.");
            if (_docUrl != null)
            {
                DocumentScheme.Unregister(_docUrl);
            }
            DropSources();
            Closed?.Invoke();
        }

        // MARK: - Empty document view

        /// <summary>Window content shown when nothing is open yet.</summary>
        private Gtk.Widget EmptyPage()
        {
            AppIcon.Ensure();
            var status = Adw.StatusPage.New();
            EmptyState.Style(status);
            status.SetIconName("com.eldenor.Allelin");
            status.SetTitle("Open a drawing");
            status.SetDescription("Open a PDF sheet or set to view and mark it up. Ctrl+O, or drop a file on the Allelin PDF icon.");

            var open = Gtk.Button.NewWithLabel("Open…");
            open.AddCssClass("pill");
            open.AddCssClass("suggested-action");
            open.SetHalign(Gtk.Align.Center);
            open.OnClicked += (_, _) => _ = OpenWithDialogAsync();

            status.SetChild(open);
            return status;
        }

        // MARK: - WebView

        private WebKit.WebView MakeWebView()
        {
            var web = WebKit.WebView.New();
            var settings = web.GetSettings();
            // Developer tools are available only in debug runs.
            settings.SetEnableDeveloperExtras(Program.Debug);
            settings.SetJavascriptCanOpenWindowsAutomatically(false);
            settings.SetEnableBackForwardNavigationGestures(false);
            PinchZoom.Attach(web);

            web.SetHexpand(true);
            web.SetVexpand(true);

            // Only the app's own viewer page may load here.
            web.OnDecidePolicy += (_, args) => DecidePolicy(args.Decision, args.DecisionType);

            // No new webview is ever created, so no new window.
            web.OnCreate += (_, _) => null;

            // Suppress the WebKit context menu.
            web.OnContextMenu += (_, _) => true;

            // The web process can die. Say so and start the view over; when it keeps
            // stopping, give up and keep the autosave for the next open.
            web.OnWebProcessTerminated += (sender, args) =>
            {
                // Closing a tab terminates its web process after Cleanup has set _closed, so this
                // guard keeps that deliberate stop from being treated as a crash and restarted.
                if (_closed)
                {
                    return;
                }
                // A save sent to the old process can no longer answer; completing the waiter with
                // false lets a pending SaveAsync return instead of waiting out its five-minute
                // limit.
                _saveWaiter?.TrySetResult(false);
                CrashLog.Trail.Record("view", $"web process {args.Reason}");
                CrashLog.RecordError("drawing view", $"WebKit web process terminated: {args.Reason}");
                var now = DateTime.UtcNow;
                // Checked against the recorded restart history, so a view that keeps stopping ends
                // in one dialog instead of an endless reload loop.
                if (CrashLogText.TooMany(_viewRestarts, now))
                {
                    _pageReady = false;
                    OnPageLost("The drawing view stopped.");
                    // Clearing the dirty flag keeps ConfirmSaveChangesAsync from offering a save
                    // the dead view cannot perform, and _keepAutosave stops CloseAsync from
                    // removing the autosave.
                    _dirty = false;
                    _keepAutosave = true;
                    _ = GiveUpOnViewAsync();
                    return;
                }
                // Captured before the reset below clears _dirty; it decides whether the reader is
                // told about lost or recoverable changes.
                var wasDirty = _dirty;
                (string, DateTime)? unsaved = null;
                // Recovery is looked up only under the same edition rule that OpenDocument uses to
                // offer it back, so the message never promises changes that won't be offered.
                if (wasDirty && _path != null && EditionRules.Allowed(Command.Save, Edition.IsPro))
                {
                    unsaved = AutosaveStore.Shared.Recoverable(_path);
                }
                _pageReady = false;
                OnPageLost("The drawing view stopped.");
                _loaded = false;
                _dirty = false;
                _web.LoadUri("allelin-res://app/viewer.html");
                if (wasDirty)
                {
                    _ = Dialogs.InfoAsync(Window,
                        "Allelin PDF",
                        "The drawing view stopped working and was restarted."
                        + (unsaved != null
                            ? CrashLogText.ChangesRecoverable(unsaved.Value.Item2)
                            : " Markup changes made since the last save were lost."));
                }
                if (_path != null)
                {
                    // reopen keeps this window and the current page and zoom; recovery is still
                    // offered, so an autosave written before the crash can come back.
                    OpenDocument(_picturePath ?? _path, reopen: true);
                }
            };

            InitBridge(web);
            InitToolKeys(web);
            return web;
        }

        internal static bool DecidePolicy(WebKit.PolicyDecision decision, WebKit.PolicyDecisionType type)
        {
            // Responses get WebKit's default handling.
            if (type == WebKit.PolicyDecisionType.Response)
            {
                // Returning false leaves the decision to WebKit; returning true means it was used
                // or ignored here.
                return false;
            }
            if (decision is not WebKit.NavigationPolicyDecision nav)
            {
                return false;
            }
            var uri = nav.GetNavigationAction().GetRequest().GetUri() ?? "";
            // Loads of the app's own viewer (the initial load and a restart).
            if (type == WebKit.PolicyDecisionType.NavigationAction &&
                uri.StartsWith("allelin-res://app/viewer.html", StringComparison.Ordinal))
            {
                // A prefix match, so the viewer page can be loaded with a query or a fragment.
                decision.Use();
                return true;
            }
            // Everything else is refused in the view, including new-window requests.
            decision.Ignore();
            // A link clicked in the document opens in the browser; only web and mail links.
            if (nav.GetNavigationAction().IsUserGesture() && IsWebLink(uri))
            {
                Xdg.Open(uri);
            }
            return true;
        }

        private static bool IsWebLink(string uri)
            => Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
               && parsed.Scheme is "http" or "https" or "mailto";

        // MARK: - Document lifecycle

        /// <summary>
        /// Opens a pdf document. With a file already open, the file goes to a
        /// new window unless this one is asked to load it itself (reloading the file from
        /// disk, or accepting newer recovered changes).
        /// </summary>
        public void OpenDocument(string path, bool reopen = false, bool here = false, bool offerRecovery = true)
        {
            if (_path != null && !reopen && !here)
            {
                _app.OpenWindow(path);
                return;
            }
            string? picturePath = null;
            string? pictureSource = null;
            JsonObject? pictureOpen = null;
            if (PictureDocs.IsPicture(path))
            {
                if (PreparePicture(path) is not { } prepared)
                {
                    ReportFailure("open", "parse_failed", null, null, "image");
                    _ = Dialogs.InfoAsync(Window, PictureDocs.UnreadableTitle(path),
                        "It can't be read as a picture (JPEG, PNG or TIFF).");
                    return;
                }
                picturePath = Path.GetFullPath(path);
                (pictureSource, pictureOpen) = prepared;
                // From here on _path is an untitled PDF path, not the picture; _picturePath keeps
                // the source file for recents, Revert and Save As, and there is no autosave to
                // recover.
                path = PictureDocs.UntitledPath(picturePath, null);
                offerRecovery = false;
            }
            // A clean document being left has nothing to recover.
            if (_path != null && !_dirty && !AppSettings.SamePath(_path, path))
            {
                AutosaveStore.Shared.Remove(_path);
            }
            // The previous document's URL is released before the new one is registered, so a
            // window never holds two.
            if (_docUrl != null)
            {
                DocumentScheme.Unregister(_docUrl);
            }
            DropSources();
            ClearThumbnails();
            _modelToken++;
            SyncReset();
            _path = path;
            RefreshCloudOrigin(true);
            _cloudNote = "";
            _docUrl = pictureSource != null
                ? DocumentScheme.RegisterPicture(path, pictureSource)
                : DocumentScheme.Register(path);
            _picturePath = picturePath;
            _pictureOpen = pictureOpen;
            ResetRecovery();
            _loaded = false;
            _dirty = false;
            // A reopen keeps the reader where they were; a fresh open uses the page and zoom
            // remembered for this file.
            _restore = reopen ? (_pageIndex, _zoom) : AppSettings.FileState(path);
            _pageCount = 0;
            _model = DocumentModel.Empty;
            _scalePrompt.Reset();
            _rows = new List<MarkupRow>();
            _columns = MarkupTable.FixedColumns.ToList();
            _selection = Array.Empty<string>();
            _summary = null;
            _openError = false;
            _layers = Array.Empty<LayerInfo>();
            RebuildLayersMenu();
            RefreshSheets();
            ShowCurrentSetFile();
            ResetSearchForNewDocument();
            if (!reopen)
            {
                // Recents record the file the reader chose, the picture rather than its untitled
                // PDF path.
                AppSettings.AddRecent(picturePath ?? path);
                _app.RefreshMenus();
                RecentsStore.Shared.NoteOpened(picturePath ?? path);
                WelcomeWindow.DismissSoon();
            }
            _docStack.SetVisibleChildName("doc");
            // When recovery is offered, the open is deferred: SendOpen returns while recovery is
            // awaited. Otherwise the open goes out now only if the page is ready.
            if (offerRecovery && EditionRules.Allowed(Command.Save, Edition.IsPro)
                && AutosaveStore.Shared.Recoverable(path) is { } autosave)
            {
                BeginRecovery(path, autosave.Item1, autosave.Item2);
            }
            else if (_pageReady)
            {
                SendOpen();
            }
            UpdateTitle();
            UpdateToolbar();
            UpdateStatusBar();
            SyncActionStates();
        }

        /// <summary>Tells the ready page to open the registered document.</summary>
        private void SendOpen()
        {
            if (_docUrl == null || !_pageReady || _awaitingRecovery)
            {
                return;
            }
            // A picture passes its prepared options as a JSON object literal, for example ",
            // {...}"; a recovered open passes only the recovered flag; a plain open passes
            // nothing.
            var options = _pictureOpen != null
                ? ", " + _pictureOpen.ToJsonString()
                : _recoveredOpen ? ", { recovered: true }" : "";
            _ = RunScriptAsync(OcrPreloadScript() + "; "
                + "if (typeof window.allelin.setDocumentName === 'function') window.allelin.setDocumentName(" + Js(DisplayName) + "); "
                + "window.allelin.open(" + Js(_docUrl) + options + "); 0");
            _web.GrabFocus();
        }

        // MARK: - File operations

        /// <summary>Opens one file through the Open dialog.</summary>
        private async Task OpenWithDialogAsync()
        {
            var folder = _path != null ? Path.GetDirectoryName(_path) : null;
            foreach (var file in await Dialogs.OpenDocumentFilesAsync(Window, folder))
            {
                // The first file takes this empty window; after that _path is set and the rest
                // open in new windows. A picture that fails to load leaves _path null, so the next
                // file tries here too.
                if (_path == null)
                {
                    OpenDocument(file, reopen: false, here: false);
                }
                else
                {
                    _app.OpenWindow(file);
                }
            }
        }

        /// <summary>Reloads the file from disk, discarding unsaved markup changes.</summary>
        private async void Revert()
        {
            if (_path == null)
            {
                return;
            }
            if (_dirty && !await Dialogs.ConfirmAsync(Window,
                    "Revert to the saved file?",
                    "Your unsaved markups in \"" + DisplayName + "\" will be lost.",
                    "Revert", destructive: true))
            {
                return;
            }
            // The autosaved copy is being discarded along with the file's state: a
            // later launch offering it back would reopen the unwanted markups.
            AutosaveStore.Shared.Remove(_path);
            // For a picture, the source picture is opened again, since _path is only its untitled
            // PDF path.
            OpenDocument(_picturePath ?? _path, reopen: true);
        }

        private string DisplayName => _path == null ? "Allelin PDF" : Path.GetFileName(_path);

        // MARK: - Webview callbacks
        private async void OnOpenFailed(string message)
        {
            // One report per open: _openError is cleared only by the next OpenDocument, so
            // repeated failure messages from the page show a single dialog.
            if (_openError || _path == null)
            {
                return;
            }
            _openError = true;
            FinishLoadWait(false);
            UpdateStatusBar();
            var openedPath = _picturePath ?? _path;
            // The failed file is removed from both recent lists, under the name the reader opened,
            // not the untitled picture path.
            AppSettings.RemoveRecent(openedPath);
            RecentsStore.Shared.Remove(new RecentItem(openedPath, false, default, null, null, null));
            _app.RefreshMenus();
            await Dialogs.InfoAsync(Window,
                "Couldn't open “" + DisplayName + "”",
                (message.Length > 0 ? message : "The file isn't a PDF Allelin PDF can read.") + "\n\nThe file has not been changed.");
            await CloseAfterFailedOpenAsync();
        }

        /// <summary>
        /// Closes this window when it was opened for a file the reader then refused, so an
        /// empty window is not left behind. Only when no folder is being paged through and
        /// nothing is unsaved; the welcome window shows when no other window is left.
        /// </summary>
        private async Task CloseAfterFailedOpenAsync()
        {
            // A window paging through a set folder, or holding unsaved changes, stays open.
            if (_closed || !_openError || _setFolder != null || _dirty)
            {
                return;
            }
            // True when this is the only window, so the welcome window appears before it goes.
            if (_app.Windows.All(w => w == this))
            {
                WelcomeWindow.Show();
            }
            // Marking the close as confirmed skips the save, sync and cloud prompts in CloseAsync.
            _closeConfirmed = true;
            _app.WindowClosing(welcomeNext: false);
            await CloseAsync();
        }

        // MARK: - Save flow

        /// <summary>Updates the header title, the window title and the dirty dot.</summary>
        private void UpdateTitle()
        {
            var displayed = (_dirty ? "• " : "") + DisplayName;
            _title.SetTitle(displayed);
            _title.SetSubtitle(_path == null ? Edition.DisplayName : (CloudSubtitle ?? AbbreviateHome(Path.GetDirectoryName(_path) ?? "")));
            // The window title is shared by every tab, so only the current tab sets it.
            if (IsCurrentTab)
            {
                Window.SetTitle(_path != null ? displayed + " — " + Edition.DisplayName : Edition.DisplayName);
            }
            _host.Refresh();
        }

        private static string AbbreviateHome(string dir)
        {
            var home = Xdg.Home;
            if (dir == home)
            {
                return "~";
            }
            // The trailing "/" keeps a sibling from matching: with home "/home/a", "/home/a/Docs"
            // becomes "~/Docs" but "/home/ab" stays as it is.
            return dir.StartsWith(home + "/", StringComparison.Ordinal)
                ? "~" + dir[home.Length..]
                : dir;
        }

        /// <summary>
        /// Saves through the drawing layer and waits for its answer; a second caller
        /// waits and gets the same answer instead of saving again. False when nothing
        /// could be saved or confirmed, including a trial that has since ended; the
        /// caller must not continue in that case.
        /// </summary>
        private async Task<bool> SaveAsync(bool toNewFile = false)
        {
            if (!_loaded || _docUrl == null
                || !EditionRules.Allowed(Command.Save, Edition.IsPro))
            {
                return false;
            }
            // A save already in flight: this caller shares its result instead of starting a second
            // save.
            if (_saveWaiter != null)
            {
                return await _saveWaiter.Task;
            }
            // A picture has no PDF file to write back to, so a plain Save becomes Save As;
            // SaveAsAsync passes toNewFile, which keeps this from looping.
            if (!toNewFile && _picturePath != null)
            {
                return await SaveAsAsync();
            }
            // Continuations run asynchronously so that completing the waiter from OnSaved or
            // OnSaveFailed does not run the awaiting code inline inside that handler.
            var waiter = _saveWaiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var script = SaveScript;
            var plan = await ReadSavePlanAsync();
            if (SignedSave.NeedsAsk(plan))
            {
                // A window that closed while the plan was read is treated like a refused save.
                var (ask, protect) = _closed ? (false, false) : await AskSignedAsync(plan, toNewFile);
                if (_closed || !ask)
                {
                    // The waiter is cleared before it completes, so a caller woken by it can start
                    // a new save.
                    _saveWaiter = null;
                    waiter.TrySetResult(false);
                    return false;
                }
                script = protect ? SignedSave.SaveCopyLinux : SignedSave.SaveAnywayLinux;
            }
            await RunScriptAsync(script);
            // A save that gets no answer within five minutes is reported as unfinished and returns
            // false; a late answer then finds no waiter.
            var finished = await Task.WhenAny(waiter.Task, Task.Delay(TimeSpan.FromMinutes(5)));
            _saveWaiter = null;
            bool ok = finished == waiter.Task && waiter.Task.Result;
            if (finished != waiter.Task)
            {
                await Dialogs.InfoAsync(Window,
                    "Couldn't save \"" + DisplayName + "\"",
                    "The document layer didn't finish saving.");
            }
            return ok;
        }

        /// <summary>
        /// Save As: every markup is a document annotation, so the new file contains them;
        /// afterward the document is that file.
        /// </summary>
        private async Task<bool> SaveAsAsync()
        {
            if (!_loaded || _docUrl == null || _path == null
                || !EditionRules.Allowed(Command.SaveAs, Edition.IsPro))
            {
                return false;
            }
            var newPath = await Dialogs.SaveFileAsync(Window, "Save PDF As", Path.GetDirectoryName(_picturePath ?? _path),
                Path.GetFileName(_path), new[] { Dialogs.PdfFilter() });
            if (newPath == null)
            {
                return false;
            }
            // The extension is added only when missing and no file has exactly that name: "plan"
            // becomes "plan.pdf", but an existing file called "plan" is overwritten as chosen.
            if (!newPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(newPath))
            {
                newPath += ".pdf";
                if (!await Dialogs.ReplaceAddedAsync(Window, newPath))
                {
                    return false;
                }
            }
            // The target must be set before saving so the write goes to the new file; on failure
            // it is cleared so a later plain Save writes the original again.
            DocumentScheme.SetSaveTarget(_docUrl, newPath);
            if (!await SaveAsync(toNewFile: true))
            {
                DocumentScheme.SetSaveTarget(_docUrl, null);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A save finished. The dirty flag is only dropped after the file is actually written.
        /// </summary>
        private void OnSaved(bool dirty = false, bool compacted = false, bool written = true)
        {
            // Nothing was written, so path, recents and the logs stay as they are; the save still
            // counts as answered.
            if (!written)
            {
                _dirty = dirty;
                UpdateTitle();
                _saveWaiter?.TrySetResult(true);
                return;
            }
            OnSavedCompaction(compacted);
            if (_docUrl != null)
            {
                // A save can write a different file from the open one; from then on
                // the document is the file that was actually written.
                var savedPath = DocumentScheme.PathOf(_docUrl);
                // A Save As or a picture's first save leaves the document pointing at the written
                // file, and it is no longer a picture; the old file's draft goes with it.
                if (savedPath != null && _path != savedPath)
                {
                    AutosaveStore.Shared.Remove(_path);
                    _path = savedPath;
                    _picturePath = null;
                    _pictureOpen = null;
                    AppSettings.AddRecent(savedPath);
                    RecentsStore.Shared.NoteOpened(savedPath);
                    _app.RefreshMenus();
                }
            }
            _dirty = dirty;
            if (_docUrl != null)
            {
                DocumentScheme.ReleaseSource(_docUrl);
            }
            _recoveredOpen = false;
            UpdateTitle();
            AppendOpLogAsync();
            NoteSetFileSaved();
            StoreOcrSidecarAsync();
            // Completed only after _dirty and _path are updated, because ConfirmSaveChangesAsync
            // checks _dirty right after awaiting the save.
            _saveWaiter?.TrySetResult(true);
            CloudAfterSave();
        }

        private async void OnSaveFailed(SaveFailure failure)
        {
            string message;
            if (_docUrl != null)
            {
                message = DocumentScheme.LastError(_docUrl) ?? failure.Message;
            }
            else
            {
                message = failure.Message;
            }
            // Callers are released even when a failure alert is already open and this one is
            // suppressed.
            _saveWaiter?.TrySetResult(false);
            // One failure alert at a time; a failure repeated while it is open is not shown again.
            if (_saveAlertOpen)
            {
                return;
            }
            _saveAlertOpen = true;
            try
            {
                await Dialogs.InfoAsync(Window,
                    SaveTexts.CouldntSave(_path != null ? DisplayName : null),
                    SaveTexts.FailureBody(failure.Status, message));
            }
            finally
            {
                _saveAlertOpen = false;
            }
        }

        // MARK: - Operation log

        private async Task<DocumentModel?> ReadModelAsync()
        {
            var json = await ScriptStringAsync("window.allelin.getModel()");
            // Empty means the page was not ready, the window closed, the script failed or the
            // result was not a string.
            if (json.Length == 0)
            {
                return null;
            }
            try
            {
                return DocumentModel.Parse(json);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        // What this save changed since the last, appended to the document's change log.
        private async void AppendOpLogAsync()
        {
            var path = _path;
            if (path == null || await ReadModelAsync() is not DocumentModel current || _closed) return;
            var ops = _saveLog.Diff(current, AppSettings.Author, DateTimeOffset.Now);
            try { await Task.Run(() => SaveLog.Append(path, ops)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (Program.Debug) Console.Error.WriteLine($"[oplog] {SaveLog.LogPath(path)}: {e.Message}");
            }
        }

        private async Task SetLogBaselineAsync()
        {
            if (_model.Loading != null)
            {
                await WhenModelLoadedAsync();
                // The window can close while the model is still loading.
                if (_closed)
                {
                    return;
                }
            }
            if (await ReadModelAsync() is DocumentModel current)
            {
                _saveLog.SetBaseline(current);
            }
        }

        private async Task<bool> ConfirmSaveChangesAsync()
        {
            // Reset on every prompt, so a previous answer never carries over to a later close.
            _closeDiscarded = false;
            if (!_dirty || !_loaded)
            {
                return true;
            }
            // The trial has ended: there is no Save option, only the choice whether
            // to discard the markups the reader made.
            if (!EditionRules.Allowed(Command.Save, Edition.IsPro))
            {
                return await Dialogs.ConfirmAsync(Window,
                    "Discard changes?",
                    $"The markups you changed in \"{DisplayName}\" can't be saved: your free trial has ended. Buy Allelin PDF (Help → Buy Allelin PDF…) or enter a license key to save them.",
                    "Discard",
                    destructive: true);
            }
            var answer = await Dialogs.ChooseAsync(Window,
                "Save changes?",
                "Do you want to save the markups you changed in \"" + DisplayName + "\"?", [
                    ("cancel", "Cancel"), ("discard", "Don't Save"), ("save", "Save"),
                ], "save", "discard");
            _closeDiscarded = answer == "discard";
            // Save counts as consent to close only when the save succeeded and left nothing dirty.
            return answer == "discard" || (answer == "save" && await SaveAsync() && !_dirty);
        }

        private async Task GiveUpOnViewAsync()
        {
            await Dialogs.InfoAsync(Window,
                "The drawing view keeps stopping",
                CrashLogText.ViewGaveUp(_path != null ? Path.GetFileName(_path) : "Untitled"));
            await CloseAsync();
        }

        /// <summary>Saves changes if needed, remembers the view, and closes.</summary>
        public async Task<bool> CloseAsync()
        {
            if (_closed)
            {
                return true;
            }
            // Already confirmed, for example after a failed open, so the prompts are skipped and
            // the close goes straight through.
            if (!_closeConfirmed)
            {
                // A tab closed from its context menu is not the frontmost one; the
                // prompt must name the file it belongs to.
                if (_dirty && _loaded && !IsCurrentTab)
                {
                    _host.Select(this);
                }
                // Each of these steps can cancel the close; nothing is torn down until all three
                // agree.
                if (!await ConfirmSaveChangesAsync())
                {
                    return false;
                }
                if (!await SyncClosingAsync())
                {
                    return false;
                }
                if (!await ConfirmCloudCloseAsync())
                {
                    return false;
                }
                _closeConfirmed = true;
                // A saved document has no autosave left to offer back; an unsaved
                // one keeps its latest autosave for the next open or the launcher.
                if (_path != null && !_keepAutosave)
                {
                    AutosaveStore.Shared.Remove(_path);
                }
                RememberFileState();
                _app.WindowClosing(welcomeNext: WelcomeTakesOver);
                // The size is remembered only when this is the window's one tab.
                if (_host.Count == 1 && !Window.IsMaximized() && !Window.IsFullscreen())
                {
                    Window.GetDefaultSize(out var w, out var h);
                    AppSettings.WindowWidth = w;
                    AppSettings.WindowHeight = h;
                }
            }
            // Only this tab goes; the window stays for the others.
            if (_host.Count > 1)
            {
                _host.Remove(this);
                Cleanup();
                try
                {
                    // Cleanup has already set _closed, so the termination handler returns at once
                    // instead of reloading the viewer.
                    _web.TerminateWebProcess();
                }
                catch (Exception error) when (error is GLib.GException or EntryPointNotFoundException)
                {
                    // The runtime has no web process child to terminate.
                }
                return true;
            }
            if (WelcomeTakesOver)
            {
                // Shown only once this window has really gone; its close can still be
                // refused.
                WelcomeWindow.Show();
            }
            // Let the window's close request through.
            _host.AllowClose();
            Window.Close();
            return true;
        }

        /// <summary>Whether the welcome window takes over once this window has closed.</summary>
        private bool WelcomeTakesOver
        {
            get
            {
                // Windows already closed don't count, so a window that closed moments earlier does
                // not keep the welcome window away.
                var anotherWindowRemains = _app.Windows.Any(w => w != this && !w._closed);
                return WelcomeText.AfterLastClose(
                    closingLastWindow: !_host!.ClosingWindow,
                    anotherWindowRemains: anotherWindowRemains,
                    appIsEnding: _app.Quitting,
                    automatedRun: App.AutomatedRun);
            }
        }

        private void RememberFileState()
        {
            if (_path != null && _loaded)
            {
                AppSettings.SetFileState(_path, _pageIndex, _zoom);
            }
        }

        private void OnSettingsChanged()
        {
            ApplyAuthor();
            PushAutosave();
            ApplySnap();
            ApplyPresenceVisibility();
            ApplyDefaultDepth();
            ApplyFormHighlight();
            ApplyInvertDrawing();
            ApplyLinkVisibility();
            RebuildStampsMenu();
            RefreshMoreChest();
            PushStencilsMine();
            UpdateStatusBar();
            SyncActionStates();
        }

        // MARK: - Script bridge

        private static string Js(object? value) => Allelin.Js.Arg(value);

        /// <summary>A viewer command, sent once the page has announced it is ready.</summary>
        private Task Call(string call)
        {
            // Before the page is ready, commands are dropped, not queued.
            if (!_pageReady)
            {
                return Task.CompletedTask;
            }
            return RunScriptAsync("window.allelin." + call + "; 0");
        }

        /// <summary>
        /// Runs a script, ignoring the result. Errors are logged in debug builds.
        /// </summary>
        private async Task RunScriptAsync(string js)
        {
            if (_closed)
            {
                return;
            }
            if (RouteToSecond(js))
            {
                return;
            }
            try
            {
                await _web.EvaluateJavascriptAsync(js);
            }
            catch (GLib.GException error)
            {
                if (Program.Debug)
                {
                    Console.Error.WriteLine("[js] " + error.Message);
                }
            }
        }

        /// <summary>Runs a script whose value is a string; an empty string when the page is not ready or the window has closed.</summary>
        private async Task<string> ScriptStringAsync(string js)
        {
            if (_closed || !_pageReady)
            {
                return "";
            }
            try
            {
                var result = await _web.EvaluateJavascriptAsync(js);
                // A non-string result, such as undefined or null, reads as an empty string, the
                // same as a failure.
                return result.IsString() ? (result.ToString() ?? "") : "";
            }
            catch (GLib.GException error)
            {
                if (Program.Debug)
                {
                    Console.Error.WriteLine("[js] " + error.Message);
                }
                return "";
            }
        }
        /// <summary>This window's actions.</summary>
        internal Gio.SimpleActionGroup Actions => _actionGroup;

        /// <summary>The widget shown in one panel.</summary>
        internal Gtk.Widget SectionWidget(DetachedPanels.Section s)
            => s switch
            {
                DetachedPanels.Section.Properties => _inspector,
                DetachedPanels.Section.List => _markupsPanel,
                _ => LayersSection,
            };

        internal bool SectionIsOn(DetachedPanels.Section s)
            => s switch
            {
                DetachedPanels.Section.Properties => _inspectorOn,
                DetachedPanels.Section.List => _listOn,
                _ => _layersOn,
            };

        /// <summary>
        /// Turns a panel on without going through the toggle: reattaching must not also close it.
        /// </summary>
        internal void SetSectionOn(DetachedPanels.Section s)
        {
            switch (s)
            {
                case DetachedPanels.Section.Properties:
                    // Both the stored setting and the field are set, so the panel stays on after a
                    // restart.
                    AppSettings.PropertiesVisible = _inspectorOn = true;
                    UpdateOptions();
                    break;
                case DetachedPanels.Section.List:
                    AppSettings.MarkupsListVisible = _listOn = true;
                    break;
                default:
                    AppSettings.LayersVisible = _layersOn = true;
                    break;
            }
            UpdateToolbar();
            SyncActionStates();
        }

        /// <summary>The paned panel is about to drop the section's widget.</summary>
        internal void LeaveColumn(DetachedPanels.Section s)
        {
            ApplyRightColumnOrder();
        }

        /// <summary>The paned panel has made the section's widget a child of its own box.</summary>
        internal void SectionInPanel(DetachedPanels.Section s, Gtk.Box? slot)
        {
            switch (s)
            {
                case DetachedPanels.Section.List when slot != null:
                    LendListHead(slot);
                    break;
                case DetachedPanels.Section.Layers:
                    _layersPanel?.ShowCaption(false);
                    break;
            }
        }

        /// <summary>The section's widget is about to be taken out of the paned panel.</summary>
        internal void SectionLeftPanel(DetachedPanels.Section s)
        {
            switch (s)
            {
                case DetachedPanels.Section.List:
                    TakeListHeadBack();
                    break;
                case DetachedPanels.Section.Layers:
                    _layersPanel?.ShowCaption(true);
                    break;
            }
        }

        private void BuildDetachActions()
        {
            foreach (var section in DetachedPanels.All)
            {
                var s = section;
                var accel = PopOutAccel(section);
                if (accel.Length > 0)
                {
                    Action(DetachAction(section), () => TogglePopOut(s), accel);
                }
                else
                {
                    Action(DetachAction(section), () => TogglePopOut(s));
                }
            }
        }

        private static string DetachAction(DetachedPanels.Section s) => s switch
        {
            DetachedPanels.Section.Properties => "detach-properties",
            DetachedPanels.Section.List => "detach-list",
            _ => "detach-layers",
        };

        private static Gio.MenuItem DetachItem(DetachedPanels.Section s)
        {
            var title = DetachedPanels.MenuTitle(s);
            var action = DetachAction(s);
            var accel = PopOutAccel(s);
            // An empty accelerator becomes null, so the item shows no shortcut.
            return Item(title, action, accel is { Length: > 0 } ? accel : null);
        }

        private void InstallDetachMenu(Gio.Menu panels)
        {
            _panelsMenu = panels;
            // The start index of the pop-out items is kept so UpdateDetachMenu can replace exactly
            // that run.
            var at = _detachMenuAt = panels.GetNItems();
            foreach (var s in DetachedPanels.All)
            {
                panels.InsertItem(at++, DetachItem(s));
            }
        }

        /// <summary>
        /// Rebuilds the pop-out items of the Panels menu.
        /// </summary>
        private void UpdateDetachMenu()
        {
            if (_panelsMenu == null)
            {
                return;
            }
            var i = _detachMenuAt;
            foreach (var _ in DetachedPanels.All)
            {
                // Removing at the same index shifts the next item into it; the count equals
                // DetachedPanels.All, matching the items InstallDetachMenu inserted from
                // _detachMenuAt.
                _panelsMenu.Remove(i);
            }
            foreach (var s in DetachedPanels.All)
            {
                _panelsMenu.InsertItem(i++, DetachItem(s));
            }
            BuildListMenu();
            UpdatePopOut();
            SyncDockAll();
        }

        private CloudSigningSession SetSigner(string url, SigningIdentity identity, int files = 1)
        {
            // Once this window has closed, the code prompt is given a null window.
            var (signer, session) = SignerFor.Make(identity, r => AuthenticatorCodePrompt.AskFromWorker(() => _closed ? null : Window, r), files);
            DocumentScheme.SetSigner(url, signer);
            return session;
        }
        // MARK: - Digital signature

        /// <summary>The two actions the digital-signature menu uses.</summary>
        private void BuildDigitalSignatureActions()
        {
            DocAction("sign-digitally", () => _ = SignDigitallyAsync());
            DocAction("digital-signatures", () => _ = ShowDigitalSignaturesAsync());
        }

        /// <summary>The document menu with the digital-signature commands added; signing is gated by the edition.</summary>
        private static Gio.Menu WithDigitalSignatures(Gio.Menu document, bool pro)
        {
            AppendGated(
                document,
                pro,
                new Gio.Menu[] {
                Section(("Sign Digitally…", "sign-digitally", (string?)null))
                });
            document.AppendSection(null, Section(("Signatures…", "digital-signatures", (string?)null)));
            return document;
        }

        /// <summary>Enables or disables the digital-signature actions.</summary>
        private void SyncDigitalSignatureActions(Action<string, bool> enable)
        {
            bool loaded = _pageReady && _loaded;
            // Both actions stay disabled while a signature is being made.
            enable("sign-digitally", DigitalSignMenu.SignEnabled(Edition.IsPro, loaded, _path != null, PageTotal) && !_signing);
            enable("digital-signatures", DigitalSignMenu.ListEnabled(loaded, _path != null, PageTotal) && !_signing);
        }
    }
}
