/*
 * Builds the parts of the main window that inspect a focused form field, offer help and bug
 * reporting, recover crashes and filter markups by change time. A bug report flows from
 * ReportBugAsync through the report dialog, the optional DiagnosticsFactsAsync gathering and a
 * written bundle, then to DeliverAsync, which uploads it or falls back to a zip and an email.
 * Crash offers start after the window is first shown: LatestCrash scans the Windows event log,
 * then a crash folder, and OfferCrashReportAsync asks once per crash and may hand the crash to
 * ReportBugAsync. Report state such as the email, last send and crash answers is saved in the app
 * data folder and reloaded by each step rather than kept in memory. The history commands share
 * _changesPath, _haloSince and _changedSince, which count only while _changesPath matches the open
 * document.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Allelin;

sealed partial class MainForm : Form
{
    // ---- form field text inspector ----

    /// <summary>Lists the focused field's type, value and flags, and shows what's known about it.</summary>
    bool ShowFormFieldInspector()
    {
        // A field is inspected only when the form says its properties should show for the current
        // selection count; otherwise every form row is hidden and false tells the caller nothing
        // was shown.
        var field = _form.ShowsFieldProperties(_selection.Count) ? _form.Focused : null;
        if (field == null) {
            foreach (var row in FormRowControls)
                ShowRow(row, false);
            return false;
        }
        // Every known inspector row is hidden first, so only the form rows switched on below stay
        // visible.
        foreach (var row in _rowLabels.Keys.ToList())
            ShowRow(row, false);

        // Rows are keyed by label, so a duplicate label makes ToDictionary throw; Type, Value and
        // Sheet must be present because the indexer throws on a missing key, while Options and
        // Flags are optional.
        var values = field.Rows(i => _model!.LabelFor(i)).ToDictionary(r => r.Label, r => r.Text);
        _formTypeLabel.Text = values["Type"];
        _formValueLabel.Text = values["Value"];
        _formOptionsLabel.Text = values.GetValueOrDefault("Options", "");
        _formFlagsLabel.Text = values.GetValueOrDefault("Flags", "");
        _formSheetLabel.Text = values["Sheet"];
        ShowRow(_formTypeLabel, true);
        ShowRow(_formValueLabel, true);
        // Optional rows are shown only when the field supplied them, so an empty label never takes
        // up space.
        ShowRow(_formOptionsLabel, values.ContainsKey("Options"));
        ShowRow(_formFlagsLabel, values.ContainsKey("Flags"));
        ShowRow(_formSheetLabel, true);

        _inspectorTitle.Text = field.Name;
        // The hint text depends on whether the Pro edition is active.
        _inspectorHint.Text = field.Note(Edition.IsPro);
        _inspectorHint.Visible = true;
        UpdateInspectorSections();
        return true;
    }
}

partial class MainForm
{
    // ---- help and bug reports ----

    void AddHelpItems(ToolStripMenuItem help)
    {
        // F1 is both the shortcut and the displayed key text.
        help.DropDownItems.Add(Item("Allelin PDF &Help", Keys.F1, (_, _) => ShowHelp(), "F1"));
    }

    void AddHelpLinkItems(ToolStripMenuItem help)
    {
        help.DropDownItems.Add(Item("&Online Documentation", 0,
            (_, _) => OpenExternal("https://www.vendor.example/software/allelin/docs/"), null));
        // Passing no crash lets ReportBugAsync look for a recent unreported one itself.
        help.DropDownItems.Add(Item("&Report a Bug…", Keys.Control | Keys.Alt | Keys.B,
            (_, _) => ReportBugAsync(null), "Ctrl+Alt+B"));
        // The placeholder entry is only what shows before the first opening, because the submenu
        // is rebuilt on every opening.
        var previous = new ToolStripMenuItem("Previous Bug Reports");
        previous.DropDownItems.Add(new ToolStripMenuItem("No reports sent yet") { Enabled = false });
        previous.DropDownOpening += (_, _) => FillPreviousReports(previous);
        help.DropDownItems.Add(previous);
        // The flag makes the crash check run once, however often Shown is raised.
        Shown += (_, _) => {
            if (_crashChecked) return;
            _crashChecked = true;
            // BeginInvoke defers the check until Shown has finished, so the window is on screen
            // before any crash dialog; the task is discarded on purpose.
            BeginInvoke(new Action(() => { _ = OfferCrashReportAsync(); }));
        };
    }

    internal static void ShowHelp() => OpenExternal(HelpText.GuideTarget(AppContext.BaseDirectory, null));

    static string BugStateFolder => AppSettings.AppDataFolder;

    /// <summary>Lists the 20 most recent reports, each revealing its files.</summary>
    static void FillPreviousReports(ToolStripMenuItem menu)
    {
        // Clearing removes the placeholder too, so each opening lists the reports as they are now.
        menu.DropDownItems.Clear();
        var reports = BugReportBundle.Previous(BugReportBundle.ReportsFolder());
        if (reports.Count == 0)
            menu.DropDownItems.Add(new ToolStripMenuItem("No reports sent yet") { Enabled = false });
        // Only the first 20 reports that Previous returns are listed; each item selects its own
        // folder in Explorer.
        foreach (var (title, folder) in reports.Take(20)) {
            menu.DropDownItems.Add(new ToolStripMenuItem(title, null, (_, _) => Reveal(folder)) {
                ToolTipText = "Show this report's files in Explorer"
            });
        }
        menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(new ToolStripMenuItem("Show Reports Folder", null, (_, _) => {
            var reportsFolder = BugReportBundle.ReportsFolder();
            try {
                // The folder is created first so opening it works even before any report exists;
                // an IOException is ignored and opening is still tried.
                Directory.CreateDirectory(reportsFolder);
            } catch (IOException) {
            }
            OpenExternal(reportsFolder);
        }));
    }

    /// <summary>Opens Explorer with the file or folder selected.</summary>
    static void Reveal(string path)
    {
        try {
            // The path is quoted inside the /select argument so spaces survive; if Explorer can't
            // start, the Win32Exception is swallowed and nothing happens.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
        } catch (System.ComponentModel.Win32Exception) {
        }
    }

    static BugAppFacts AppFacts()
    {
        var version = typeof(MainForm).Assembly.GetName().Version;
        // Splitting on '+' drops build metadata from the product version, so "3.2.1+abc" becomes
        // "3.2.1".
        return new BugAppFacts(Edition.DisplayName,
            version == null ? "?" : $"{version.Major}.{version.Minor}",
            Application.ProductVersion.Split('+')[0],
            Edition.IsPro, "windows",
            $"{RuntimeInformation.OSDescription.Trim()} · {RuntimeInformation.OSArchitecture}");
    }

    /// <summary>A PNG of this window or of its whole screen, else null.</summary>
    byte[]? CapturePng(bool wholeScreen)
    {
        try {
            // The whole monitor holding this window, or just the window's own bounds.
            var bounds = wholeScreen ? Screen.FromControl(this).Bounds : Bounds;
            // A zero or negative size can't make a bitmap, so null is returned instead.
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return null;
            using var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using (var g = Graphics.FromImage(bitmap))
                g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return stream.ToArray();
        } catch (Exception ex) when (ex is ArgumentException or System.ComponentModel.Win32Exception or ExternalException) {
            return null;
        }
    }

    /// <summary>Asks for the report, writes it to the reports folder and delivers it.
    /// Without a crash given, a recent one not yet reported is included.</summary>
    async Task ReportBugAsync(BugCrash? crash)
    {
        var state = BugReportState.Load(BugStateFolder);
        if (crash == null) {
            var latest = LatestCrash();
            // A found crash is attached only when the saved state says it is still due for
            // inclusion at the current UTC time.
            crash = latest != null && state.ShouldInclude(latest.When, DateTime.UtcNow) ? latest : null;
        }
        // Both shots are taken before the report dialog opens, so the dialog itself isn't in them.
        var windowShot = CapturePng(false);
        var screenShot = CapturePng(true);
        var hasDocument = _path != null || _pageCount > 0;
        // CapturePng is passed as a delegate so the dialog can take new shots; the saved email
        // prefills the form.
        using var form = new BugReportForm(windowShot, screenShot, CapturePng, _path, hasDocument, crash, state.Email);
        if (form.ShowDialog(this) != DialogResult.OK)
            return;
        var draft = form.Draft;
        // The email is saved as soon as the dialog is accepted, so it is prefilled next time even
        // if writing fails.
        state.Email = draft.Email;
        state.Save(BugStateFolder);
        var app = AppFacts();
        // One id, from local time, names both the diagnostics and the written bundle.
        var id = BugReportBundle.NewId(DateTime.Now);
        // Diagnostics are rebuilt with full facts only when the draft carries a diagnostics value.
        if (draft.Diagnostics != null)
            draft.Diagnostics = BugReportDiagnostics.Build(id, await DiagnosticsFactsAsync(app, crash));
        WrittenReport written;
        // A write failure shows the reason and stops, so nothing is delivered without files on
        // disk.
        try {
            written = BugReportBundle.Write(draft, app, BugReportBundle.ReportsFolder(), id, DateTime.Now);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            MessageBox.Show(this, "Couldn't write the report: " + ex.Message, "Report a Bug",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        await DeliverAsync(written, app);
    }

    /// <summary>Gathers the app, machine, document and settings facts for the diagnostics.</summary>
    async Task<BugDiagnosticsFacts> DiagnosticsFactsAsync(BugAppFacts app, BugCrash? crash)
    {
        BugDocumentFacts? document = null;
        // Document facts are gathered only when a file is open or pages are loaded; otherwise
        // Document stays null.
        if (_path != null || _pageCount > 0) {
            // The page script reads each page's size at scale 1, up to 2000 pages, rounded to two
            // decimals (612.0004 becomes 612), returns an empty list without a document and has 20
            // seconds to answer.
            var sizes = await PageAsync("return await (async () => { const d = window.allelin && window.allelin.state && window.allelin.state.doc; if (!d) return []; const out = []; for (let i = 1; i <= Math.min(d.numPages, 2000); i++) { const v = (await d.getPage(i)).getViewport({ scale: 1 }); out.push([Math.round(v.width * 100) / 100, Math.round(v.height * 100) / 100]); } return out; })();",
                new JsonObject(), TimeSpan.FromSeconds(20));
            // The size stays null for an untitled document or a file that no longer exists.
            long? fileSize = _path != null && File.Exists(_path) ? new FileInfo(_path).Length : null;
            document = new BugDocumentFacts(
                _path != null ? Path.GetFileName(_path) : "Untitled",
                fileSize,
                _pageCount,
                sizes.Ok ? BugReportDiagnostics.ParsePageSizes(sizes.Value) : Array.Empty<(double, double)>(),
                _dirty,
                _path);
        }

        JsonObject? settings = null;
        try {
            // Settings are read raw from settings.json; an unreadable file, bad JSON or a
            // non-object root leaves them null.
            settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppSettings.AppDataFolder, "settings.json"))) as JsonObject;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
        }

        long? freeDisk = null;
        try {
            // Free space is measured on the drive of the user profile, falling back to "C:\" when
            // no root is found.
            freeDisk = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "C:\\").AvailableFreeSpace;
        } catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) {
        }

        // Integer division floors the size, so 15.8 GB of available memory is reported as 15.
        var memoryGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024 * 1024);
        return new BugDiagnosticsFacts {
            AppName = app.AppName,
            Version = app.Version,
            Build = app.Build,
            Pro = Edition.IsPro,
            Platform = "windows",
            License = BugReportDiagnostics.LicenseState(Edition.DeveloperBuild, Edition.IsLicensed,
                Edition.License?.CheckedAt, Edition.NeedsCheck, Edition.Trial, DateTimeOffset.UtcNow),
            Os = RuntimeInformation.OSDescription.Trim(),
            Hardware = $"{RuntimeInformation.OSArchitecture} · {Environment.ProcessorCount} cores · {memoryGb} GB",
            Displays = Screen.AllScreens
                .Select(s => $"{s.Bounds.Width} × {s.Bounds.Height}{(s.Primary ? " (main)" : "")}")
                .Append($"this window at {DeviceDpi * 100 / 96} %")
                .ToList(),
            Language = $"{CultureInfo.CurrentUICulture.Name} (region {CultureInfo.CurrentCulture.Name})",
            FreeDisk = freeDisk,
            Document = document,
            Settings = BugReportDiagnostics.SettingLines(settings),
            DocumentLog = _path != null ? BugReportDiagnostics.Tail(BugReportDiagnostics.LogPath(_path), 300, 2000) : null,
            Crash = crash,
            Generated = DateTime.UtcNow
        };
    }

    /// <summary>Uploads the report when uploads are on; otherwise, or when that fails,
    /// zips it and opens an email to attach it to.</summary>
    async Task DeliverAsync(WrittenReport w, BugAppFacts app)
    {
        // State is loaded again here so that the email saved by ReportBugAsync is kept when the
        // delivery is recorded.
        var state = BugReportState.Load(BugStateFolder);
        if (BugReportConfig.Enabled) {
            // The upload zip goes to the temp folder, named by report id, and is deleted
            // afterwards whether the upload works or not.
            var tmp = Path.Combine(Path.GetTempPath(), "allelin-report-" + w.Id + ".zip");
            try {
                BugReportBundle.Zip(w, tmp);
                var reference = await BugReportBundle.UploadAsync(w, tmp, $"Allelin/{app.Version} ({app.Os}; {app.AppName})");
                // A null reference means the upload failed and falls through to email; an empty
                // one counts as sent but is recorded without a reference.
                if (reference != null) {
                    RecordDelivery(state, w, app, "online", reference.Length > 0 ? reference : null);
                    MessageBox.Show(this, BugReportText.SentDetail(reference, w.Draft.Email), "Report sent",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                // falls back to email
            } finally {
                // The finally block also runs on the successful return, so the temp zip never
                // outlives the upload.
                try {
                    File.Delete(tmp);
                } catch (IOException) {
                }
            }
        }

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The email zip goes on the desktop when it exists, else into the report's own folder.
        var zip = Path.Combine(Directory.Exists(desktop) ? desktop : w.Folder, "Allelin PDF report " + w.Id + ".zip");
        string? attached = null;
        // If zipping fails, attached stays null and the user is told to attach the folder's files
        // instead.
        try {
            BugReportBundle.Zip(w, zip);
            attached = zip;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
        var text = File.ReadAllText(Path.Combine(w.Folder, "report.txt"));
        OpenExternal(BugReportBundle.Mailto(BugReportBundle.Subject(w.Draft),
            BugReportBundle.MailBody(text, attached != null ? Path.GetFileName(attached) : null)));
        // The method recorded tells whether a zip was made for the email.
        RecordDelivery(state, w, app, attached != null ? "mailto+zip" : "mailto", null);

        var reveal = new TaskDialogButton("Reveal") { AllowCloseDialog = true };
        var page = new TaskDialogPage {
            Caption = "Report a Bug",
            Heading = "Attach the report to the email",
            Text = attached != null ? BugReportText.AttachDetail(attached) : $"Attach the files in “{w.Folder}” to the message."
        };
        page.Buttons.Add(reveal);
        page.Buttons.Add(TaskDialogButton.OK);
        page.Icon = TaskDialogIcon.Information;
        // Reveal selects the zip when there is one, else the report folder.
        if (TaskDialog.ShowDialog(this, page) == reveal)
            Reveal(attached ?? w.Folder);
    }

    /// <summary>Notes when the report went out and how.</summary>
    static void RecordDelivery(BugReportState state, WrittenReport w, BugAppFacts app, string how, string? reference)
    {
        // The send time is stored in UTC.
        state.LastSent = DateTime.UtcNow;
        state.Save(BugStateFolder);
        // Telemetry carries only the delivery method, the report kind and whether a crash was
        // attached.
        Telemetry.Capture("bug_report_sent", new Dictionary<string, object?> { ["how"] = how, ["kind"] = w.Draft.Kind, ["crash"] = w.Draft.Crash is not null });
    }

    // ---- native crash handler ----
    // Native exceptions (SEHException, AccessViolation) can't be caught in managed
    // code, so the crash is read back from the Windows event log on a later launch.

    /// <summary>
    /// The most recent crash of the last two weeks, else null. Checks the
    /// Windows event log first and falls back to the Crash folder.
    /// </summary>
    static BugCrash? LatestCrash()
    {
        try {
            using var log = new System.Diagnostics.EventLog("Application");
            var cutoff = DateTime.Now.AddDays(-14);
            // At most the 3000 newest entries are scanned; with 5000 entries, indexes 4999 down to
            // 2000 are read.
            var count = log.Entries.Count;
            for (var i = count - 1; i >= Math.Max(0, count - 3000); i--) {
                var entry = log.Entries[i];
                // Scanning stops at the first entry older than 14 days, since older ones follow.
                if (entry.TimeGenerated < cutoff)
                    break;     // entries are in order
                // Only the two runtime crash sources count, and only error entries naming the
                // app's executable.
                if (entry.Source is not ("Application Error" or ".NET Runtime"))
                    continue;
                if (entry.EntryType != EventLogEntryType.Error
                    || !entry.Message.Contains("Allelin.exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The low 16 bits of the instance id are kept as the event id shown in the crash
                // source text.
                return new($"Windows Event Log, {entry.Source} {entry.InstanceId & 0xffff}",
                    entry.TimeGenerated.ToUniversalTime());
            }
        } catch (Exception ex) when (ex is InvalidOperationException or System.Security.SecurityException or ArgumentException or System.ComponentModel.Win32Exception or IOException) {
            // The event log can be missing or blocked.
        }
        // Reached when the log has no match or can't be read, so the crash folder is the fallback
        // either way.
        return CrashFiles.Latest(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Allelin", "Crash"));   // a crash file left by the app
    }

    /// <summary>Offers to send the latest crash as a report of its own, at most
    /// once per crash, and honors "Never ask".</summary>
    async Task OfferCrashReportAsync()
    {
        var state = BugReportState.Load(BugStateFolder);
        // "Never ask" is checked before the event log is read, so a declined user pays no scanning
        // cost.
        if (state.NeverAskCrash)
            return;
        // The event log scan runs on a worker thread so the window stays responsive.
        var crash = await Task.Run(LatestCrash);     // reads the event log
        // The form may have closed while the log was read, so a disposed window shows nothing.
        if (crash is null || !state.ShouldOffer(crash.When, DateTime.UtcNow) || IsDisposed)
            return;
        // The crash is marked offered and saved before asking, so closing the app mid-dialog won't
        // ask again.
        state.CrashOffered = crash.When;   // asked about once, whatever the answer
        state.Save(BugStateFolder);

        var send = new TaskDialogButton("Send…") { AllowCloseDialog = true };
        var never = new TaskDialogButton("Never Ask") { AllowCloseDialog = true };
        var page = new TaskDialogPage {
            Caption = Edition.DisplayName,
            Heading = "Allelin PDF crashed last time. Send the report?",
            Text = BugReportText.CrashDetail(crash.When.ToLocalTime(), "Windows")
        };
        page.Buttons.Add(send);
        page.Buttons.Add(new TaskDialogButton("Not Now") { AllowCloseDialog = true });
        page.Buttons.Add(never);
        page.Icon = TaskDialogIcon.Warning;

        var answer = TaskDialog.ShowDialog(this, page);
        // Passing the crash means ReportBugAsync skips its own search and always includes it; "Not
        // Now" saves nothing more.
        if (answer == send)
            await ReportBugAsync(crash);
        else if (answer == never) {
            state.NeverAskCrash = true;
            state.Save(BugStateFolder);
        }
    }

    // ///////////////
    // History
    // ///////////////

    DateTimeOffset? ChangedSince => _changesPath == _path ? _changedSince : null;              // the "Changed Since…" filter in the markup list
    DateTimeOffset? HaloSince => _changesPath == _path ? _haloSince : null;                // the "Show Changes Since…" haloing, which outlasts the filter

    void AddHistoryMarkupItems(ToolStripMenuItem markups)
    {
        markups.DropDownItems.Add(new ToolStripSeparator());
        // False selects the Show Changes path, which sets both the halo and the list filter.
        _showChangesItem = Item("Show Changes Si&nce…", 0, (_, _) => AskChangesSinceAsync(false), null);
        _showChangesItem.ToolTipText = "Halo every markup created or modified after a time, and list only those";
        _clearChangesItem = Item("Clear Chan&ges", 0, (_, _) => ClearChangesAsync(), null);
        markups.DropDownItems.Add(_showChangesItem);
        markups.DropDownItems.Add(_clearChangesItem);
        // Enabled states and tooltips are refreshed each time the menu opens.
        markups.DropDownOpening += (_, _) => UpdateHistoryCommands();
    }

    /// <summary>Enables the history commands by whether a drawing is ready and Pro is active.</summary>
    void UpdateHistoryCommands()
    {
        if (_showChangesItem == null) return;
        // The commands need a ready view, a document id and a saved path.
        var available = _ready && _docId != null && _path != null;
        var pro = Edition.IsPro;
        _showChangesItem.Enabled = ChangesSince.ShowEnabled(pro, available);
        _clearChangesItem.Enabled = ChangesSince.ClearEnabled(pro, available, HaloSince.HasValue);
        _showChangesItem.ToolTipText = pro
            ? "Halo every markup created or modified after a time, and list only those"
            : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        _clearChangesItem.ToolTipText = pro ? "" : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
    }

    /// <summary>Asks for the cut-off and applies it, to the list alone or as
    /// Show Changes, which needs Pro.</summary>
    async Task AskChangesSinceAsync(bool forList)
    {
        if (_path == null || !_ready || _docId == null) return;
        // Only the list filter works without Pro; Show Changes checks for Pro first.
        if (!forList && !RequirePro()) return;
        // The page's last revision time, if it has history, is handed to the prompt.
        var last = ChangesSince.ParseTime(
            await PageAsync("return window.allelin.history ? window.allelin.history.lastRevisionTime() : null;", new JsonObject()));
        // The form may have closed during the page call, so nothing is prompted then.
        if (IsDisposed) return;
        var since = ChangesSincePrompt.Ask(this, forList ? "List Markups Changed Since" : "Show Changes Since",
            ChangedSince ?? HaloSince, last);
        if (since == null) return;
        if (forList) SetChangedFilter(since);
        else await ShowChangesAsync(since);
    }

    /// <summary>Haloes the markups changed since the cut-off and lists only
    /// those — or stops showing what changed, for null.</summary>
    async Task ShowChangesAsync(DateTimeOffset? since)
    {
        // The halo and the filter are set together for the current document; a null since clears
        // both.
        _changesPath = _path;
        _haloSince = since;
        _changedSince = since;
        await PageAsync("return window.allelin.history.showChanges(since);", ChangesSince.ShowArgs(since));
        // The list is refreshed only if the form survived the page call.
        if (!IsDisposed) RefreshList();
    }

    /// <summary>Removes the highlighting along with the changed-since filter.</summary>
    Task ClearChangesAsync() => ShowChangesAsync(null);

    /// <summary>Filters the list to markups created or modified later than <paramref name="since"/>.</summary>
    void SetChangedFilter(DateTimeOffset? since)
    {
        // Only the list filter changes; any halo from Show Changes is left alone.
        _changesPath = _path;
        _changedSince = since;
        RefreshList();
    }

    /// <summary>Stops filtering the list; with a halo set by Show Changes Since…,
    /// clears that too.</summary>
    void ClearChangedFilter()
    {
        // With a halo active, both are cleared through ShowChangesAsync; otherwise only the filter
        // is dropped.
        if (HaloSince != null) { _ = ClearChangesAsync(); return; }   // ShowChangesAsync refreshes the list
        SetChangedFilter(null);
    }

    void AddHistoryListItems(ToolStripDropDownButton menu)
    {
        _modifiedByItem = new ToolStripMenuItem("Show Modified By", null, (_, _) => ToggleModifiedBy()) {
            ToolTipText = "Who last changed each markup, on its row and as a column of the CSV"
        };
        _changedSinceItem = new ToolStripMenuItem("Changed Since…", null, (_, _) => AskChangesSinceAsync(true)) {
            ToolTipText = "List only the markups created or modified after a time"
        };
        _showAllMarkupsItem = new ToolStripMenuItem("Show All Markups", null, (_, _) => ClearChangedFilter());
        menu.DropDownItems.Add(_modifiedByItem);
        menu.DropDownItems.Add(_changedSinceItem);
        menu.DropDownItems.Add(_showAllMarkupsItem);
        menu.DropDownOpening += (_, _) => {
            _modifiedByItem.Checked = AppSettings.ListShowModifiedBy;
            // Each "&" is doubled so the menu shows it rather than treating it as a mnemonic
            // marker.
            _changedSinceItem.Text = HistoryRows.ChangedSinceTitle(ChangedSince, CultureInfo.CurrentCulture).Replace("&", "&&");
            _changedSinceItem.Checked = ChangedSince != null;
            _changedSinceItem.Enabled = _ready && _docId != null && _path != null;
            // Show All appears only while a list filter exists.
            _showAllMarkupsItem.Visible = ChangedSince != null;   // a halo-only filter is cleared by Clear Changes
        };
    }

    void ToggleModifiedBy()
    {
        // Flipping the setting saves the choice and rebuilds the list with or without the column.
        AppSettings.ListShowModifiedBy = !AppSettings.ListShowModifiedBy;
        _modifiedByBuilt = AppSettings.ListShowModifiedBy;
        RefreshList();
    }

    /// <summary>The host's shape of the changed-since pass: rows to show, the
    /// total filtered out of, and the columns — with "Modified By" when the
    /// user wants it.</summary>
    (List<MarkupRow> Rows, List<MarkupColumn> Columns) HistoryList(List<MarkupRow> rows, List<MarkupColumn> columns)
    {
        // The unfiltered count is kept before filtering, so 40 rows filtered to 5 still records a
        // total of 40.
        _changeTotal = rows.Count;
        return (HistoryRows.Filter(rows, ChangedSince), HistoryRows.Columns(columns, AppSettings.ListShowModifiedBy));
    }
}
