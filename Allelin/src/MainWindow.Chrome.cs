/*
 * Fits the status band to the window's width and runs the Compare Sets command. FitBand first
 * shows and measures every band part at its natural width. It passes those widths to
 * BandRules.Fit, then applies the returned plan through visibility, size requests, terse words and
 * the hidden utilities. If the bar still needs more room than the window has, it fits again
 * narrower. Band visibility is the joint result of two sets: _bandOwnerHidden and _bandDropped,
 * the fit's own drops. CompareSetsAsync asks for the previous issue, the options and an optional
 * report file, runs the comparison in the page, then clouds the changes and reports.
 */
using Gdk;
using Gtk;
using Adw;
using WebKit;
using System.Text.Json.Nodes;

namespace Allelin;

// MainWindow: the status band (its fitting and hiding), Compare Sets and the outline's bookmarks tab.
internal sealed partial class MainWindow
{
    /// <summary>
    /// Adds each widget to the fit's dropped set, or removes it, then recomputes its visibility.
    /// Clearing a drop therefore never shows a widget its owner has hidden.
    /// </summary>
    private void BandDrop(bool drop, System.Collections.Generic.IEnumerable<Gtk.Widget> widgets)
    {
        foreach (var w in widgets) { if (drop) _bandDropped.Add(w); else _bandDropped.Remove(w); ApplyBandVisible(w); }
    }
    private void ApplyBandVisible(Gtk.Widget w)
    {
        // A widget is shown only when it is in neither set.
        var want = !_bandOwnerHidden.Contains(w) && !_bandDropped.Contains(w);
        if (w.GetVisible() != want) w.SetVisible(want);
    }
    // Widgets that are not built yet are left out.
    private System.Collections.Generic.IEnumerable<Gtk.Widget> BandHideWidgets(string key) => (key switch
    {
        "help" => new Gtk.Widget[] { _bandHelp },
        "moon" => new Gtk.Widget[] { _moonButton },
        "split" => new Gtk.Widget[] { _splitSyncButton, _splitSheetsButton, _splitOffsetButton },
        "palette" => new Gtk.Widget[] { _paletteToggle, _paletteSeparator },
        "snap" => new Gtk.Widget[] { _snapButton },
        "undo" => _undoRedo.ToArray(),
        _ => Array.Empty<Gtk.Widget>(),
    }).OfType<Gtk.Widget>();

    // The room a utility that may leave the band takes while it is there.
    private double BandMeasure(string key) =>
        BandHideWidgets(key).Where(w => !_bandOwnerHidden.Contains(w)).Sum(w =>
        {
            // Only the natural width counts, plus BandGlyphGap for a widget that takes room. With
            // a gap of 4, a 24-pixel button reserves 28, and a zero-width widget reserves 0.
            w.Measure(Orientation.Horizontal, -1, out _, out var natural, out _, out _);
            return natural > 0 ? natural + BandGlyphGap : 0;
        });

    // After a debug line, one more fit once the band has settled prints its final plan.
    private bool OnBandLineTimeout()
    {
        // Returning false runs the timeout once. No fit is made after the window has closed.
        if (!_closed) FitBand();
        return false;
    }

    internal bool BandCompact => _bandCompact;
    internal BandRules.Plan BandPlan => _bandPlan;

    // The width the place label needs for the given text, keeping the label's own padding.
    private int SheetPlaceWidth(string text)
    {
        // The label's padding is its natural widget width minus the pixel width of its current
        // text. For example, with a natural width of 90 and shown text of 80, padding is 10, so
        // text measuring 70 needs 80.
        _statusSheet.CreatePangoLayout(text).GetPixelSize(out var natural, out _);
        _statusSheet.CreatePangoLayout(_statusSheet.GetLabel()).GetPixelSize(out var shown, out _);
        return natural + Math.Max(0, Natural(_statusSheet) - shown);
    }

