/*
 * Applies redaction marks through the page bridge, edits redaction styles in the inspector,
 * renames a set's files from their title blocks (with undo), builds a resubmittal report and
 * manages numbered revisions. Most commands follow one path: a guard on window state and edition,
 * dialogs that gather the user's choices, a script call into the page bridge (PageAsync, Call,
 * RunScriptAsync or ScriptStringAsync), then a report dialog. Long operations raise _redactBusy or
 * _setBusy and call SyncActionStates so their actions are disabled while they run. Output files
 * are registered with DocumentScheme before a bridge call and unregistered or cleared afterwards.
 * The bridge's function names set flags in DetectRevisionFeatures, and SyncRevisionActions reads
 * those flags to enable the revision actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Adw;
using Gdk;
using Gtk;
using static Gtk.Orientation;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Set in DetectRevisionFeatures from the names the bridge exposes; SyncRevisionActions and the
    /// revision commands read them to decide what is offered.
    /// </summary>
    private bool _hasInsertRevisionSchedule, _hasRevisions;
    /// <summary>
    /// Created hidden in BuildRedactionGroup; ShowRedactionRows alone decides when it becomes
    /// visible.
    /// </summary>
    private FormGroup _redactGroup;

    // ── Apply Redactions… ────────────────────────────────────────────────────
    /// <summary>
    /// With the real PDFium bridge, removes what lies under every redaction
    /// mark and paints the areas, in the open document or in a copy. Other
    /// bridges don't expose the operation and are refused.
    /// </summary>
    async Task ApplyRedactionsAsync()
    {
        // Leaves without a word when nothing is loaded, a run is already under way, there is no
        // URL or path, the bridge lacks apply, or the command isn't allowed. The URL captured here
        // is compared after each await to catch a document change.
        if (!_loaded || _redactBusy || _docUrl is not { } url || _path is not { } path
            || !_hasRedactApply || !Allowed(Command.Redaction)) return;
        // Only redaction marks count among the markups; with none, no dialog appears.
        var marks = Redaction.Marks(_model.Markups);
        if (marks.Count == 0) return;
        // The plan is built from the path and whether a backup of it exists. Its Label becomes the
        // text of the replace option, and the summary later uses it again.
        var plan = ReplacePlan.For(path, SafeWriter.WasBackedUp(path));

        // What the document carries besides the page content (embedded files,
        // search indexes) is counted by the bridge before asking.
        var counted = await PageAsync(
            "return JSON.stringify({ files: JSON.parse(window.allelin.redact.embeddedFiles()), " +
            "searches: JSON.parse(window.allelin.redact.searches()) });",
            new JsonObject());
        // If the count fails, None is used, so the dialog still opens but offers no embedded-files
        // option.
        var extras = counted.Ok ? RedactionExtras.Parse(counted.Value) : RedactionExtras.None;
        if (_closed) return;
        var choice = await AskRedactionChoiceAsync(marks.Count, Redaction.SheetCount(marks), plan, extras);
        // An await may outlive the window or find another document loaded; a changed _docUrl ends
        // the command so the marks are not applied to the wrong file.
        if (choice is null || _closed || _docUrl != url) return;

        // Stays null for an in-place replace. A non-null value means the export target must be
        // cleared afterwards and the summary should offer to open the copy.
        string copy = null;
        if (!choice.Replace) {
            copy = await Dialogs.SaveFileAsync(Window, "Save the redacted copy",
                Path.GetDirectoryName(path), Redaction.CopyName(path), Dialogs.PdfFilter());
            if (copy is null || _closed || _docUrl != url) return;
            // The typed name is kept so a change made by WithPdfExtension can be detected. The
            // appended name is not the one the dialog returned, so only that name is confirmed
            // again.
            var typed = copy;
            copy = Redaction.WithPdfExtension(copy);
            // && binds tighter than ||, so this returns when the extension was added and the
            // replace was declined, or when the window closed or the document changed.
            if (copy != typed && !await Dialogs.ReplaceAddedAsync(Window, copy) || _closed || _docUrl != url) return;
            // The predicate reports whether a path is open in any window of the app, compared with
            // SamePath. A non-null problem message shows a dialog and ends the command.
            if (Redaction.CopyNameProblem(copy, path, p => _app.Windows
                    .Any(w => w.DocumentPath is { } open && AppSettings.SamePath(open, p))) is { } problem) {
                await Dialogs.InfoAsync(Window, "Choose another name", problem);
                return;   // the document and its export target are untouched
            }
            // The bridge only learns where the bytes go.
            DocumentScheme.SetExportTarget(url, copy, false);
        }

        // Raised before the long call so the guard at the top refuses a second run. The finally
        // block lowers it even if the call throws.
        _redactBusy = true;
        SyncActionStates();
        var busy = new RedactionBusySheet("Removing what lies under the marks…");
        busy.Present(Window);
        PageCallResult result;
        try {
            // The apply call passes its own Redaction.ApplyTimeout, since removing content can
            // take longer than an ordinary page call.
            result = await PageAsync("return await window.allelin.redact.apply(o);",
                Redaction.ApplyArgs(choice), timeout: Redaction.ApplyTimeout);
        } finally {
            busy.Close();
            _redactBusy = false;
        }
        if (copy is not null)                 // the copy is already written (or not)
            DocumentScheme.SetExportTarget(url, null, false);   // a later save must not overwrite it
        // Once the window is closed, no states are synced and no dialogs are shown.
        if (_closed) return;
        SyncActionStates();
        // A failure reports the bridge's error text through FailedBody and skips the summary.
        if (!result.Ok) {
            await Dialogs.InfoAsync(Window, "The redactions couldn't be applied",
                Redaction.FailedBody(result.Error));
            return;
        }
        // The bridge's return value is parsed into the report of what was removed; the copy path
        // decides which summary form is shown.
        await ShowRedactionSummaryAsync(choice, RedactionReport.Parse(result.Value), plan, copy);
    }

    /// <summary>
    /// What to save and what to strip. <c>replace</c> false means a copy
    /// under a new name (the default).
    /// </summary>
    async Task<RedactionChoice> AskRedactionChoiceAsync(
        int marks, int sheets, ReplacePlan plan, RedactionExtras extras)
    {
        // The two location buttons are joined by SetGroup, so exactly one of them is active at a
        // time.
        var location = Gtk.CheckButton.NewWithLabel("Save as a new file");
        var replace = Gtk.CheckButton.NewWithLabel(plan.Label);
        replace.SetGroup(location);
        location.SetActive(true);
        var metadata = Gtk.CheckButton.NewWithLabel("Also remove document metadata (title, author, keywords, XMP)");
        // The extra top margin is SectionSpacing minus RowSpacing, so with the box's RowSpacing
        // the gap above the metadata option adds up to SectionSpacing.
        metadata.SetMarginTop(FormStyle.Sheet.SectionSpacing - FormStyle.Sheet.RowSpacing);

        var content = Box.New(Vertical, FormStyle.Sheet.RowSpacing);
        content.AddCssClass(FormStyle.Sheet.CssClass);
        foreach (var w in new Widget[] { location, replace, metadata }) content.Append(w);
        // The option exists only when the bridge counted embedded files; otherwise it stays null
        // and the choice reads false through ?? false.
        CheckButton files = null;
        if (extras.Files.Count > 0) {
            files = Gtk.CheckButton.NewWithLabel(extras.FilesLabel);
            files.SetActive(true);
            files.SetTooltipText(extras.FilesTip);
            content.Append(files);
        }

        // "apply" is the suggested response. Any other answer, including Cancel, gives null, and
        // the caller stops.
        var answer = await Dialogs.ChooseAsync(Window,
            Redaction.ConfirmTitle(marks, sheets), Redaction.ConfirmText(extras),
            new[] { ("cancel", "Cancel"), ("apply", "Apply Redactions…") }, null, "apply", content);
        return answer == "apply"
            ? new RedactionChoice(replace.GetActive(), metadata.GetActive(), files?.GetActive() ?? false)
            : null;
    }

    /// <summary>
    /// What was removed, and — after a save to a copy — an offer to open the
    /// copy or show it in the file manager.
    /// </summary>
    async Task ShowRedactionSummaryAsync(
        RedactionChoice choice, RedactionReport report, ReplacePlan plan, string copy)
    {
        var title = Redaction.SummaryTitle(choice);
        var body = Redaction.SummaryBody(report, choice, plan);
        // An in-place replace has no file to open or show, so a plain info dialog is enough.
        if (copy is null) {
            await Dialogs.InfoAsync(Window, title, body);
            return;
        }
        var answer = await Dialogs.ChooseAsync(Window, title, body,
            new[] { ("cancel", "Done"), ("show", "Show in Files"), ("open", "Open Copy") },
            "open");
        // Nothing more happens after the window closes, or when the copy is not on disk, whatever
        // was chosen.
        if (_closed || !File.Exists(copy)) return;
        if (answer == "open") _app.OpenWindow(copy);
        else if (answer == "show") await RevealRedactedCopyAsync(copy);
    }

    /// <summary>
    /// Opens the folder holding the copy with the copy selected; where that
    /// isn't possible, just the folder.
    /// </summary>
    async Task RevealRedactedCopyAsync(string copy)
    {
        try
        {
            // OpenContainingFolderAsync returning true means the folder opened with the file
            // selected. False or a GException falls through to opening the bare folder.
            if (await Gtk.FileLauncher.New(Gio.FileHelper.NewForPath(copy)).OpenContainingFolderAsync(Window)) return;
        }
        catch (GLib.GException) { }
        var folder = Path.GetDirectoryName(copy);
        // A null or empty directory name, as for a bare file name, opens nothing.
        if (folder?.Length > 0) Xdg.Open(folder);
    }

    void BuildRedactionGroup()
    {
        // The overlay text and the colour become row tooltips; the note explains where the marks
        // are actually applied.
        _redactOverlay.SetTooltipText("Written in the middle of each area when the redactions are applied (leave empty for none)");
        _redactColour.SetTooltipText("The colour the area is painted when the redactions are applied");
        var note = Note("Markups ▸ Apply Redactions… removes what lies under the marks and paints their areas.");
        _redactGroup = Group("Redaction", _redactOverlay, _redactColour, note);
        _redactGroup.SetVisible(false);
        // While _inspLoading is set, the inspector is filling fields from a selection. Without the
        // check, that filling would be written back as a user edit.
        _redactOverlay.OnApply += (_, _) => { if (!_inspLoading) ApplyRedactionStyle(RedactionProperties.OverlayPatch(_redactOverlay.GetText())); };
        OnInspector(_redactColour, "selected", () =>
        {
            // ColourPatch can return null for an index it has no patch for; nothing is applied
            // then.
            var patch = RedactionProperties.ColourPatch((int)_redactColour.GetSelected());
            if (patch is not null) ApplyRedactionStyle(patch);
        });
    }

    /// <summary>Shows the redaction group for a selection of marks (or, with
    /// none selected and the Redaction tool armed, for the tool's own
    /// settings), and hides it otherwise.</summary>
    void ShowRedactionRows(IReadOnlyList<JsonObject> selected)
    {
        var editable = EditionRules.InspectorEditable(Edition.IsPro);
        // Every selected item must be a mark, and there must be at least one; a mixed selection
        // hides the group.
        bool allMarks = selected is { Count: > 0 } && selected.All(Redaction.IsMark);
        // A null list, not an empty one, is the no-selection case. The tool defaults appear only
        // when that holds, the inspector is editable and the redact tool is armed.
        bool toolDefaults = selected is null && editable && _tool == "redact";
        _redactGroup.SetVisible(allMarks || toolDefaults);
        if (!allMarks && !toolDefaults) return;
        // The generic style group and the inspector's spacer and label are hidden so the redaction
        // rows stand in their place.
        _styleGroup.SetVisible(false);
        _inspSpace.SetVisible(false);
        _inspLabel.SetVisible(false);
        // With marks selected, the first mark's style stands for the whole selection; otherwise
        // the tool's _redactStyle is shown.
        var style = RedactionProperties.From(allMarks
            ? selected[0]["style"] as JsonObject : _redactStyle);
        _redactOverlay.SetText(style.OverlayText);
        // Any negative index becomes -1, which the uint cast turns into uint.MaxValue, GTK's
        // invalid list position, so no colour shows as selected.
        _redactColour.SetSelected((uint)(style.ColourIndex >= 0 ? style.ColourIndex : -1));
        // When the edition can't edit, the group stays visible but greyed out, so the values are
        // still readable.
        _redactGroup.SetSensitive(editable);
        if (toolDefaults) {
            _inspTitle.SetLabel("Redaction defaults");
            _inspHint.SetLabel("");
        }
    }

    void ApplyRedactionStyle(JsonObject patch)
    {
        if (!_loaded || !EditionRules.InspectorEditable(Edition.IsPro) || !Allowed(Command.Redaction)) return;
        // Merging into _redactStyle keeps the tool's defaults in step with the edit, while
        // setStyle applies the same patch in the page.
        _redactStyle = Styles.Merge(_redactStyle, patch);
        Call($"setStyle({patch.ToJsonString()})");
        UpdateInspectorSoon();
    }

    // ── Rename Files from Sheets / Undo Rename ──────────────────────────────
    /// <summary>
    /// Renames the set's files from title-block fields: a preview, then
    /// one batch.
    /// </summary>
    async Task RenameFilesFromSheetsAsync()
    {
        if (!await CanRunSetOpAsync())
            return;
        // Unsaved edits are saved first. A cancelled or failed save stops the rename so no edits
        // are left on a path that is about to move.
        if (_dirty && _loaded && !await SaveAsync())
            return;                    // the rename must not strand edits
        // Loading the models lets the sources come from title blocks. A file with no cached model
        // contributes only its path.
        await LoadSetModelsAsync();
        if (_closed || _setFolder is not string folder)
            return;                    // closed, or the set replaced meanwhile
        var sources = _setFiles.Select(
            f => _setCache.Get(f.Path) is { } m ? RenameFiles.Source(m) : new RenameSource(f.Path)).ToList();
        // A cancelled dialog gives no (rows, pattern) tuple, so the pattern match fails and the
        // command returns.
        if (await RenameFilesDialog.AskAsync(Window, sources, folder) is not (var rows, var pattern))
            return;
        await RunRenameAsync(folder, undo: false, rows, pattern);
    }

    /// <summary>Reverts the folder's most recent rename; the count and any
    /// conflicts are reported, never hidden.</summary>
    async Task UndoRenameAsync()
    {
        // Undo needs a set folder, because the rename it reverts is looked up by folder.
        if (!await CanRunSetOpAsync() || _setFolder is not string folder)
            return;
        if (_dirty && _loaded && !await SaveAsync())
            return;
        // Undo takes its moves from the folder alone, as RenameFiles.Undo shows, so the rows and
        // pattern are left empty.
        await RunRenameAsync(folder, undo: true, Array.Empty<RenameRow>(), "");
    }

    async Task RunRenameAsync(
        string folder, bool undo, IReadOnlyList<RenameRow> rows, string pattern)
    {
        // _setGate lets only one set operation run at a time; _setBusy only feeds
        // SyncActionStates. Both are released in finally, even if the rename throws.
        await _setGate.WaitAsync();
        _setBusy = true;
        SyncActionStates();
        RenameOutcome outcome;
        try {
            // The file work runs on a thread-pool thread, keeping the UI responsive. Apply also
            // receives the current UTC time.
            outcome = await Task.Run(() => undo
                ? RenameFiles.Undo(folder)
                : RenameFiles.Apply(folder, rows, pattern, DateTimeOffset.UtcNow));
        } finally {
            _setBusy = false;
            _setGate.Release();
        }
        if (_closed)
            return;
        // Whatever was renamed is renamed: point every window showing one
        // of these files at its new home, and move the recent entries along.
        if (outcome.Files.Count > 0) {
            // The scheme is rebased first, then every window follows. ToList takes a snapshot so
            // the window collection can change while it is walked.
            DocumentScheme.Rebase(outcome.Files);
            foreach (var window in _app.Windows.ToList())
                window.FollowRenamedFiles(folder, outcome.Files);
            foreach (var move in outcome.Files) {
                // Each move updates the recent-files entry from its old path to its new one.
                RecentsStore.Shared.Moved(move.From, move.To);
                // Keep a crash draft of a not-open file beside the NEW
                // name, or a later crash recovery finds nothing.
                try {
                    // A draft is moved with overwrite: true, so an older draft at the new name is
                    // replaced.
                    var draft = AutosaveStore.Shared.FallbackPath(move.From);
                    if (File.Exists(draft))
                        File.Move(draft, AutosaveStore.Shared.FallbackPath(move.To), overwrite: true);
                } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        // The report runs even when no file moved, so conflicts and failures are still shown to
        // the user.
        var (summary, detail) = RenameFiles.Report(outcome, undo);
        await ShowSetReportAsync(summary, detail);
        SyncActionStates();
    }

    /// <summary>
    /// After a rename or undo, brings this window's model along: the open
    /// file's path (title, exports, autosave), and — when a set is open —
    /// the pipeline's cached models under their fresh names.
    /// </summary>
    internal void FollowRenamedFiles(string folder, IReadOnlyList<RenameMove> moves)
    {
        if (_closed)
            return;
        if (_path is { } open) {
            // SamePath matches the open path against each move's old path; only the first match is
            // taken.
            var move = moves.FirstOrDefault(m => AppSettings.SamePath(m.From, open));
            if (move is not null) {
                // The full path of the new name becomes the window's path, and the recents, title
                // and the page's document name follow it.
                _path = Path.GetFullPath(move.To);
                AppSettings.AddRecent(_path);
                UpdateTitle();
                // The file name is passed through JsonSerializer so quotes and backslashes reach
                // the script as a valid string literal.
                RunScriptAsync($"window.allelin.setDocumentName({JsonSerializer.Serialize(Path.GetFileName(_path))}); 0");
            }
        }
        // Only a window whose open set is the renamed folder drops its cache and reloads the
        // order.
        if (_setFolder is not null && AppSettings.SamePath(_setFolder, folder)) {
            // Cached models carry the old file names: drop them, here and
            // in the bridge.
            _setCache.Clear();
            RunScriptAsync("window.allelin.batch.forget(); 0");
            ReloadSetOrder(_setFolder);   // and the list, under the new names
        }
        // Menus are refreshed in every case, for example because the recent entries changed.
        _app.RefreshMenus();
    }

    // ── Resubmittal report ──────────────────────────────────────────────────

    bool ResubmittalEnabled => CompareSetsEnabled;

    /// <summary>
    /// Reviews each current sheet against the previous submission (a folder,
    /// or one PDF) and saves a report PDF, optionally with an Excel workbook
    /// of the comment responses beside it.
    /// </summary>
    async Task ResubmittalReportAsync()
    {
        // Besides availability (set or file, file count, page total), a running set operation,
        // visible progress or an unloaded window blocks the command.
        if (!BatchCompare.Available(_setFolder != null, _setFiles.Count, _path != null, PageTotal)
            || _setBusy || _setProgress != null || !_loaded)
            return;
        // Editions other than Pro get the upgrade prompt instead.
        if (!Edition.IsPro) {
            await UpgradePrompt.ShowAsync(Window, "gated_command");
            return;
        }
        // Trailing separators are trimmed so GetDirectoryName returns the parent: "/p/Set/"
        // becomes "/p/Set", then "/p". The report is saved in that parent.
        var home = (_setFolder ?? _path).TrimEnd('/', '\\');
        var folder = Path.GetDirectoryName(home);
        // The previous submission: a folder for a set, one PDF for a file.
        var picked = _setFolder is null
            ? await Dialogs.OpenFileAsync(Window,
                "Choose the previous submission. Sheets are paired by sheet number.",
                folder, Dialogs.PdfFilter())
            : await Dialogs.SelectFolderAsync(Window,
                "Choose the folder with the previous submission. Sheets are paired by sheet number (the title block's, else the file name).",
                folder);
        if (picked is null || _closed)
            return;
        // previousName is the last segment of the picked folder or file, used in the dialog titles
        // and the report.
        var previousName = Path.GetFileName(picked.TrimEnd('/', '\\'));
        var current = _setFolder is null ? [_path] : _setFiles.Select(f => f.Path).ToList();
        // Previous files are paired against the current list; SamePath is passed for path
        // comparison. An empty result means nothing could be paired.
        var previousFiles = BatchCompare.PreviousFiles(picked, current, AppSettings.SamePath);
        if (previousFiles.Count == 0) {
            await Dialogs.InfoAsync(Window, "Resubmittal Report",
                ResubmittalReport.NothingToCompare(previousName));
            return;
        }
        var defaults = await AskResubmittalAsync(
            previousName, Path.GetDirectoryName(picked.TrimEnd('/', '\\')) ?? folder);
        if (defaults is null || _closed)
            return;
        // The settings are stored before the report name is asked, so cancelling the save dialog
        // still remembers them.
        ResubmittalReport.Last = defaults;   // remembered for the next run
        var currentName = _setFolder is not null
            ? Path.GetFileName(_setFolder.TrimEnd('/', '\\'))
            : Path.GetFileName(_path);
        // The report goes beside what it compares.
        var report = await Dialogs.SaveFileAsync(Window, "Resubmittal Report",
            folder, ResubmittalReport.ReportFileName(Path.GetFileNameWithoutExtension(currentName)),
            Dialogs.PdfFilter());
        if (report is null || _closed)
            return;
        // The picked file is the one export target the bridge may write.
        if (!report.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(report)) {
            // ".pdf" is appended only when the name lacks it and the typed name does not exist;
            // the added name then needs its own replace confirmation.
            report += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, report) || _closed) return;
        }
        // The report path gets a URL and is set as that URL's export target so the bridge can
        // write to it.
        var reportUrl = DocumentScheme.Register(report);
        DocumentScheme.SetExportTarget(reportUrl, report, false);
        // The Excel copy beside the PDF; a stale one goes first.
        var xlsx = defaults.Xlsx ? ResubmittalReport.XlsxPathFor(report) : null;
        string xlsxUrl = null;
        if (xlsx != null) {
            // A stale workbook is deleted before the run; failures to delete are ignored and the
            // run goes on.
            try { File.Delete(xlsx); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            xlsxUrl = DocumentScheme.Register(xlsx);
        }
        // Current files go as the run's items, while the previous files are packed into one
        // argument object.
        var items = current.Select(p => SetBatch.FileArg(DocUrl(p), p)).ToList();
        var filesArg = SetBatch.FilesArg(previousFiles.Select(p => SetBatch.FileArg(DocUrl(p), p)));
        JsonObject reviewer = null;
        string reviewerUrl = null;
        // The reviewer's marked-up PDF is registered only when it was chosen and still exists.
        if (defaults.ReviewerPath is { } marked && File.Exists(marked)) {
            reviewerUrl = DocumentScheme.Register(marked);
            reviewer = SetBatch.FileArg(reviewerUrl, marked);
        }
        var run = await RunSetOpAsync(SetOp.Compare,
            "return await window.allelin.batch.resubmittalReport(files, args.previous, args)",
            items, defaults.ToArgs(filesArg, reviewer, reportUrl, xlsxUrl, currentName, previousName));
        // Every URL registered for the run is unregistered as soon as RunSetOpAsync returns,
        // before any result is examined.
        DocumentScheme.Unregister(reportUrl);
        if (xlsxUrl is not null) DocumentScheme.Unregister(xlsxUrl);
        if (reviewerUrl is not null) DocumentScheme.Unregister(reviewerUrl);
        // A null run ends quietly, with nothing to report.
        if (run is null)
            return;
        if (run.Error is { } setUp) {
            await ShowSetReportAsync("Couldn't prepare the resubmittal report", setUp);
            return;
        }
        // The results and the extra data are combined; a cancelled run reports that nothing was
        // written.
        var result = ResubmittalResult.From(run.Results, run.Extra);
        if (result.Cancelled) {
            await ShowSetReportAsync("Resubmittal Report stopped", "Nothing was written.");
            return;
        }
        await ShowSetReportAsync("Resubmittal Report saved", ResubmittalReport.ResultBody(
            result, previousName, Path.GetFileName(report), xlsx is null ? null : Path.GetFileName(xlsx)));
        // The report is revealed only when bytes were written and the file exists.
        if (result.ReportBytes > 0 && File.Exists(report))
            await RevealAsync(report);
    }

    Task<ResubmittalSettings> AskResubmittalAsync(string previousName, string folder)
    {
        // The last run's settings fill the fields, except Date, which always starts as today.
        var defaults = ResubmittalReport.Last;
        var form = new FormGrid(FormStyle.Sheet);
        var fields = new ResubmittalForm { Form = form, Owner = this, Folder = folder };
        var project = fields.AddEntry("Project", defaults.Project, "Project name and address", FormWidth.Full);
        var submission = fields.AddEntry("Submission", defaults.Submission, "Resubmittal 2 · Permit B-2026-0412", FormWidth.Full);
        var date = fields.AddEntry("Date", ResubmittalReport.Today, "", FormWidth.Short);
        var firm = fields.AddEntry("Prepared by", defaults.Firm, "Your firm", FormWidth.Full);
        // Rows marked as a new section get the difference from the normal row spacing as an extra
        // top margin.
        int sectionGap = FormStyle.Sheet.SectionSpacing - FormStyle.Sheet.RowSpacing;
        var sens = DropDown.NewFromStrings([.. CompareDocs.Sensitivities.Select(c => c.Title)]);
        sens.SetSelected((uint)defaults.SensitivityIndex);
        sens.SetTooltipText("Higher finds fainter changes (and more noise)");
        A11y.Label(sens, "Sensitivity");
        // The margin is set on both the row and the drop-down so the caption and the control stay
        // level.
        form.Row("Sensitivity:", sens, FormWidth.Natural, sens).SetMarginTop(sectionGap); sens.SetMarginTop(sectionGap);
        var dpi = DropDown.NewFromStrings([.. BatchCompare.Resolutions.Select(r => r.Label)]);
        dpi.SetSelected((uint)defaults.DpiIndex);
        dpi.SetTooltipText("Higher finds smaller changes and takes longer");
        A11y.Label(dpi, "Resolution");
        form.Row("Resolution:", dpi, FormWidth.Natural, dpi);
        var comments = TextView.New();
        comments.SetWrapMode(WrapMode.WordChar);
        comments.SetTopMargin(4);
        comments.SetBottomMargin(4);
        comments.SetLeftMargin(6);
        comments.SetRightMargin(6);
        A11y.Label(comments, "Reviewer comments", "One comment per line, numbered as the reviewer numbered them (1. … / 2) … / #3 …). A line starting with > is your response to the comment above. Name the sheet in the comment (A-201) and the report links it to that sheet's changes.");
        var scroll = ScrolledWindow.New();
        scroll.SetChild(comments);
        scroll.SetMinContentHeight(132);
        scroll.SetHexpand(true);
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.AddCssClass("frame");
        var help = FormGrid.Note("One comment per line, numbered as the reviewer numbered them (1. … / 2) … / #3 …). A line starting with > is your response to the comment above. Name the sheet in the comment (A-201) and the report links it to that sheet's changes.");
        help.SetWrap(true);
        help.SetMaxWidthChars(72);
        var column = Box.New(Vertical, 0);
        column.Append(scroll);
        column.Append(help);
        // The caption's margin adds half the field height beyond 16, plus 1: with a FieldHeight of
        // 34 it sits sectionGap + 10 down, thanks to integer division.
        column.SetMarginTop(sectionGap);
        // Keep the caption level with the comments field's first line.
        form.Row("Reviewer comments:", column, FormWidth.Full, comments, true)
            .SetMarginTop(sectionGap + (FormStyle.Sheet.FieldHeight - 16) / 2 + 1);
        // The reviewer path is captured by Pick and read back by Ask; it stays null unless a PDF
        // is picked.
        string reviewer = null;
        var pick = Button.NewWithLabel("Read Comments from PDF…");
        pick.SetTooltipText("Choose the reviewer's marked-up PDF: every markup with words is read as a comment, numbered as its words start, on the sheet it sits on");
        var pdfNote = FormGrid.NoteBeside("No marked-up PDF chosen.");
        pdfNote.SetEllipsize(Pango.EllipsizeMode.Middle);
        pdfNote.SetMaxWidthChars(48);
        // An async void local function because it is started from a click handler that nothing
        // awaits.
        async void Pick()
        {
            if (await Dialogs.OpenFileAsync(Window, ResubmittalReport.ReviewerHelp,
                    folder, Dialogs.PdfFilter()) is not { } path) return;
            reviewer = path;
            // CountComments may return null, and then only the file name is shown; 1 gives
            // "markup" and other counts give "markups".
            var count = ResubmittalReport.CountComments(path);
            // The note shows the text after the last '/' of the path.
            pdfNote.SetLabel(path.Split('/').Last()
                + (count is null ? "" : $" · {count} commented {(count == 1 ? "markup" : "markups")}"));
        }
        pick.OnClicked += (_, _) => Pick();
        form.Value(FormGrid.Line(6, pick, pdfNote), FormWidth.Full);
        var xlsx = Gtk.CheckButton.NewWithLabel("Also save the responses as an Excel workbook");
        xlsx.SetActive(defaults.Xlsx);
        xlsx.SetTooltipText("Writes the comment-response table as an .xlsx beside the report");
        form.Value(xlsx, FormWidth.Natural);
        var sheet = new ReviewSheet("Resubmittal Report", ResubmittalReport.SheetBody(previousName),
            "Save Report…", "Cancel", 72);
        // Building the form needs no await, so the method returns Ask's task without being async
        // itself.
        async Task<ResubmittalSettings> Ask()
        {
            // A false answer from the sheet means it was cancelled, and the method returns null.
            if (!await sheet.AskAsync(Window, [form.Grid])) return null;
            return new ResubmittalSettings(project.GetText(), submission.GetText(), date.GetText(),
                firm.GetText(), (int)sens.GetSelected(), (int)dpi.GetSelected(),
                comments.GetBuffer().Text, reviewer, xlsx.GetActive());
        }
        return Ask();
    }

    // ── Revision control ────────────────────────────────────────────────────
    // Numbered, dated revisions: each can be added, changed or removed. A
    // bridge without them has the revision entries disabled.

    void DetectRevisionFeatures(HashSet<string> names)
    {
        // Each flag is true only when the bridge listed the matching function name.
        _hasRevisions = names.Contains("revisions");
        _hasInsertRevisionSchedule = names.Contains("insertRevisionSchedule");
        _hasTagRevision = names.Contains("setTagRevision");
        _hasDetectRevisions = names.Contains("detectRevisions");
    }

    void BuildRevisionActions()
    {
        // Every revision action is wrapped by Gated with Command.Revisions.
        DocAction("revision-cloud", Gated(Command.Revisions, () => ActivateToolAsync("revcloud", false)));
        DocAction("revision-schedule", Gated(Command.Revisions, () => ShowRevisionScheduleAsync()));
        DocAction("insert-revision-schedule", Gated(Command.Revisions, () => InsertRevisionScheduleAsync()));
        DocAction("detect-revisions", Gated(Command.Revisions, () => DetectRevisionsAsync()));
    }

    /// <summary>
    /// The caller supplies the enable callback; each action depends on _loaded and its own feature
    /// flag.
    /// </summary>
    void SyncRevisionActions(System.Action<string, bool> enable)
    {
        enable("revision-cloud", _loaded && _hasRevisions);
        enable("revision-schedule", _loaded && _hasRevisions);
        enable("insert-revision-schedule", _loaded && _hasInsertRevisionSchedule);
        // Only detect-revisions also checks Allowed(Command.Revisions) here.
        enable("detect-revisions", _loaded && _hasDetectRevisions && Allowed(Command.Revisions));
    }

    /// <summary>
    /// Every revision, tallied — or none, on a bridge that has no revisions.
    /// </summary>
    async Task<RevisionSchedule> LoadRevisionsAsync()
        => _hasRevisions ? RevisionSchedule.Parse(await ScriptStringAsync(Revisions.ScheduleScript)) : RevisionSchedule.Empty;

    /// <summary>Applies a revision tag patch to the selected markups; like any
    /// property edit, only where the edition allows it.</summary>
    void SetTagRevision(JsonObject patch)
    {
        // No selection, no tag support in the bridge, or an edition that can't edit properties
        // makes this do nothing.
        if (_selection.Length == 0 || !_hasTagRevision || !EditionRules.Allowed(Command.EditProperties, Edition.IsPro)) return;
        RunScriptAsync(Revisions.TagScript(_selection, patch));
        UpdateInspectorSoon();
    }

    async Task InsertRevisionScheduleAsync()
    {
        // The bridge must offer the insert before the edition is checked, so a bridge without it
        // shows no upgrade prompt.
        if (!_loaded || !_hasInsertRevisionSchedule) return;
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command"); return; }
        // The schedule is inserted with an empty options object.
        await Call("insertRevisionSchedule({})");
    }

    async Task ShowRevisionScheduleAsync()
    {
        if (!_loaded || !_hasRevisions) return;
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command"); return; }
        // Each editor operation maps to one bridge function through Revisions.Run. Renumbering
        // counts as done only when the script returns "true".
        var actions = new RevisionActions(
            LoadRevisionsAsync,
            async entry => await ScriptStringAsync(Revisions.Run("addRevision", entry)),
            async (from, to) => await ScriptStringAsync(Revisions.Run("renumberRevision", from, to)) == "true",
            async (number, field, value) => await ScriptStringAsync(
                Revisions.Run("updateRevision", number, new JsonObject { [field] = value })),
            async number => await ScriptStringAsync(Revisions.Run("removeRevision", number)),
            async number => await ScriptStringAsync(Revisions.Run("setCurrentRevision", number)),
            () => InsertRevisionScheduleAsync());
        // The editor asks for new revisions with AskRevisionAsync and beeps the display when it
        // refuses an input.
        var editor = new RevisionScheduleEditor(actions,
            (parent, title, body, suggested, okLabel) => AskRevisionAsync(parent, title, body, suggested, okLabel),
            () => Window.GetDisplay().Beep());
        // The sheet stays open until Done is pressed; the editor is closed after that.
        await new ReviewSheet("Revision Schedule",
                "Each revision with the clouds tagged with it across the document. Revision clouds are tagged with the current revision (●). Edit a number, date or description in place.",
                "Done", null, 60).AskAsync(Window, [editor.Root]);
        editor.Close();
    }

    /// <summary>Asks for a revision's number, date and description; null when
    /// cancelled.</summary>
    static async Task<JsonObject> AskRevisionAsync(Widget parent, string title, string body, string suggested, string okLabel)
    {
        var number = Entry.New();
        number.SetText(suggested);
        // Limits: 12 characters for the number, 40 for the date, 200 for the description.
        number.SetMaxLength(12);
        var date = Gtk.Entry.New();
        date.SetText(Revisions.Today());
        date.SetMaxLength(40);
        date.SetPlaceholderText("2026-10-13");
        var description = Gtk.Entry.New();
        description.SetMaxLength(200);
        description.SetPlaceholderText("e.g. Issued for permit");
        foreach (var field in new Gtk.Entry[] { number, date, description }) {
            field.SetActivatesDefault(true);       // Return is the default button's
            field.SetHexpand(true);
        }
        var form = new FormGrid(FormStyle.Sheet);
        var grid = form.Grid;
        form.Row("Number:", number, FormWidth.Short);
        form.Row("Date:", date, FormWidth.Short);
        form.Row("Description:", description, FormWidth.Full);
        // The sheet is started before focus moves to the description, so the suggested number is
        // kept and typing begins with the description.
        var ask = new ReviewSheet(title, body, okLabel, "Cancel", 60).AskAsync(parent, [grid]);
        description.GrabFocus();
        // Cancel gives null; otherwise the three texts become a revision entry.
        return await ask
            ? Revisions.Entry(number.GetText(), date.GetText(), description.GetText()) : null;
    }
}
