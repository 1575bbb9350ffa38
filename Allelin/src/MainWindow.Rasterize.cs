/*
 * Handles three groups of window commands that talk to the web page through script calls:
 * importing, switching and applying user profiles; the Rasterize Sheets flow with its slow-sheet
 * hint; and the redaction commands. The rasterize flow moves from the options sheet to an optional
 * region drag on the page, which reports back through OnRasterizeRegion and reopens the sheet with
 * the same model. It then runs either in place or as a saved copy. The _docToolsBusy and
 * _redactBusy flags and the page's detected features gate the actions, and the Sync methods turn
 * them on or off. Because every await can outlive the window, the code checks _closed after each
 * one before touching widgets or state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Adw;
using Gdk;
using Gio;
using Gtk;
using WebKit;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

/// <summary>
/// One document window: native toolbar, inspector, and the web view showing the marked-up PDF.
/// </summary>
internal sealed partial class MainWindow
{
    /// <summary>
    /// Feature flags filled by DetectRedactionFeaturesAsync, plus the cached Mark Search state that
    /// SyncMarkSearchMenu computes and the redact-mark-search action reads.
    /// </summary>
    private bool _hasRedactText, _hasRedactCount, _hasRedactApply, _hasRedactSearch, _markSearchOn, _redactBusy;
    private Button _markSearchButton;
    /// <summary>
    /// The model waiting for a region drag; set only while pickRegion is running on the page, and
    /// cleared by OnRasterizeRegion or when the pick fails to start.
    /// </summary>
    private RasterizeModel? _rasterizePicking;
    /// <summary>
    /// _rasterizeHint is true while the status bar shows the slow-sheet hint, and it also decides
    /// whether a click on the selection count opens the hint menu.
    /// </summary>
    private bool _rasterizeHint, _hasImportRevuProfile;
    /// <summary>
    /// Built on first use and reused for each later popup.
    /// </summary>
    private PopoverMenu? _rasterizeHintMenu;
    /// <summary>
    /// Created lazily, one per window, and stopped when the window closes so no callback fires
    /// after close.
    /// </summary>
    private UiTimer? _rasterizeHintTimer, _rasterizeNoteTimer;

    private async Task<System.Text.Json.Nodes.JsonObject> ReadRevuProfileAsync(string file)
    {
        var name = Path.GetFileName(file);
        // The profile is parsed by page script, so the drawing view must be ready and must expose
        // the import function.
        if (!_pageReady || !_hasImportRevuProfile)
        {
            throw new InvalidDataException("Open a drawing first: Allelin PDF reads a Revu profile's tool sets in the drawing view.");
        }
        // The file is read on a worker thread so a large profile doesn't stall the UI thread; the
        // bytes and file name then go to the page.
        var data = await Task.Run(() => System.IO.File.ReadAllBytes(file));
        // The generous three-minute timeout leaves room for a large profile to be parsed.
        var answer = await PageAsync("return await window.allelin.importRevuProfile(data, name);",
            RevuProfile.PageArgs(data, name), TimeSpan.FromMinutes(3));
        return RevuProfile.FromAnswer(answer, name);
    }

    private async Task<ProfileOptions> AskImportOptionsAsync(System.Text.Json.Nodes.JsonObject profile)
    {
        var boxes = new Dictionary<ProfileGroup, CheckButton>();
        // Each dropdown uses index 0 for Replace and index 1 for Merge, and the result below is
        // read back by that index. Tool sets stay at Replace by default while the other three
        // start at Merge.
        var toolMode = A11y.Named(DropDown.NewFromStrings(["Replace", "Merge"]), "Tool sets: replace or merge", null);
        var columnMode = A11y.Named(DropDown.NewFromStrings(["Replace", "Merge"]), "Custom columns: replace or merge", null);
        columnMode.SetSelected(1);
        var shortcutMode = A11y.Named(DropDown.NewFromStrings(["Replace", "Merge"]), "Keyboard shortcuts: replace or merge", null);
        shortcutMode.SetSelected(1);
        var viewMode = A11y.Named(DropDown.NewFromStrings(["Replace", "Merge"]), "Markups List views: replace or merge", null);
        viewMode.SetSelected(1);
        viewMode.SetTooltipText("Replace: the profile's Markups List views only. Merge: the profile's views first, then yours with other names.");
        shortcutMode.SetTooltipText("Replace: only the profile's shortcut changes. Merge: your changes stay, the profile's win where both change a command.");
        toolMode.SetTooltipText("Replace: your tool sets become the profile's (stamps and signatures stay). Merge: yours stay, the profile's new tools are added.");
        columnMode.SetTooltipText("Replace: the profile's columns only. Merge: your profile columns stay, new names are added.");

        var grid = Grid.New();
        grid.AddCssClass(FormStyle.Sheet.CssClass);
        grid.SetRowSpacing((uint)FormStyle.Sheet.RowSpacing);
        grid.SetColumnSpacing((uint)FormStyle.Sheet.PairGap);
        var row = 0;
        // Each profile group gets one row with a checkbox, a detail note, and, for the four groups
        // that offer a mode and are available, a Replace/Merge dropdown in column 2. Groups the
        // profile lacks show as checkboxes that are unticked and greyed out.
        foreach (var content in ProfileFile.Contents(profile))
        {
            var box = CheckButton.NewWithLabel(ProfileGroups.Title(content.Group));
            box.SetActive(content.Available);
            box.SetSensitive(content.Available);
            boxes[content.Group] = box;
            var note = FormGrid.NoteBeside(content.Detail);
            note.SetEllipsize(Pango.EllipsizeMode.End);
            note.SetMaxWidthChars(34);
            note.SetHexpand(true);
            box.SetValign(Align.Baseline);
            // Centres the row on its baseline so the checkbox label lines up with the note and the
            // dropdown.
            grid.SetRowBaselinePosition(row, BaselinePosition.Center);
            grid.Attach(box, 0, row, 1, 1);
            grid.Attach(note, 1, row, 1, 1);
            if (content.Available)
            {
                if (content.Group == ProfileGroup.ToolSets)
                {
                    grid.Attach(toolMode, 2, row, 1, 1);
                }
                else if (content.Group == ProfileGroup.Columns)
                {
                    grid.Attach(columnMode, 2, row, 1, 1);
                }
                else if (content.Group == ProfileGroup.Shortcuts)
                {
                    grid.Attach(shortcutMode, 2, row, 1, 1);
                }
                else if (content.Group == ProfileGroup.Views)
                {
                    grid.Attach(viewMode, 2, row, 1, 1);
                }
            }
            row++;
        }

        // A cancelled sheet returns null, and callers take that to mean no import.
        if (!await FormSheet.AskAsync(Window, ProfileText.ImportTitle(ProfileFile.Name(profile)),
                ProfileText.ImportInfo(profile, System.Globalization.CultureInfo.CurrentCulture), grid, "Import", "Cancel", null, null, 0))
        {
            return null;
        }

        // Only groups that are both ticked and available are imported. The sensitivity test drops
        // unavailable groups even if something turned their checkbox on.
        var groups = boxes
            .Where(kv => kv.Value.GetActive() && kv.Value.IsSensitive())
            .Select(kv => kv.Key)
            .ToHashSet();
        // Column, shortcut and view modes become plain Merge booleans (index 1), while tool sets
        // map to the ToolMode enum.
        return new ProfileOptions(groups,
            toolMode.GetSelected() == 1 ? ToolMode.Merge : ToolMode.Replace,
            columnMode.GetSelected() == 1,
            shortcutMode.GetSelected() == 1,
            viewMode.GetSelected() == 1);
    }

    internal async Task<bool> ChooseProfileAsync(string name)
    {
        if (!RequirePro())
        {
            return false;
        }

        var service = ProfileService.Default;
        System.Text.Json.Nodes.JsonObject profile;
        // Only read, format and permission errors are shown to the user; any other exception
        // passes up to the caller.
        try
        {
            profile = service.Library.Read(name);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(Window, "Couldn't read the profile", error.Message);
            return false;
        }

        if (!await Dialogs.ConfirmAsync(Window, ProfileText.SwitchTitle(ProfileFile.Name(profile)), ProfileText.SwitchBody, "Switch"))
        {
            return false;
        }

        // The confirm dialog awaited, so the window may have closed meanwhile; switching then
        // would touch a closed window.
        if (_closed)
        {
            return false;
        }

        // The switch goes through the shared service, and the application rebuilds menus across
        // windows so each one lists the new active profile.
        service.SwitchTo(profile);
        _app.RefreshMenus();
        return true;
    }

    private async Task AddProfileColumnsAsync()
    {
        if (!RequirePro() || !_loaded || !_hasSetColumns)
        {
            return;
        }
        // Item1 holds the profile columns to send to the page and Item2 the count of columns
        // missing from the document; a count of 0 ends with a note instead of a page call.
        var probe = ProfileService.Default.ColumnsForDocument(DocumentProfileColumns());
        var add = probe.Item1;
        if (probe.Item2 == 0)
        {
            await Dialogs.InfoAsync(Window, "The document has every profile column already", "");
            return;
        }
        // The columns go to the page as one JSON array literal inside the setColumns call.
        await Call("setColumns(" + new System.Text.Json.Nodes.JsonArray([.. add.Select(a => (System.Text.Json.Nodes.JsonNode)a)]).ToJsonString() + ")");
    }

    private Task ManageProfilesAsync()
    {
        if (RequirePro())
        {
            ProfilesManagerDialog.Show(Window, this);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// After a profile settings change: the menu and the inspector's status row are rebuilt
    /// when the status names changed, the markups list when its Modified By setting changed,
    /// and the profiles menu every time.
    /// </summary>
    private void OnProfileSettingsChanged()
    {
        if (_closed)
        {
            return;
        }
        // Names are joined with newlines so one string comparison detects any rename, addition or
        // reorder; for example, changing ["Open","Done"] to ["Open","Closed"] changes the key from
        // "Open\nDone" to "Open\nClosed".
        var newStatusNames = string.Join("\n", StatusNames);
        if (newStatusNames != _statusNamesBuilt)
        {
            _statusNamesBuilt = newStatusNames;
            // The menu is rebuilt because it lists the status names.
            _menuBar.SetMenuModel(BuildMenu());
            RefreshStatusRow();
        }
        if (AppSettings.ListShowModifiedBy != _modifiedByBuilt)
        {
            _modifiedByBuilt = AppSettings.ListShowModifiedBy;
            RefreshMarkupsList();
        }
        RebuildProfilesMenu();
    }

    private void RefreshStatusRow()
    {
        // Keeps the earlier loading state and restores it afterwards, so a model swap made during
        // an outer inspector load leaves that load still marked.
        var loading = _inspLoading;
        _inspLoading = true;
        try
        {
            // Swapping the status list happens with _inspLoading set, so the inspector treats the
            // change as loading rather than as an edit.
            _inspStatus.SetModel(StringList.New(StatusNames));
        }
        finally
        {
            _inspLoading = loading;
        }
        // Reselects the status for the current markup against the new list.
        UpdateInspector();
    }

    /// <summary>
    /// The Rasterize Sheets… actions, the slow-sheet hint's own two, and the click on the
    /// selection count that opens the hint's menu while the hint shows.
    /// </summary>
    private void BuildRasterizeActions()
    {
        // The menu command starts with no page, so the sheet begins at the current page plus any
        // selected sheets.
        Action("rasterize-sheets", () => RasterizeSheetsAsync());

        Action("rasterize-hint-open", () =>
        {
            // The page is read before HideRasterizeHint so the hint's sheet stays with the
            // command. A negative page means the slow sheet wasn't known, and the call then falls
            // back to the menu behaviour.
            var page = _rasterizeHintPage;
            HideRasterizeHint();
            RasterizeSheetsAsync(page < 0 ? null : page);
        });

        Action("rasterize-hint-off", () =>
        {
            // The setting is persisted, so the hint stays off in later sessions as well.
            AppSettings.RasterizeHintOff = true;
            HideRasterizeHint();
        });

        var hintClick = GestureClick.New();
        // Button 0 lets the gesture react to every mouse button, not only the primary one.
        hintClick.SetButton(0);
        hintClick.OnReleased += delegate
        {
            // Outside the hint, the selection count does nothing special on click.
            if (_rasterizeHint)
            {
                ShowRasterizeHintMenu();
            }
        };
        _statusSelection.AddController(hintClick);
    }

    private void SyncRasterizeActions(Action<string, bool> enable)
    {
        // Both actions share one condition, so the hint's Rasterize command is off whenever the
        // menu command is.
        var on = RasterizeMenu.Enabled(Edition.IsPro, _pageReady, _loaded, _path != null, PageTotal, _docToolsBusy);
        enable("rasterize-sheets", on);
        enable("rasterize-hint-open", on);
    }

    private async Task RasterizeSheetsAsync(int? page = null, RasterizeModel model = null)
    {
        // Same gates as SyncRasterizeActions, checked again because the hint, a region answer or a
        // stale action can start this method directly.
        if (!RequirePro() || !_pageReady || !_loaded || _path is not { } path || PageTotal == 0 || _docToolsBusy)
        {
            return;
        }
        // A model passed in comes back from the region pick and keeps its edited state; only a
        // fresh run builds one from the stored settings.
        if (model == null)
        {
            var (stored, note) = RasterizeModel.FromStored(DocToolsSettings.Shared.Rasterize);
            // A page outside 0 to PageTotal−1 falls back to the current page; with PageTotal 5,
            // page 7 or −1 becomes _pageIndex. A run started from the hint (page given) ignores
            // the selected sheets and starts from that sheet alone.
            model = new RasterizeModel(page is int p and >= 0 && p < PageTotal ? p : _pageIndex, PageTotal,
                page == null ? SelectedSheets : [], stored, note);
        }
        // The sheet gets two page callbacks: one plans a run for given options, and one scans for
        // heavy sheets with a progress dialog whose cancel script stops the scan.
        var end = await RasterizeSheet.AskAsync(Window, model,
            o => PageAsync("return window.allelin.rasterize.plan(o);", RasterizePage.Options(o), RasterizePage.PlanTimeout),
            () => PageWithProgressAsync("Finding heavy sheets", "window.allelin.rasterize.cancel(); 0",
                "return await window.allelin.rasterize.sheets();", new System.Text.Json.Nodes.JsonObject()));
        if (_closed)
        {
            return;
        }
        // Options are stored however the sheet ended, so even a cancelled sheet remembers its
        // edits next time.
        DocToolsSettings.Shared.Rasterize = model.ToStored();
        if (end == RasterizeEnd.DrawRegion)
        {
            // Returns at once; the run continues later in OnRasterizeRegion, which reopens the
            // sheet with this same model.
            await PickRasterizeRegionAsync(model);   // its window closes while the mark is drawn
            return;
        }
        if (end != RasterizeEnd.Run)
        {
            return;
        }
        // A model that can't turn into page options ends the flow quietly.
        if (model.ToPage(out _) is not { } options)
        {
            return;
        }
        if (model.Replace)
        {
            await RasterizeReplaceAsync(options);
        }
        else
        {
            await RasterizeCopyAsync(path, options);
        }
    }

    /// <summary>
    /// Lets a rectangle be dragged on the page for the region to rasterize; the answer comes
    /// back through <see cref="OnRasterizeRegion"/>.
    /// </summary>
    private async Task PickRasterizeRegionAsync(RasterizeModel model)
    {
        _rasterizePicking = model;
        // An untimed note, so the instruction stays until the drag ends.
        ShowRasterizeNote("Drag a rectangle around the area to rasterize · Esc cancels", timed: false);
        var answer = await PageAsync("return window.allelin.rasterize.pickRegion();", new System.Text.Json.Nodes.JsonObject());
        // An Ok answer only means picking started; the model stays in _rasterizePicking until the
        // page sends the region. Only a failure to start is cleared and reported here.
        if (_closed || answer.Ok)
        {
            return;
        }
        _rasterizePicking = null;
        ShowRasterizeNote("");
        await Dialogs.InfoAsync(Window, "Couldn't rasterize the sheets", answer.Error);
    }

    private void OnRasterizeRegion(System.Text.Json.JsonElement m)
    {
        // A region message with no pending model, such as a repeat or one after failure, is
        // ignored; the field is cleared before parsing so later messages are ignored too.
        var model = _rasterizePicking;
        if (model == null)
        {
            return;
        }
        _rasterizePicking = null;
        var result = RasterizeRegion.Parse(m);
        ShowRasterizeNote("");
        // A cancelled drag leaves the model's region as it was, but the sheet still reopens. A
        // negative page in the answer falls back to the current page.
        if (result is { Cancelled: false, Rect: var rect })
        {
            var page = result.Page >= 0 ? result.Page : _pageIndex;
            model.SetRegion(page, rect, PageToolLabel(page));
        }
        // Fire-and-forget: this handler is synchronous, and RasterizeSheetsAsync does its own
        // closed and busy checks.
        _ = RasterizeSheetsAsync(model: model);
    }

    private async Task RasterizeCopyAsync(string path, System.Text.Json.Nodes.JsonObject options)
    {
        var target = await Dialogs.SaveFileAsync(Window, "Save the rasterized copy", Path.GetDirectoryName(path),
            RasterizeText.SaveAsName(path), Dialogs.PdfFilter());
        if (target == null || _closed)
        {
            return;
        }
        var typed = target;
        // When the typed name lacked the PDF extension, the changed name gets its own replace
        // prompt. The condition reads as (name changed and not confirmed) or window closed.
        target = CombineList.WithPdfExtension(target);
        if (target != typed && !await Dialogs.ReplaceAddedAsync(Window, target) || _closed)
        {
            return;
        }
        // Blocks overwriting the open file, which the copy is read from.
        if (ReducePlan.For(path, false).IsDocument(target))
        {
            await Dialogs.InfoAsync(Window, "Choose another name",
                "The rasterized copy can't replace the open document. Choose another name, or choose Replace the Sheets in This Document.");
            return;
        }
        // Redaction's copy problems (CopyNameProblem): the open document, or one already
        // open in a window — writing there would swap the document behind that window.
        if (Redaction.CopyNameProblem(target, path,
                other => _app.Windows.Any(w => w.DocumentPath is { } p && AppSettings.SamePath(p, other))) is { } nameProblem)
        {
            await Dialogs.InfoAsync(Window, "Choose another name", nameProblem);
            return;
        }
        // Busy is set before the page work so SyncActionStates turns the document tools off for
        // the whole run; the finally below clears it on every exit, including cancel and errors.
        _docToolsBusy = true;
        SyncActionStates();
        try
        {
            var answer = await PageWithProgressAsync("Rasterizing", "window.allelin.rasterize.cancel(); 0",
                "return await window.allelin.rasterize.run(o);", RasterizePage.Options(options));
            if (_closed || !await RasterizeSucceededAsync(answer))
            {
                return;
            }
            var report = RasterizeReport.Parse(answer.Value);
            // The target gets a temporary URL that the page writes through; it is unregistered in
            // the finally whether or not the write succeeds.
            var url = DocumentScheme.Register(target);
            PageCallResult write;
            string writeError;
            try
            {
                write = await PageAsync("return await window.allelin.rasterize.write(url);",
                    RasterizePage.WriteArgs(url), DocToolsPage.Timeout);
            }
            finally
            {
                // The scheme's own write error, when there was one, is told before the page's
                writeError = DocumentScheme.LastError(url);
                DocumentScheme.Unregister(url);
            }
            if (_closed)
            {
                return;
            }
            if (!write.Ok)
            {
                await Dialogs.InfoAsync(Window, "Couldn't write the rasterized copy", writeError ?? write.Error);
                return;
            }
            if (Program.Debug)
            {
                Console.Error.WriteLine("[rasterize] wrote " + target);
            }
            // The report line is timed, so it clears itself from the status bar.
            ShowRasterizeNote(report.Line);
            await RevealAsync(target);                 // the copy is the thing to look at
        }
        finally
        {
            _docToolsBusy = false;
            if (!_closed)
            {
                SyncActionStates();
            }
        }
    }

    /// <summary>
    /// Rasterizes the chosen sheets in the open document itself.
    /// </summary>
    private async Task RasterizeReplaceAsync(System.Text.Json.Nodes.JsonObject options)
    {
        _docToolsBusy = true;
        SyncActionStates();
        try
        {
            var answer = await PageWithProgressAsync("Rasterizing", "window.allelin.rasterize.cancel(); 0",
                "return await window.allelin.rasterize.run(o);", RasterizePage.Options(options));
            if (_closed || !await RasterizeSucceededAsync(answer))
            {
                return;
            }
            // No save or copy step here: the page changes the open document, and only the report
            // line is shown.
            ShowRasterizeNote(RasterizeReport.Parse(answer.Value).Line);
        }
        finally
        {
            _docToolsBusy = false;
            if (!_closed)
            {
                SyncActionStates();
            }
        }
    }

    /// <summary>
    /// False when the run failed; a cancelled run ends quietly, any other failure is told.
    /// </summary>
    private async Task<bool> RasterizeSucceededAsync(PageCallResult answer)
    {
        if (answer.Ok)
        {
            return true;
        }
        // The check is an ordinal, case-sensitive search for "Cancelled" anywhere in the error;
        // matching runs end with no dialog but still count as failed.
        if (!answer.Error.Contains("Cancelled", StringComparison.Ordinal))
        {
            await Dialogs.InfoAsync(Window, "Couldn't rasterize the sheets", answer.Error);
        }
        return false;
    }

    /// <summary>
    /// Shows a rasterize note in the status bar; a timed one clears itself after a while.
    /// </summary>
    private void ShowRasterizeNote(string text, bool timed = true)
    {
        if (_closed)
        {
            return;
        }
        // The text is stored in a field so UpdateStatusBar can show it; an empty string clears the
        // note.
        _rasterizeNote = text;
        if (_rasterizeNoteTimer == null)
        {
            // Built once with autostart off, and its callback clears whatever note is current when
            // it fires.
            _rasterizeNoteTimer = new UiTimer(RasterizeText.NoteTime, () =>
            {
                _rasterizeNote = "";
                if (!_closed)
                {
                    UpdateStatusBar();
                }
            }, false);
            Closed += () => _rasterizeNoteTimer.Stop();
        }
        // Stopping first means each new note gets the full time, and an untimed or empty note
        // can't be wiped by a clear left over from an earlier timed note.
        _rasterizeNoteTimer.Stop();
        if (timed && text.Length > 0)
        {
            _rasterizeNoteTimer.Start();
        }
        UpdateStatusBar();
    }

    /// <summary>
    /// The status bar's right side: the slow-sheet hint while it shows, otherwise the usual text.
    /// </summary>
    private string BandRightOrHint(string usual) =>
        StencilNoteOr(_rasterizeHint
            ? "This sheet is slow to draw. Rasterize Sheets… can speed it up."
            : usual);

    /// <summary>
    /// A sheet was slow to draw: offers Rasterize Sheets… in the status bar for a while,
    /// once a session.
    /// </summary>
    private void OnSlowSheet(System.Text.Json.JsonElement m)
    {
        // ShouldShow is given the user's off switch, the once-per-session flag and the edition;
        // the flag is set right after, so later slow sheets in any window pass by.
        if (!RasterizeHint.ShouldShow(AppSettings.RasterizeHintOff, RasterizeHint.ShownThisSession, Edition.IsPro, false))
        {
            return;
        }
        RasterizeHint.ShownThisSession = true;
        // Kept for the hint's Rasterize command, which opens the sheet at this page.
        _rasterizeHintPage = RasterizeHint.Page(m);
        _rasterizeHint = true;
        // The selection count doubles as the hint's click target, so its tooltip changes while the
        // hint shows.
        _statusSelection.SetTooltipText("Click for Rasterize Sheets… or Don't Show Again");

        if (_rasterizeHintTimer == null)
        {
            _rasterizeHintTimer = new UiTimer(RasterizeText.HintTime, HideRasterizeHint, false);
            Closed += () => _rasterizeHintTimer.Stop();
        }
        // Stop then Start restarts the countdown from full time.
        _rasterizeHintTimer.Stop();
        _rasterizeHintTimer.Start();
        UpdateStatusBar();
    }

    private void HideRasterizeHint()
    {
        // The timer is stopped even when the hint is already hidden, so the method is safe to call
        // twice, from the timer itself and from either hint action.
        _rasterizeHintTimer?.Stop();
        if (!_rasterizeHint)
        {
            return;
        }
        _rasterizeHint = false;
        // Restores the selection count's tooltip that OnSlowSheet replaced.
        _statusSelection.SetTooltipText("How many markups are selected");
        if (!_closed)
        {
            UpdateStatusBar();
        }
    }

    private void ShowRasterizeHintMenu()
    {
        if (_rasterizeHintMenu is null)
        {
            _rasterizeHintMenu = PopoverMenu.NewFromModel(Section(
            [
                ("Rasterize Sheets…", "rasterize-hint-open", null),
                ("Don't Show Again", "rasterize-hint-off", null),
            ]));
            // Anchored to the status band, not to the clicked count label.
            _rasterizeHintMenu.SetParent(_bandSelection);
            _rasterizeHintMenu.SetHasArrow(false);
        }
        _rasterizeHintMenu.Popup();
    }

    /// <summary>
    /// Asks the page which redaction functions it has, and enables the commands to match.
    /// </summary>
    private async Task DetectRedactionFeaturesAsync()
    {
        // The script returns a JSON array of four booleans, one per function name in the listed
        // order; it yields all false when window.allelin or its redact object is missing.
        var raw = await ScriptStringAsync(
            "JSON.stringify(['markText', 'count', 'apply', 'markSearch'].map(function (k) { return !!(window.allelin && window.allelin.redact && typeof window.allelin.redact[k] === 'function'); }))");
        (_hasRedactText, _hasRedactCount, _hasRedactApply) = Redaction.ParseDetect(raw);
        // Mark Search also needs markText, so it stays off whenever text marking is unavailable.
        _hasRedactSearch = _hasRedactText && Redaction.ParseHasMarkSearch(raw);
        SyncActionStates();
    }

    /// <summary>
    /// The search bar's Mark Search Results for Redaction button.
    /// </summary>
    private Widget BuildMarkSearchButton()
    {
        _markSearchButton = Button.NewWithLabel("Mark Search Results for Redaction");
        _markSearchButton.AddCssClass("flat");
        _markSearchButton.SetMarginStart(8);
        _markSearchButton.SetMarginEnd(8);
        // Starts off; SyncMarkSearchButton turns it on once the page supports marking and there
        // are hits.
        _markSearchButton.SetSensitive(false);
        _markSearchButton.OnClicked += delegate
        {
            if (Allowed(Command.Redaction))
            {
                _ = MarkSearchResultsForRedactionAsync();
            }
        };
        A11y.Label(_markSearchButton, "Mark Search Results for Redaction", "A mark over every text result of the search shown; Apply Redactions… removes what lies under them");
        return _markSearchButton;
    }

    private PaletteEntry MarkSearchPaletteEntry()
    {
        var hits = Redaction.SearchHitCount(_search, OpenKey);
        // The enabled state is computed once here, when the entry is built, and the closure uses
        // that captured value.
        var on = Redaction.MarkSearchEnabled(_loaded && _path != null, Edition.IsPro, _hasRedactSearch, hits) && !_redactBusy;
        return Redaction.MarkSearchPaletteEntry(hits, on, () =>
        {
            if (!on)
            {
                // A disabled entry still runs but only sounds the error bell.
                Window.ErrorBell();
                return;
            }
            _ = MarkSearchResultsForRedactionAsync();
        });
    }

    /// <summary>
    /// Updates whether Mark Search Results for Redaction is on, and its menu title with the hit count.
    /// </summary>
    private bool SyncMarkSearchMenu()
    {
        var hits = Redaction.SearchHitCount(_search, OpenKey);
        _markSearchOn = Redaction.MarkSearchEnabled(_loaded && _path != null, Edition.IsPro, _hasRedactSearch, hits) && !_redactBusy;
        var title = Redaction.MarkSearchMenuTitle(hits);
        // The menu item is replaced only when the title changes, because it shows the hit count;
        // index 1 is the Mark Search entry from RedactionMenu.
        if (title != _markSearchEditTitle)
        {
            _markSearchEditTitle = title;
            ReplaceMenuItem(_redactMenu, 1, Item(Mnemonic(title, 's'), "redact-mark-search"));
        }
        return _markSearchOn;
    }

    private void SyncMarkSearchButton()
    {
        var on = SyncMarkSearchMenu();
        if (_markSearchButton is null)
        {
            return;
        }
        // The hit count is looked up again to label the button with the same title the menu shows.
        var hits = Redaction.SearchHitCount(_search, OpenKey);
        var licensed = Edition.IsPro;
        _markSearchButton.SetLabel(Redaction.MarkSearchMenuTitle(hits));
        _markSearchButton.SetSensitive(on);
        // Unlicensed users see the purchase note as the reason the button is off; licensed users
        // get an empty tooltip.
        _markSearchButton.SetTooltipText(licensed ? "" : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
    }

    /// <summary>
    /// Marks every text hit of the shown search for redaction; beeps when nothing was marked.
    /// </summary>
    private async Task MarkSearchResultsForRedactionAsync()
    {
        // Checked again at run time because the search bar, document or hits may have changed
        // since the control was enabled.
        if (!_search.Shown || !Redaction.MarkSearchEnabled(_loaded && _path != null, Edition.IsPro,
                _hasRedactSearch, Redaction.SearchHitCount(_search, OpenKey)))
        {
            return;
        }
        var answer = await PageAsync("return await window.allelin.redact.markSearch(q, o, s);",
            Redaction.MarkSearchArgs(_search.Query, _search.Options, Redaction.MarkStyle(_redactStyle)));
        if (_closed)
        {
            return;
        }
        // The beep covers both a failed page call and a run that marked nothing new.
        if (!answer.Ok || Redaction.MarkedCount(answer.Value) == 0)
        {
            Window.GetDisplay()?.Beep();   // failed, or nothing new to mark
        }
    }

    private void BuildRedactionActions()
    {
        DocAction("redact-text", Gated(Command.Redaction, MarkSelectedTextForRedaction));
        DocAction("redact-mark-search", Gated(Command.Redaction, () =>
        {
            // Reads the value cached by the last sync, so it matches what the menu showed as
            // enabled.
            if (_markSearchOn)
            {
                _ = MarkSearchResultsForRedactionAsync();
            }
            else
            {
                Window.GetDisplay()?.Beep();
            }
        }));
        DocAction("redact-area", Gated(Command.Redaction, () => _ = MarkAreaForRedactionAsync()));
        DocAction("redact-apply", Gated(Command.Redaction, () => _ = ApplyRedactionsAsync()));
    }

    private Menu RedactionMenu()
    {
        _redactMenu = Menu.New();
        // These starting titles must match what the Sync methods compare against, so a later title
        // change is detected.
        _redactApplyTitle = "Apply Redactions…";
        _markSearchEditTitle = "Mark Search Results for Redaction";
        _redactMenu.AppendItem(Item(Mnemonic("Mark Text for Redaction", 't'), "redact-text"));
        _redactMenu.AppendItem(Item(Mnemonic(_markSearchEditTitle, 's'), "redact-mark-search"));
        _redactMenu.AppendItem(Item(Mnemonic("Mark Area for Redaction", 'a'), "redact-area"));
        // Item order matters: ReplaceMenuItem uses index 1 for Mark Search and index 3 for Apply.
        _redactMenu.AppendItem(Item(Mnemonic(_redactApplyTitle, 'r'), "redact-apply"));
        return _redactMenu;
    }

    private static void ReplaceMenuItem(Menu menu, int index, Gio.MenuItem item)
    {
        // An index past the end is ignored, so calling this before the menu holds its items does
        // nothing.
        if (index >= menu.GetNItems())
        {
            return;
        }
        menu.Remove(index);
        menu.InsertItem(index, item);
    }

    private void SyncRedactionActions(Action<string, bool> enable)
    {
        // The mark count feeds both the enabling rules and the Apply item's title.
        var count = Redaction.Marks(_model.Markups).Count;
        var open = _loaded && _path != null;
        var licensed = Edition.IsPro;
        enable("redact-text", Redaction.Enabled(RedactionItem.MarkText, open, licensed, _hasRedactText, _selectedText.Length > 0, count) && !_redactBusy);
        // Mark Area is tied to the count function, not to a separate area function.
        enable("redact-area", Redaction.Enabled(RedactionItem.MarkArea, open, licensed, _hasRedactCount, _selectedText.Length > 0, count) && !_redactBusy);
        enable("redact-apply", Redaction.Enabled(RedactionItem.Apply, open, licensed, _hasRedactApply, _selectedText.Length > 0, count) && !_redactBusy);
        // Runs before the enable below because it refreshes _markSearchOn.
        SyncMarkSearchButton();
        enable("redact-mark-search", _markSearchOn);
        var newApplyTitle = Redaction.ApplyMenuTitle(count);
        if (newApplyTitle == _redactApplyTitle)
        {
            return;
        }
        _redactApplyTitle = newApplyTitle;
        ReplaceMenuItem(_redactMenu, 3, Item(Mnemonic(newApplyTitle, 'r'), "redact-apply"));
    }

    private void MarkSelectedTextForRedaction()
    {
        // Passes only _loaded, not the path check the action sync uses, and a mark count of 0.
        if (!Redaction.Enabled(RedactionItem.MarkText, _loaded, Edition.IsPro, _hasRedactText, _selectedText.Length > 0, 0))
        {
            return;
        }
        _ = RunScriptAsync(Redaction.MarkTextScript(Redaction.MarkStyle(_redactStyle)));
    }

    private async Task MarkAreaForRedactionAsync()
    {
        if (!_loaded || !_hasRedactCount || !Allowed(Command.Redaction))
        {
            return;
        }
        // The current markup selection is cleared first so the new area mark doesn't join it.
        if (_selection.Length > 0)
        {
            await Call("select([])");
        }
        await RunScriptAsync(Redaction.MarkAreaScript(Redaction.MarkStyle(_redactStyle)));
        // The redact tool becomes active, sticky per the tools-stay-on setting, and any preset is
        // dropped so the mark takes the redaction style. Toolbar, style strip, inspector and
        // actions are then refreshed to match.
        _tool = "redact";
        _sticky = AppSettings.ToolsStayOn;
        _preset = null;
        SyncToolButtons();
        UpdateStyleStrip();
        UpdateInspector();
        SyncActionStates();
        // Focus moves to the web view so the drag and Esc reach the page.
        _web.GrabFocus();
    }
}