    /// <summary>
    /// A fit from the start, with no slack, at pass 0.
    /// </summary>
    private void FitBand() => FitBand(0, 0);
    private void FitBand(int slack, int pass)
    {
        // Nothing is fitted until the band group and its scroller exist.
        if (_bandGroup == null || _bandScroller == null) return;
        if (!_bandTerse) foreach (var (b, _) in _bandWords) PadWord(b);
        // Measure everything shown, then let the plan hide what does not fit.
        _bandSelection.SetVisible(true); _bandPresence.SetVisible(true); _bandZoomOut.SetVisible(true); _bandZoomIn.SetVisible(true);
        // Earlier drops are cleared so every part is measured. ToArray copies the set because
        // BandDrop changes it during the loop.
        foreach (var w in _bandDropped.ToArray()) BandDrop(false, new[] { w });
        // The page navigation: a property of the open file, read at measuring time.
        var arrows = _loaded && _pageCount > 0;
        _sheetArrows.SetVisible(arrows);
        SpaceBand();
        var arrowsWidth = Natural(_sheetArrows);
        // The first left group is left out of the label sharing and resizing below.
        var left = BandLeftGroups().Skip(1).ToArray();
        // Earlier size requests are cleared so Natural reports unsqueezed widths, not the last
        // fit's.
        foreach (var g in left) g.SetSizeRequest(-1, -1);
        var hold = left.Select<Gtk.Widget, double>(w => Natural(w)).ToArray();
        var group = hold.Sum();
        // An open "Go to" entry and its miss word take the place reading's room.
        var miss = Natural(_sheetField) + Natural(_sheetMiss);
        // sheet is the full place reading and shortWord its short form, both measured with the
        // label's padding.
        double sheet, shortWord;
        if (miss > 0) sheet = shortWord = miss;
        else if (arrows) { sheet = SheetPlaceWidth(BandRules.SheetPlace(_pageIndex, _pageCount, false)); shortWord = SheetPlaceWidth(BandRules.SheetPlace(_pageIndex, _pageCount, true)); }
        else sheet = shortWord = Natural(_statusSheet);
        var selection = Natural(_bandSelection);
        var presence = Natural(_bandPresence);
        // Word widths are recorded only in full form, so terse mode keeps the widths of the last
        // full measurement.
        if (!_bandTerse) foreach (var (b, _) in _bandWords) if (b.GetVisible()) _bandWordWidth[b] = Natural(b);
        // One reserve per HideOrder key, in the same order, so Fit and the hiding loop below share
        // indices.
        var reserve = BandRules.HideOrder.Select(BandMeasure).ToArray();
        // The undo and palette room is taken off each group width handed to Fit.
        var place = reserve[BandRules.HideIndex("undo")] + reserve[BandRules.HideIndex("palette")];
        var words = _bandWords.Sum(w => _bandWordWidth.GetValueOrDefault(w.Item1));
        // In terse mode the words' recorded widths are added back to the group's width.
        var whole = Natural(_bandGroup) + (_bandTerse ? words : 0);
        // For example, with whole 400 and zoom buttons of 30 each, translate is 334. With words of
        // 120, columns is 214.
        var translate = whole - Natural(_bandZoomOut) - Natural(_bandZoomIn) - 6;
        var columns = translate - words; // the words' own columns at their natural padding
        var trial = 22 + Natural(_trialButton);
        // The window's usable width, the slack keeping it off the screen's edge.
        var width = _bandScroller.GetWidth();
        // The slack from a failed pass narrows the limit, never below 1. A width of 0, before
        // allocation, passes through unchanged.
        var limit = width > 0 ? Math.Max(1, width - slack) : width;
        // Without an allocated width, a fixed default plan replaces fitting.
        var band = limit > 0 ? BandRules.Fit(new BandRules.Inputs(limit, trial, presence, selection, group, arrows ? arrowsWidth : 0, sheet, shortWord, new[] { whole - place, translate - place, columns - place }, reserve)) : new BandRules.Plan(true, true, group, true, false, 0, 0, sheet);
        _sheetArrowsRoom = band.Arrows;
        _sheetArrows.SetVisible(arrows && band.Arrows);
        _bandPresence.SetVisible(band.Presence);
        _bandSelection.SetVisible(band.Selection);
        _bandZoomOut.SetVisible(!band.Compact); _bandZoomIn.SetVisible(!band.Compact);
        _bandCompact = band.Compact;
        // The words turn terse at GroupTerseness.Scale or any later form.
        SetBandTerse(band.GroupForm >= GroupTerseness.Scale);
        // The place label is rewritten only when the short form flips, and only when page arrows
        // apply.
        if (_bandShort != band.Short)
        {
            _bandShort = band.Short;
            if (arrows) _statusSheet.SetLabel(BandRules.SheetPlace(_pageIndex, _pageCount, band.Short));
        }
        var shownSheet = band.Short ? shortWord : sheet;
        // A plan width more than half a pixel under the text squeezes the label to its floor, so
        // 60.2 gives 60. Otherwise the label gets its text's ceiling minus its margins.
        _statusSheet.SetSizeRequest(band.SheetText < shownSheet - 0.5
            ? Math.Max(0, (int)Math.Floor(band.SheetText))
            : Math.Max(0, (int)Math.Ceiling(shownSheet)
                - _statusSheet.GetMarginStart() - _statusSheet.GetMarginEnd()), -1);
        // The label room the plan left, shared out between the left groups.
        double[] shares = band.Label <= 0
            ? new double[hold.Length]
            : BandRules.ShareLabelText(hold, Math.Max(0, band.Label)).ToArray();
        for (var j = 0; j < left.Length; j++)
        {
            var g = left[j];
            if (!g.GetVisible()) continue;
            var chrome = g.GetMarginStart() + g.GetMarginEnd();
            // For example, with a natural width of 100, a share of 70.6 and margins of 4, the
            // group is requested at 66. A share within half a pixel of natural keeps the natural
            // ceiling.
            if (shares[j] <= 0) BandDrop(true, new[] { g });
            else if (shares[j] < hold[j] - 0.5)
                g.SetSizeRequest(Math.Max(0, (int)Math.Floor(shares[j]) - chrome), -1);
            else g.SetSizeRequest(Math.Max(0, (int)Math.Ceiling(hold[j]) - chrome), -1);
        }
        // Spacing is redone because visibilities changed after the first SpaceBand.
        SpaceBand();
        // The first band.Hidden keys of HideOrder are dropped and the rest restored. With Hidden
        // 2, only the first two keys' widgets hide.
        for (var i = 0; i < BandRules.HideOrder.Count; i++)
            BandDrop(i < band.Hidden, BandHideWidgets(BandRules.HideOrder[i]));
        _bandPlan = band;
        UpdateBandRoving();
        // If the bar still needs more than the window gives, fit again narrower (bounded).
        if (width > 0 && pass < 3)
        {
            // If the bar's minimum exceeds the width, the excess is added to the slack. For
            // example, needing 830 of 800 adds 30. The pass limit caps this at four fits.
            // Returning early leaves the minimum and the debug line to the innermost fit.
            _statusBar.Measure(Orientation.Horizontal, -1, out var mmin, out _, out _, out _);
            if (mmin > width) { if (Program.Debug) Console.Error.WriteLine($"[band] needs {mmin} of {width}: fitting again {mmin - width} narrower"); FitBand(slack + mmin - width, pass + 1); return; }
        }
        // The centre area is asked for at least 320 pixels, or the band's computed minimum if
        // larger.
        var minimum = (int)Math.Ceiling(BandRules.MinimumWidth(trial + reserve[BandRules.HideIndex("help")]
            + reserve[BandRules.HideIndex("split")], translate));
        if (minimum != _bandMinimum) { _bandMinimum = minimum; _centre.SetSizeRequest(Math.Max(320, minimum), -1); }
        if (Program.Debug)
        {
            // Only a change is printed: FitBand runs at every configure.
            var record = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"[band] height {_statusBar.GetHeight()} width {limit} group {(band.Compact ? "compact" : "full")} {whole:0}/{translate:0} sheet text {band.SheetText:0} place \"{_statusSheet.GetLabel()}\" short {band.Short} label {(band.Label > 0 ? $"{band.Label:0}" : (group > 0 ? "gave way" : "none"))} selection text {(band.Selection ? $"{selection:0}" : (selection > 0 ? "gave way" : "none"))} presence {(band.Presence ? $"{presence:0}" : (presence > 0 ? "gave way" : "none"))} arrows {(arrowsWidth <= 0 ? "none" : band.Arrows ? "shown" : "gave way")} hid [{string.Join(",", BandRules.HideOrder.Take(band.Hidden))}] minimum {minimum}");
            // The line is kept so an unchanged record is not printed again. The 300 ms timeout
            // schedules one more fit.
            if (record != _bandLine) { Console.Error.WriteLine(_bandLine = record); GLib.Functions.TimeoutAdd(0, 300, OnBandLineTimeout); }
        }
    }

    // Compare Sets is a Pro command over a folder of sheets or one open PDF.
    private bool CompareSetsEnabled => Edition.IsPro && _loaded && !_setBusy && _setProgress == null
        && BatchCompare.Available(_setFolder != null, _setFiles.Count, _path != null, PageTotal);

    // Compare Sets: the open set (or document) against a previous issue, paired by sheet number,
    // optionally clouding the changes and saving a Compare Report.
    private async Task CompareSetsAsync()
    {
        // These checks match CompareSetsEnabled except the edition check, so a non-Pro user
        // reaches the upgrade prompt instead of nothing.
        if (!BatchCompare.Available(_setFolder != null, _setFiles.Count, _path != null, PageTotal)
            || _setBusy || _setProgress != null || !_loaded) return;
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command");
            return;
        }
        // Trailing separators are trimmed so GetFileName yields the folder's own name rather than
        // an empty string.
        var currentName = _setFolder != null
            ? Path.GetFileName(_setFolder.TrimEnd('/', '\\'))
            : Path.GetFileName(_path);
        var previous = _setFolder != null
            ? await Dialogs.SelectFolderAsync(Window,
                "Choose the folder with the previous issue. Sheets are paired by sheet number (the title block's, else the file name).",
                Path.GetDirectoryName(_setFolder.TrimEnd('/', '\\')))
            : await Dialogs.OpenFileAsync(Window, "Compare Sets", Path.GetDirectoryName(_path), Dialogs.PdfFilter());
        // Each await may outlast the window, so _closed is checked after every dialog.
        if (previous == null || _closed) return;
        var previousName = Path.GetFileName(previous.TrimEnd('/', '\\'));
        var current = _setFolder != null
            ? _setFiles.Select(f => f.Path).ToList() : new List<string> { _path };
        var prevFiles = BatchCompare.PreviousFiles(previous, current, AppSettings.SamePath);
        if (prevFiles.Count == 0)
        {
            await Dialogs.InfoAsync(Window, "Compare Sets",
                "“" + previousName + "” has no PDFs other than this issue's.");
            return;
        }
        var settings = await AskBatchCompareOptionsAsync(previousName);
        if (settings == null || _closed) return;
        // Storing the settings prefills the next options sheet.
        BatchCompare.Last = settings;
        // The report's file is asked before the run, so a cancelled save costs nothing.
        string report = null, reportUrl = null;
        if (settings.Report)
        {
            report = await Dialogs.SaveFileAsync(Window, "Compare Report",
                Path.GetDirectoryName((_setFolder ?? _path).TrimEnd('/', '\\')),
                BatchCompare.ReportFileName(Path.GetFileNameWithoutExtension(currentName)),
                Dialogs.PdfFilter());
            if (report == null || _closed) return;
            // ".pdf" is appended only to a new name typed without it. The amended path then goes
            // through ReplaceAddedAsync.
            if (!report.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(report))
            {
                report += ".pdf";
                if (!await Dialogs.ReplaceAddedAsync(Window, report) || _closed) return;
            }
            // The report path is registered as a document URL and export target for the run. It is
            // unregistered right after the run, whatever its outcome.
            reportUrl = DocumentScheme.Register(report);
            DocumentScheme.SetExportTarget(reportUrl, report, false);
        }
        var files = current.Select(p => SetBatch.FileArg(DocUrl(p), p)).ToList();
        var batchPrevious = SetBatch.FilesArg(prevFiles.Select(p => SetBatch.FileArg(DocUrl(p), p)));
        var run = await RunSetOpAsync(SetOp.Compare, "return await window.allelin.batch.compareSets(files, args.previous, args)",
            files, settings.ToArgs(batchPrevious, OpenKey, reportUrl, currentName, previousName));
        if (reportUrl != null) DocumentScheme.Unregister(reportUrl);
        // A null run ends the command with no message.
        if (run == null) return;
        await AfterSetRunAsync(run);
        if (run.Error != null) { await ShowSetReportAsync("Couldn't compare the sets", run.Error); return; }
        var result = BatchCompareResult.From(run.Results, run.Extra);
        if (result.Cancelled)
        {
            await ShowSetReportAsync("Compare Sets stopped", BatchCompare.StoppedText(result, report == null ? null : Path.GetFileName(report)));
            return;
        }
        // The regions are cloned because a JsonNode can belong to only one parent, leaving the
        // result's node untouched.
        if (result.OpenRegions.Count > 0)
            await PageAsync("return window.allelin.compare.cloud(regions, style).length",
                new JsonObject { ["regions"] = result.OpenRegions.DeepClone(),
                    ["style"] = new JsonObject { ["stroke"] = settings.Stroke, ["width"] = 1.5 } });
        await ShowSetReportAsync(BatchCompare.ResultTitle(result),
            BatchCompare.ResultBody(result, previousName, report == null ? null : Path.GetFileName(report)));
        // A folder set's list is reloaded after the run.
        if (_setFolder != null) await ReloadSetListAsync();
    }

    // Compare Sets' options sheet, the choices last made filled in; null when it is dismissed.
    private Task<BatchCompareSettings?> AskBatchCompareOptionsAsync(string previousName)
    {
        // The options last confirmed fill in every control.
        var last = BatchCompare.Last;
        var sensitivity = ComboRow(CompareDocs.Sensitivities.Select(c => c.Title), last.SensitivityIndex, "Sensitivity",
            "Higher finds fainter changes (and more noise)");
        var dpi = ComboRow(BatchCompare.Resolutions.Select(r => r.Label), last.DpiIndex, "Resolution",
            "Higher finds smaller changes and takes longer");
        var colour = ComboRow(CompareDocs.Colours.Select(c => c.Item1), last.ColourIndex, "Cloud colour");
        var dot = new CompareColourDot { Dot = Gtk.Box.New(Orientation.Horizontal, 0), Drop = colour };
        dot.Dot.AddCssClass("rs-swatch-dot");
        dot.Dot.SetValign(Align.Center);
        dot.Update();
        // The colour dot follows the colour row's changes through its notify handler.
        colour.OnNotify += dot.OnDropNotify;
        var cloud = CheckButton.NewWithLabel("Cloud the changes on the open sheet");
        cloud.SetActive(last.Cloud);
        var report = CheckButton.NewWithLabel("Save a Compare Report");
        report.SetActive(last.Report);
        var form = new FormGrid(FormStyle.Sheet);
        form.Row("Sensitivity:", sensitivity, FormWidth.Natural, sensitivity);
        form.Row("Resolution:", dpi, FormWidth.Natural, dpi);
        form.Row("Cloud colour:", FormGrid.Line(6, colour, dot.Dot), FormWidth.Natural, colour);
        form.Value(cloud);
        form.Value(report);
        return new BatchCompareForm
        {
            Sheet = new ReviewSheet("Compare Sets", BatchCompare.SheetBody(previousName), "Compare", "Cancel", 60),
            Owner = this, Form = form, Drops = [sensitivity, dpi, colour], Cloud = cloud, Report = report,
        }.AskAsync();
    }

    /// <summary>
    /// The outline tree always comes from the current outline session.
    /// </summary>
    private OutlineTree _outline => _outlineSession.Tree;

    /// <summary>The bookmarks tab is offered once there are bookmarks or the outline has been edited.</summary>
    private bool BookmarksTabAvailable => _bookmarks.Count > 0 || _outline.Edited;
}
