using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// Multi-user markups: this document in a Sync server project. A local file is always fully
// usable; Sync adds the server's copy so everyone on it marks up one set. The page speaks
// to the server; the window asks it through page calls that answer with a callback, and
// hears drafting and Annotation Guard messages back.
//
// Also here: the window's properties toward its tab host, and the tab strip with its
// commands.

internal sealed partial class MainWindow
{
    // The page's side of a change on disk (read the file again and merge) and of closing (leave the room).
    private const string SyncFileChangedBody = "return await window.allelin.sync.fileChanged();";
    private const string SyncClosingBody = "return await window.allelin.sync.closing();";
    private SyncWriterState? _syncWriter;
    private bool _syncUndoIssue, _syncSavingBehind;
    private UiTimer _syncNoteTimer;
    // The open file on disk: its path, its last stamp, the watcher and the timers that check it.
    private string? _watchedPath;
    private DiskStamp? _diskStamp;
    private bool _fileWatchHooked, _fileChangeRunning, _fileChangeAgain;
    private FileSystemWatcher? _fileWatcher;
    private UiTimer? _fileCheckTimer, _fileSettleTimer;

    // ----- Joining a server

    // Connect this document: ask for a project and a path and upload the document when the
    // server doesn't have it yet; every later load follows the server's copy.
    private async Task ConnectDocumentAsync()
    {
        if (!Allowed(Command.SyncConnect) || !_pageReady || !_loaded || _path is not { } path) return;

        // An attached sync folder takes precedence over looking for one from the path.
        var detected = _syncFolder ?? SyncFolders.Find(path);
        if (detected is not null)
        {
            // A document inside a synced folder follows its folder.
            if (_syncLink is null)
            {
                // No link yet: forget any earlier disconnect so the folder's link can take effect.
                SyncRecords.ClearDisconnected(path);
                SyncFolderConnect(path, null);
                UpdateStatusBar();
                return;
            }
            await Dialogs.InfoAsync(Window, "This document syncs with its folder",
                SyncFolderText.FolderSyncsBody(detected, "→"));
            return;
        }

        // Only the first remembered server is tried; without a stored token, joining comes first.
        var server = AppSettings.SyncServerList.FirstOrDefault();
        var token = server is null ? null : SyncTokens.Get(server);
        if (server is null || token is null)
        {
            server = await JoinServerAsync();
            token = server is null ? null : SyncTokens.Get(server);
            // Joining may be canceled, store no token, or outlast the window.
            if (server is null || token is null || _closed) return;
        }

        var projectsResult = await PageAsync(
            "const r = await fetch(server + '/api/v1/projects', { headers: { Authorization: 'Bearer ' + token } }); if (!r.ok) throw new Error('projects failed: ' + r.status); return await r.json();",
            SyncScripts.ProjectsArgs(server, token));
        // The window is reused across documents, so after every await the connect gives up if it
        // closed or now shows another file.
        if (_closed || _path != path) return;
        if (!projectsResult.Ok)
        {
            ReportFailureMessage("sync", projectsResult.Error);
            await Dialogs.InfoAsync(Window, "Couldn't list projects", projectsResult.Error);
            return;
        }
        var projects = SyncMessages.Projects(projectsResult.Value);
        if (projects.Count == 0)
        {
            await Dialogs.InfoAsync(Window, "No projects", SyncText.NoProjects(server));
            return;
        }

        var fileName = Path.GetFileName(path);
        var answer = await AskProjectAsync(fileName, projects);
        if (answer is not { } chosen || _closed || _path != path) return;
        var (project, docPath) = chosen;

        var link = new SyncLink
        {
            Server = server, Project = project.Id, ProjectName = project.Name,
            Path = docPath.Trim().Length > 0 ? docPath.Trim() : fileName,
        };
        // Upload inside the page so the file's bytes never cross into this process; the page
        // answers whether the document was there already.
        var up = await PageAsync(
            "const docs = await window.allelin.sync.documents(server, token, project); if (!docs.some(function (d) { return String(d.path).toLowerCase() === path.toLowerCase(); })) { await window.allelin.sync.upload(server, token, project, path); return 'uploaded'; } return 'exists';",
            SyncScripts.EnsureDocumentArgs(server, token, link.Project, link.Path));
        if (_closed || _path != path) return;
        if (!up.Ok)
        {
            ReportFailureMessage("sync", up.Error);
            await Dialogs.InfoAsync(Window, "Couldn't connect", up.Error);
            return;
        }
        if (Program.Debug) Console.Error.WriteLine("[sync] connected (" + (up.Value.ValueKind == JsonValueKind.String ? up.Value.GetString() : "") + ")");
        _syncLink = link;
        // A link that can't be saved is still used for this session; only the failure is logged.
        try { link.Save(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Console.Error.WriteLine("[sync] " + e.Message); }
        SyncConnect(link, token);
        Telemetry.Capture("document_sync_connected", new Dictionary<string, object>
        {
            ["document_uploaded"] = up.Value.ValueKind is JsonValueKind.String && up.Value.GetString() == "uploaded",
        });
    }

    // One panel asks “Join a Sync Server” for the server's address and the invite code from
    // the server's admin (and the name and email typed once): the API redeems the code for
    // the server's token. Returns the joined server, or null when this came to nothing.
    private async Task<string?> JoinServerAsync()
    {
        if (!Allowed(Command.SyncJoin) || !_pageReady) return null;
        var serverText = _syncFolder is null
            ? AppSettings.SyncServerList.FirstOrDefault() ?? ""
            : SyncServers.Normalize(_syncFolder.Marker.Server);
        var answer = await AskJoinAsync(serverText, AppSettings.Author);
        if (answer is null || _closed) return null;
        var server = SyncServers.Normalize(answer.Server);
        // An empty server or code rings the bell and joins nothing.
        if (server.Length == 0 || answer.Code.Trim().Length == 0) { Window.ErrorBell(); return null; }

        // Sent with the code, so a member who already holds a token can join without a new one.
        var existing = SyncTokens.Get(server); // already a member with a token on this computer
        var redeemed = await PageAsync(
            "return await window.allelin.sync.redeem(server, code, name, email, existing);",
            SyncScripts.RedeemArgs(server, answer.Code.Trim(), answer.Name.Trim(), answer.Email.Trim(), existing));
        if (_closed) return null;
        if (!redeemed.Ok)
        {
            ReportFailureMessage("sync", redeemed.Error);
            await Dialogs.InfoAsync(Window, "Couldn't join", redeemed.Error);
            return null;
        }
        var (token, joinedName) = SyncMessages.Redeemed(redeemed.Value);
        if (token is not null)
        {
            try { SyncTokens.Set(server, token); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ReportFailure("sync", e);
                await Dialogs.InfoAsync(Window, "Couldn't join", "The server's member key couldn't be stored on this computer: " + e.Message);
                return null;
            }
        }
        else if (existing is null)
        {
            ReportFailure("sync", "server");
            await Dialogs.InfoAsync(Window, "Couldn't join", "The server returned no token.");
            return null;
        }
        // No token with an existing one: the code named an existing member, already joined.
        AppSettings.RememberSyncServer(server);
        Telemetry.Capture("sync_server_joined", new Dictionary<string, object> { ["used_invite_code"] = true });
        SyncActionStates();
        SyncFoldersJoined(server);
        await Dialogs.InfoAsync(Window, SyncText.JoinedTitle(joinedName), SyncText.JoinedBody(joinedName, server));
        return server;
    }

    // Server field, invite-code field, name and email.
    private async Task<JoinAnswer?> AskJoinAsync(string serverText, string nameText)
    {
        // A small sheet: the server's address and the invite code the server's admin sends,
        // with the name and email typed once.
        var form = new FormGrid(FormStyle.Sheet);
        var server = LabeledEntry(form, "Server", serverText, "https://sync.yourfirm.example:8787");
        var code = LabeledEntry(form, "Invite code", "", "J6GV-0WDS-ZJ3B");
        var name = LabeledEntry(form, "Your name", nameText);
        var email = LabeledEntry(form, "Email", placeholder: "you@yourfirm.example");
        var shown = FormSheet.AskAsync(Window, "Join a Sync Server",
            "Enter your office's sync server and the invite code you were given.\nSelf-hosted: the address your IT set up.\nHosted by Example Hosting: https://yourfirm.sync-hosting.example",
            form.Grid, "Join", "Cancel");
        // With the server already known, the invite code is the thing to type.
        (serverText.Length == 0 ? server : code).GrabFocus();
        return await shown
            ? new JoinAnswer(server.GetText(), code.GetText(), name.GetText(), email.GetText())
            : null;
    }

    // A caption and its entry, one row of a sheet's form.
    private static Gtk.Entry LabeledEntry(FormGrid form, string label, string text = "", string placeholder = "")
    {
        var entry = Gtk.Entry.New();
        entry.SetText(text);
        entry.SetPlaceholderText(placeholder);
        entry.SetActivatesDefault(true);
        form.Row(label + ":", entry, FormWidth.Wide, entry);
        return entry;
    }

    // A small sheet: picks the server project and the document's path inside it.
    // Confirmed: (project, path); canceled: null.
    private async Task<(SyncProject Project, string Path)?> AskProjectAsync(
        string fileName, IReadOnlyList<SyncProject> projects)
    {
        var form = new FormGrid(FormStyle.Sheet);
        var picker = Gtk.DropDown.NewFromStrings(
            projects.Select(p => p.Title).ToArray());
        var path = Gtk.Entry.New();
        path.SetText(fileName);
        path.SetActivatesDefault(true);
        form.Row("Project:", picker, labelFor: picker);
        form.Row("Path:", path, labelFor: path);
        if (!await FormSheet.AskAsync(Window, SyncText.ConnectTitle(fileName),
                "Markups on this document will sync with everyone in the project. " +
                "The path is where the sheet lives inside the project.",
                form.Grid, "Connect", "Cancel"))
            return null;
        // GetSelected gives an unsigned position, and "nothing selected" is its largest value;
        // widened to long it stays large (4294967295) and fails the bounds check, where a cast to
        // int would give -1.
        var selected = (long)picker.GetSelected();
        return selected >= projects.Count ? null : (projects[(int)selected], path.GetText());
    }

    // ----- The page round trip

    // Run page JS that answers with a value through the page's message handler; a failed
    // or unanswered call answers a failure.
    private async Task<PageCallResult> PageAsync(
        string body, JsonObject args, TimeSpan? timeout = null)
    {
        if (!_pageReady || _closed) return PageCallResult.Failed("The drawing view isn't ready yet.");
        // The page reports back with this id; a JS error or the timeout fails the same id, so the
        // awaited answer always completes.
        var (id, answer) = _pageCalls.Begin();
        try { await _web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, "window.webkit.messageHandlers.allelin.postMessage")); }
        catch (GLib.GException e) { _pageCalls.Fail(id, e.Message); }
        // An answer arriving within the timeout wins; otherwise the call is failed here.
        if (await Task.WhenAny(answer, Task.Delay(timeout ?? PageCallTimeout)) != answer)
            _pageCalls.Fail(id, "The drawing view didn't answer.");
        return await answer;
    }

    // ----- Annotation Guard: writers, notes on what was written, undo, conflicted copies

    private void BuildSyncWriterActions()
    {
        Action("sync-undo-issue", Gated(Command.SyncUpdate, () => { _ = UndoNewIssueAsync(); }));
        Action("sync-remove-conflicted",
            Gated(Command.SyncConnect, () => { _ = RemoveConflictedCopiesAsync(); }));
    }

    private void UpdateSyncWriterActions(Action<string, bool> enable)
    {
        // Undo is offered only while the page says this computer's new issue can be undone.
        enable("sync-undo-issue", _syncUndoIssue && _syncLink is not null && _pageReady && _loaded);
        enable("sync-remove-conflicted", _conflictedCopies.Count > 0);
    }

    private bool SyncProtocol3 =>
        (_syncStatus?.Protocol ?? _syncLink?.Protocol ?? 0) >= 3;

    private void OnSyncWriterMessage(string type, JsonElement m)
    {
        switch (type)
        {
            case "syncWriter":
                var written = SyncWriterState.Parse(m);
                // Null when nobody is writing, so the status bar shows no writer.
                _syncWriter = written.Anyone ? written : null;
                // Started without awaiting; the save's own guards keep it from running twice.
                if (written.You && written.Behind) _ = SaveBecauseBehindAsync();
                UpdateStatusBar();
                break;
            case "syncWritten":
                var (label, you) = SyncWriterMessages.Written(m);
                if (!you && label is not null) ShowSyncNote(SyncWriterText.Written(label));
                break;
            case "syncSaved":
                ShowSyncNote(SyncWriterText.Saved(SyncWriterMessages.SavedWriter(m)));
                break;
            case "syncIssue":
                var issue = SyncWriterMessages.Issue(m);
                _syncUndoIssue = issue.Undo;
                if (SyncWriterText.Issue(issue, "→") is { } issueNote) ShowSyncNote(issueNote);
                SyncActionStates();
                break;
            case "syncIssueUndone":
                _syncUndoIssue = false;
                ShowSyncNote("New issue undone on this computer");
                SyncActionStates();
                break;
            case "syncFileRebased":
                var (imported, saveMissing) = SyncWriterMessages.Rebased(m);
                // Once the save is missing, the new issue can no longer be undone.
                if (saveMissing) { _syncUndoIssue = false; SyncActionStates(); }
                if (SyncWriterText.Imported(imported) is { } note) ShowSyncNote(note);
                else if (saveMissing) UpdateStatusBar();
                break;
        }
    }

    // Save when the page reports that this computer is the writer and behind, and say what
    // has happened for a while after it.

    private async Task SaveBecauseBehindAsync()
    {
        // Skipped while a save is already running or awaited, before load, for pictures, or when
        // saving isn't allowed.
        if (_syncSavingBehind || _saveWaiter is not null || !_loaded || _picturePath is not null || !Allowed(Command.Save)) return;
        _syncSavingBehind = true;
        // The flag is cleared even when the save throws.
        try { await SaveAsync(); }
        finally { _syncSavingBehind = false; }
    }

    private void ShowSyncNote(string text)
    {
        _syncNote = text;
        // One timer per window, and one Closed hook to stop it.
        if (_syncNoteTimer is null)
        {
            _syncNoteTimer = new UiTimer(SyncWriterText.NoteTime, () => { _syncNote = ""; if (!_closed) UpdateStatusBar(); });
            Closed += () => _syncNoteTimer.Stop();
        }
        _syncNoteTimer.Start();
        UpdateStatusBar();
    }

    /// <summary>
    /// An em space plus a thin space separate the parts of the band.
    /// </summary>
    private string SyncWriterBand() =>
        SyncWriterText.StatusSuffix(_syncWriter) +
        (_syncNote.Length > 0 ? "\u2003\u2009" + _syncNote : "") +
        (_conflictedCopies.Count > 0
            ? "\u2003\u2009" + SyncWriterText.ConflictedBand("→")
            : "");

    // The window is reused across documents.
    private void ResetSyncWriter()
    {
        _syncWriter = null;
        _syncNote = "";
        _syncNoteTimer?.Stop();
        // A new document starts with no conflicted copies listed.
        _syncUndoIssue = false; _conflictedCopies = [];
        StopFileWatch();
    }

    // “undoIssue” removes this computer's new issue; when the page answers that it could not
    // be undone, the command is no longer offered.
    private async Task UndoNewIssueAsync()
    {
        if (!Allowed(Command.SyncUpdate) || !_loaded || _syncLink is null || !_syncUndoIssue) return;
        var result = await PageAsync("return await window.allelin.sync.undoIssue();", new JsonObject());
        if (_closed) return;
        if (!result.Ok) { ReportFailureMessage("sync", result.Error); await Dialogs.InfoAsync(Window, "Undo New Issue", result.Error); }
        else if (result.Value.ValueKind is JsonValueKind.Object && !PageMessage.Bool(result.Value, "undone"))
        {
            _syncUndoIssue = false;
            SyncActionStates();
        }
    }

    // Conflicted copies a file sync service left beside the document are never synchronized.
    // Offer to put them in the Trash; nothing is removed without the user choosing.
    private async Task RemoveConflictedCopiesAsync()
    {
        if (!Allowed(Command.SyncConnect)) return;
        RefreshConflictedCopies();
        // The refresh replaces the list rather than changing it, so this captured list stays fixed
        // during the loop.
        var copies = _conflictedCopies;
        if (copies.Count == 0) return;
        var names = copies.Select(Path.GetFileName).OfType<string>().ToList();
        if (!await Dialogs.ConfirmAsync(Window, SyncWriterText.RemoveConflictedTitle(copies.Count),
                SyncWriterText.RemoveConflictedBody(names, "the Trash"), "Remove", true) || _closed) return;
        foreach (var path in copies)
        {
            try
            {
                bool trashed;
                try { trashed = Gio.FileHelper.NewForPath(path).Trash(null); } catch (GLib.GException) { trashed = false; }
                // When the Trash can't take the file, it is deleted outright.
                if (!trashed) File.Delete(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                ReportFailure("sync", e); await Dialogs.InfoAsync(Window, "Couldn't remove the conflicted copy", Path.GetFileName(path) + ": " + e.Message);
                // The first failure stops the loop; later copies stay, and the refresh below shows
                // what is left.
                break;
            }
        }
        RefreshConflictedCopies();
    }

    private void RefreshConflictedCopies()
    {
        var found = _watchedPath is null
            ? (IReadOnlyList<string>)[]
            : ConflictedCopies.Find(_watchedPath, Environment.MachineName);
        // An identical list, compared ordinally, skips the status bar and action updates.
        if (found.SequenceEqual(_conflictedCopies, StringComparer.Ordinal)) return;
        _conflictedCopies = found;
        UpdateStatusBar();
        SyncActionStates();
    }

    // ----- Watching the file on disk

    // Watches the document while it is open in a Sync server project. Called after every
    // load; cheap to call again when nothing moved.
    private void UpdateFileWatch()
    {
        // Only a linked, loaded, non-picture document with a ready page is watched.
        var target = _syncLink is not null && _pageReady && _loaded && _picturePath is null && !_closed ? _path : null;
        // Same document as before: keep the watcher and the stamp already accepted.
        if (target is not null && _watchedPath is not null && AppSettings.SamePath(target, _watchedPath)) return;
        if (target is null && _watchedPath is null) return;

        StopFileWatch();
        if (target is null) return;

        _watchedPath = target;
        // Stamped before watching starts, so the file as loaded counts as accepted.
        _diskStamp = DiskStamp.Of(target);
        // The hooks are added once per window; only the watcher is replaced per document.
        if (!_fileWatchHooked)
        {
            // Registered for the window's life, with the document URL checked at
            // each event so an earlier document's write can't stamp this one.
            _fileWatchHooked = true;
            var window = Window;
            // Becoming the active window also prompts a check, for changes made while the app was
            // in the background.
            window.OnNotify += (_, args) => { if (args.Pspec.GetName() == "is-active") FileEventSeen(); };
            DocumentScheme.DocumentWritten += OnDocumentWritten;
            Closed += () =>
            {
                StopFileWatch();
            };
        }

        try
        {
            // Watch the whole folder and filter by name: the file's own writes are
            // replacements, and a watch on the old inode would go silent after the
            // first one.
            var directory = Path.GetDirectoryName(target);
            // A bare file name gives no directory; then only the periodic check below watches the
            // file.
            if (!string.IsNullOrEmpty(directory))
            {
                var watcher = new FileSystemWatcher(directory, Path.GetFileName(target))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                                   NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    IncludeSubdirectories = false,
                };
                FileSystemEventHandler reactOnEvent = (_, _) => FileEventSeen();
                watcher.Changed += reactOnEvent;
                watcher.Created += reactOnEvent;
                watcher.Deleted += reactOnEvent;
                // Renamed uses a different delegate type, so it can't share the handler above.
                watcher.Renamed += (_, _) => FileEventSeen();
                watcher.Error += (_, e) =>
                    Console.Error.WriteLine("[sync] watcher: " + e.GetException().Message);
                watcher.EnableRaisingEvents = true;
                _fileWatcher = watcher;
            }
        }
        catch (Exception e) when (e is IOException or ArgumentException or
            UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Console.Error.WriteLine("[sync] can't watch " + target + ": " + e.Message);
        }
        // The periodic check backs up the watcher, which may miss events or fail to start.
        _fileCheckTimer ??= new UiTimer(FileCheckInterval, () => { if (!_closed) CheckFileOnDisk(); }, true);
        _fileCheckTimer.Start();
        RefreshConflictedCopies();
    }

    private void StopFileWatch()
    {
        if (_fileWatcher is { } watcher)
        {
            _fileWatcher = null;
            // Errors while tearing down an old watcher don't matter any more.
            try { watcher.EnableRaisingEvents = false; watcher.Dispose(); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }
        _fileCheckTimer?.Stop();
        _fileSettleTimer?.Stop();
        _watchedPath = null;
        _diskStamp = null;
    }

    // Events and focus changes only say something *may* have changed: let a burst of them
    // settle before checking the disk.
    private void FileEventSeen() =>
        GLib.Functions.IdleAdd(0, () =>
        {
            if (_closed || _watchedPath is null) return false;
            _fileSettleTimer ??= new UiTimer(TimeSpan.FromMilliseconds(700), () => { if (!_closed) CheckFileOnDisk(); });
            _fileSettleTimer.Start();
            return false;
        });

    // The app's own writes update its stamp right away, so their echoes skip the reload.
    private void OnDocumentWritten(string url, string target)
    {
        if (url != _docUrl || _watchedPath is null || !AppSettings.SamePath(target, _watchedPath)) return;
        _diskStamp = DiskStamp.Of(_watchedPath);
    }

    // Compare against the remembered stamp; ask the page only when it is not the one we
    // accepted.
    private void CheckFileOnDisk()
    {
        if (_watchedPath is not { } path || _closed) return;
        RefreshConflictedCopies();
        var stamp = DiskStamp.Of(path);
        // An unchanged stamp, including our own writes already restamped, asks the page nothing.
        if (!DiskStamp.Changed(_diskStamp, stamp)) return;
        _diskStamp = stamp;
        // A null stamp is remembered but not sent to the page.
        if (stamp is not null) _ = FileChangedAsync();
    }

    // The page reads the file and applies it when it is not what it already has. Asks that
    // arrive while one runs make it run one more round.

    private async Task FileChangedAsync()
    {
        // Asks that arrive during a run only set a flag, so any number of them collapse into one
        // extra round.
        if (_fileChangeRunning) { _fileChangeAgain = true; return; }
        _fileChangeRunning = true;
        try
        {
            do
            {
                _fileChangeAgain = false;
                var path = _watchedPath;
                // Reading and applying a whole document can take long, hence five minutes instead
                // of the default timeout.
                var result = await PageAsync(SyncFileChangedBody, new JsonObject(),
                    TimeSpan.FromMinutes(5));
                // A document switch during the round abandons it; the finally still clears the
                // running flag.
                if (_closed || _watchedPath != path) return;
                if (Program.Debug) Console.Error.WriteLine("[sync] fileChanged: " +
                    (result.Ok ? result.Value.GetRawText() : result.Error));
                else if (!result.Ok) Console.Error.WriteLine("[sync] fileChanged: " + result.Error);
                // The stamp taken after the page's round becomes the accepted one, so that round's
                // own result doesn't start another.
                if (path is not null) _diskStamp = DiskStamp.Of(path);
            }
            while (_fileChangeAgain && !_closed);
        }
        finally { _fileChangeRunning = false; }
    }

    // ----- Leaving the window

    private async Task<bool> SyncClosingAsync()
    {
        // True lets the window close without a prompt.
        if (_syncLink is null || !_pageReady || _closeDiscarded) return true;
        var result = await PageAsync(SyncClosingBody, new JsonObject(), TimeSpan.FromSeconds(15));
        // A page that fails to answer doesn't block closing.
        if (!result.Ok) { Console.Error.WriteLine("[sync] closing: " + result.Error); return true; }
        // A prompt only for what this computer has changed since the last save.
        return !_dirty;
    }

    // ----- The window and its tab host

    public Adw.ApplicationWindow Window => _host.Window;
    internal TabHost Host => _host;

    // The widget the tab host embeds.
    internal Gtk.Widget Root => _rootOverlay;

    private bool IsCurrentTab => ReferenceEquals(_host.Current, this);

    // Mapped = every ancestor visible.
    private bool Mapped => _rootOverlay.GetMapped();

    internal void MoveTo(TabHost host) => _host = host;

    internal void BecameCurrent()
    {
        UpdateTitle();
        SyncActionStates();
        // Keyboard focus goes to the document view only when a document is open.
        if (_path is not null && !_closed) _web.GrabFocus();
    }

    internal void WindowDestroyed() => Cleanup();
    internal void FocusWidgetChanged() { QueueFocusRings(); NoteSheetsFocus(); }

    // ----- Tabs

    private void BuildTabActions()
    {
        Action("prev-tab", () => StepTab(-1), ["<Control>Page_Up"]);
        Action("next-tab", () => StepTab(1), ["<Control>Page_Down"]);
        Action("move-tab", () => _host.Detach(this));
        for (var n = 1; n <= 9; n++)
        {
            // A C# for-loop variable is shared by every closure made in the loop, so each action
            // needs its own copy; without it every Alt+digit action would see 10.
            int number = n;
            Action("tab-" + n, () => { if (_host.ForNumber(number) is { } tab) ChooseTab(tab); }, ["<Alt>" + n, "<Alt>KP_" + n]);
        }
    }

    // The tab section of Window.
    private static Gio.Menu TabMenuSection() => Section(
        ("Show Previous Tab", "prev-tab", "<Control>Page_Up"),
        ("Show Next Tab", "next-tab", "<Control>Page_Down"),
        ("Move Tab to New Window", "move-tab", null));

    private void SyncTabActions(Action<string, bool> enable)
    {
        var multiple = _host.Count > 1;
        // With one tab there is nothing to step to or move away.
        foreach (var name in new[] { "prev-tab", "next-tab", "move-tab" }) enable(name, multiple);
    }

    private Gtk.Widget BuildTabStrip()
    {
        _tabStrip.AddCssClass("rs-tabstrip");
        _tabStrip.SetVisible(false);
        A11y.Role(_tabRow, Gtk.AccessibleRole.TabList);
        A11y.Label(_tabRow, "Tabs");
        var scroller = Gtk.ScrolledWindow.New();
        // External: the row scrolls, but no scrollbar is shown.
        scroller.SetPolicy(Gtk.PolicyType.External, Gtk.PolicyType.Never);
        scroller.SetHexpand(true);
        // A long tab row must not widen the window.
        scroller.SetPropagateNaturalWidth(false);
        scroller.SetChild(_tabRow);
        _tabStrip.Append(scroller);
        return _tabStrip;
    }

    internal void RefreshTabStrip()
    {
        if (_closed) return;
        var count = _host.Count;
        var visible = TabStripLayout.Shown(count);
        _tabStrip.SetVisible(visible);
        // Tab actions follow the tab count even while the strip is hidden.
        SyncTabActions((name, on) => { if (_actions.TryGetValue(name, out var a)) a.SetEnabled(on); });
        if (!visible) return;
        while (_tabRow.GetFirstChild() is { } child) _tabRow.Remove(child);

        Window.GetDefaultSize(out var defaultWidth, out _);
        // Before the window is realized its width is 0 and the default is used; both are floored
        // at 192, so a default of -1 gives 192.
        var width = Math.Max(192, Window.GetWidth() > 0 ? Window.GetWidth() : defaultWidth);
        var tabs = TabStripLayout.Tabs(count, width);

        for (var i = 0; i < count; i++)
            _tabRow.Append(TabWidget(_host.Tabs[i], i, count, tabs[i].Item2));

        var add = Gtk.Button.NewFromIconName("list-add-symbolic");
        add.AddCssClass("flat");
        add.AddCssClass("rs-tab-plus");
        // Name the new-tab sources on the button itself.
        add.SetFocusOnClick(false);
        add.SetTooltipText("New tab: recent documents, Open… and Open Folder as Set… (Ctrl+T)");
        A11y.Label(add, "New tab: recent documents, Open… and Open Folder as Set… (Ctrl+T)");
        add.OnClicked += (_, _) => WelcomeWindow.ShowForNewTab(_host);
        _tabRow.Append(add);
    }
}
