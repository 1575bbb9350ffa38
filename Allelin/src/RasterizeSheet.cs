/*
 * Runs a modal form that edits a RasterizeModel and keeps a plan line current by asking the plan
 * callback about the model's page after each change. A widget change goes through Changed into
 * Read, which copies every control into the model, and then into Replan, which restarts a 150 ms
 * timer whose tick runs PlanAsync. A generation counter drops plan answers that arrive after a
 * newer change. ShowModel goes the other way, filling the controls from the model while change
 * handling is muted. Closing the dialog by any route completes the task with _end, and only Finish
 * changes _end from Cancel.
 */
using System.Text.Json.Nodes;
using Adw;
using Gio;
using Gtk;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

/// <summary>
/// Edit ▸ Rasterize Sheets…: which sheets, as what picture (the whole sheet or a dragged area, at
/// what resolution), kept as a copy the plans already open or rebuilt in this document. The plan
/// line counts what the next export writes.
/// </summary>
internal sealed class RasterizeSheet
{
    private readonly RasterizeModel _model;
    /// <summary>
    /// Answers the plan line for a page built by the model; RasterizePlan parses its value.
    /// </summary>
    private readonly Func<JsonObject, Task<PageCallResult>> _plan;
    /// <summary>
    /// Counts drawing per sheet for Find Heavy Sheets; an error containing "Cancelled" is not
    /// shown.
    /// </summary>
    private readonly Func<Task<PageCallResult>> _findHeavy;

    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly DropDown _sheets;
    private readonly Entry _range = Entry.New();
    private readonly DropDown _area;
    private readonly DropDown _dpi;
    private readonly DropDown _quality;
    private readonly DropDown _result;
    private readonly Label _heavyLine = SheetRows.Note(string.Empty, 44);
    private readonly Label _regionLine = SheetRows.Note(string.Empty, 44);
    private readonly Label _planLine = SheetRows.Note(string.Empty, 44);
    private readonly Label _undoNote = SheetRows.Note("Edit ▸ Undo brings their drawing back.", 44);
    private readonly Box _regionRow;
    private readonly Button _findHeavyButton = Button.NewWithLabel("Find Heavy Sheets");
    private readonly Button _drawRegion = Button.NewWithLabel("Draw Region…");
    private readonly Button _cancel = Button.NewWithLabel("Cancel");
    private readonly Button _ok = Button.NewWithLabel("Save Copy…");
    /// <summary>
    /// Completed by the OnClosed handler with whatever _end holds at that moment.
    /// </summary>
    private readonly TaskCompletionSource<RasterizeEnd> _done = new();
    private readonly UiTimer _debounce;

    /// <summary>
    /// Stays Cancel unless Finish sets Run or DrawRegion just before closing.
    /// </summary>
    private RasterizeEnd _end = RasterizeEnd.Cancel;
    /// <summary>
    /// Bumped by each Replan and by each PlanAsync start; a plan answer is used only if no bump
    /// happened while it was awaited.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while ShowModel sets the controls, so their change signals don't write back into the
    /// model.
    /// </summary>
    private bool _loading;
    private bool _planOk;
    /// <summary>
    /// True while Find Heavy Sheets runs; it disables both that button and the action button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once the dialog closes; late timer ticks, signals and finished awaits stop at this flag.
    /// </summary>
    private bool _closed;

