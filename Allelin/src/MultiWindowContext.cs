/*
 * Runs the program's windows as one application context, so the message loop outlives any single
 * window. Opening goes through NewWindow, which reuses a window already showing the same path, may
 * tab the new form into the front window's group, and tracks it so that the last close falls to
 * LastWindowClosed. That method parks Pro editions in a tray icon and otherwise ends the thread.
 * The flags _quitting, _exiting and _holdOpen are shared by the quit, system-close and update
 * paths, and decide whether a close records the session, exits or stays put. A ten-minute timer
 * and each window's Shown event re-run the trial and license checks.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace Allelin;

sealed class MultiWindowContext : ApplicationContext
{
    readonly List<MainForm> _windows = new();
    /// <summary>
    /// 600,000 ms, so the trial and license are rechecked every ten minutes while the loop runs.
    /// </summary>
    readonly System.Windows.Forms.Timer _trialTimer = new() { Interval = 600_000 };
    /// <summary>
    /// Read when the context is built, so Main installs a WindowsFormsSynchronizationContext first;
    /// every later Post lands on the UI thread.
    /// </summary>
    readonly SynchronizationContext _ui = SynchronizationContext.Current
                                          ?? new WindowsFormsSynchronizationContext();
    readonly Updater _updater;
    NotifyIcon? _tray;
    WelcomeForm? _welcome;
    bool _quitting, _exiting, _holdOpen, _choosingFiles, _licensed = Edition.IsLicensed;

    public MultiWindowContext()
    {
        _updater = new Updater(this);
        _trialTimer.Tick += (_, _) => CheckTrial();
        _trialTimer.Start();
    }

    public bool Start()
    {
        // Returns false only for a non-Pro edition with nothing open, and Main then returns
        // without starting the loop; a Pro edition with nothing open waits in the tray.
        if (_windows.Count > 0 || WelcomeOpen) return true;
        if (!Edition.IsPro) return false;
        ShowTray();
        // Posted so the first check runs once the message loop is pumping.
        _ui.Post(_ => CheckTrial(), null);
        return true;
    }

    public void OpenWindow(string? path = null)
    {
        // Only a real path can join a tab group; a null path always gets a window of its own.
        MainForm? host = path != null && AppSettings.OpenInTabs
            ? FrontDocumentWindow() : null;
        NewWindow(path, host);
    }

    public void OpenTab(string? path, MainForm host) => NewWindow(path, host);

    MainForm NewWindow(string? path, MainForm? host = null)
    {
        if (path != null)
        {
            // A second request for an already open document focuses that window instead of opening
            // a duplicate, and leaves the recent list untouched.
            var existing = _windows.Find(w => w.DocumentPath is { } d
                                               && AppSettings.SamePath(d, path));
            if (existing != null) { BringForward(existing); return existing; }
        }

        if (path != null) AppSettings.AddRecent(path);
        var form = new MainForm(this, path);
        // The host must still be live and tracked, or the new form stands alone.
        if (host != null && !host.IsDisposed && _windows.Contains(host)) host.Group.Adopt(form);
        Track(form);
        return form;
    }

    /// <summary>The window that a standalone or tabbed document should follow.</summary>
    MainForm? FrontDocumentWindow()
    {
        Form? active = Form.ActiveForm;
        // An active tracked window yields its group's current tab; failing that, the most recently
        // tracked visible window is used, or null when none is visible.
        return active is MainForm form
                   && !active.IsDisposed && _windows.Contains(form)
                       ? form.Group.Current ?? form
                       : _windows.LastOrDefault(w => w.Visible && !w.IsDisposed);
    }

    public bool ClosingAll => _quitting || _holdOpen;
    bool WelcomeOpen => _welcome is { IsDisposed: false };

    /// <summary>Brings the welcome window forward, creating it if need be.</summary>
    public void ShowWelcome()
    {
        if (!WelcomeOpen)
        {
            _welcome = new WelcomeForm(this);
            _welcome.FormClosed += (_, _) =>
            {
                _welcome = null;
                // Closing the welcome window counts as a last close when no document window is
                // left, unless an update is holding the process open.
                if (_windows.Count == 0 && !_holdOpen) LastWindowClosed();
            };
        }
        HideTray();
        _welcome!.ShowCentered();
    }

    /// <summary>Dismisses the welcome window once a real window is open. Posted,
    /// so it runs after the work in hand.</summary>
    public void DismissWelcome()
    {
        _ui.Post(_ =>
        {
            // Rechecked when the post runs, so the welcome window stays if the window that called
            // this has already gone.
            if (WelcomeOpen && _windows.Count > 0) _welcome!.Close();
        }, null);
    }

    /// <summary>An existing, empty working window, ready to be filled with a
    /// drawing or a set once one is chosen.</summary>
    MainForm? EmptyWindow() => _windows.Find(w => w.IsEmpty && !w.IsDisposed);

    /// <summary>Opens a mixed selection of drawings and drawing sets, drawings
    /// first. Fills the empty window, if there is one, and makes a window for
    /// whatever is left.</summary>
    public void OpenFromWelcome(IEnumerable<string> paths, IWin32Window? owner)
    {
        // The paths are split by whether they name existing directories, which are treated as sets
        // and opened after the drawings.
        var (drawings, setFolders) = WelcomeText.Sort(paths, Directory.Exists);
        foreach (string path in drawings)
        {
            // Drawings already open are only brought forward, and never fill the empty window.
            if (WindowFor(path) is { } open) { BringForward(open); continue; }
            if (EmptyWindow() is { } empty) empty.OpenFromWelcome(path);
            else OpenWindow(path);
        }
        // Not awaited, so each set loads on its own and errors stay in its task.
        foreach (string folder in setFolders) _ = OpenSetFromWelcomeAsync(folder, owner);
    }

    /// <summary>Opens a drawing set the user picked in the welcome window, in
    /// its own working window (or in the empty one waiting). A folder with no
    /// PDFs at all says so.</summary>
    async Task OpenSetFromWelcomeAsync(string folder, IWin32Window? owner)
    {
        if (!WelcomeText.ContainsPdf(folder))
        {
            var page = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = WelcomeText.NoPdfsTitle(folder),
                Text = $"A set is a folder of PDF drawings, with one level of subfolders.",
                Icon = TaskDialogIcon.Information,
            };
            page.Buttons.Add(TaskDialogButton.OK);
            TaskDialog.ShowDialog(owner!, page, TaskDialogStartupLocation.CenterOwner);
            return;
        }
        // The first set fills the empty window, and each set after it gets a new one.
        var window = EmptyWindow() ?? NewWindow(null);
        await window.OpenSetAsync(folder);
    }

    /// <summary>Opens the Sync session dialog from the welcome window.</summary>
    public void JoinSyncFromWelcome(IWin32Window? owner)
    {
        if (!Edition.IsPro) { UpgradePrompt.Show(owner); return; }
        // Prefers the active document window, then the newest tracked one, and creates one only
        // when none exists.
        var window = Form.ActiveForm as MainForm ?? (_windows.Count > 0 ? _windows[^1] : NewWindow(null));
        window.JoinServerFromWelcome();
        DismissWelcome();
    }

    /// <summary>Files a bug from the welcome window's link.</summary>
    public void ReportBugFromWelcome()
    {
        var window = Form.ActiveForm as MainForm ?? (_windows.Count > 0 ? _windows[^1] : NewWindow(null));
        window.ReportBugFromWelcome();
    }

    public IReadOnlyList<MainForm> Windows => _windows;

    /// <summary>The open window displaying <paramref name="path"/>, if any.</summary>
    public MainForm? WindowFor(string path) => _windows.Find(w =>
        w.DocumentPath is { } d && AppSettings.SamePath(d, path));

    public static void BringForward(Form form)
    {
        // A tab in a group is made its group's current tab before the form is restored and
        // activated.
        if (form is MainForm main && main.Group is { } group && !ReferenceEquals(group.Current, main))
            group.Select(main);
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    public void OpenForwarded(IReadOnlyList<string> files)
    {
        _ui.Post(_ =>
        {
            // Paths that no longer exist are dropped; if none remain, the launch only brings the
            // welcome window or the last visible window forward, or asks afresh.
            var opened = files.Where(File.Exists).ToList();
            if (opened.Count > 0)
            {
                foreach (var file in opened) OpenWindow(file);
                return;
            }
            if (WelcomeOpen) { BringForward(_welcome!); return; }
            if (_windows.Count > 0)
            {
                var active = _windows.LastOrDefault(w => w.Visible) ?? _windows[^1];
                BringForward(active);
            }
            else ChooseOrWelcome();
        }, null);
    }

    /// <summary>Asks for drawings in a file dialog; asks nothing while one is
    /// already showing.</summary>
    public IReadOnlyList<string> AskForFiles()
    {
        // Re-entry gives an empty list rather than a second dialog; finally clears the guard even
        // if the dialog throws.
        if (_choosingFiles) return Array.Empty<string>();
        _choosingFiles = true;
        try
        {
            using var dialog = Program.MakeOpenDialog();
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : Array.Empty<string>();
        }
        finally { _choosingFiles = false; }
    }

    void ChooseAndOpen()
    {
        foreach (var file in AskForFiles()) OpenWindow(file);
    }

    void ChooseOrWelcome()
    {
        if (AppSettings.ShowWelcomeAtLaunch) ShowWelcome();
        else ChooseAndOpen();
    }

    void Track(MainForm form)
    {
        _windows.Add(form);
        // Any tracked window hides the tray icon; it comes back only from LastWindowClosed or
        // Start.
        HideTray();
        form.FormClosed += (_, _) =>
        {
            _windows.Remove(form);
            // Skipped while _holdOpen is set, so closing everything for an update neither exits
            // nor shows the tray.
            if (_windows.Count == 0 && !_holdOpen) LastWindowClosed();
        };
        // Each first showing rechecks the trial, so a window that opens after the trial has ended
        // brings up the notice.
        form.Shown += (_, _) => CheckTrial();
        form.Show();
    }

    void LastWindowClosed()
    {
        // _exiting is set by a quit or a non-user close, and then even Pro ends the loop.
        if (Edition.IsPro && !_exiting) ShowTray();
        else ExitThread();
    }

    void ShowTray()
    {
        _tray ??= MakeTray();
        _tray.Visible = true;
    }

    void HideTray()
    {
        if (_tray != null) _tray.Visible = false;
    }

    NotifyIcon MakeTray()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("&New Window", null, (_, _) => OpenWindow(null)));
        menu.Items.Add(new ToolStripMenuItem("&Open…", null, (_, _) => ChooseAndOpen()));
        menu.Items.Add(new ToolStripMenuItem("&Welcome", null, (_, _) => ShowWelcome()));
        var recent = new ToolStripMenuItem("Open &Recent");
        recent.DropDown.ShowItemToolTips = true;
        recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
        recent.DropDownOpening += (_, _) =>
        {
            // Every item is disposed and rebuilt each time the menu opens, placeholder included,
            // so the list always shows the current recent files.
            foreach (var item in recent.DropDownItems.Cast<ToolStripItem>().ToList()) item.Dispose();
            foreach (string path in AppSettings.RecentFiles)
            {
                // A single ampersand would mark a mnemonic, so it is doubled to show literally.
                var item = new ToolStripMenuItem(Path.GetFileName(path).Replace("&", "&&"))
                { ToolTipText = path };
                item.Click += (_, _) =>
                {
                    // A recent file that has since disappeared is removed from the list on click.
                    if (File.Exists(path)) OpenWindow(path);
                    else AppSettings.RemoveRecent(path);
                };
                recent.DropDownItems.Add(item);
            }
            if (AppSettings.RecentFiles.Count == 0)
                recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
        };
        menu.Items.Add(recent);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("&Quit", null, (_, _) => QuitAll()));

        var icon = new NotifyIcon { Text = Program.AppName, ContextMenuStrip = menu };
        try
        {
            icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(
                Environment.ProcessPath ?? Application.ExecutablePath);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            // Falls back to the stock application icon if the executable's icon cannot be read.
            icon.Icon = System.Drawing.SystemIcons.Application;
        }
        icon.DoubleClick += (_, _) => ChooseOrWelcome();
        return icon;
    }

    void CheckTrial()
    {
        RecheckLicense();
        // changed is true if the trial state moved or the license flipped since the last check;
        // only then are listeners notified.
        bool changed = Edition.RefreshTrial();
        bool licensed = Edition.IsLicensed;
        if (licensed != _licensed)
        {
            _licensed = licensed;
            changed = true;
        }
        if (Edition.TrialEnded && !AppSettings.TrialEndNoticeShown && _windows.Count > 0)
        {
            // The flag is stored in settings, so the trial-ended notice shows at most once, and
            // only when a window can own it.
            AppSettings.TrialEndNoticeShown = true;
            Form owner = Form.ActiveForm ?? _windows[^1];
            UpgradePrompt.ShowTrialEnded(owner);
        }
        if (changed) Edition.NotifyChanged();
        // A non-Pro edition with nothing open and no update pending ends the loop here.
        if (!Edition.IsPro && _windows.Count == 0 && !WelcomeOpen && !_holdOpen) ExitThread();
    }

    async void RecheckLicense()
    {
        // Not awaited by CheckTrial; only an Invalid result acts, on the UI thread once the check
        // completes.
        if (await Edition.RecheckAsync(false) is not LicenseResult.Invalid invalid) return;
        _licensed = Edition.IsLicensed;
        if (_windows.Count > 0)
        {
            Form owner = Form.ActiveForm ?? _windows[^1];
            UpgradePrompt.ShowLicenseRevoked(owner, invalid.Reason);
        }
        // No windows: let go here rather than waiting for the next trial check.
        else if (!Edition.IsPro && !WelcomeOpen && !_holdOpen) ExitThread();
    }

    public void WindowClosing(MainForm form, CloseReason reason)
    {
        // Any close that isn't the user's, such as a shutdown, marks the run as exiting, so the
        // last close ends the loop instead of showing the tray.
        if (reason is not CloseReason.UserClosing) _exiting = true;
        if (_quitting) return;
        // The user closing one of several windows leaves the session record alone.
        if (reason is CloseReason.UserClosing && _windows.Count > 1) return;
        // For a system close the first window records the session and sets _quitting, so later
        // windows leave that record alone. Example: one window left and the user closes it, so
        // _quitting stays false and the session becomes that one document.
        _quitting = reason is not CloseReason.UserClosing;
        RecordSession();
    }

    public void QuitAll()
    {
        _exiting = true;
        if (_windows.Count == 0) { ExitThread(); return; }
        // If a window refused to close, the quit is abandoned and a later last close goes to the
        // tray again.
        if (!CloseAll()) _exiting = false;
    }

    /// <summary>Closes every window; false if one refused.</summary>
    bool CloseAll()
    {
        // Recorded before closing, because each close removes its window from _windows.
        RecordSession();
        _quitting = true;
        foreach (var window in _windows.ToList())
        {
            window.Close();
            // A window still visible and undisposed after Close refused, and stops the loop with
            // later windows still open.
            if (!window.IsDisposed && window.Visible) { _quitting = false; return false; }
        }
        return true;
    }

    public IReadOnlyList<string> OpenDocuments =>
        _windows.Select(w => w.DocumentPath).OfType<string>().ToList();

    /// <summary>Closes every window so the installer can replace the files they
    /// hold. False if one refused to close.</summary>
    public bool CloseAllForUpdate()
    {
        // Set before closing so that the closes neither exit nor show the tray.
        _holdOpen = true;
        if (CloseAll()) return true;
        _holdOpen = false;
        return false;
    }

    /// <summary>Ends the update visit: a finished install runs Allelin again, so
    /// the process must go; anything else (a failure, or nothing found) reopens
    /// what the user had.</summary>
    public void FinishUpdate(bool installing, IReadOnlyList<string> documents)
    {
        _holdOpen = false;
        if (installing)
        {
            // Setting _exiting makes the LastWindowClosed call below end the loop even for Pro.
            _exiting = true; // the session record keeps those files
        }
        else
        {
            _quitting = false;
            // Only files that still exist are reopened; a file already open is focused, not
            // duplicated.
            foreach (string path in documents.Where(File.Exists)) OpenWindow(path);
        }
        // If nothing was reopened, the usual last-close rule applies: tray for Pro, otherwise
        // exit.
        if (_windows.Count == 0) LastWindowClosed();
    }

    public Task CheckForUpdatesAsync(Form? owner) => _updater.CheckAsync(owner);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _updater.Dispose();
            _trialTimer.Dispose();
            _tray?.Dispose();
        }
        base.Dispose(disposing);
    }

    void RecordSession()
    {
        // With no windows the earlier record is kept instead of being overwritten by an empty
        // list.
        if (_windows.Count > 0) AppSettings.SetSessionFiles(OpenDocuments);
    }
}
