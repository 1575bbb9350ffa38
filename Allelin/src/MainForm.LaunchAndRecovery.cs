using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Allelin;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private OutlineTree _outline => _outlineSession.Tree;

    // Bookmarks come from the document's own outline. Opened as its tab only when there is
    // one (or the last one just went away, so its remover has something to stand on).
    private bool BookmarksTabAvailable => _bookmarks.Count > 0 || _outline.Edited;

    // The focus ring around the drawing during keyboard navigation: four thin
    // panels just inside the viewer's edge (moving the hosted browser control
    // would disturb WebView2's window placement).
    private void FlashDrawingRing()
    {
        // Cleared first, so repeated flashes replace the ring instead of stacking more panels.
        ClearDrawingRing();
        var host = _webView.Parent;
        if (host == null) return;
        // Two logical pixels, scaled for DPI: 4 device pixels at 200%.
        int width = LogicalToDeviceUnits(2);
        var edge = _webView.Bounds;
        var sides = new[]
        {
            (new Rectangle(edge.X, edge.Y, edge.Width, width), AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right),
            (new Rectangle(edge.X, edge.Bottom - width, edge.Width, width), AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right),
            (new Rectangle(edge.X, edge.Y, width, edge.Height), AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left),
            (new Rectangle(edge.Right - width, edge.Y, width, edge.Height), AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right),
        };
        foreach (var (bounds, anchor) in sides)
        {
            var side = new Panel
            {
                Bounds = bounds,
                Anchor = anchor,
                BackColor = Chrome.Accent,
                Enabled = false,
                TabStop = false,
                AccessibleRole = AccessibleRole.None,
            };
            host.Controls.Add(side);
            // Keeps each side above the viewer and any sibling added after it.
            side.BringToFront();
            _drawingRing.Add(side);
        }
        // One timer is kept and reused. Each flash restarts it, so the ring stays for the full
        // interval after the latest flash.
        if (_drawingRingTimer == null)
        {
            _drawingRingTimer = new System.Windows.Forms.Timer();
            _drawingRingTimer.Tick += (_, _) => ClearDrawingRing();
        }
        // 1100 ms with reduced motion, otherwise 1320 ms.
        _drawingRingTimer.Interval = 1100 + (Chrome.ReduceMotion ? 0 : 220);
        _drawingRingTimer.Start();
    }

    private void ClearDrawingRing()
    {
        // Stopped so a tick does not fire after the ring has been cleared by another route.
        _drawingRingTimer?.Stop();
        foreach (var side in _drawingRing)
        {
            // A side may already have lost its parent.
            side.Parent?.Controls.Remove(side);
            side.Dispose();
        }
        _drawingRing.Clear();
    }

    private void RevealListSelection()
    {
        // A selection in another file's rows takes precedence over this list.
        if (RevealOtherFileSelection())
            return;
        if (SelectedListIds().Count == 0) { System.Media.SystemSounds.Beep.Play(); return; }
        ShowSelectedRows();
        _markupList.Focus();
    }

    private void DeleteListSelection()
    {
        var ids = SelectedListIds();
        // Beeps when nothing is selected, the view is not ready, or the selection includes rows
        // from other files.
        if (ids.Count == 0 || !_ready || !SelectionIsOpenFileOnly()) { System.Media.SystemSounds.Beep.Play(); return; }
        // The edition check comes after the basic checks, so the upgrade prompt appears only for a
        // delete that could otherwise run.
        if (!Allowed(Command.Delete))
        {
            UpgradePrompt.Show(this);
            return;
        }
        // A single markup is deleted without asking. Undo covers it.
        if (ids.Count > 1)
        {
            var delete = new TaskDialogButton("Delete", true, true);
            var confirm = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = $"Delete {ids.Count} markups?",
                Text = "Edit ▸ Undo (Ctrl+Z) brings them back.",
                Buttons = { delete, TaskDialogButton.Cancel },
                DefaultButton = delete,
                Icon = TaskDialogIcon.Warning,
            };
            var chosen = TaskDialog.ShowDialog(this, confirm, TaskDialogStartupLocation.CenterOwner);
            // Cancel and closing the dialog both return here.
            if (chosen != delete) return;
        }
        // [select] first — one action, one undo step.
        var script = Js.Statement("select", new JsonArray(
            ids.Select(id => (JsonNode)id).ToArray()))
            + Js.Statement("deleteSelection")
            + " 0";
        // The script ends with the literal 0, so its completion value is that number and not
        // whatever deleteSelection returns.
        ExecAsync(script);
    }

    // Steps the list to the nearest group's first row, from the first selected row.
    // Opens the group if it was collapsed.
    private void StepListGroup(int step)
    {
        // One entry per row: the group index for a header row, null for a markup row.
        var kinds = _list.Items.Select(i => i.IsHeader ? (int?)i.Group : null).ToList();
        int target;
        if (!_list.Grouped || _list.Groups.Count == 0)
            target = ListKeys.EdgeRow(kinds, step);
        else
        {
            // -1 when nothing is selected.
            var from = _markupList.SelectedIndices.Count > 0 ? _markupList.SelectedIndices.Cast<int>().Min() : -1;
            var group = ListKeys.GroupStepTarget(kinds, from, _list.Groups.Count, step);
            if (group < 0) { System.Media.SystemSounds.Beep.Play(); return; }
            // Opening a group refills the list, so row indices shift. The header is found by
            // scanning the refilled items, not from the earlier kinds list.
            if (!_list.IsOpen(group)) { _list.Open(group); FillList(); }
            int header = -1;
            for (int r = 0; r < _list.Items.Count && header < 0; r++)
                if (_list.Items[r].IsHeader && _list.Items[r].Group == group) header = r;
            // The target is the row right after the group's header, and only when that row is a
            // markup. An empty group, or a header on the last row, leaves -1 and beeps.
            target = header >= 0 && header + 1 < _list.Items.Count && !_list.Items[header + 1].IsHeader
                ? header + 1 : -1;
        }
        if (target < 0) { System.Media.SystemSounds.Beep.Play(); return; }
        _markupList.ClearSelected();
        _markupList.SetSelected(target, true);
        _markupList.Caret = target;
        ScrollListTo(target);
    }

    // --- Acceptance dump ---
    //
    // After the window settles, reports what names the accessibility tree offers — for the
    // drawing and for every panel the formatter can see — and whether the keyboard reaches
    // the window where you are standing. Written to stderr and to allelin-axdump.txt in the
    // temp directory, so the numbers survive the callout.
    private void BeginAxDump()
    {
        // Maximising over a custom title bar pushes the window past every edge, and
        // the windows screenshot then captures the wallpaper rather than Allelin.
        var work = Screen.FromControl(this).WorkingArea;
        // Restored before setting Bounds, since Bounds set on a maximised window would not apply
        // until it is restored.
        WindowState = FormWindowState.Normal;
        Bounds = work;

        // A dump that cannot see its panel must not hang the lane waiting for it.
        var watchdog = new System.Threading.Timer(_ => { Console.Error.WriteLine("[axdump] timed out"); Environment.Exit(2); }, null, 60000, Timeout.Infinite);

        // 3.5 s for the window to settle, then 1 s more for the selection to reach the
        // accessibility tree.
        After(3500, () =>
        {
            // Records where the keyboard sits before the probes below move focus.
            _axLaunchPane = CurrentPane() is { } pane
                ? PaneName(pane)
                : FocusedControl()?.GetType().Name ?? "none";
            var drawing = _model.Markups.FirstOrDefault(m => Markup.Type(m) != "unknown");
            if (drawing != null) Call("select", new JsonArray(Markup.Id(drawing)));

            After(1000, () =>
            {
                var lines = new List<string>();
                ReportAx(lines);
                ProbeKeys(lines);
                foreach (var line in lines) Console.Error.WriteLine(line);
                // A failed write is ignored. The lines have already gone to stderr.
                try { File.WriteAllLines(Path.Combine(Path.GetTempPath(), "allelin-axdump.txt"), lines); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                // Disposed before exiting, so the watchdog cannot report a timeout after a
                // finished dump.
                watchdog.Dispose();
                Environment.Exit(0);
            });
        });
    }

    private void After(int ms, Action run)
    {
        var timer = new System.Windows.Forms.Timer { Interval = ms };
        // One-shot: the timer stops and disposes itself on its first tick, and skips the action if
        // the form is gone.
        timer.Tick += (_, _) => { timer.Stop(); timer.Dispose(); if (!IsDisposed) run(); };
        timer.Start();
    }

    private void ReportAx(List<string> lines)
    {
        // Labels are applied before the audit, so the audit counts them.
        A11y.LabelTree(this);
        var panels = new[]
        {
            ("Sheets sidebar", (Control)_sidebar),
            ("Sheets strip", _filmstrip),
            ("Properties", _inspector),
            ("Markups List", _listPanel),
        }.Where(p => !p.Item2.Visible);

        var audit = A11y.Audit(this, panels);
        lines.AddRange(audit.Lines.Select(l => $"[ax] {l}"));
        lines.AddRange(audit.Unlabeled.Select(u => $"[ax] unlabeled: {u}"));
        lines.Add(AccessibleText.AuditSummary(audit.Elements, audit.Named, audit.UnlabeledByRole));
    }

    private void ProbeKeys(List<string> lines)
    {
        lines.Add($"[keys] keyboard at open: {_axLaunchPane}");

        var fields = new List<(string Name, Control Host)>
        {
            ("Search", _searchBox),
            ("Markups filter", _filterBox),
        };
        if (FirstField(_inspectorGrid) is Control inspectorField)
            fields.Add(("Properties " + (inspectorField.AccessibleName ?? "field"), inspectorField));
        fields.Add(("Drawing", _webView));

        var wronglyCaptured = 0;
        foreach (var (name, host) in fields)
        {
            // Only visible fields are focused. A field that would not take focus is never counted
            // as wrong.
            bool focused = host.Visible && host.Focus();

            // Counts focus inside the drawing's hosted control, not only on the control itself.
            bool toolPool = FocusedControl() is { } f &&
                (f == _webView || _webView.Contains(f));
            bool toolPoolExpected = host == _webView;
            if (focused && toolPool != toolPoolExpected) wronglyCaptured++;
            lines.Add($"[keys] R with {name} focused{(focused ? "" : " (could not focus)")}: {(toolPool ? "chose a tool" : "went to the field")}"
                + (focused && toolPool != toolPoolExpected ? "   <-- WRONG" : ""));
        }
        // Focus goes back to the drawing so the Ctrl+Tab journey starts there.
        _webView.Focus();

        // Ctrl+Tab from the drawing must reach every panel and come back.
        var journey = new List<string>();
        var panes = FocusPanes().Count;
        // One step per pane, so a complete cycle ends back on the drawing.
        for (int i = 0; i < panes; i++)
        {
            CyclePane(forward: true);
            journey.Add(CurrentPane() is { } pane ? PaneName(pane) : "?");
        }
        lines.Add("[keys] Ctrl+Tab from the drawing: " + string.Join(" → ", journey));
        lines.Add($"[keys] tool keys reaching text fields: {wronglyCaptured}");
    }

    // ── Autosave wiring ──────────────────────────────────────────────────

    private void ResetRecovery()
    {
        _awaitingRecovery = false;
        _recoveredOpen = false;
        _protectedShown = false;
    }

    /// Mirror the setting into the page, which keeps its own copy to measure idleness.
    private void PushAutosave()
    {
        // Sent only when the page defines setAutosave. The compaction script is sent either way.
        if (HasPageFunction("setAutosave"))
            Call("setAutosave", AutosaveSetting.Seconds(AppSettings.AutosaveMinutes, Edition.IsPro));
        ExecAsync(Compaction.SetScript(AppSettings.CompactAfter));
    }

    /// Ask once the window is shown.
    private void BeginRecovery(string autosave, DateTime time)
    {
        _awaitingRecovery = true;
        // Id and path are captured now, so the offer names the drawing that had the autosave even
        // if the fields change before the window is shown.
        var id = _docId;
        var path = _path;
        WhenShown(() => OfferRecovery(id, path, autosave, time));
    }

    /// <summary>Offers the document's newer autosave back: Recover opens it in the document's
    /// place as unsaved changes, Discard deletes it and opens the file as it is on disk.</summary>
    private void OfferRecovery(string? id, string? path, string autosave, DateTime time)
    {
        if (IsDisposed || id == null || path == null) return;
        TaskDialogButton recover = new(SaveTexts.Recover), discard = new(SaveTexts.Discard);
        var choice = TaskDialog.ShowDialog(this, new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = SaveTexts.RecoverTitle(time, DateTime.Now),
            Text = SaveTexts.RecoverBody(Path.GetFileName(path)),
            Buttons = { discard, recover },
            DefaultButton = recover,
        }, TaskDialogStartupLocation.CenterOwner);
        // Another document may have opened while the question was up.
        if (IsDisposed || _docId != id) return;
        var recovered = choice == recover && File.Exists(autosave);
        if (recovered)
        {
            _docs.Unregister(id);
            _docId = _docs.RegisterRecovered(path, autosave);
        }
        else AutosaveStore.Shared.Remove(path);
        _awaitingRecovery = false;
        _recoveredOpen = recovered;
        SendOpen();
    }

    // A dialog before the window is visible has nothing to hang off.
    private void WhenShown(Action action)
    {
        // BeginInvoke even when already shown, so the dialog runs after the current handler
        // instead of inside it.
        if (IsHandleCreated && Visible) BeginInvoke(action);
        else Shown += OnShown;
        void OnShown(object _, EventArgs _2)
        {
            // Unsubscribes first, so the action runs once even if Shown is raised again.
            Shown -= OnShown;
            BeginInvoke(action);
        }
    }

    private void OnAutosaveFailed(AutosaveFailure failure)
    {
    }

    /// <summary>Shows the protection notice once.</summary>
    private void OnProtected(string message)
    {
        if (_protectedShown) return;
        // Set before queuing, so a second notice arriving before the first is shown does not queue
        // another.
        _protectedShown = true;
        var name = DisplayName;
        BeginInvoke(() =>
        {
            // The form may have closed between queuing and running.
            if (!IsDisposed) ShowAlert(SaveTexts.ProtectedTitle(name), message, TaskDialogIcon.Information);
        });
    }

    private void ShowAlert(string heading, string text, TaskDialogIcon icon)
    {
        var page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = heading,
            Text = text,
            Icon = icon,
        };
        page.Buttons.Add(TaskDialogButton.OK);
        TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner);
    }

    // ── Autosave protocol (a PUT on the page's own url) ─────────────────

    private CoreWebView2WebResourceResponse AutosaveFromPage(
        CoreWebView2Environment env, string id, Stream body)
    {
        var target = _docs.PutTargetOf(id, PutKind.Autosave);
        // An id with no autosave target gets 404, still with CORS headers.
        if (target == null) return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        if (body == null) return Failure(env, 400, "Bad Request",
            "The drawing view sent no data to autosave.");
        try
        {
            // The page's body stream is disposed here whether or not the write succeeds.
            using (body)
            using (var copy = new MemoryStream())
            {
                body.CopyTo(copy);
                AutosaveStore.Shared.Write(target, copy.ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or NotSupportedException)
        {
            return Failure(env, 500, "Not Autosaved",
                ex is InvalidDataException ? ex.Message : SafeWriter.Describe(ex, target));
        }
        // Empty 200, with the CORS headers so the page can read the response.
        return env.CreateWebResourceResponse(null, 200, "OK",
            Cors + "\r\nContent-Length: 0");
    }

    private static CoreWebView2WebResourceResponse Failure(
        CoreWebView2Environment env, int status, string phrase, string reason)
    {
        // Content-Length counts bytes, not characters. "é" is one character but two UTF-8 bytes.
        var bytes = Encoding.UTF8.GetBytes(reason);
        var stream = new MemoryStream(bytes);
        return env.CreateWebResourceResponse(stream, status, phrase,
            $"Content-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\n{Cors}");
    }

    // A FRESH save of the drawing we were viewing retires the copy —
    // including Save As into the original's folder.
    private void NoteDocumentSaved(string id, string target)
    {
        AutosaveStore.Shared.Remove(target);
        // After Save As to a new path, the copy kept under the old path is removed too.
        if (_path != null && !AppSettings.SamePath(_path, target)) AutosaveStore.Shared.Remove(_path);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Only after the user agreed. Autosave held page state until the last moment;
        // forgetting it on every close would throw that away with dirty tabs still open.
        if (_closeConfirmed && _path != null) AutosaveStore.Shared.Remove(_path);
        base.OnFormClosed(e);
    }

    // ── Compare Sets (Pro) ────────────────────────────────────────────────

    // Either the folder's previous sibling, or a file when the open PDF holds several sheets.
    private void AddBatchCompareItem(ToolStripMenuItem setMenu)
    {
        _batchCompareItem = new ToolStripMenuItem("Compare Sets…", null, (_, _) => CompareSetsAsync())
        {
            ToolTipText = "Compare this issue with the previous one, sheet by sheet by sheet number",
        };
        setMenu.DropDownItems.Add(_batchCompareItem);
    }

    /// One rule for enabled, text and tip, so the menu and its tooltip cannot disagree.
    private void UpdateBatchCompareItem()
    {
        if (_batchCompareItem == null) return;
        bool pro = Edition.IsPro;
        bool few = BatchCompare.Available(_setFolder != null, _setFiles.Count, _path != null, SheetCount);
        // Also disabled while another set operation is busy or showing progress.
        _batchCompareItem.Enabled = pro && few && _ready && !_setBusy && _setProgress == null;
        _batchCompareItem.ToolTipText = !pro ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings."
            : !few ? "Open a folder set, or a file of several sheets"
            : "Compare this issue with the previous one, sheet by sheet by sheet number";
    }

    private async Task CompareSetsAsync()
    {
        // Rechecked here because the command can arrive while the menu's enabled state is stale.
        if (!BatchCompare.Available(_setFolder != null, _setFiles.Count, _path != null, SheetCount)
            || _setBusy || _setProgress != null || !_ready || !RequirePro())
            return;

        string previous;
        if (_setFolder != null)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose the folder with the previous issue. Sheets are paired by sheet number (the title block's, else the file name).",
                UseDescriptionForTitle = true,
                InitialDirectory = Path.GetDirectoryName(_setFolder.TrimEnd('\\', '/')) ?? "",
            };
            previous = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
        }
        else
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Compare Sets",
                Filter = "PDF documents (*.pdf)|*.pdf",
                InitialDirectory = Path.GetDirectoryName(_path) ?? "",
            };
            previous = dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }
        // Cancelling either dialog ends the command.
        if (previous == null) return;

        // A folder the user knows by its name; a file has no folder to call a name.
        string previousName = Path.GetFileName(previous.TrimEnd('\\', '/'));
        // For a single file, the set is just the open file.
        var inSet = _setFolder == null ? new List<string> { _path } : _setFiles.Select(f => f.Path).ToList();
        var previousFiles = BatchCompare.PreviousFiles(previous, inSet, AppSettings.SamePath);
        if (previousFiles.Count == 0)
        {
            System.Windows.Forms.MessageBox.Show(this, $"“{previousName}” has no PDFs other than this issue's.",
                Edition.DisplayName, System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        var settings = BatchCompareOptionsDialog.Ask(this, previousName, BatchCompare.Last);
        if (settings == null) return;
        // Kept as the defaults for the next run.
        BatchCompare.Last = settings;

        string current = _setFolder != null
            ? Path.GetFileName(_setFolder.TrimEnd('\\', '/')) : Path.GetFileName(_path);
        // Named and saved before the crunch, so a run that runs a while can be abandoned
        // and still keep the pages it had reached. SaveFileDialog's own prompt is what
        // asks about replacing — no second confirmation after it.
        string report = null, reportId = null;
        if (settings.Report)
        {
            using var dialog = new SaveFileDialog
            {
                Title = "Compare Report",
                Filter = "PDF documents (*.pdf)|*.pdf",
                OverwritePrompt = true,
                FileName = BatchCompare.ReportFileName(Path.GetFileNameWithoutExtension(current)),
                InitialDirectory = Path.GetDirectoryName((_setFolder ?? _path).TrimEnd('\\', '/')) ?? "",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            report = dialog.FileName;
            // Registered so the page can write the report through a document URL.
            reportId = _docs.Register(report);
            _docs.SetExportTarget(reportId, report);
        }

        var files = inSet.Select(p => SetBatch.FileArg(DocUrl(p), p)).ToList();
        var previousArg = SetBatch.FilesArg(
            previousFiles.Select(p => SetBatch.FileArg(DocUrl(p), p)).ToList());

        var run = await RunSetOpAsync(SetOp.Compare,
            "return await window.allelin.batch.compareSets(files, args.previous, args)",
            files,
            settings.ToArgs(previousArg, OpenKey,
                report == null ? null : DocumentBase + reportId,
                current, previousName));
        // Unregistered whether the run succeeded, failed or returned null. The page can no longer
        // write the report after this.
        if (reportId != null) _docs.Unregister(reportId);   // URLs are 404 from here on
        if (run == null) return;

        // Runs before the error check, so it applies to failed runs too.
        await AfterSetRunAsync(run);
        string error = run.Error;
        if (error != null)
        {
            ShowSetReport("Couldn't compare the sets", error, warning: true);
            return;
        }

        var result = BatchCompareResult.From(run.Results, run.Extra);
        if (result.Cancelled)
        {
            ShowSetReport("Compare Sets stopped",
                BatchCompare.StoppedText(result, report == null ? null : Path.GetFileName(report)),
                warning: false);
            return;
        }
        // Clouds are drawn on the open drawing only when the result has regions in it.
        if (result.OpenRegions.Count > 0)
            await PageAsync(
                "return window.allelin.compare.cloud(regions, style).length",
                new JsonObject
                {
                    ["regions"] = result.OpenRegions.DeepClone(),
                    ["style"] = new JsonObject { ["stroke"] = settings.Stroke, ["width"] = 1.5 },
                });
        ShowSetReport(BatchCompare.ResultTitle(result),
            BatchCompare.ResultBody(result, previousName,
                report == null ? null : Path.GetFileName(report)),
            warning: false);
        if (_setFolder != null) await ReloadSetListAsync();
    }
}
