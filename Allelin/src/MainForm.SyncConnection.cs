using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// MainForm's sync surface, tab commands, text-selection commands and the
// filmstrip's height.
internal sealed partial class MainForm : Form
{
    // -- Sync module ---------------------------------------------------------
    // The window's half of it: joining a server, connecting a document, the
    // rooms' messages out of the page, and the calls that turn the page's own
    // answers into awaitable results.

    void UpdateSyncCommands()
    {
        void Set(ToolStripMenuItem item, Command command, bool can)
        {
            var allowed = EditionRules.Allowed(command, Edition.IsPro);
            item.Enabled = can && allowed;
            // A command allowed by the edition shows no tooltip; the licence note appears only
            // when the edition rule blocks the command.
            item.ToolTipText = allowed ? ""
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        }
        Set(_syncJoinItem!, Command.SyncJoin, _ready);
        Set(_syncConnectItem!, Command.SyncConnect, _ready && _docId != null && _path != null);
        // Connect needs a loaded document with both an id and a file path, because the link is
        // saved beside that file.
        Set(_syncUpdateItem!, Command.SyncUpdate, _syncLink != null && _ready
            && _batch == null && HasPageFunction("slipSheet"));
        Set(_syncDisconnectItem!, Command.SyncDisconnect, _syncLink != null);
        Set(_syncForgetItem!, Command.SyncForget, AppSettings.SyncServerList.Count > 0);
    }

    void OnSyncStatus(SyncStatus status)
    {
        _syncStatus = status;
        UpdateStatusBar();
    }