    private RasterizeSheet(RasterizeModel model, Func<JsonObject, Task<PageCallResult>> plan,
        Func<Task<PageCallResult>> findHeavy)
    {
        _model = model;
        _plan = plan;
        _findHeavy = findHeavy;
        // Replan stops and restarts this timer on every change, so PlanAsync runs from its tick
        // rather than inside the signal handler.
        _debounce = new UiTimer(TimeSpan.FromMilliseconds(150), () => _ = PlanAsync());
        DocToolsUi.EnsureCss();
        // The dropdown lists the second item of each sheet choice; Read maps the chosen position
        // back through SheetKindAt.
        _sheets = DropDown.NewFromStrings([.. model.SheetChoices.Select(c => c.Item2)]);
        _area = DropDown.NewFromStrings(["Whole Sheet", "A Region I Drag"]);
        _dpi = DropDown.NewFromStrings([.. RasterizeText.Dpis.Select(RasterizeText.DpiTitle)]);
        _quality = DropDown.NewFromStrings([.. RasterizeText.Qualities.Select(q => q.Item2)]);
        _result = DropDown.NewFromStrings(["Save a Rasterized Copy", "Replace the Sheets in This Document"]);
        A11y.Label(_sheets, "Sheets");
        A11y.Label(_range, "Sheet range");
        A11y.Label(_area, "Area");
        A11y.Label(_dpi, "Resolution");
        A11y.Label(_quality, "Quality");
        A11y.Label(_result, "Result");
        _range.SetPlaceholderText("1-2, 5");
        _range.SetWidthChars(14);
        _range.SetTooltipText("Sheet positions in the document, such as 1-2, 5");
        _findHeavyButton.SetTooltipText(
            "Count every sheet's drawing operations and choose the very dense ones");
        _drawRegion.SetTooltipText("Close this dialog and drag a rectangle on the sheet");
        _quality.SetTooltipText(
            "Sharp Lines keeps every line exactly; photographs on the sheet are stored as "
            + "high-quality JPEG. Smaller File also lets areas of many colours be JPEG.");
        var form = new FormGrid(FormStyle.Sheet);
        form.Row("Sheets:", FormGrid.Line(FormStyle.Sheet.SubGap, _sheets, _range));
        _findHeavyButton.SetHalign(Align.Start);
        form.Value(SheetRows.Under(_findHeavyButton, _heavyLine));
        var regionButtons = FormGrid.Line(FormStyle.Sheet.SubGap, _area, _drawRegion);
        regionButtons.SetHalign(Align.Start);
        _regionRow = SheetRows.Under(regionButtons, _regionLine);
        var areaLabel = form.Row("Area:", _regionRow);
        SheetRows.Top(areaLabel);
        SheetRows.Section(areaLabel, _regionRow);
        _dpi.SetHalign(Align.Start);
        var dpiRow = SheetRows.Under(_dpi, _planLine);
        var dpiLabel = form.Row("Resolution:", dpiRow);
        SheetRows.Top(dpiLabel);
        SheetRows.Section(dpiLabel, dpiRow);
        form.Row("Quality:", _quality);
        _result.SetHalign(Align.Start);
        var resultRow = SheetRows.Under(_result, _undoNote);
        var resultLabel = form.Row("Result:", resultRow);
        SheetRows.Top(resultLabel);
        SheetRows.Section(resultLabel, resultRow);
        _ok.AddCssClass("suggested-action");
        _ok.OnClicked += (_, _) => Finish(RasterizeEnd.Run);
        _drawRegion.OnClicked += (_, _) => Finish(RasterizeEnd.DrawRegion);
        _cancel.OnClicked += (_, _) => _dialog.Close();
        _findHeavyButton.OnClicked += (_, _) => _ = FindHeavyAsync();
        // Only the "selected" property counts; other notifications on these dropdowns are ignored.
        foreach (var dd in new[] { _sheets, _area, _dpi, _quality, _result })
            dd.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Changed(); };
        _range.OnChanged += (_, _) => Changed();
        var content = FormGrid.SheetContent(
            FormGrid.Head("Rasterize Sheets", "The chosen sheets' drawing becomes a "
                + "picture, so they open and pan at once in any viewer. Text stays "
                + "searchable under the picture; markups, links, bookmarks and scales stay "
                + "as they are. Layers in the rasterized area are merged as they are shown now.", 60),
            form.Grid,
            FormGrid.ButtonRow(FormStyle.Sheet, [], [_cancel, _ok]));
        _dialog.SetTitle("Rasterize Sheets");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(520);
        _dialog.SetFollowsContentSize(true);
        _dialog.SetDefaultWidget(_ok);
        // Escape, Cancel and Finish all end here; TrySetResult completes the task with the current
        // _end.
        _dialog.OnClosed += (_, _) => { _closed = true; _debounce.Stop(); _done.TrySetResult(_end); };
        // Loads the controls from the model before the first plan; _loading keeps their signals
        // from calling Changed.
        ShowModel();
    }

    /// <summary>Shows the dialog; <paramref name="plan"/> answers the plan line and
    /// <paramref name="findHeavy"/> Find Heavy Sheets. Cancel/Escape answers Cancel.</summary>
    public static Task<RasterizeEnd> AskAsync(Gtk.Window parent, RasterizeModel model,
        Func<JsonObject, Task<PageCallResult>> plan, Func<Task<PageCallResult>> findHeavy)
    {
        var sheet = new RasterizeSheet(model, plan, findHeavy);
        A11y.Present(sheet._dialog, parent);
        sheet._sheets.GrabFocus();
        // Starts the first plan request; the action button stays disabled until that request
        // answers well.
        sheet.Replan();
        return sheet._done.Task;
    }

    private void Read()
    {
        // Math.Min caps the position at the last choice, so an out-of-range selection reads as the
        // last sheet kind.
        _model.Sheets = _model.SheetKindAt((int)Math.Min(_sheets.GetSelected(), _model.SheetChoices.Count - 1));
        _model.Range = _range.GetText();
        _model.UseRegion = _area.GetSelected() == 1;
        // Clamping keeps the index inside the list; for example, with nothing selected, GTK's
        // invalid position casts to -1 and becomes 0.
        _model.Dpi = RasterizeText.Dpis[Math.Clamp((int)_dpi.GetSelected(), 0, RasterizeText.Dpis.Count - 1)];
        // The model keeps each quality's first item, while the dropdown shows the second.
        _model.Quality = RasterizeText.Qualities[Math.Clamp((int)_quality.GetSelected(), 0,
            RasterizeText.Qualities.Count - 1)].Item1;
        _model.Replace = _result.GetSelected() == 1;
    }

    /// <summary>Fills every widget from the model without firing a rebuild.</summary>
    private void ShowModel()
    {
        // Setting the controls fires their change signals; _loading makes Changed ignore those
        // signals until every control matches the model.
        _loading = true;
        _sheets.SetSelected((uint)_model.SheetIndex(_model.Sheets));
        // An equal text is not rewritten, so the entry isn't reset under the user.
        if (_range.GetText() != _model.Range)
            _range.SetText(_model.Range);
        _area.SetSelected(_model.UseRegion ? 1u : 0u);
        _dpi.SetSelected((uint)_model.DpiIndex);
        _quality.SetSelected((uint)_model.QualityIndex);
        _result.SetSelected(_model.Replace ? 1u : 0u);
        _loading = false;
        UpdateRows();
    }

    private void UpdateRows()
    {
        _range.SetVisible(_model.ShowsRange);
        _heavyLine.SetLabel(_model.HeavyLine);
        _heavyLine.SetVisible(_model.HeavyLine.Length > 0);
        _drawRegion.SetVisible(_model.UseRegion);
        _regionLine.SetVisible(_model.UseRegion && _model.RegionLine.Length > 0);
        _regionLine.SetLabel(_model.RegionLine);
        _undoNote.SetVisible(_model.Replace);
        _ok.SetLabel(_model.ActionTitle);
        // The action button stays off until a plan has answered well, and also while Find Heavy
        // Sheets is running.
        _ok.SetSensitive(_planOk && !_busy);
        _findHeavyButton.SetSensitive(!_busy);
    }

    /// <summary>Reads the form, then replans after the signal unwinds.</summary>
    private void Changed()
    {
        if (_loading || _closed)
            return;
        Read();
        Replan();
    }

    private void Replan()
    {
        // Clearing _planOk and bumping _generation at once disables the action and voids any plan
        // still awaited, before the delayed request runs.
        _planOk = false;
        _generation++;
        UpdateRows();
        _debounce.Stop();
        _debounce.Start();
    }

    private async Task PlanAsync()
    {
        if (_closed)
            return;
        // Each start bumps the counter as well. If two requests overlap, the later one wins even
        // when its await finishes first.
        var generation = ++_generation;
        var page = _model.ToPage(out var error);
        if (page is null)
        {
            // When the model can't form a page, its error is shown as a warning and the plan
            // callback is not called.
            ShowPlan(error ?? "", false);
            return;
        }
        var result = await _plan(page);
        // Drops the answer if the dialog closed or any change came in during the await.
        if (_closed || generation != _generation)
            return;
        if (!result.Ok)
        {
            ShowPlan(result.Error, false);
            return;
        }
        var plan = RasterizePlan.Parse(result.Value);
        ShowPlan(plan.Line, plan.Ok);
    }

    /// <summary>
    /// Marks failures with the warning style and sets _planOk, which UpdateRows turns into the
    /// action button's sensitivity.
    /// </summary>
    private void ShowPlan(string text, bool ok)
    {
        _planLine.SetLabel(text);
        if (ok)
            _planLine.RemoveCssClass("warning");
        else
            _planLine.AddCssClass("warning");
        _planOk = ok;
        UpdateRows();
    }

    private async Task FindHeavyAsync()
    {
        _busy = true;
        UpdateRows();
        var result = await _findHeavy();
        // After a close nothing is updated; _busy stays set because the dialog is gone.
        if (_closed)
            return;
        _busy = false;
        if (result.Ok)
            _model.ApplyHeavy(RasterizeHeavy.Parse(result.Value));
        else if (!result.Error.Contains("Cancelled", StringComparison.Ordinal))
            _model.HeavyLine = result.Error;
        // ApplyHeavy can change the model, so the controls are reloaded and the plan is redone.
        ShowModel();
        Replan();
    }

    private void Finish(RasterizeEnd end)
    {
        Read();
        // Run is refused and the dialog stays open unless the last plan answered well and the form
        // still builds a page; DrawRegion closes in either case.
        if (end == RasterizeEnd.Run &&
            (!_planOk || _model.ToPage(out _) is null))
            return;
        // Set before Close so that the OnClosed handler reports it.
        _end = end;
        _dialog.Close();
    }
}
