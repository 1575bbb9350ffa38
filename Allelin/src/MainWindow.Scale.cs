/*
 * Runs the markups table views, the scale and calibration dialogs, and the measurement style rows
 * of the inspector for the main window. The docked table and the pop-out list are filled by
 * RefreshTables, which then updates the caption and mirrors the window's selection into whichever
 * table the user is not focused on. The row and status menus store the clicked rows in
 * _tableMenuRows, and the win.table-* actions registered by BuildTableActions read them later. The
 * scale flows gather units and a sheet scope in a dialog, run a script in the page through
 * RunScriptAsync, and then call ScheduleModelRefresh(true). The measure style rows are loaded by
 * ShowMeasureLooks and send their edits back as JSON patches through ApplyMeasureStyle.
 */
using System.Text.Json.Nodes;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Created in BuildMeasureLookRows, so ApplyMeasureLooksEditable works only after that method
    /// has run.
    /// </summary>
    private Button _inspStraighten;
    /// <summary>
    /// Created lazily by McpWindow; the window keeps one adapter for its whole lifetime.
    /// </summary>
    private IMcpWindow? _mcpWindow;

    /// <summary>
    /// The button starts hidden; UpdateListBody shows it only while the list is popped out into
    /// another window.
    /// </summary>
    private void AddListViewsButton(Box header)
    {
        _listViewsButton = MenuButton.New();
        _listViewsButton.SetLabel("Views");
        _listViewsButton.AddCssClass("flat");
        _listViewsButton.SetHasFrame(false);
        _listViewsButton.SetValign(Align.Center);
        _listViewsButton.SetTooltipText("Saved arrangements of the list: columns, grouping, sort and filters");
        A11y.Label(_listViewsButton, "Markups Table views");
        _listViewsButton.SetVisible(false);
        header.Append(_listViewsButton);
    }

    /// <summary>
    /// Cancels any slide already running before it starts, so two animations never write the
    /// divider position at once. Without animations, or before the paned is mapped and has a
    /// height, it only toggles the dock and places the table.
    /// </summary>
    private void SlideTable(bool show)
    {
        _tableSlideCancel?.Invoke();
        _tableSlideCancel = null;
        var total = _tablePaned.GetHeight();
        var height = MarkupsTable.ClampHeight(AppSettings.MarkupsTableHeight, total);
        if (!Chrome.AnimationsEnabled || !_tablePaned.GetMapped() || total <= 0)
        {
            _tableDock.SetVisible(show);
            _tablePlaced = false;
            if (show && total > 0) PlaceTable();
            return;
        }
        // Current dock height is the paned height minus the divider position: with a height of 800
        // and the divider at 500, from is 300.
        var from = _tableDock.GetVisible() ? total - (double)_tablePaned.GetPosition() : 0;
        var to = show ? (double)height : 0;
        // Lets the paned shrink the dock below its natural size while sliding. The completion
        // handler turns this off again.
        _tablePaned.SetShrinkEndChild(true);
        // When opening from hidden, the divider is parked at the bottom before the dock becomes
        // visible, so the slide grows it from zero height.
        if (show && !_tableDock.GetVisible()) { from = 0; _tablePaned.SetPosition(total); _tableDock.SetVisible(true); }
        _tableSlideCancel = Chrome.Animate(140, t =>
        {
            // Interpolates the dock height and converts it back to a divider position. For from
            // 300, to 250, t 0.5 and total 800, the divider goes to 800 − 275 = 525.
            _tablePaned.SetPosition(total - (int)Math.Round(from + (to - from) * t));
        }, () =>
        {
            _tableSlideCancel = null;
            _tablePaned.SetShrinkEndChild(false);
            if (!show) { _tableDock.SetVisible(false); return; }
            // The final position uses the clamped saved height and is floored at 0. _tablePlaced
            // records that the table already has its height.
            _tablePaned.SetPosition(Math.Max(0, total - height));
            _tablePlaced = true;
        });
    }

    /// <summary>
    /// True when the markups panel sits in a toplevel other than the main window, compared by
    /// native handle. An unrooted panel counts as not popped out.
    /// </summary>
    private bool ListPoppedOut
    {
        get
        {
            var root = _markupsPanel.GetRoot();
            return root is not null
                && root.Handle.DangerousGetHandle() != Window.Handle.DangerousGetHandle();
        }
    }

    private void RefreshTables()
    {
        // A null _dockTable means the tables are not built yet, so there is nothing to fill.
        if (_dockTable is null) return;
        if (_tableShown)
            _dockTable.SetRows(_list.All, _listColumns);
        if (_popTable.Widget.GetVisible())
            _popTable.SetRows(ListTextRows(), _listColumns);
        UpdateTableCaption();
        SyncTableSelection();
    }

    /// <summary>
    /// Keeps the order of _list.All but filters by the keys in _list.Rows. If the filter leaves
    /// keys A and C of A, B, C, the result is A, C.
    /// </summary>
    private IReadOnlyList<MarkupRow> ListTextRows()
    {
        // The panel search still filters the pop-out list.
        if (MarkupTable.FilterWords(_listFilter.GetText()).Length == 0)
            return _list.All;
        // Key comparison is ordinal, so keys that differ only in case are separate rows.
        var shown = _list.Rows.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        return _list.All.Where(r => shown.Contains(r.Key)).ToList();
    }

    private void UpdateListBody()
    {
        // Does nothing until the pop-out table exists and the empty placeholder has a parent. The
        // table and the placeholder take turns being visible.
        if (_popTable is null || _listEmpty?.GetParent() is not { } empty) return;
        var popped = ListPoppedOut;
        _popTable.Widget.SetVisible(popped);
        empty.SetVisible(!popped);
        _listViewsButton?.SetVisible(popped);
        // A table that has just become visible is filled at once, so it does not show stale rows.
        if (popped) RefreshTables();
    }

    private void UpdateTableCaption()
    {
        if (_dockTable is null) return;
        // Counts come from the docked table and are formatted in the current culture, then
        // upper-cased in the invariant culture.
        _tableCaption.SetLabel(MarkupsTableText.CaptionText(
            _dockTable.ShownCount, _dockTable.TotalCount, System.Globalization.CultureInfo.CurrentCulture).ToUpperInvariant());
    }

    private void SyncTableSelection()
    {
        if (_dockTable is null) return;
        // Only rows of the open file whose Id is in _selection get selected. Rows of other files
        // stay unselected even when their Id matches.
        var wanted = _selection.ToHashSet(StringComparer.Ordinal);
        var open = OpenKey;
        foreach (var table in new[] { _dockTable, _popTable })
        {
            // Hidden tables are skipped, and so is a table that has focus, so the user's own
            // clicks in it are not overwritten.
            if (!table.Widget.GetVisible() || table.HasFocus) continue; // never fight its owner
            table.Select(r => SetRows.IsOpenFile(r, open) && wanted.Contains(r.Id));
        }
    }

    private void OnTableRowsChosen(IReadOnlyList<MarkupRow> rows)
    {
        var open = OpenKey;
        // Rows from other files are dropped here, and only the open file's Ids go to ShowRows.
        ShowRows(rows.Where(r => SetRows.IsOpenFile(r, open)).Select(r => r.Id).ToList());
    }

    private void DeleteTableRows(IReadOnlyList<MarkupRow> rows)
    {
        var open = OpenKey;
        // Deletion is all-or-nothing: a single row from another file cancels it. The page must be
        // loaded and the edition must allow Delete.
        if (!_loaded || rows.Count == 0 || !rows.All(r => SetRows.IsOpenFile(r, open))
            || !Allowed(Command.Delete)) return;
        // Selects the rows in the page, then reuses the page's own delete of the selection, so
        // this path deletes exactly what a keyboard delete would.
        Call("select(" + Js(rows.Select(r => r.Id).ToArray()) + "); window.allelin.deleteSelection()");
    }

    private void BuildTableActions()
    {
        // Row actions address the rows the menu was opened on.
        Action("table-show", () =>
        {
            var rows = _tableMenuRows;
            if (rows.Count == 0) return;
            var open = OpenKey;
            // If all rows are in the open file, they are shown together. Otherwise only the first
            // row is activated, which can switch to another file.
            if (rows.All(r => SetRows.IsOpenFile(r, open))) { ShowRows(rows.Select(r => r.Id).ToList()); return; }
            ActivateSetRow(rows[0]);
        });
        // Edit is offered only for a single row; with more rows the action does nothing.
        Action("table-edit", () => { if (_tableMenuRows.Count == 1) EditMarkupAsync(_tableMenuRows[0]); });
        StringAction("table-status", status =>
        {
            if (_tableMenuRows.Count == 0 || !_loaded || !Allowed(Command.SetStatus)) return;
            // The menu entry "None" becomes a JSON null, which clears the status rather than
            // storing the word.
            PatchMarkups(_tableMenuRows.Select(r => r.Id).ToList(), new JsonObject { ["status"] = status == "None" ? null : status });
        });
    }

    /// <summary>
    /// Stores the rows for the win.table-* actions before showing the menu. The editing section is
    /// added only when the page is loaded and every row belongs to the open file.
    /// </summary>
    private void ShowTableRowMenu(MarkupsTableView table, IReadOnlyList<MarkupRow> rows, double x, double y)
    {
        if (rows.Count == 0) return;
        _tableMenuRows = rows;
        var open = OpenKey;
        var model = Gio.Menu.New();
        var primary = Gio.Menu.New();
        primary.AppendItem(Gio.MenuItem.New("Show on Sheet", "win.table-show"));
        if (rows.Count == 1) primary.AppendItem(Gio.MenuItem.New("Edit…", "win.table-edit"));
        model.AppendSection(null, primary);
        if (_loaded && rows.All(r => SetRows.IsOpenFile(r, open)))
        {
            // Looks up the live markup objects by Id. OfType drops Ids that Find does not return
            // as a JsonObject.
            var live = rows.Select(r => _model.Find(r.Id)).OfType<JsonObject>();
            model.AppendSection(null, ContextMenuModel(
                Edition.IsPro, true, EditOps.HasTextBox(live), null,
                MarkupsTable.RowMenu(Edition.IsPro)));
        }
        table.ShowMenu(model, x, y);
    }

    private void ShowTableStatusMenu(MarkupsTableView table, IReadOnlyList<MarkupRow> rows, double x, double y)
    {
        if (rows.Count == 0) return;
        _tableMenuRows = rows;
        // An empty status is shown as "None", so "None" gets the check mark.
        var current = rows[0].Status.Length > 0 ? rows[0].Status : "None";
        var menu = Gio.Menu.New();
        foreach (var status in StatusNames)
        {
            // Underscores are doubled because GTK menu labels treat a single underscore as a
            // mnemonic marker.
            var item = Gio.MenuItem.New((status == current ? "✓ " : "") + status.Replace("_", "__"), null);
            // Each item targets the same action with its status name as the string parameter.
            item.SetActionAndTargetValue("win.table-status", GLib.Variant.NewString(status));
            menu.AppendItem(item);
        }
        table.ShowMenu(menu, x, y);
    }

    // ---------------- MCP ----------------
    internal IMcpWindow McpWindow => _mcpWindow ??= new McpWindowAdapter(this);

    /// <summary>
    /// Returns null for any other implementation of IMcpWindow and for an adapter whose window has
    /// closed.
    /// </summary>
    internal static MainWindow WindowOf(IMcpWindow window) =>
        window is McpWindowAdapter adapter && !adapter.Window._closed ? adapter.Window : null;

    private void HookMcpBand()
    {
        // The band's text is shown in the sync band; the host may report from another thread.
        void Refresh() => GLib.Functions.IdleAdd(0, () => { if (!_closed) UpdateSyncStatus(); return false; });
        McpApp.BandChanged += Refresh;
        // Unhooks on close, so the static event no longer calls into this window.
        Closed += delegate { McpApp.BandChanged -= Refresh; };
    }

    private async Task CalibrateAsync(CalibrateRequest request)
    {
        var page = request.PageIndex;
        // Needs a positive picked length, at least two points and the Calibrate permission. Only
        // the first two points are used.
        if (request.PointsLength <= 0 || request.Points.Count < 2 || !EditionRules.Allowed(Command.Calibrate, Edition.IsPro))
            return;
        var pointsJson = Js(request.Points.Take(2).Select(p => new[] { p.Item1, p.Item2 }).ToArray());
        var unit = A11y.Named<DropDown>(DropDown.NewFromStrings(LengthUnits), "Unit");
        unit.SetSelected(0);
        var choices = await ScopeChoicesAsync(page);
        var apply = ScopeDropDown(choices, out var shown);
        var content = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        content.AddCssClass(FormStyle.Sheet.CssClass);
        unit.SetHalign(Align.Start);
        content.Append(unit);
        if (apply is not null) { apply.SetHalign(Align.Start); content.Append(apply); }
        // A null answer means the dialog was cancelled. The tool then goes back to select, and
        // nothing changes.
        var entry = await Dialogs.AskTextAsync(Window, "Calibrate", "What is the real distance between the two points you picked on sheet " + _model.LabelFor(page) + "? Feet and inches can be typed as 12'-6\".", "", "Calibrate", content);
        if (entry is null) { Call("setTool('select')"); return; }
        // GetSelected is capped at the last unit so the index cannot run past the array.
        var u = LengthUnits[Math.Min((int)unit.GetSelected(), LengthUnits.Length - 1)];
        // ParseLength takes the unit by ref, so a typed unit such as 12'-6" can replace the
        // dropdown's unit.
        var distance = Measure.ParseLength(entry, ref u);
        if (distance is not { } length || length <= 0)
        {
            await Dialogs.InfoAsync(Window, "That isn't a distance", "\"" + entry + "\" couldn't be read as a length. Try 10, 12.5 or 12'-6\".");
            Call("setTool('select')");
            return;
        }
        var scope = SelectedScope(apply, shown);
        // Uses the page's calibrateFrom, which honours the chosen scope, when it exists. Otherwise
        // an inline script calibrates only this page against its first scale or the default scale,
        // then posts a shellScale message.
        if (await PageHasAsync("calibrateFrom"))
            await RunScriptAsync(ScaleScopes.CalibrateFrom(
                page, request.Points.Take(2), length, u, scope) + " 0");
        else
            await RunScriptAsync(
                "import('./markups/measure.js').then(function (ms) {\n" +
                $"  var pts = {pointsJson}, d = JSON.parse(window.allelin.getModel()), p = d.pages[{page}];\n" +
                "  var base = (p && p.scales && p.scales[0]) || ms.DEFAULT_SCALE;\n" +
                $"  window.allelin.setScale({page}, ms.calibrate(pts[0], pts[1], {Js(length)}, {Js(u)}, base));\n" +
                $"  window.webkit.messageHandlers.allelin.postMessage({{ type: 'shellScale', pageIndex: {page} }});\n" +
                "}); 0");
        // The refresh pulls the new scale into the model before the tool returns to select.
        ScheduleModelRefresh(true);
        Call("setTool('select')");
    }

    /// <summary>
    /// The page answers with the text "true" or "false", so an empty or failed answer counts as
    /// false.
    /// </summary>
    private async Task<bool> PageHasAsync(string function) =>
        await ScriptStringAsync("String(typeof (window.allelin || {})." + function + " === 'function')") == "true";

    private async Task<IReadOnlyList<ScaleScopeChoice>> ScopeChoicesAsync(int page)
    {
        var answer = await ScriptStringAsync(ScaleScopes.SameSizeScript(page));
        // Prefers the page's count of same-size sheets. An empty answer falls back to counting
        // them from _model.Pages.
        var count = answer.Length > 0 ? ScaleScopes.ParseSameSizeCount(answer)
            : ScaleScopes.SameSizeSheets(_model.Pages, page).Count;
        return ScaleScopes.Choices(count, _model.PageCount);
    }

    private static DropDown ScopeDropDown(IReadOnlyList<ScaleScopeChoice> choices, out IReadOnlyList<ScaleScope> shown)
    {
        // shown lists the enabled scopes in dropdown order, so the selected index maps straight to
        // a scope. It is set even when no dropdown is returned.
        var on = choices.Where(c => c.Enabled).ToList();
        shown = on.Select(c => c.Scope).ToList();
        // With fewer than two enabled choices there is nothing to pick, so null is returned.
        if (on.Count < 2) return null;
        var drop = DropDown.NewFromStrings(on.Select(c => c.Title).ToArray());
        drop.SetSelected(0);
        drop.SetTooltipText("Sheets of the same size: every sheet whose paper is this sheet's size, either way round");
        return drop;
    }

    private static ScaleScope SelectedScope(DropDown drop, IReadOnlyList<ScaleScope> shown)
    {
        var i = drop is null ? -1 : (int)drop.GetSelected();
        // A missing dropdown or an index outside shown falls back to this sheet alone.
        return i >= 0 && i < shown.Count ? shown[i] : ScaleScope.Sheet;
    }

    // ---------------- scale ----------------
    private async Task ApplyScaleAsync(ScaleScope scope, int page, Scale scale)
    {
        // The generated script is followed by 0, so the evaluated result is a plain number.
        await RunScriptAsync(ScaleScopes.SetScale(scope, page, scale) + " 0");
        ScheduleModelRefresh(true);
    }

    private async Task SetScalePresetAsync(int page, string name)
    {
        // An unknown preset name is ignored. A known one is set on this page only, at the default
        // precision from settings.
        var preset = Measure.FindPreset(name);
        if (preset is null) return;
        var spec = preset.ToScale(AppSettings.DefaultPrecision).ToJson();
        await Call($"setScale({page}, {Js(spec)})");
        ScheduleModelRefresh(true);
    }

    private void ApplyDefaultScale()
    {
        // Sent only once the page is ready and supports a default scale.
        if (_pageReady && _hasDefaultScale)
            Call("setDefaultScale(" + Js(AppSettings.DefaultScaleValue.ToJson()) + ")");
    }

    private void ApplyDefaultDepth()
    {
        // A depth of zero or below is not sent, so the page keeps its own default.
        if (!_pageReady || !_hasDefaultDepth || AppSettings.VolumeDepth <= 0) return;
        var unit = AppSettings.VolumeDepthUnit;
        Call($"setDefaultDepth({Js(AppSettings.VolumeDepth)}, {Js(unit)})");
    }

    // Before measuring, make sure the drawing has a scale.
    private async Task<bool> AskScaleBeforeMeasuringAsync(string tool)
    {
        // Asks only when the page is loaded, scale setting is allowed, and the prompt rules say
        // this tool on this page needs a scale.
        if (!_loaded || !Allowed(Command.SetScale) || !_scalePrompt.ShouldAsk(tool, _pageIndex, _model, Edition.IsPro)) return false;
        // The page is captured before the dialog, so a scale picked after a page switch still goes
        // to the sheet that was asked about.
        var page = _pageIndex;
        var (action, preset, scope) = await ShowScaleAsync(page, true, "This Sheet Has No Scale",
            "Pick the drawing's scale, or calibrate from a distance you know. Until then measurements use the default scale from Settings.");
        if (_closed) return false;
        // True is returned only when the user chose calibrate and Calibrate is allowed. Picking a
        // preset applies it and returns false.
        if (action == "calibrate") return Allowed(Command.Calibrate);
        if (preset is not null) await ApplyScaleAsync(scope, page, preset.ToScale(AppSettings.DefaultPrecision));
        return false;
    }

    private async Task CustomScaleAsync()
    {
        if (!_loaded || !EditionRules.Allowed(Command.SetScale, Edition.IsPro)) return;
        // The paper unit list is separate from LengthUnits, so its index is capped against its own
        // length.
        string[] paperUnits = ["in", "mm", "cm"];
        var paperUnit = A11y.Named<DropDown>(DropDown.NewFromStrings(paperUnits), "Paper unit");
        var worldUnit = A11y.Named<DropDown>(DropDown.NewFromStrings(LengthUnits), "Real-world unit");
        var world = A11y.Named<Entry>(Entry.New(), "World length");
        world.SetPlaceholderText("World length, e.g. 10");
        var equals = OpticalCentre.Glyphs(FormGrid.SubLabel("="));
        var line = FormGrid.Line(FormStyle.Sheet.SubGap, new Widget[] { paperUnit, equals, world, worldUnit });
        var page = _pageIndex;
        var apply = ScopeDropDown(await ScopeChoicesAsync(page), out var shown);
        Widget content = line;
        if (apply is not null)
        {
            var rows = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
            rows.Append(line);
            apply.SetHalign(Align.Start);
            rows.Append(apply);
            content = rows;
        }
        content.AddCssClass(FormStyle.Sheet.CssClass);
        // The dialog's text field holds the paper length, with 1 as the default. The world length
        // is read from the extra entry.
        var paper = await Dialogs.AskTextAsync(Window, "Custom Scale",
            "Paper length (first box and unit) equals world length, for sheet " + _model.LabelFor(page) + ".", "1", "Set Scale", content);
        if (paper is null) return;
        var paperUnitName = paperUnits[Math.Min((int)paperUnit.GetSelected(), paperUnits.Length - 1)];
        var worldUnitName = LengthUnits[Math.Min((int)worldUnit.GetSelected(), LengthUnits.Length - 1)];
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        // Both lengths are parsed in the invariant culture, so 12.5 is accepted but 12,5 is
        // rejected. Zero or negative values are refused.
        if (!double.TryParse(paper.Trim(), System.Globalization.NumberStyles.Float, invariant, out var paperLength) || paperLength <= 0
            || !double.TryParse(world.GetText().Trim(), System.Globalization.NumberStyles.Float, invariant, out var worldLength) || worldLength <= 0)
        {
            await Dialogs.InfoAsync(Window, "That isn't a scale", "Both lengths must be positive numbers.");
            return;
        }
        var imperial = worldUnitName == "ft" || worldUnitName == "in";
        // The last argument is 16 for feet or inches and 2 for other units.
        var scale = Measure.Custom(paperLength, paperUnitName, worldLength, worldUnitName, imperial ? 16 : 2);
        await ApplyScaleAsync(SelectedScope(apply, shown), page, scale);
    }

    /// <summary>
    /// Configures the measure style rows and their change handlers, and returns the six rows in
    /// display order.
    /// </summary>
    private FormRowBase[] BuildMeasureLookRows()
    {
        _inspMeasureStyle.SetTooltipText("Dimension: extension lines at both ends, ticks or arrows (Start / End), the value on or above the line");
        _inspRadiusPick.SetTooltipText("How the Radius tool takes its points: the centre then a point on the circle, or three points on an arc");
        _inspDimOffset.SetTitle("Offset");
        _inspDimOffset.SetSubtitle("pt");
        _inspDimOffset.SetDigits(1);
        _inspDimOffset.SetTooltipText("How far the dimension line sits from the measured points, in points (negative: the other side)");
        _inspDimOffset.AddCssClass("rs-pill");
        _inspStraighten = Button.NewWithLabel("Straighten");
        _inspStraighten.SetValign(Align.Center);
        _inspStraighten.AddCssClass("flat");
        _inspStraighten.SetTooltipText("Make every arc segment straight again (Option-click while drawing makes one)");
        _inspArcs.AddSuffix(_inspStraighten);
        OnInspector(_inspMeasureStyle, "selected", () =>
        {
            // The style index is capped at 1, so only the first two entries of Looks are
            // reachable. The current line-end styles are passed along so the patch can keep them.
            var style = MeasureLooksStyle();
            ApplyMeasureStyle(MeasureLooks.StylePatch(
                MeasureLooks.Looks[Math.Min((int)_inspMeasureStyle.GetSelected(), 1)].Item2,
                Styles.Text(style["lineStart"]), Styles.Text(style["lineEnd"])));
        });
        OnInspector(_inspLabelPlace, "selected", () =>
            ApplyMeasureStyle(MeasureLooks.LabelPlacePatch((int)_inspLabelPlace.GetSelected())));
        OnInspector(_inspDimOffset, "value", () =>
            ApplyMeasureStyle(new JsonObject { ["dimOffset"] = _inspDimOffset.GetValue() }));
        OnInspector(_inspRadiusShow, "selected", () =>
            ApplyMeasureStyle(MeasureLooks.ShowPatch((int)_inspRadiusShow.GetSelected())));
        OnInspector(_inspRadiusPick, "selected", () =>
            ApplyMeasureStyle(MeasureLooks.PickPatch((int)_inspRadiusPick.GetSelected())));
        _inspStraighten.OnClicked += (_, _) => StraightenSelection();
        return [_inspMeasureStyle, _inspLabelPlace, _inspDimOffset, _inspRadiusShow, _inspRadiusPick, _inspArcs];
    }

    /// <summary>
    /// With nothing selected, the style is the merged tool base, settings and preset style.
    /// Otherwise it is the style of the first selected markup.
    /// </summary>
    private JsonObject MeasureLooksStyle()
    {
        if (_selected.Count <= 0)
            return Styles.Merge(new[] { Styles.ToolBase(_tool), AppSettings.ToolStyle(_tool), PresetStyle });
        return Markup.Style(_selected[0]);
    }

    private bool ShowMeasureLooks(string type, JsonObject style, JsonObject markup, bool toolDefaults = false)
    {
        // dimension is true only for a JSON boolean true; a missing value or any other type counts
        // as false.
        var dimension = style["dimension"] is JsonValue dimensionValue
            && dimensionValue.TryGetValue<bool>(out var isDimension) && isDimension;
        // Without a markup, such as when showing tool defaults, the arc count is 0.
        var arcs = markup is not null ? Measure.ArcCount(Markup.Bulges(markup)) : 0;
        var rows = MeasureLooks.RowsFor(type, dimension, arcs, toolDefaults);
        _inspMeasureStyle.SetVisible(rows.Style);
        _inspLabelPlace.SetVisible(rows.Text);
        _inspDimOffset.SetVisible(rows.Offset);
        _inspRadiusShow.SetVisible(rows.Show);
        _inspRadiusPick.SetVisible(rows.Pick);
        _inspArcs.SetVisible(rows.Arcs);
        _inspMeasureStyle.SetSelected((uint)MeasureLooks.StyleIndex(dimension));
        _inspLabelPlace.SetSelected((uint)MeasureLooks.LabelPlaceIndex(Styles.Text(style["labelPlace"])));
        // A missing offset shows as 0, and values outside −2000 to 2000 are clamped for the spin
        // row.
        _inspDimOffset.SetValue(Math.Clamp(Styles.Number(style["dimOffset"]) ?? 0d, -2000d, 2000d));
        var diameter = style["diameter"] is JsonValue diameterValue
            && diameterValue.TryGetValue<bool>(out var isDiameter) && isDiameter;
        _inspRadiusShow.SetSelected(diameter ? 1u : 0u);
        _inspRadiusPick.SetSelected((uint)MeasureLooks.RadiusPickIndex(Styles.Text(style["radiusPick"])));
        _inspArcs.SetSubtitle(Measure.ArcText(arcs));
        // Setting these values fires the rows' change handlers, and ApplyMeasureStyle returns
        // early while _inspLoading is set. The return tells whether any row is visible.
        return rows.Any;
    }

    private void ApplyMeasureLooksEditable(bool editable)
    {
        // The Arcs row itself stays sensitive; only its Straighten button is toggled below.
        foreach (var row in new FormRowBase[] { _inspMeasureStyle, _inspLabelPlace, _inspDimOffset, _inspRadiusShow, _inspRadiusPick })
            row.SetSensitive(editable);
        _inspStraighten.SetSensitive(editable);
    }

    private void ApplyMeasureStyle(JsonObject patch)
    {
        // Edits are dropped while the inspector is loading and when the edition does not allow
        // inspector editing.
        if (_inspLoading || !EditionRules.InspectorEditable(Edition.IsPro)) return;
        ApplyStyle(patch);
        // With a selection, the inspector reloads from the edited markups. Without one, the patch
        // changes tool defaults, so that view is shown again.
        if (_selection.Length != 0) { UpdateInspectorSoon(); return; }
        ShowToolDefaults();
    }

    private void StraightenSelection()
    {
        // Needs a selection, a loaded page and the EditProperties permission.
        if (_selection.Length == 0 || !_loaded || !EditionRules.Allowed(Command.EditProperties, Edition.IsPro)) return;
        // For each selected markup, the script removes the derived text fields and the geometry's
        // bulges, so every arc segment becomes straight. It stamps the modified time and writes
        // the markups back as put edits. Ids that are not found are skipped, and nothing is sent
        // when no markup matched.
        RunScriptAsync(
            "(function (ids) {\n" +
            "  var d = JSON.parse(window.allelin.getModel()), now = new Date().toISOString(), ops = [];\n" +
            "  d.markups.forEach(function (m) {\n" +
            "    if (ids.indexOf(m.id) < 0) return;\n" +
            "    delete m.measureText; delete m.columnText; delete m.length3dText; delete m.slopeText; delete m.slopeSegments;   // derived by getModel, never stored (CONTRACTS §3)\n" +
            "    if (m.geometry) delete m.geometry.bulges;\n" +
            "    m.modified = now;\n" +
            "    ops.push({ op: 'put', markup: m });\n" +
            "  });\n" +
            "  if (ops.length) { var r = window.allelin; if (r.applyEdits) r.applyEdits(ops); else r.applyOps(ops); }\n" +
            "})(" + Js(_selection) + "); 0");
        // Refreshes the inspector so the Arcs row shows the new arc count.
        UpdateInspectorSoon();
    }
}
