namespace Allelin;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gdk;
using Gio;
using Gtk;
using Task = System.Threading.Tasks.Task;

/// <summary>The document window: its stencil and sync commands.</summary>
internal sealed partial class MainWindow
{
    private bool _stencilHandAll;
    /// <summary>The linked or cloud folder this document is in, and why it isn't connected yet.</summary>
    private SyncFolders.Found? _syncFolder;
    private SyncFolderWait? _syncFolderWait;
    private SyncLink _syncLink;
    private SyncStatus _syncStatus;
    private bool _slipFromSync, _joinWhenReady;

    /// <summary>Saves the selection to My Stencils in the Tool
    /// Chest under a name the user gives.
    /// </summary>
    private async Task SaveSelectionAsStencilAsync()
    {
        if (!_pageReady || _selection.Length == 0 || !Allowed(Command.ToolChest))
        {
            Window.GetDisplay().Beep();
            return;
        }
        // The first selected markup's subject seeds the default name; with nothing selected it is
        // empty.
        var subject = _selected.Count > 0 ? S(_selected[0], "subject") : "";
        var name = await Dialogs.AskTextAsync(Window, "Save as Stencil",
            "Name. Saved to My Stencils in the Tool Chest. Its real size comes from the sheet's scale.",
            Stencils.DefaultNameFor(subject), "Save", null);
        // Null means the user cancelled. The window may also have closed while the dialog was
        // open.
        if (name == null || _closed)
        {
            return;
        }
        // A blank name falls back to "Stencil" rather than being refused.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Stencil";
        }
        var saved = await ScriptStringAsync(Stencils.FromSelectionExpression(name));
        // The page call can outlast the window.
        if (_closed)
        {
            return;
        }
        // An error from the page or a result with no entry both end with a message; nothing is
        // added.
        var (error, entry) = Stencils.ParseSaved(saved, name);
        if (error != null || entry == null)
        {
            await Dialogs.InfoAsync(Window, "Save as Stencil", error ?? "That selection can't be made into a stencil.");
            return;
        }
        AppSettings.AddToolChestEntry(entry);
        ShowStencilNote(Stencils.Saved(name.Trim()));
    }
    /// <summary>The inspector's stencil rows: the real size of a
    /// single stencil and the hand-drawn switch for placed ones.
    /// </summary>
    private void ShowStencilRows(JsonObject single)
    {
        var size = Stencils.RealSize(single);
        _inspStencilSize.SetVisible(size.Length > 0);
        _inspStencilSize.SetSubtitle(GLib.Markup.EscapeText(size));
        // The group is only shown here, never hidden; either row being visible is enough.
        if (size.Length > 0)
        {
            _stampGroup.SetVisible(true);
        }
        var hand = Stencils.PlacedHand(_selected);
        _inspStencilHand.SetVisible(hand.Show);
        // The ids are captured when the rows are shown, so the toggle acts on this selection. The
        // list is empty when the row is hidden, so the toggle does nothing.
        _stencilHandIds = hand.Show ? _selected.Select(Markup.Id).ToList() : new List<string>();
        _stencilHandAll = hand.All;
        _inspStencilHand.SetActive(hand.All);
        _inspStencilHand.Check.SetInconsistent(hand.Mixed);
        _inspStencilHand.Check.SetTooltipText("Draws the stencil as if by hand, from the same symbol; turn off for the clean drawing");
        // Editable only when this edition allows inspector edits and the stencils are unlocked.
        _inspStencilHand.SetSensitive(EditionRules.InspectorEditable(Edition.IsPro) && hand.Unlocked);
        if (hand.Show)
        {
            _stampGroup.SetVisible(true);
        }
    }
    /// <summary>Toggling the hand-drawn switch flips every
    /// selected stencil.
    /// </summary>
    private void HookStencilHandRow()
    {
        OnInspector(_inspStencilHand, "active", () =>
        {
            if (_stencilHandIds.Count > 0 && _pageReady)
            {
                // Sets every selected stencil to the opposite of "all hand-drawn". With all on,
                // all turn off; with a mixed or all-off selection, all turn on.
                RunScriptAsync(Stencils.SetPlacedHandScript(!_stencilHandAll, _stencilHandIds));
            }
        });
    }
    /// <summary>The Sync menu's actions.
    /// </summary>
    private void BuildSyncActions()
    {
        Action("sync-join", Gated(Command.SyncJoin, () => JoinServerAsync()));
        Action("sync-link-folder", Gated(Command.SyncConnect, () => LinkFolderAsync()));
        Action("sync-unlink-folder", Gated(Command.SyncConnect, () => UnlinkFolderAsync()));
        Action("sync-connect", Gated(Command.SyncConnect, () => ConnectDocumentAsync()));
        Action("sync-update", Gated(Command.SyncUpdate, () => UpdateSheetsFromProjectAsync()));
        Action("sync-disconnect", Gated(Command.SyncDisconnect, SyncDisconnect));
        // Forgetting servers is not gated and sits in its own section, outside the gated items.
        Action("sync-forget", ForgetSyncServers);
        BuildSyncWriterActions();
    }
    /// <summary>The Sync menu.
    /// </summary>
    private static Gio.Menu SyncMenu(bool pro)
    {
        var menu = Gio.Menu.New();
        AppendGated(menu, pro, new[]
        {
            Section(new (string, string, string?)[]
            {
                ("Join Server…", "sync-join", null),
                ("Link Folder to Project…", "sync-link-folder", null),
                ("Unlink Folder…", "sync-unlink-folder", null),
                ("Connect Document to Project…", "sync-connect", null),
                ("Update Sheets from Project", "sync-update", null),
                ("Undo New Issue", "sync-undo-issue", null),
                ("Remove Conflicted Copy…", "sync-remove-conflicted", null),
                ("Disconnect Document", "sync-disconnect", null),
            }),
        });
        menu.AppendSection(null, Section(new (string, string, string?)[]
        {
            ("Forget This Computer's Servers", "sync-forget", null),
        }));
        return menu;
    }
    /// <summary>Enables the Sync menu's actions for the window's
    /// state.
    /// </summary>
    private void UpdateSyncActions(System.Action<string, bool> enable)
    {
        enable("sync-join", _pageReady);
        enable("sync-link-folder", _pageReady && _loaded && _path != null);
        enable("sync-unlink-folder", _syncFolder != null);
        enable("sync-connect", _pageReady && _loaded && _path != null);
        // Updating needs a slip sheet in the document and no batch running.
        enable("sync-update", _syncLink != null && _pageReady && _loaded && _hasSlipSheet && _batch == null);
        enable("sync-disconnect", _syncLink != null);
        UpdateSyncWriterActions(enable);
    }
    /// <summary>A sync message from the page.
    /// </summary>
    private void OnSyncMessage(string type, JsonElement m)
    {
        switch (type)
        {
            case "syncStatus":
                var status = SyncMessages.Status(m);
                _syncSession.Status(status, _syncLink?.Server);
                _syncStatus = status;
                UpdateStatusBar();
                return;
            case "syncPersist":
                _syncSession.Persist(m);
                var link = _syncLink;
                // The session still records the persist; the link file is written only for a
                // linked document with a path.
                if (link == null || _path == null)
                {
                    return;
                }
                SyncMessages.ApplyPersist(link, m);
                // Disk errors are logged, not shown. The link in memory already holds the new
                // values.
                try
                {
                    link.Save(_path);
                    SyncQueueFiles.Apply(_path, link, m);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    System.Console.Error.WriteLine("[sync] " + SyncLink.FilePath(_path) + ": " + ex.Message);
                }
                break;
            case "syncVersion":
                _ = OnSyncVersionAsync(SyncMessages.Version(m));
                return;
            case "syncWriter":
            case "syncWritten":
            case "syncSaved":
            case "syncIssue":
            case "syncIssueUndone":
            case "syncFileRebased":
                OnSyncWriterMessage(type, m);
                return;
            case "syncNotice":
                SyncSessionStats.Notice(SyncMessages.Notice(m));
                var notice = SyncMessages.Notice(m);
                // A notice marked once per window shows only the first time its code comes, since
                // HashSet.Add returns false for a repeat.
                if (notice != null && (!notice.OncePerWindow || _syncNoticesShown.Add(notice.Code)))
                {
                    _ = Dialogs.InfoAsync(Window, notice.Title, notice.Message);
                }
                break;
        }
    }
    /// <summary>A new issue of the sheet was uploaded: offers to
    /// update the sheets from it.
    /// </summary>
    private async Task OnSyncVersionAsync(SyncVersion version)
    {
        // A failed version is always offered. A successful one is offered only when SyncProtocol3
        // is false.
        if (version.Failed == null && SyncProtocol3)
        {
            return;
        }
        var choice = await Dialogs.ChooseAsync(Window, "A new issue of this sheet was uploaded",
            SyncText.VersionBody(version, _syncLink),
            new[] { ("later", "Later"), ("update", "Update Sheets") }, "update", null, null);
        if (choice == "update" && !_closed)
        {
            await UpdateSheetsFromProjectAsync();
        }
    }
    /// <summary>Replaces the document's sheets with the matching
    /// ones of the project's PDF, then saves.
    /// </summary>
    private async Task UpdateSheetsFromProjectAsync()
    {
        if (!Allowed(Command.SyncUpdate) || !_loaded || _syncLink is not { } link || _batch != null)
        {
            return;
        }
        var token = SyncTokens.Get(link.Server);
        if (token == null)
        {
            // Reported as a permission failure, since there is no member key to send.
            ReportFailure("sync", "permission", null, null, null);
            await Dialogs.InfoAsync(Window, "Couldn't download the project's sheet",
                "This computer has no member key for " + link.Server + ". Join the server again (Sync → Join Server…).");
            return;
        }
        var path = _path;
        var pulled = await PageAsync("return JSON.parse(await window.allelin.sync.pullVersion(server, token, project, path));",
            SyncScripts.LinkArgs(link, token));
        // The await may outlast the window, a change of document or a reconnect. The pull is
        // dropped unless the window is still open on the same path with the very same link object,
        // so another document's sheets are never applied here.
        if (_closed || _path != path || !ReferenceEquals(_syncLink, link))
        {
            return;
        }
        if (!pulled.Ok)
        {
            ReportFailureMessage("sync", pulled.Error);
            await Dialogs.InfoAsync(Window, "Couldn't download the project's sheet", pulled.Error);
            return;
        }
        var plan = SyncText.PullPlan(SheetMatch.Parse(pulled.Value), link, _pageIndex, SheetLabelOrEmpty(_pageIndex), PageTotal);
        if (plan == null)
        {
            await Dialogs.InfoAsync(Window, "Nothing to update", "The project's PDF has no sheets matching this document's sheet numbers.");
            return;
        }
        if (!await Dialogs.ConfirmAsync(Window, plan.Title, plan.Body, "Replace", false) || _closed)
        {
            return;
        }
        // This flag is passed to SyncText.OfferUpload by OfferSyncUpload, so a slip sheet pulled
        // from the project can be told apart from one the user made. It is set only around the
        // slip-sheet call.
        _slipFromSync = true;
        var slipped = await PageAsync("return await window.allelin.slipSheet(mapping);",
            new JsonObject { ["mapping"] = plan.Mapping });
        _slipFromSync = false;
        if (_closed)
        {
            return;
        }
        if (!slipped.Ok)
        {
            ReportFailureMessage("sync", slipped.Error);
            await Dialogs.InfoAsync(Window, "Couldn't download the project's sheet", slipped.Error);
            return;
        }
        // Saves the replaced sheets to the PDF on disk.
        await SaveAsync(false);
    }
    /// <summary>After a slip sheet of a linked document, offers to
    /// upload it to the project as a new issue.
    /// </summary>
    private async void OfferSyncUpload()
    {
        if (!SyncText.OfferUpload(_syncLink != null, _batch != null, _slipFromSync) || !Allowed(Command.SyncUpdate))
        {
            return;
        }
        var link = _syncLink!;
        var token = SyncTokens.Get(link.Server);
        if (token == null)
        {
            return;
        }
        var choice = await Dialogs.ChooseAsync(Window, SyncText.UploadTitle(link),
            "Everyone in the project will be offered the new issue; their markups stay in place.",
            new[] { ("later", "Not Now"), ("upload", "Upload") }, "upload", null, null);
        // The dialog may have stayed open across a disconnect or reconnect. The upload goes only
        // to the link it was offered for.
        if (choice != "upload" || _closed || !ReferenceEquals(_syncLink, link))
        {
            return;
        }
        var result = await PageAsync("return await window.allelin.sync.upload(server, token, project, path);",
            SyncScripts.LinkArgs(link, token));
        // The failure is reported even if the window has closed. The dialog is shown only while it
        // is open.
        if (!result.Ok)
        {
            ReportFailureMessage("sync", result.Error);
        }
        if (!result.Ok && !_closed)
        {
            await Dialogs.InfoAsync(Window, "Upload failed", result.Error);
        }
    }
    /// <summary>The status bar's sync band.
    /// </summary>
    private void UpdateSyncStatus()
    {
        UpdateFileWatch();
        // A linked document's status wins; the folder text shows only while it isn't linked.
        var linked = SyncText.Status(_syncLink, _syncStatus) is { } status ? status + SyncWriterBand() : null;
        var text = McpHost.Join(new[] { linked ?? SyncFolderStatusText(), McpApp.BandText });
        _statusSync.SetVisible(text.Length > 0);
        SetBandPieces(_statusSync, text);
        // While McpApp has band text, its tooltip, or an empty one, replaces the sync tooltip.
        _statusSync.SetTooltipText(McpApp.BandText == null
            ? (_syncLink is { } link ? SyncText.Tooltip(link, _syncStatus) : null)
            : McpApp.BandTooltip ?? "");
        UpdateBandRight();
    }
    /// <summary>Connects the open PDF to its project: through a
    /// linked folder, a cloud folder, or else the document's own
    /// link record.</summary>
    private void SyncAutoConnect()
    {
        if (!Allowed(Command.SyncConnect) || _path == null || _syncLink != null)
        {
            return;
        }
        if (SyncFolderConnect(_path))
        {
            return;
        }
        if (SyncCloudFolderConnect(_path))
        {
            return;
        }
        SyncOwnRecordConnect(_path);
    }
    /// <summary>The window's own link record, this device alone.
    /// </summary>
    private void SyncOwnRecordConnect(string path)
    {
        var link = SyncLink.Load(path);
        if (link != null && SyncTokens.Get(link.Server) is string mine)
        {
            _syncLink = link;
            SyncConnect(link, mine);
        }
    }
    /// <summary>Looks up the document's cloud folder when its
    /// account has a client. Returns false when it has none, so
    /// the caller falls back.
    /// </summary>
    private bool SyncCloudFolderConnect(string path)
    {
        var origin = SyncCloudFolders.Origin(path);
        if (origin == null ||
            SyncCloudFolders.Client(origin.Provider, origin.AccountId) == null)
        {
            return false;
        }
        // Fires the provider lookup and returns true at once, so the caller doesn't fall back to
        // the own link record. The lookup does that fallback itself when it finds no folder.
        _ = SyncCloudFolderFindAsync(path);
        return true;
    }
    /// <summary>Reads the document's cloud folder from its
    /// provider, then lets that decide the sync; without one, the
    /// document's own link record does.</summary>
    private async Task SyncCloudFolderFindAsync(string path)
    {
        var found = await SyncCloudFolders.FindForDocumentAsync(path);
        // Rechecked after the provider call: the window may have closed, moved to another PDF or
        // connected meanwhile.
        if (_closed || _path != path || _syncLink != null || !Allowed(Command.SyncConnect))
        {
            return;
        }
        if (found != null)
        {
            SyncFolderConnect(path, found);
            return;
        }
        _syncFolder = null;
        _syncFolderWait = null;
        SyncOwnRecordConnect(path);
        UpdateStatusBar();
        SyncActionStates();
    }
    /// <summary>The linked folder decides the PDF's sync. Returns
    /// false when the PDF is in no linked folder.
    /// </summary>
    private bool SyncFolderConnect(string path, SyncFolders.Found? cloud = null)
    {
        // Lookup order: the cloud folder the caller found, then a linked folder on disk, then a
        // cloud folder kept from an earlier call. The retry after an unreachable server passes no
        // cloud argument, so without that last step a cloud-linked PDF would lose its folder on
        // retry.
        var found = cloud ?? SyncFolders.Find(path) ?? (_syncFolder?.Cloud != null ? _syncFolder : null);
        if (found == null)
        {
            _syncFolder = null;
            _syncFolderWait = null;
            return false;
        }
        _syncFolder = found;
        // A PDF the user disconnected stays in its folder but does not connect. The method still
        // returns true, so the caller doesn't fall back to the document's own link record.
        if (SyncRecords.IsDisconnected(path))
        {
            _syncFolderWait = null;
            UpdateStatusBar();
            SyncActionStates();
            return true;
        }
        var marker = found.Marker;
        var server = SyncServers.Normalize(marker.Server);
        var token = SyncTokens.Get(server);
        // Not joined to the folder's server: the window waits in the NotJoined state rather than
        // falling back to its own record.
        if (token == null)
        {
            _syncFolderWait = SyncFolderWait.NotJoined;
            UpdateStatusBar();
            SyncActionStates();
            return true;
        }
        SyncActionStates();
        UpdateStatusBar();
        _ = SyncFolderResolveAsync(path, found, server, token);
        return true;
    }
    /// <summary>Finds the PDF among the folder's project documents,
    /// uploading it when it isn't there, and connects to it. When
    /// the server can't be reached it connects by the kept link if
    /// that is this project's, or else tries again in a minute.
    /// </summary>
    private async Task SyncFolderResolveAsync(string path, SyncFolders.Found found, string server, string token)
    {
        var marker = found.Marker;
        var relative = SyncFolders.RelativePath(path, found);
        // Loaded before the await. It serves both as the offline fallback and as the basis of the
        // new link.
        var kept = SyncLink.Load(path);
        // Reconnect by the document's path in the project; a file
        // that isn't there yet is uploaded.
        var result = await PageAsync(
            "const docs = await window.allelin.sync.documents(server, token, project);\n" +
            "const lower = path.toLowerCase(), name = path.split('/').pop().toLowerCase();\n" +
            "let hit = docs.find(d => d.path.toLowerCase() === lower);\n" +
            "if (!hit && path.includes('/')) { const same = docs.filter(d => !d.path.includes('/') && d.path.toLowerCase() === name); if (same.length === 1) hit = same[0]; }\n" +
            "if (hit) return { path: hit.path, uploaded: false };\n" +
            "await window.allelin.sync.upload(server, token, project, path);\n" +
            "return { path, uploaded: true };",
            SyncScripts.EnsureDocumentArgs(server, token, marker.Project, relative));
        // _syncFolder is compared by reference, so if the folder was relinked or unlinked during
        // the await, this result is dropped.
        if (_closed || _path != path || _syncFolder != found || _syncLink != null)
        {
            return;
        }
        if (!result.Ok)
        {
            // An error SyncFolders.WaitFor recognises puts the window in that wait state and
            // stops. Only other errors go on to the kept link or the one-minute retry.
            if (SyncFolders.WaitFor(result.Error) is var wait and not null)
            {
                _syncFolderWait = wait;
                UpdateStatusBar();
                return;
            }
            // Only this project's own kept link is safe to connect as;
            // another project's link must never stand in.
            if (SyncFolders.SameProject(kept, server, marker.Project))
            {
                _syncFolderWait = null;
                _syncLink = kept;
                SyncConnect(kept, token);
                return;
            }
            _syncFolderWait = SyncFolderWait.Unreachable;
            UpdateStatusBar();
            // One retry per failure, a minute later. It is dropped if the window closed, changed
            // path, connected, or left the Unreachable state in the meantime, e.g. when
            // LeaveUnlinkedFolder cleared it.
            await Task.Delay(TimeSpan.FromMinutes(1));
            if (_closed || _path != path || _syncLink != null || _syncFolderWait != SyncFolderWait.Unreachable)
            {
                return;
            }
            SyncFolderConnect(path);
            return;
        }
        // Inside the script, a match is found by full path, ignoring case. Failing that, a nested
        // path such as "A/B/Sheet.pdf" matches a root-level "sheet.pdf" only when exactly one such
        // root document exists. Otherwise the file is uploaded.
        var (clientId, uploaded) = SyncFolders.Resolved(result.Value, relative);
        var link = SyncFolders.LinkFor(marker, server, clientId, kept);
        _syncFolderWait = null;
        _syncLink = link;
        // A failed save is only logged. The window still connects with the in-memory link.
        try
        {
            link.Save(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Console.Error.WriteLine("[sync] " + ex.Message);
        }
        SyncConnect(link, token);
        if (uploaded)
        {
            Telemetry.Capture("document_sync_connected", new Dictionary<string, object?> { ["document_uploaded"] = true });
        }
        if (Program.Debug)
        {
            System.Console.Error.WriteLine($"[sync] folder {found.Name}: {clientId}{(uploaded ? " (uploaded)" : "")}");
        }
    }
    /// <summary>The status-bar text for the pointed-at folder
    /// while the window isn't connected into it, null when the
    /// window is connected or isn't in a folder at all.
    /// </summary>
    private string? SyncFolderStatusText() =>
        _syncLink != null || _syncFolder is not { } found || _path is not { } path
            ? null
            : SyncFolderText.Status(found.Marker, SyncRecords.IsDisconnected(path), _syncFolderWait, "→");
    /// <summary>True when <paramref name="path"/> lies in the
    /// folder <paramref name="linked"/>, on disk or in the cloud.
    /// </summary>
    private static bool InLinkedFolder(SyncFolders.Found linked, string path)
    {
        // Disk folders are matched by path; cloud folders by the file's cloud origin.
        if (linked.Cloud is not { } folder)
        {
            return SyncFolders.Contains(linked.Folder!, path);
        }
        return SyncCloudFolders.Origin(path) is { } origin
            && SyncCloudFolders.Contains(folder, origin);
    }
    /// <summary>A folder that has just been linked: the window
    /// whose PDF is in it connects through it.
    /// </summary>
    private void FollowLinkedFolder(SyncFolders.Found linked)
    {
        if (_closed || _path is not { } path || !InLinkedFolder(linked, path))
        {
            return;
        }
        if (_syncLink != null)
        {
            // Ends only the session; the link record on disk stays. The disconnected mark is
            // cleared next so the folder connect below isn't stopped by it.
            SyncDisconnectSession();
        }
        SyncRecords.ClearDisconnected(path);
        if (Allowed(Command.SyncConnect))
        {
            if (linked.Cloud == null)
            {
                SyncFolderConnect(path);
            }
            else
            {
                // For a cloud folder, the window is in no folder until the provider lookup
                // answers.
                _syncFolder = null;
                _syncFolderWait = null;
                SyncCloudFolderConnect(path);
            }
        }
        UpdateStatusBar();
        SyncActionStates();
    }
    /// <summary>A window connected through its folder to a
    /// folder that has since been unlinked follows that too, or
    /// the project goes on sitting in a folder that no longer is
    /// one.
    /// </summary>
    private void LeaveUnlinkedFolder(SyncFolders.Found linked)
    {
        if (_closed || _path is not { } path || !InLinkedFolder(linked, path))
        {
            return;
        }
        // Cleared before SyncDisconnect, so SyncLink.Delete is told the document is no longer in a
        // linked folder.
        _syncFolder = null;
        _syncFolderWait = null;
        if (_syncLink != null)
        {
            SyncDisconnect();
        }
        UpdateStatusBar();
        SyncActionStates();
    }
    /// <summary>The app's open windows.
    /// </summary>
    private static IReadOnlyList<MainWindow> OpenWindows() => App.Current?.Windows.ToList() ?? [];
    /// <summary>After joining a server: the cached folder verdicts
    /// go, and the unconnected windows in folders linked on that
    /// server connect.
    /// </summary>
    private static void SyncFoldersJoined(string server)
    {
        // Cached verdicts are dropped first, so SyncFolders.Find below reads folders afresh.
        SyncFolders.Forget();
        foreach (var win in OpenWindows())
        {
            if (win._closed || win._syncLink != null || win._path is not { } path || !Allowed(Command.SyncConnect))
            {
                continue;
            }
            if ((win._syncFolder ?? SyncFolders.Find(path)) is { } found
                && SyncServers.Normalize(found.Marker.Server) == SyncServers.Normalize(server))
            {
                win.SyncFolderConnect(path);
            }
        }
    }
    /// <summary>Asks which cloud folder syncs with a project;
    /// returns null when they cancel.
    /// </summary>
    private async Task<SyncCloudFolder?> AskCloudFolderAsync(IReadOnlyList<SyncCloudFolder> choices, SyncCloudFolder? current)
    {
        var form = new FormGrid(FormStyle.Sheet);
        var picker = DropDown.NewFromStrings(choices.Select(c => c.Label).ToArray());
        // -1 when there is no current folder or it isn't among the choices; the dropdown then
        // keeps its default.
        var preselect = current == null ? -1 : choices.ToList().FindIndex(c => c.Key == current.Key);
        if (preselect >= 0)
        {
            picker.SetSelected((uint)preselect);
        }
        form.Row("Folder:", picker, FormWidth.Wide, picker);
        var choice = await FormSheet.AskAsync(Window, "Choose the job folder",
            "Choose the cloud folder whose drawings sync with a project. Everyone who has joined the server and opens a PDF in it syncs, with no other step.",
            form.Grid, "Choose");
        if (!choice)
        {
            return null;
        }
        var chosen = (int)picker.GetSelected();
        // GTK reports no selection as the largest uint. Cast to int that is -1, so the range check
        // returns null instead of indexing out of range.
        return chosen >= 0 && chosen < choices.Count ? choices[chosen] : null;
    }
    /// <summary>Asks which project the folder is linked to;
    /// returns null when they cancel.
    /// </summary>
    private async Task<SyncProject?> AskLinkProjectAsync(string name, IReadOnlyList<SyncProject> projects, ProjectMarker? existing, string server)
    {
        var form = new FormGrid(FormStyle.Sheet);
        var picker = DropDown.NewFromStrings(projects.Select(p => p.Title).ToArray());
        // -1 when the folder has no marker yet or its project isn't listed.
        var preselect = existing == null ? -1 : projects.ToList().FindIndex(p => p.Id == existing.Project);
        if (preselect >= 0)
        {
            picker.SetSelected((uint)preselect);
        }
        form.Row("Project:", picker, FormWidth.Wide, picker);
        var choice = await FormSheet.AskAsync(Window, SyncFolderText.LinkTitle(name), SyncFolderText.LinkNote(existing, server), form.Grid, "Link Folder");
        if (!choice)
        {
            return null;
        }
        var chosen = (int)picker.GetSelected();
        return chosen >= 0 && chosen < projects.Count ? projects[chosen] : null;
    }
    /// <summary>Links a job folder to a project on the joined server: the document's folder on disk
    /// (or another one chosen), or for a cloud document a cloud folder above it. Everyone who has
    /// joined and opens a PDF in it then syncs; the windows open in it connect now.
    /// </summary>
    private async Task LinkFolderAsync()
    {
        if (_path is not { } path)
        {
            return;
        }
        var server = AppSettings.SyncServerList.FirstOrDefault();
        var token = server is null ? null : SyncTokens.Get(server);
        if (server is null || token is null)
        {
            server = await JoinServerAsync();
            token = server is null ? null : SyncTokens.Get(server);
            if (server is null || token is null || _closed)
            {
                return;
            }
        }
        SyncCloudFolder? cloud = null;
        string? folder = null;
        if (SyncCloudFolders.Origin(path) is { } origin)
        {
            var choices = SyncCloudFolders.Candidates(origin);
            cloud = choices.Count > 0 ? await AskCloudFolderAsync(choices, _syncFolder?.Cloud)
                : await PickGoogleLinkFolderAsync(origin);
        }
        else
        {
            folder = await Dialogs.SelectFolderAsync(Window, SyncFolderText.LinkButton, Path.GetDirectoryName(path));
        }
        if ((cloud is null && folder is null) || _closed)
        {
            return;
        }
        var projectsResult = await PageAsync(
            "const r = await fetch(server + '/api/v1/projects', { headers: { Authorization: 'Bearer ' + token } }); if (!r.ok) throw new Error('projects failed: ' + r.status); return await r.json();",
            SyncScripts.ProjectsArgs(server, token));
        if (_closed)
        {
            return;
        }
        var projects = projectsResult.Ok ? SyncMessages.Projects(projectsResult.Value) : [];
        if (projects.Count == 0)
        {
            await Dialogs.InfoAsync(Window, "Couldn't link the folder", projectsResult.Ok ? SyncText.NoProjects(server) : projectsResult.Error);
            return;
        }
        var name = cloud?.Label ?? SyncFolderText.FolderName(folder!);
        var project = await AskLinkProjectAsync(name, projects, folder is null ? null : SyncFolders.Read(folder), server);
        if (project is null || _closed)
        {
            return;
        }
        var marker = ProjectMarker.For(server, project, AppSettings.Author);
        try
        {
            if (cloud is null)
            {
                SyncFolders.Write(marker, folder!);
            }
            else if (SyncCloudFolders.Client(cloud.Provider, cloud.AccountId) is { } client)
            {
                await SyncCloudFolders.WriteAsync(client, cloud, marker, CancellationToken.None);
            }
            else
            {
                await Dialogs.InfoAsync(Window, "Couldn't link the folder", SyncCloudFolderText.SignedOut(CloudProviders.Name(cloud.Provider)));
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CloudException)
        {
            ReportFailure("sync", ex);
            await Dialogs.InfoAsync(Window, "Couldn't link the folder", ex.Message);
            return;
        }
        SyncFoldersJoined(server);
    }
    /// <summary>Picks, in the browser, the Google Drive folder a
    /// cloud folder link tracks.
    /// </summary>
    private async Task<SyncCloudFolder?> PickGoogleLinkFolderAsync(CloudOrigin origin)
    {
        if (CloudAccounts.Shared is not { } accounts || accounts.Find(origin.Provider, origin.AccountId) is not { } account)
        {
            return null;
        }
        using var cts = new CancellationTokenSource();
        var sheet = new CloudProgressSheet("Choose the job folder", "Waiting for the browser…", cts);
        sheet.Present(Window);
        try
        {
            var pick = await CloudGooglePicker.PickAsync(
                accounts,
                account,
                CloudPickerMode.Save,
                "",
                url => Xdg.Open(url),
                cts.Token);
            if (pick == null)
            {
                return null;
            }
            var picked = SyncCloudFolders.ForPicked(origin, pick.Account, pick.Folder);
            if (picked != null)
            {
                return picked;
            }
            sheet.Close();
            await Dialogs.InfoAsync(Window, "Couldn't link the folder",
                SyncCloudFolderText.GoogleLinkNotAbove(origin.Name));
            return null;
        }
        catch (Exception ex)
        {
            var failure = CloudException.From(ex);
            sheet.Close();
            // A cancelled pick closes quietly; only other failures are reported.
            if (failure.Kind != CloudErrorKind.Cancelled)
            {
                await Dialogs.InfoAsync(Window, "Couldn't link the folder",
                    CloudSignIn.Reason(failure));
            }
            return null;
        }
        finally
        {
            sheet.Close();
        }
    }
    /// <summary>Unlinks the folder from its project after asking;
    /// every window connected through it leaves.
    /// </summary>
    private async Task UnlinkFolderAsync()
    {
        if (!Allowed(Command.SyncConnect)
            || (_syncFolder ?? (_path != null ? SyncFolders.Find(_path) : null)) is not { } found)
        {
            return;
        }
        if (!await Dialogs.ConfirmAsync(Window, SyncFolderText.UnlinkTitle(found.Name),
            SyncFolderText.UnlinkBody(found.Marker), "Unlink Folder", true)
            || _closed)
        {
            return;
        }
        if (found.Cloud is { } cloud)
        {
            var label = CloudProviders.Name(cloud.Provider);
            // Removing a cloud link needs a signed-in client for that account. The message says
            // whether the user must sign in or the provider can't do it at all.
            if (SyncCloudFolders.Client(cloud.Provider, cloud.AccountId) is not { } client)
            {
                await Dialogs.InfoAsync(Window, "Couldn't unlink the folder",
                    SyncCloudFolders.Supports(cloud.Provider)
                        ? SyncCloudFolderText.SignedOut(label)
                        : SyncCloudFolderText.Unsupported(label));
                return;
            }
            try
            {
                await SyncCloudFolders.RemoveAsync(client, cloud, CancellationToken.None);
            }
            catch (CloudException ex)
            {
                ReportFailure("sync", ex);
                await Dialogs.InfoAsync(Window, "Couldn't unlink the folder",
                    SyncCloudFolderText.Failed(cloud.Label, ex.Message));
                return;
            }
        }
        else
        {
            try
            {
                SyncFolders.Remove(found.Folder!);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ReportFailure("sync", ex);
                await Dialogs.InfoAsync(Window, "Couldn't unlink the folder", ex.Message);
                return;
            }
        }
        // Every open window, this one included, leaves the folder once the link is gone.
        foreach (var win in OpenWindows())
        {
            win.LeaveUnlinkedFolder(found);
        }
    }
    /// <summary>Opens the document on the sync agent and tells the
    /// page; the page reports its PDF path and sheet data back with
    /// <c>syncPersist</c>.
    /// </summary>
    private void SyncConnect(SyncLink link, string token)
    {
        // Cleared so the status bar shows no stale state until the new session reports syncStatus.
        _syncStatus = null;
        var clientId = AppSettings.SyncClientId;
        var path = _path;
        RunScriptAsync(SyncScripts.Connect(link, token, clientId,
            path != null ? SyncQueueFiles.Load(path, link) : null,
            AppSettings.ProjectToolsCache(ProjectTools.CacheKey(link.Server, link.Project))));
        UpdateStatusBar();
        SyncActionStates();
    }
    /// <summary>Ends the sync session, if it reached the page, and
    /// drops the link and the folder state.
    /// </summary>
    private void SyncReset()
    {
        ResetSyncWriter();
        // The page is told only if a session could have reached it: a link existed and the page
        // was ready.
        if (_syncLink != null && _pageReady)
        {
            RunScriptAsync("if (window.allelin && window.allelin.sync) window.allelin.sync.disconnect(); 0");
        }
        _syncSession.End();
        _syncLink = null;
        _syncStatus = null;
        _syncFolder = null;
        _syncFolderWait = null;
        ClearPresence();
    }
    /// <summary>The page behind this window has gone: nothing is
    /// left to end the session, so every asker waiting on it is woken
    /// rather than hung.
    /// </summary>
    private void OnPageLost(string why)
    {
        ResetSyncWriter();
        // Nothing is sent to the page, which is gone. Pending page calls are failed so their
        // awaiters finish.
        _pageCalls.FailAll(why);
        _syncSession.End();
        _syncLink = null;
        _syncStatus = null;
        _syncFolder = null;
        _syncFolderWait = null;
        ClearPresence();
    }
    /// <summary>Ends the sync session but is not a disconnect the
    /// window asked for: the PDF is in a linked folder it visibly
    /// still belongs to, its disk reference is left as it is.
    /// </summary>
    private void SyncDisconnectSession()
    {
        // Leaves _syncFolder and the link record alone, unlike SyncDisconnect.
        ResetSyncWriter();
        if (_pageReady)
        {
            RunScriptAsync("if (window.allelin && window.allelin.sync) window.allelin.sync.disconnect(); 0");
        }
        _syncSession.End();
        _syncLink = null;
        _syncStatus = null;
        ClearPresence();
        UpdateStatusBar();
        SyncActionStates();
    }
    /// <summary>Disconnects the document and deletes its link
    /// record.
    /// </summary>
    private void SyncDisconnect()
    {
        if (_syncLink == null)
        {
            return;
        }
        ResetSyncWriter();
        if (_pageReady)
        {
            RunScriptAsync("if (window.allelin && window.allelin.sync) window.allelin.sync.disconnect(); 0");
        }
        _syncSession.End();
        _syncLink = null;
        _syncStatus = null;
        ClearPresence();
        if (_path != null)
        {
            try
            {
                // The second argument tells the delete whether the PDF is in a linked folder.
                SyncLink.Delete(_path, _syncFolder != null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                System.Console.Error.WriteLine("[sync] " + ex.Message);
            }
        }
        UpdateStatusBar();
        SyncActionStates();
    }
    /// <summary>Forgets every server this computer has joined,
    /// with its member key.
    /// </summary>
    private static void ForgetSyncServers()
    {
        // Walks a snapshot, since ForgetSyncServer may change the list being walked.
        foreach (var server in AppSettings.SyncServerList.ToList())
        {
            SyncTokens.Remove(server);
            AppSettings.ForgetSyncServer(server);
        }
    }
    /// <summary>Joins a sync server now, or once the page is
    /// ready to take it.
    /// </summary>
    public void JoinSyncServer()
    {
        if (!Allowed(Command.SyncJoin))
        {
            return;
        }
        if (_pageReady)
        {
            JoinServerAsync();
        }
        else
        {
            // Deferred; JoinIfAsked runs it once the page is ready.
            _joinWhenReady = true;
        }
    }
    /// <summary>Runs the join the menu asked for once the page can
    /// take it, which it may already have been doing.
    /// </summary>
    private void JoinIfAsked()
    {
        if (!_joinWhenReady)
        {
            return;
        }
        // Cleared before joining, so a second call doesn't join twice.
        _joinWhenReady = false;
        JoinServerAsync();
    }
}