    void OnSyncNotice(SyncNotice notice)
    {
        // The null check guards against a message the type says cannot be null. HashSet.Add
        // returns false for a code already shown, so a once-per-window notice appears a single
        // time however often the page repeats it.
        if (notice == null! || (notice.OncePerWindow && !_syncNoticesShown.Add(notice.Code)))
        {
            return;
        }
        // Posted rather than shown inline, so the handler returns before the modal dialog blocks;
        // the window may be gone by the time the post runs.
        BeginInvoke(() =>
        {
            if (IsDisposed) return;
            MessageBox.Show(this, notice.Message, notice.Title,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        });
    }

    // The page's persist message: apply it to the link, then write the link
    // and its update queue beside the document.
    void OnSyncPersist(JsonElement m)
    {
        // Copied to locals first, so the link and path used below stay the pair checked here even
        // if a handler swaps the window's fields.
        var link = _syncLink;
        var path = _path;
        if (link == null || path == null)
        {
            return;
        }
        // The link is updated in memory before the writes, so a failed write loses only the copy
        // on disk.
        SyncMessages.ApplyPersist(link, m);
        try
        {
            link.Save(path);
            SyncQueueFiles.Apply(path, link, m);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    void OnSyncVersion(SyncVersion version)
    {
        // The wording lives in SyncText. Nothing touches the file until the
        // offer is accepted.
        var body = SyncText.VersionBody(version, _syncLink);
        BeginInvoke(async () =>
        {
            if (IsDisposed)
            {
                return;
            }
            if (AskSync("A new issue of this sheet was uploaded", body,
                    "Update Sheets", "Later"))
            {
                await UpdateSheetsFromProjectAsync();
            }
        });
    }

    // Sync ▸ Update Sheets…: download the project's current PDF and match its
    // sheets to this document by sheet number. Confirmed, the replacement runs
    // through the page's slipSheet, and the document is saved.
    async System.Threading.Tasks.Task UpdateSheetsFromProjectAsync()
    {
        if (!Allowed(Command.SyncUpdate) || !_ready || _syncLink is not { } link || _batch != null)
        {
            return;
        }
        var token = SyncTokens.Get(link.Server);
        if (token == null)
        {
            SyncError("Couldn't download the project's sheet",
                $"This computer has no member key for {link.Server}. Join the server again (Sync ▸ Join Server…).");
            return;
        }
        var path = _path;
        var pull = PageAsync("return JSON.parse(await window.allelin.sync.pullVersion(server, token, project, path));",
            SyncScripts.LinkArgs(link, token), null);
        // The busy dialog is shown only while the download is still running; an answer that is
        // already back needs no dialog.
        if (!pull.IsCompleted)
        {
            BusyDialog.Run(this, "Downloading the project's sheet…", pull);
        }
        var result = await pull;
        // Three checks after the wait: window closed, a different file loaded, or a different link
        // object. Any of them means the downloaded plan would apply to the wrong document.
        if (IsDisposed || _path != path || !ReferenceEquals(_syncLink, link))
        {
            // ReferenceEquals, not value equality: a reconnect to the same server still makes a
            // new link and must count as a change.
            return;        // the window turned to another document while we waited
        }
        if (!result.Ok)
        {
            SyncError("Couldn't download the project's sheet", result.Error!);
            return;
        }
        var plan = SyncText.PullPlan(SheetMatch.Parse(result.Value), link,
            _pageIndex, SheetLabelOrEmpty(_pageIndex), SheetCount);
        if (plan == null)
        {
            MessageBox.Show(this, "Nothing to update\n\n"
                + "The project's PDF has no sheets matching this document's sheet numbers.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, plan.Title + "\n\n" + plan.Body,
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
            != DialogResult.OK)
        {
            return;
        }
        // A slip this window makes because sync asked it to is never offered
        // back up — see _slipFromSync.
        _slipFromSync = true;
        var slip = await PageAsync("return await window.allelin.slipSheet(mapping);",
            new JsonObject { ["mapping"] = plan.Mapping }, null);
        _slipFromSync = false;
        if (IsDisposed)
        {
            return;
        }
        if (!slip.Ok)
        {
            SyncError("Couldn't download the project's sheet", slip.Error!);
            return;
        }
        await SaveAsync(null);
    }

    // Offer the upload only for a locally made change — never during a slip
    // batch and never one a sync update applied. The offer is a dialog, not a
    // toast: upload fans a document out to the whole project.
    void OfferSyncUpload()
    {
        if (!SyncText.OfferUpload(_syncLink != null, _batch != null, _slipFromSync)
            || !Allowed(Command.SyncUpdate))
        {
            return;
        }
        // Captured now so the posted callback can tell whether the window moved to another link
        // before it ran.
        var link = _syncLink!;
        BeginInvoke(async () =>
        {
            // Gone, or switched to another server, while the message waited.
            if (IsDisposed || !ReferenceEquals(_syncLink, link))
            {
                return;
            }
            var token = SyncTokens.Get(link.Server);
            if (token == null)
            {
                // No member key means no upload and no prompt: a quiet return, unlike the explicit
                // update path.
                return;
            }
            if (!AskSync(SyncText.UploadTitle(link),
                    "Everyone in the project will be offered the new issue; their markups stay in place.",
                    "Upload", "Not Now"))
            {
                return;
            }
            var upload = await PageAsync("return await window.allelin.sync.upload(server, token, project, path);",
                SyncScripts.LinkArgs(link, token), null);
            if (!upload.Ok)
            {
                SyncError("Upload failed", upload.Error!);
            }
        });
    }

    void UpdateSyncStatus()
    {
        var caption = SyncText.Status(_syncLink, _syncStatus);
        _syncStatusLabel.Visible = caption != null;
        _syncStatusLabel.Text = caption ?? "";
        _syncStatusLabel.ToolTipText = _syncLink == null ? "" : SyncText.Tooltip(_syncLink, _syncStatus);
        TidyBandDots();
        // The caption's visibility and text change the band's widths, so the layout runs after the
        // label is updated.
        BandLayout();                // the caption changes the band's view widths
    }

    // A document that was connected at its last save connects again — quietly.
    // The token is checked first: no quiet auto-join.
    void SyncAutoConnect()
    {
        if (!Allowed(Command.SyncConnect) || _path == null || _syncLink != null)
        {
            return;
        }
        var link = SyncLink.Load(_path);
        // Without a stored member key the document is left unconnected rather than prompting a
        // join.
        if (link == null || SyncTokens.Get(link.Server) is not { } token)
        {
            return;
        }
        _syncLink = link;
        SyncConnect(link, token);
    }

    void SyncConnect(SyncLink link, string token)
    {
        _syncStatus = null;
        // The pending update queue travels with the join message: reconnecting
        // offers what was waiting instead of forgetting it.
        ExecAsync(SyncScripts.Connect(link, token, AppSettings.SyncClientId,
            _path is { } loadedPath ? SyncQueueFiles.Load(loadedPath, link) : null,
            AppSettings.ProjectToolsCache(ProjectTools.CacheKey(link.Server, link.Project))));
        UpdateStatusBar();
        UpdateCommands();
    }

    // A replaced document on the same window: leave its old room before the
    // next join, without touching the durable link.
    void SyncReset()
    {
        if (_syncLink != null && _ready)
        {
            // The trailing 0 gives the script a plain value to return. The disconnect runs only
            // when the page is ready; otherwise only the local state is cleared.
            ExecAsync("if (window.allelin && window.allelin.sync) window.allelin.sync.disconnect(); 0");
        }
        _syncLink = null;
        _syncStatus = null;
        ClearPresence();
    }

    // The page died underneath a connected window: fail the waiting calls and
    // tear the link down instead of leaving it at "starting…" forever.
    void OnPageLost()
    {
        // Every waiting PageAsync caller is failed now rather than left to its own timeout.
        _pageCalls.FailAll("The drawing view stopped.");
        _syncLink = null;
        _syncStatus = null;
        ClearPresence();
    }

    // The sidecar goes too: a file cut loose from a server shouldn't carry
    // the old one's pointer.
    void SyncDisconnect()
    {
        if (_syncLink == null)
        {
            return;
        }
        if (_ready)
        {
            ExecAsync("if (window.allelin && window.allelin.sync) window.allelin.sync.disconnect(); 0");
        }
        _syncLink = null;
        _syncStatus = null;
        ClearPresence();
        if (_path != null)
        {
            try
            {
                // Deleting the sidecar keeps SyncAutoConnect from reconnecting this file when it
                // next opens.
                SyncLink.Delete(_path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        UpdateStatusBar();
        UpdateCommands();
    }

    // Sync ▸ Forget Servers…: throw away every member key this computer holds
    // and the list that names the servers. Nothing on the server is touched.
    void ForgetSyncServers()
    {
        // ToList copies the list because ForgetSyncServer removes entries from it inside the loop.
        foreach (var server in AppSettings.SyncServerList.ToList())
        {
            try
            {
                SyncTokens.Remove(server);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                // An unremovable file is still dropped from the list below.
            }
            // The server leaves the list even when its key could not be removed.
            AppSettings.ForgetSyncServer(server);
        }
        UpdateCommands();
    }

    // Redeems an invitation. Returns the server's URL on success.
    async Task<string?> JoinServerAsync()
    {
        if (!Allowed(Command.SyncJoin) || !_ready)
        {
            return null;
        }
        JoinServerDialog.Answer answer;
        var servers = AppSettings.SyncServerList;
        if (JoinServerDialog.Ask(this,
                servers.Count == 0 ? "" : servers[0],
                AppSettings.Author) is { } a)
        {
            answer = a;
        }
        else
        {
            return null;
        }
        var server = SyncServers.Normalize(answer.Server);
        var code = answer.Code.Trim();
        var name = answer.Name.Trim();
        var email = answer.Email.Trim();
        // Server and code are both needed; name and email may be blank. An empty required field
        // only beeps, with no dialog.
        if (server.Length == 0 || code.Length == 0)
        {
            System.Media.SystemSounds.Beep.Play();
            return null;
        }
        var existing = SyncTokens.Get(server);
        var reply = await PageAsync(
            "return await window.allelin.sync.redeem(server, code, name, email, existing);",
            SyncScripts.RedeemArgs(server, code, name, email, existing));
        if (IsDisposed)
        {
            return null;
        }
        if (!reply.Ok)
        {
            SyncError("Couldn't join", reply.Error!);
            return null;
        }
        var (token, projectName) = SyncMessages.Redeemed(reply.Value);
        // A reply without a token is still a success when this computer already holds a key for
        // the server, which the redeem call was given as existing.
        if (token != null)
        {
            try
            {
                SyncTokens.Set(server, token);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                SyncError("Couldn't join", "The server's member key couldn't be stored on this computer: " + ex.Message);
                return null;
            }
        }
        else if (existing == null)
        {
            SyncError("Couldn't join", "The server returned no token.");
            return null;
        }
        AppSettings.RememberSyncServer(server);
        UpdateCommands();
        MessageBox.Show(this, SyncText.JoinedTitle(projectName) + "\n\n" + SyncText.JoinedBody(projectName, server),
            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return server;
    }

    // Sync ▸ Connect Document…: list the server's projects, join one, and make
    // sure the server has a document for this file — upload ours if not, so
    // colleagues can then open it. With no membership yet it redeems a code
    // first.
    async Task ConnectDocumentAsync()
    {
        if (!Allowed(Command.SyncConnect) || !_ready || _path is not { } path)
        {
            return;
        }
        var server = AppSettings.SyncServerList.FirstOrDefault();
        var token = server == null ? null : SyncTokens.Get(server);
        if (server == null || token == null)
        {
            // With no remembered server or no stored key, the user joins first; a cancelled or
            // failed join ends the connect.
            server = await JoinServerAsync();
            token = server == null ? null : SyncTokens.Get(server);
            if (server == null || token == null || IsDisposed)
            {
                return;
            }
        }
        var projects = await PageAsync(
            "const r = await fetch(server + '/api/v1/projects', { headers: { Authorization: 'Bearer ' + token } }); if (!r.ok) throw new Error('projects failed: ' + r.status); return await r.json();",
            SyncScripts.ProjectsArgs(server, token));
        // The project list is thrown away if the window moved to another file while it loaded.
        if (IsDisposed || _path != path)
        {
            return;
        }
        if (!projects.Ok)
        {
            SyncError("Couldn't list projects", projects.Error!);
            return;
        }
        var list = SyncMessages.Projects(projects.Value);
        if (list.Count == 0)
        {
            SyncError("No projects", SyncText.NoProjects(server));
            return;
        }
        var defaultPath = Path.GetFileName(path);
        var answer = ConnectDocumentDialog.Ask(this, defaultPath, list, defaultPath);
        if (answer is not var (project, docPath))
        {
            return;
        }
        var link = new SyncLink { Server = server, Project = project.Id,
            ProjectName = project.Name, Path = docPath.Trim().Length > 0 ? docPath.Trim() : defaultPath };
        // Ensure — not re-seed: a document the project already holds at this
        // path is adopted; ours is uploaded only when it is missing.
        var ensure = await PageAsync(
            "const docs = await window.allelin.sync.documents(server, token, project); if (!docs.some(function (d) { return String(d.path).toLowerCase() === path.toLowerCase(); })) { await window.allelin.sync.upload(server, token, project, path); return 'uploaded'; } return 'exists';",
            SyncScripts.EnsureDocumentArgs(server, token, link.Project, link.Path));
        if (IsDisposed || _path != path)
        {
            return;
        }
        if (!ensure.Ok)
        {
            SyncError("Couldn't connect", ensure.Error!);
            return;
        }
        // The link is set only after the ensure step succeeds, so a failed connect leaves the
        // window unlinked.
        _syncLink = link;
        try
        {
            link.Save(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Connected for this session; only the reopen-later convenience is lost.
        }
        SyncConnect(link, token);
    }

    // A Yes/No decision a person must see as it is: these are consent before
    // an upload or an update, and consent has to have actually happened.
    bool AskSync(string heading, string text, string yes, string no)
    {
        var accept = new TaskDialogButton(yes);
        var dialog = new TaskDialogPage
        {
            Caption = Edition.DisplayName, Heading = heading,
            Text = text, Icon = TaskDialogIcon.Information,
            Buttons = { accept, new TaskDialogButton(no) },
            DefaultButton = accept,
        };
        return TaskDialog.ShowDialog(this, dialog, TaskDialogStartupLocation.CenterOwner) == accept;
    }

    void SyncError(string title, string message)
    {
        if (IsDisposed)
        {
            return;
        }
        MessageBox.Show(this, title + "\n\n" + message, Edition.DisplayName,
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    // -- Page calls ----------------------------------------------------------
    // window.allelin.* calls keyed on a correlation id: the page posts its answer
    // back and PageCalls settles it. A call that gets no answer in time fails.

    async Task<PageCallResult> PageAsync(string body, JsonObject? args = null, TimeSpan? timeout = null)
    {
        if (!_ready)
        {
            return PageCallResult.Failed("The drawing view isn't ready yet.");
        }
        var (id, answer) = _pageCalls.Begin();
        // A null from ExecAsync is treated as the page being gone; the call is failed at once, so
        // the wait below returns that failure immediately.
        if (await ExecAsync(SyncScripts.Async(id, body, args ?? new JsonObject(), "window.chrome.webview.postMessage")) == null)
        {
            _pageCalls.Fail(id, "The drawing view isn't available.");   // the page is gone
        }
        // Every call ends here: an answered call settles before the delay, an unanswered one is
        // failed after PageCallTimeout unless an explicit timeout is passed. Awaiting only the
        // delay would leave the caller hanging when the page never posts back.
        if (await Task.WhenAny(answer, Task.Delay(timeout ?? PageCallTimeout)) != answer)
        {
            _pageCalls.Fail(id, "The drawing view didn't answer.");
        }
        return await answer;
    }

    // -- Tabs ----------------------------------------------------------------
    // One window's slice of its group: the tab band above the drawing area,
    // the Window menu's tab commands, the shortcuts, and the closing
    // choreography. The group lives in TabGroup; a lone window shows none of it.

    internal TabGroup Group
    {
        get => _group!;
        set
        {
            _group = value;
            RefreshTabs();
        }
    }

    internal bool IsFullScreen => _preFullScreen.HasValue;

    internal void SetFullScreen(bool on)
    {
        if (IsFullScreen != on)
        {
            ToggleFullScreen();
        }
    }

    internal bool IsDirty => _dirty;

    void AddTabItems(ToolStripMenuItem window)
    {
        window.DropDownItems.Add(new ToolStripSeparator());
        _prevTabMenuItem = Item("Show Pre&vious Tab", Keys.Control | Keys.PageUp,
            (_, _) => StepTab(-1), "Ctrl+Page Up");
        _nextTabMenuItem = Item("Show Ne&xt Tab", Keys.Control | Keys.PageDown,
            (_, _) => StepTab(1), "Ctrl+Page Down");
        _moveTabMenuItem = Item("&Move Tab to New Window", Keys.None,
            (_, _) => _group!.Detach(this), null);
        window.DropDownItems.AddRange(new ToolStripItem[] { _prevTabMenuItem, _nextTabMenuItem, _moveTabMenuItem });
        UpdateTabCommands();
    }

    void StepTab(int step)
    {
        if (_group!.Step(this, step) is { } target)
        {
            _group.Select(target);
        }
    }

    // Alt+1 … Alt+9, on the number row or the keypad; 0 for any other key.
    static int TabNumber(Keys keys)
    {
        // Other modifiers held with Alt fail the equality test, so Ctrl+Alt+1 does not pick a tab.
        if ((keys & Keys.Modifiers) != Keys.Alt)
        {
            return 0;
        }
        var code = keys & Keys.KeyCode;
        if (code >= Keys.D1 && code <= Keys.D9)
        {
            // Keys.D1 minus Keys.D0 is 1, so Alt+1 gives 1 and Alt+9 gives 9; the keypad works the
            // same way from NumPad0.
            return code - Keys.D0;
        }
        if (code >= Keys.NumPad1 && code <= Keys.NumPad9)
        {
            return code - Keys.NumPad0;
        }
        return 0;
    }

    void SelectTabNumber(int n)
    {
        if (IsDisposed)
        {
            return;
        }
        if (_group!.ForNumber(n) is { } target)
        {
            _group.Select(target);
        }
    }

    void UpdateTabCommands()
    {
        if (_prevTabMenuItem == null)
        {
            return;
        }
        var grouped = _group != null && _group.Count > 1;
        // All three commands are enabled only when the group holds two or more windows.
        _prevTabMenuItem.Enabled = _nextTabMenuItem!.Enabled = _moveTabMenuItem!.Enabled = grouped;
    }

    internal void RefreshTabs()
    {
        if (IsDisposed || _group == null)
        {
            return;
        }
        var shown = TabStripLayout.Shown(_group.Count);
        var height = LogicalToDeviceUnits(ToolButtonSize);
        // Height and visibility are assigned only when they change, to avoid needless layout
        // passes; the repaint still always happens.
        if (_tabStrip.Height != height)
        {
            _tabStrip.Height = height;
        }
        if (_tabStrip.Visible != shown)
        {
            _tabStrip.Visible = shown;
        }
        _tabStrip.Invalidate();
        UpdateTabCommands();
    }

    // Closes this window alone, as a tab, even while it sits in a group.
    internal void CloseTab()
    {
        // The flag tells InterceptGroupClose that this close is for the tab alone, not the whole
        // group.
        _closingTabOnly = true;
        Close();
        // Still alive after Close means the close was cancelled, so the flag is cleared to keep it
        // from leaking into a later user close.
        if (!IsDisposed)
        {
            _closingTabOnly = false;     // the close was cancelled
        }
    }

    // The user closing a grouped window closes the whole group. Returns true
    // when this close was cancelled in favour of that.
    bool InterceptGroupClose(FormClosingEventArgs e)
    {
        // The flag is read and cleared at once, so it applies to a single closing event.
        var tabOnly = _closingTabOnly;
        _closingTabOnly = false;
        // Only a user-started close of a grouped window, outside a close-everything pass, is
        // turned into closing the whole group. The group close is posted so the current closing
        // event finishes first.
        if (e.CloseReason == CloseReason.UserClosing && !tabOnly
            && !_context.ClosingAll && _group!.Count > 1)
        {
            e.Cancel = true;
            BeginInvoke(() => _group.CloseAll());
            return true;
        }
        // A hidden tab with unsaved changes is brought forward so its save prompt shows over its
        // own document.
        if (_dirty && _path != null && !Visible)
        {
            _group!.Select(this);        // bring it forward for the save prompt
        }
        return false;
    }

    void OpenInNewTabs()
    {
        using var dialog = Program.MakeOpenDialog();
        if (_path != null)
        {
            dialog.InitialDirectory = Path.GetDirectoryName(_path);
        }
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        foreach (var file in dialog.FileNames)
        {
            _context.OpenTab(file, this);
        }
    }

    // Switch off the window's DWM transitions. The attribute is dwmapi.h's
    // DWMWA_TRANSITIONS_FORCEDISABLED = 3.
    internal void DisableTransitions()
    {
        if (!IsHandleCreated)
        {
            return;
        }
        try
        {
            var disabled = 1;
            // Failure is ignored where dwmapi or its entry point is missing; the window then keeps
            // its default transitions.
            DwmSetWindowAttribute(Handle, 3, ref disabled, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    // -- Text Select ---------------------------------------------------------

    // The page's last selection, cached here for the text commands.
    void OnTextSelection(string text)
    {
        _selectedText = text;
        UpdateTextCommands();
    }

    void MarkSelectedTextForRedaction()
    {
        if (_docId == null || _redactBusy || _selectedText.Length == 0 || !Allowed(Command.Redaction)
            || !HasPageFunction("redact.markText")) return;
        _ = ExecAsync(Redaction.MarkTextScript(RedactStyle()));
    }

    void UpdateTextCommands()
    {
        if (_searchTextMenuItem == null)
        {
            return;
        }
        var open = _ready && _docId != null;
        _searchTextMenuItem.Text = TextSelection.SearchLabel(_selectedText, '&');
        _searchTextMenuItem.Enabled = open && TextSelection.CanSearch(HasPageFunction("search"), _selectedText);
        var canMarkup = HasPageFunction("markupTextSelection");
        foreach (var (item, _) in _markupTextMenuItems)
        {
            item.Enabled = open && TextSelection.CanMarkup(Edition.IsPro, canMarkup, _selectedText);
            item.ToolTipText = TextSelection.MarkupNote(Edition.IsPro, canMarkup);
        }
        UpdateRedactionCommands();
    }

    // Edit > Search for Selected Text, then Edit > one item per markup kind
    // the page can draw against text.
    void AddTextItems(ToolStripMenuItem edit)
    {
        _searchTextMenuItem = Item("Search for Selected Text", Keys.None,
            (_, _) => SearchSelectedText(), null);
        _searchTextMenuItem.Enabled = false;
        edit.DropDownItems.Add(_searchTextMenuItem);
        edit.DropDownItems.Add(new ToolStripSeparator());
        foreach (var (type, label) in TextSelection.MarkupTypes)
        {
            var item = Item(label, Keys.None, (_, _) => MarkupSelectedText(type), null);
            item.Enabled = false;
            _markupTextMenuItems.Add((item, type));
            edit.DropDownItems.Add(item);
        }
        edit.DropDownOpening += (_, _) => UpdateTextCommands();
    }

    // -- Edit ▸ Copy ----------------------------------------------------------

    // Ctrl+C gives the page's selected text to the clipboard when the drawing
    // view has focus and a text selection is what there is to copy, and
    // otherwise reports unhandled so the field-copy fallbacks run. While
    // editing a page the keystroke is left to the page.
    bool CopyPageText()
    {
        // A false result leaves Ctrl+C to the other copy handlers, which happens when there is no
        // selection, while the page is being edited, or when the drawing view lacks focus.
        if (_selectedText.Length == 0 || _pageEditing || !_webView.ContainsFocus)
        {
            return false;
        }
        return SetClipboardText(_selectedText);
    }

    // Clipboard.SetText, but survivable: a single COMException (another app
    // holds the clipboard open right now) must not take the window — or the
    // menu or key path driving it — with it.
    static bool SetClipboardText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (ExternalException)
        {
            return false;        // clipboard busy or locked; the action reads as refused
        }
    }

    // -- Edit ▸ Search for Selected Text ------------------------------------

    // Runs the search the selected phrase names in the sidebar and shows what
    // it found — no dialog. The query's grammar lives in TextSelection.
    void SearchSelectedText()
    {
        var query = TextSelection.SearchQuery(_selectedText);
        if (query.Length == 0)
        {
            return;
        }
        if (!_sidebarShown)
        {
            ToggleSidebar();
        }
        SelectSidebarTab(1);
        _searchBox.Text = query;
        RunSearch();
    }

    // -- Edit ▸ Markup Text ▸ … ---------------------------------------------

    // Hand the page the selected text and the current tool style.
    void MarkupSelectedText(string type)
    {
        if (!TextSelection.CanMarkup(Edition.IsPro, HasPageFunction("markupTextSelection"), _selectedText))
        {
            return;
        }
        if (TextSelection.MarkupScript(type, ToolStyle(type)) is { } command)
        {
            ExecAsync(command);
        }
    }

    void ShowTextContextMenu(ContextRequest request)
    {
        var menu = new ContextMenuStrip();
        foreach (var item in TextSelection.ContextMenu(Edition.IsPro))
        {
            if (item is not { } kind)
            {
                menu.Items.Add(new ToolStripSeparator());
                continue;
            }
            switch (kind)
            {
                case TextMenuItem.Copy:
                    menu.Items.Add(new ToolStripMenuItem("&Copy", null,
                        (_, _) => SetClipboardText(_selectedText)));
                    break;
                case TextMenuItem.Search:
                    menu.Items.Add(new ToolStripMenuItem(TextSelection.SearchLabel(_selectedText, '&'), null,
                        (_, _) => SearchSelectedText()));
                    break;
                case TextMenuItem.FitPage:
                    menu.Items.Add(new ToolStripMenuItem("&Fit Page", null,
                        (_, _) => Call("fit")));
                    break;
                case TextMenuItem.Redact:
                    menu.Items.Add(new ToolStripMenuItem("Mark for Redaction", null,
                        (_, _) => MarkSelectedTextForRedaction())
                        { Enabled = HasPageFunction("redact.markText") });
                    break;
                default:
                    var type = TextSelection.MarkupType(kind);
                    var label = TextSelection.MarkupTypes.First(t => t.Type == type).Label;
                    // The menu noun is the label with its trailing " Text" removed; this assumes
                    // every markup label ends with that suffix.
                    var noun = label[..^" Text".Length];          // "Highlight Text" → "Highlight"
                    menu.Items.Add(new ToolStripMenuItem(noun, null,
                        (_, _) => MarkupSelectedText(type))
                        { Enabled = HasPageFunction("markupTextSelection") });
                    break;
            }
        }
        // Disposal is posted because the menu is still inside its own Closed event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        // The request is CSS pixels; the form is laid out in device units.
        var scale = DeviceDpi / 96.0;
        menu.Show(_webView, new Point((int)Math.Round(request.X * scale),
            (int)Math.Round(request.Y * scale)));
    }

    // -- Filmstrip -----------------------------------------------------------

    // The strip's full height, in device units: the user's chosen size laid
    // out against the drawing column by StripSizing.
    int StripHeight => LogicalToDeviceUnits(StripHeightLogical);

    int StripHeightLogical => StripSizing.Laid(AppSettings.FilmstripHeight,
        Logical(_middle.ClientSize.Height), OptionsRowLogical);

    // The band's other rows, in the same logical units: the strip takes what
    // the band takes away.
    int OptionsRowLogical => _optionsRow.Visible ? Logical(_optionsRow.Height) : 0;

    void ClampStrip()
    {
        // No clamping while the strip is sliding or hidden, so the animation keeps control of the
        // height.
        if (IsDisposed || _stripSlide != null || !_filmstripHost.Visible)
        {
            return;
        }
        var height = StripHeight;
        // Clamping returns early once both heights match, so repeated layout passes end here.
        if (_filmstrip.Height == height && _filmstripHost.Height == height)
        {
            return;      // settled
        }
        // Paper comes from the same logical height as the device height below, so the thumbnails
        // and the strip agree in size.
        _filmstrip.Paper = StripSizing.Paper(StripHeightLogical);
        _filmstrip.Height = _filmstripHost.Height = height;
    }
}
