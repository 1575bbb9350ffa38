using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Allelin;

// Laying the window out and the side panels: which of the sheets list / inspector / markups
// list / layers are open, and the sliding that opens and closes them.
internal sealed partial class MainWindow
{
    // Crops the chosen sheets, starting from a drawn box when there is one; the choices are remembered.
    private async Task ShowCropAsync(JsonObject drawn, int? page)
    {
        if (!await PageToolReadyAsync(PageToolsItem.CropPages)) return;
        var (_, papers) = await PreparePageToolAsync();
        if (_closed) return;

        JsonObject stored = PageToolsSettings.Shared.Get("cropOptions");
        // With a drawn box the stored scope is skipped; the scope picked before drawing wins
        // instead, through initialKey.
        string scopeOverride = drawn == null ? PageTools.Str(stored?["scope"]) : null;
        (string Unit, string Scope)? drawnPick = CropModel.DrawChoices;
        bool pickedInView = drawnPick.HasValue;
        // The drawn pick is read once and cleared at once, so a crop opened later without drawing
        // never reuses the unit and scope chosen before an earlier draw.
        CropModel.DrawChoices = null;
        SheetScopeModel scope = PageToolScope(true, false, scopeOverride: scopeOverride,
            initialKey: drawn != null && pickedInView ? drawnPick.Value.Scope : null, targetPage: page);
        // An absent or out-of-range page falls back to the current page; a sheet beyond the paper
        // list gets no paper.
        int sheet = page.HasValue && page.Value >= 0 && page.Value < PageTotal ? page.Value : _pageIndex;
        CropModel model = CropModel.From(stored, drawn, drawnPick, sheet < papers.Count ? papers[sheet] : null);

        CropSheet.Answer answer = await CropSheet.AskAsync(Window, model, scope);
        if (answer == null || _closed) return;

        if (answer.Draw)
        {
            // The dialog's unit and scope are parked here while the user draws; OnCropDrawn
            // reopens this dialog through CropDrawnAsync, which reads them back in the lines
            // above.
            CropModel.DrawChoices = (answer.Model.UnitName, SheetScopeModel.Key(answer.Scope));
            await Call(PageToolsPage.DrawCropCall("select"));
            return;
        }

        PageToolsSettings.Shared.Set("cropOptions",
            answer.Model.ToStored(SheetScopeModel.Key(answer.Scope)));
        // Readiness is checked again because the sheet was awaited and the page may have changed
        // in the meantime.
        if (!await PageToolReadyAsync(PageToolsItem.CropPages)) return;
        _pendingSheetSelection = PageToolSelection();
        await RunPageOpAsync("return await window.allelin.cropPages(pages, spec);",
            PageToolsPage.PagesSpec(scope.Indexes(answer.Scope), answer.Model.Spec()));
    }

    private async Task DrawCropBoxAsync()
    {
        SyncActionStates();
        if (!await PageToolReadyAsync(PageToolsItem.DrawCropBox)) return;
        await Call(PageToolsPage.DrawCropCall(_tool));
    }

    private void OnCropDrawn(JsonElement message)
    {
        if (!Edition.IsPro) return;
        CropDrawn drawn = CropDrawn.Parse(message);
        if (drawn != null) _ = CropDrawnAsync(drawn);
    }

    private async Task CropDrawnAsync(CropDrawn drawn)
    {
        // A negative page means the current page.
        int page = drawn.Page >= 0 ? drawn.Page : _pageIndex;
        PageCallResult measured = await PageAsync("return window.allelin.cropMargins(page, rect);",
            PageToolsPage.CropMarginsArgs(page, drawn.Rect));
        if (_closed || !measured.Ok) return;
        // A reply that is not an object still becomes a non-null drawn box, so the reopened dialog
        // takes the drawn path and ignores the stored scope.
        JsonObject outside = PageTools.Node(measured.Value) as JsonObject ?? new JsonObject();
        await ShowCropAsync(outside, page);
    }

    private async Task ResizePagesAsync()
    {
        if (!await PageToolReadyAsync(PageToolsItem.ResizePages)) return;
        var (papers, _) = await PreparePageToolAsync();
        if (_closed) return;

        JsonObject stored = PageToolsSettings.Shared.Get("resizeOptions");
        SheetScopeModel scope = PageToolScope(true, false, scopeOverride: PageTools.Str(stored?["scope"]));
        ResizeSheet.Answer answer = await ResizeSheet.AskAsync(
            Window, ResizeOptions.FromStored(stored), papers, scope);
        if (answer == null || _closed) return;

        PageToolsSettings.Shared.Set("resizeOptions",
            answer.Options.ToStored(SheetScopeModel.Key(answer.Scope)));
        if (!await PageToolReadyAsync(PageToolsItem.ResizePages)) return;
        _pendingSheetSelection = PageToolSelection();
        await RunPageOpAsync("return await window.allelin.resizePages(pages, spec);",
            PageToolsPage.PagesSpec(scope.Indexes(answer.Scope), answer.Options.Spec()));
    }

    private async Task StampAllAsync()
    {
        if (!await PageToolReadyAsync(PageToolsItem.StampAll)) return;
        await LoadStampLibraryAsync();
        if (_closed) return;

        List<StampAllSheet.StampChoice> choices = new();
        // Only a single selected stamp is offered. It is added first, which is what the check on
        // choices[0] below relies on.
        if (_selection.Length == 1)
        {
            JsonObject m = _model.Find(_selection[0]);
            if (m != null && StampAllOptions.IsStamp(m))
                choices.Add(new(StampAllOptions.SelectedTitle(m),
                    StampAllOptions.SourceFor(_selection[0]), true));
        }
        foreach (ToolPreset r in Stamps.Library)
            choices.Add(new(r.Name, StampAllOptions.SourceForEntry(r.Json), false));
        foreach ((int _, ToolPreset entry) in Stamps.Custom(AppSettings.ToolChestEntries))
            choices.Add(new(entry.Name, StampAllOptions.SourceForEntry(entry.Json), false));

        JsonObject stored = PageToolsSettings.Shared.Get("stampAllOptions");
        bool fromSelected = choices.Count > 0 && choices[0].FromSelected;
        SheetScopeModel scope = PageToolScope(false, true);
        StampAllSheet.Answer answer = await StampAllSheet.AskAsync(
            Window, choices, PageTools.Str(stored?["stamp"]),
            StampAllOptions.FromStored(stored, fromSelected), scope);
        if (answer == null || _closed) return;

        // The options are remembered before the stamp is applied, so they are kept even if it
        // fails.
        PageToolsSettings.Shared.Set("stampAllOptions", answer.Options.ToStored(answer.Stamp.Title));
        PageCallResult result = await PageAsync("return await window.allelin.stampToSheets(source, options);",
            PageToolsPage.StampAllArgs(answer.Stamp.Source, answer.Options.ToPage(scope.Indexes(answer.Scope))));
        if (_closed) return;
        if (!result.Ok) { await Dialogs.InfoAsync(Window, "Couldn't apply the stamp", result.Error); return; }
        int added = StampAllOptions.Added(result.Value);
        if (Program.Debug) Console.Error.WriteLine($"[stampall] added {added}");
        // A zero count is reported as the stamp's own sheet having been the only target.
        if (added == 0)
            await Dialogs.InfoAsync(Window, "No sheets to stamp",
                "The selected stamp's own sheet is the only one chosen.");
    }

    private static bool PaletteOut => ToolPalette.IsOut;

    // What the tool palette reads from and writes to this window.
    internal string PaletteTool => _tool;

    internal bool PaletteSticky => _sticky;

    internal bool PaletteHasDocument => _loaded;

    internal void PaletteChooseTool(string name, bool sticky)
    {
        ActivateToolAsync(name, sticky);
    }

    internal void PaletteApplyStyle(JsonObject partial)
    {
        ApplyAndReflectStyle(partial);
    }

    internal void PaletteChanged()
    {
        if (_closed) return;
        UpdateToolbar();
        SyncActionStates();
        SyncDockAll();
    }

    // The palette is a Pro feature; otherwise only the toolbar and actions are refreshed.
    private void ToggleToolPalette()
    {
        if (!Edition.IsPro) { PaletteChanged(); return; }
        ToolPalette.Toggle(this);
    }

    // While any panel is arriving or leaving the one layout settings must not touch the
    // panes: their half-built width relations still skew them and the resulting settings
    // write back small widths, which is how a panel ends up opening at 140 pixels.
    private bool Sliding => _slides.Count > 0;

    // Assembles the window's body: the sheets list, the viewer column (toolbar, tab
    // row, options row, the page strip under the stage), the right rail's inspector
    // and markups, and the band below. Visibility and the saved widths are
    // applied after everything is placed, so no panel is hidden while still out of
    // the layout.
    private Gtk.Widget LayoutPanels(Gtk.Widget toolbar, Gtk.Widget optionsRow,
        Gtk.Widget tabStrip)
    {
        // Every pane in this layout shares one style.
        foreach (Gtk.Paned p in new[] { _outerPaned, _innerPaned, _rightPaned, _layersPaned })
            p.AddCssClass("rs-paned");
        // The 120 height is the minimum that RelaxColumnMinimums lifts during a slide and restores
        // afterward.
        _inspector.SetSizeRequest(220, 120);

        _rightPaned.SetShrinkStartChild(false);
        _rightPaned.SetShrinkEndChild(false);
        _layersPaned.SetStartChild(_rightPaned);
        _layersPaned.SetResizeStartChild(true);
        _layersPaned.SetResizeEndChild(false);
        _layersPaned.SetShrinkStartChild(false);
        _layersPaned.SetShrinkEndChild(false);

        // The viewer's box never shrinks below a usable stage. As a paned child it only ever
        // shrank to zero, which pinned a panel opening over it at any column width; as a box
        // child the limit is honoured and the panel stops where this leaves room.
        _centre.SetSizeRequest(320, -1);
        _centre.Append(toolbar);
        _centre.Append(optionsRow);
        _centre.Append(tabStrip);
        _centre.Append(WrapStageWithTable(BuildDockBody(BuildStage())));
        _centre.Append(_filmstrip.Widget);
        _centre.Append(_bandScroller);
        (_toolbarRow, _optionsRowWidget, _tabStripRow) = (toolbar, optionsRow, tabStrip);
        ApplyColumnOrder(false);
        _innerPaned.SetStartChild(_centre);

        BuildPanelHosts();
        _innerPaned.SetEndChild(_rightHost);

        _innerPaned.SetResizeStartChild(true);
        _innerPaned.SetResizeEndChild(false);
        _innerPaned.SetShrinkEndChild(false);
        _innerPaned.SetShrinkStartChild(false);                 // the stage never shrinks below its floor

        _outerPaned.SetStartChild(_leftHost);
        _outerPaned.SetEndChild(_innerPaned);
        // The sidebar keeps its width when the window resizes; extra width goes to the viewer and
        // column.
        _outerPaned.SetResizeStartChild(false);
        _outerPaned.SetShrinkStartChild(false);
        _outerPaned.SetShrinkEndChild(false);
        _outerPaned.SetVexpand(true);

        // A panel can only open as far as the space the others leave it: the outer paned
        // caps the sidebar the way the viewer's floor caps the column. Whenever that ceiling
        // moves the panels are resolved again, so a narrowing window folds them back.
        _outerPaned.OnNotify += (_, e) => { if (e.Pspec.GetName() == "max-position") QueueResolveLayout(); };
        _outerPaned.OnNotify += (_, e) =>
        {
            // Only a width the user dragged is saved: not during layout or a slide, not while the
            // sidebar floats or is hidden, and never under 140.
            if (e.Pspec.GetName() == "position" && !_layingOut && !Sliding
                && !_floating.Contains(PanelSide.Left) && _leftHost.GetVisible())
                AppSettings.SidebarWidth = Math.Max(140, _outerPaned.GetPosition());
        };
        _innerPaned.OnNotify += (_, e) =>
        {
            // This runs once: the flag is cleared before the idle is queued, so later max-position
            // changes queue no more placements.
            if (e.Pspec.GetName() != "max-position" || !_columnUnplaced || _innerPaned.GetWidth() <= 0) return;
            _columnUnplaced = false;
            // The column is placed once the split has its width.
            GLib.Functions.IdleAdd(IdlePriority, () =>
            {
                if (!_floating.Contains(PanelSide.Right) && !Sliding) ApplyPanelSizes();
                return false;
            });
        };
        // The column divider keeps the column within its maximum width, and the width it
        // leaves is saved.
        _innerPaned.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "position" || _layingOut || Sliding || _floating.Contains(PanelSide.Right)
                || !_rightHost.GetVisible() || _innerPaned.GetWidth() <= 0) return;
            // The column's width is what the divider leaves at the end: a 1200-pixel split with
            // the divider at 850 gives 350.
            int width = _innerPaned.GetWidth() - _innerPaned.GetPosition();
            if (width > RightColumnMaxWidth)
            {
                // The flag is set so the position notify raised by this SetPosition is ignored and
                // does not save a width mid-correction.
                _layingOut = true;
                try { _innerPaned.SetPosition(_innerPaned.GetWidth() - RightColumnMaxWidth); }
                finally { _layingOut = false; }
                width = RightColumnMaxWidth;
            }
            // The saved width always stays between 220, the inspector's minimum width, and the
            // column's maximum.
            AppSettings.PropertiesWidth = RightColumnRules.ClampWidth(width);
        };
        _rightPaned.OnNotify += (_, e) =>
        {
            // The inspector height is saved only while the inspector and list share the column and
            // both show, because the divider then splits the two.
            if (e.Pspec.GetName() != "position" || _layingOut || Sliding
                || !_rightHost.GetVisible() || !(ColumnHasInspector && ColumnHasList)
                || !_inspector.GetVisible() || !_markupsPanel.GetVisible() || _rightPaned.GetHeight() <= 0) return;
            AppSettings.InspectorHeight = InspectorHeightAt(_rightPaned.GetPosition(), _rightPaned.GetHeight());
        };
        _layersPaned.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "position" || _layingOut || Sliding
                || !_rightHost.GetVisible() || !LayersUnderAnother || _layersPaned.GetHeight() <= 0) return;
            AppSettings.LayersHeight = LayersHeightAt(_layersPaned.GetPosition(), _layersPaned.GetHeight());
        };

        _inspectorOn = AppSettings.PropertiesVisible;
        _listOn = AppSettings.MarkupsListVisible;
        _layersOn = AppSettings.LayersVisible;
        // At startup the sheets list follows SheetsOnOpen, not the SidebarVisible value that
        // ToggleSidebar writes.
        _sheetsOn = AppSettings.SheetsOnOpen;
        _leftHost.SetVisible(LeftOpen);
        _inspector.SetVisible(_inspectorOn);
        _markupsPanel.SetVisible(_listOn);
        ApplyRightColumnOrder();
        SyncColumnStack();
        ApplyRowPitch();
        _columnShown = RightOpen;
        _rightHost.SetVisible(RightOpen);
        _filmstrip.Show(StripOpen, false);
        SyncLayoutActions();
        UpdatePins();

        // The divider positions are applied once the window has its size: setting them
        // during the first layout pass races the allocation and lands at random.
        bool sized = false;
        // OnMap fires on every map, so the flag limits placement to the first one.
        _outerPaned.OnMap += (_, _) =>
        {
            if (sized) return;
            sized = true;
            GLib.Functions.IdleAdd(IdlePriority, () => { ApplyPanelSizes(); _layingOut = false;
                ResolveLayout(false); return false; });
        };
        return _outerPaned;
    }

    // GLib's default idle priority.
    private const int IdlePriority = 200;

    // A panel has come in: the layout and the band fit the room it left.
    private void Settle()
    {
        QueueResolveLayout();
        QueueFitBand();
    }

    private void ApplyPanelSizes()
    {
        _layingOut = true;
        try
        {
            _outerPaned.SetPosition(AppSettings.SidebarWidth);
            if (_innerPaned.GetWidth() > 0)
                _innerPaned.SetPosition(Math.Max(320, _innerPaned.GetWidth() - RightColumnWidth));
            else _columnUnplaced = true;                       // not positioned until the window has width
            PlaceInspectorDivider();
            PlaceLayersDivider();
        }
        finally { _layingOut = false; }
    }

    // Opens or closes the sheets list, in the strip at the foot of the main area or at the side.
    private void ToggleSidebar()
    {
        _sheetsOn = !_sheetsOn;
        AppSettings.SidebarVisible = _sheetsOn;
        if (SheetsAtBottom)
        {
            KeepFit();
            _filmstrip.Show(_sheetsOn, true);
        }
        else SlideSide(PanelSide.Left, _sheetsOn);
        UpdateToolbar();
        SyncActionStates();
        SyncLayoutActions();
    }

    // The inspector and the markups list each toggle on their own switch; the panel
    // area shows while at least one is on, and a panel still switched off stays hidden.
    private void ToggleInspector() => ToggleRightSection(inspector: true);

    private void ToggleMarkupsList()
    {
        ToggleRightSection(inspector: false);
        // The list's rows are rebuilt when it is switched on.
        if (_listOn) ScheduleModelRefresh(true);
    }

    // Whether a panel is switched on; a panel mid-slide counts as where it is headed.
    private bool PanelShown(Gtk.Widget panel)
    {
        if (panel == _sidebar) return _sheetsOn;
        if (panel == _inspector) return _inspectorOn;
        if (panel == _markupsPanel) return _listOn;
        if (_layersPanel is not null && SameWidget(panel, _layersPanel.Root)) return _layersOn;
        return _slides.TryGetValue(panel, out var going) ? going.show : Shown(panel).GetVisible();
    }

    // The widget that is shown or hidden for a panel: the host it sits in, or the panel itself.
    private Gtk.Widget Shown(Gtk.Widget panel) =>
        panel == _sidebar ? _leftHost
        : panel == _rightPaned ? _rightHost
        : panel == _layersPaned ? _rightPaned
        : panel;

    // Whether the column or the pair the layers list is stacked under is arriving at this moment.
    private bool PairArriving => _slides.TryGetValue(_layersPaned, out var s) && s.show
        || _slides.TryGetValue(_rightPaned, out var i) && i.show;
    // Whether a panel of the column is the one being pulled out or called to.
    private bool ColumnSliding => _slides.Keys.Any(k => k == _inspector || k == _markupsPanel
        || k == _layersPaned || (_layersPanel is not null && k == _layersPanel.Root));

    // While a column panel slides its minimum height is lifted, so the divider can pass through it.
    private void RelaxColumnMinimums(bool relax)
    {
        // -1 lifts the minimum height; 120 restores it.
        int size = relax ? -1 : 120;
        _inspector.SetSizeRequest(220, size);
        _markupsPanel.SetSizeRequest(-1, size);
        _layersPanel?.RelaxMinimum(relax);
    }

    // A panel's two states: in the window it lives in, where its switch shows or hides it;
    // in its own window, where the window's presence is the state and the switch matches it.
    private void ToggleRightSection(bool inspector)
    {
        bool detached = inspector ? AppSettings.PropertiesDetached : AppSettings.ListDetached;
        // The column's state is taken before the switch flips, so the comparison below can tell
        // whether the whole column opens or closes.
        bool wasOpen = RightOpen, hadColumn = ColumnHasInspector || ColumnHasList;
        if (inspector) AppSettings.PropertiesVisible = _inspectorOn = !_inspectorOn;
        else AppSettings.MarkupsListVisible = _listOn = !_listOn;
        bool on = inspector ? _inspectorOn : _listOn;
        if (inspector) UpdateOptions();
        Gtk.Widget section = inspector ? _inspector : _markupsPanel;
        Gtk.Widget other = inspector ? _markupsPanel : _inspector;
        if (detached)
        {
            // The panel lives in its own window, whose visibility is this switch.
            section.SetVisible(on); DetachedPanels.Refresh(); UpdateToolbar(); SyncActionStates();
            return;
        }
        bool goingOpen = RightOpen;
        // The whole column opens or closes with this switch, so the column slides rather than the
        // single section.
        if (wasOpen != goingOpen)
        {
            if (on)
            {
                foreach (Gtk.Widget w in new[] { section, other })
                    if (_slides.Remove(w, out var slide)) slide.cancel();
                _rightPaned.SetShrinkStartChild(false);
                _rightPaned.SetShrinkEndChild(false);
                section.SetVisible(true);
                // The column was closed, so the other section is off or detached. It is hidden
                // here to match its switch, unless detached, because then it belongs to its own
                // window.
                if (!(inspector ? AppSettings.ListDetached : AppSettings.PropertiesDetached)) other.SetVisible(false);
                SyncColumnStack();
            }
            SlideSide(PanelSide.Right, goingOpen);
        }
        else if (hadColumn != (ColumnHasInspector || ColumnHasList))
        {
            if (_slides.Remove(section, out var self)) self.cancel();
            if (_slides.Remove(LayersSection, out var narrower)) { narrower.cancel(); LayersSection.SetVisible(_layersOn); }
            if (on)
            {
                section.SetVisible(true);
                if (!(inspector ? AppSettings.ListDetached : AppSettings.PropertiesDetached)) other.SetVisible(false);
                SlidePanel(_layersPaned, true);
            }
            else SlidePanel(_layersPaned, false, () => { section.SetVisible(false); SyncColumnStack(); });
        }
        else if (PairArriving) section.SetVisible(on);
        else SlidePanel(section, on);
        _columnShown = goingOpen;
        if (!inspector && on) ListCameBack();
        UpdateToolbar();
        SyncActionStates();
        UpdatePins();
    }

    private void ToggleLayersSection()
    {
        Gtk.Widget layers = LayersSection;
        bool wasOpen = RightOpen;
        AppSettings.LayersVisible = _layersOn = !_layersOn;
        bool on = _layersOn;
        if (AppSettings.LayersDetached)
        {
            layers.SetVisible(on); DetachedPanels.Refresh(); UpdateToolbar(); SyncActionStates();
            return;
        }
        bool goingOpen = RightOpen;
        if (wasOpen != goingOpen)
        {
            if (on)
            {
                if (_slides.Remove(layers, out var gone)) gone.cancel();
                layers.SetVisible(true);
                SyncColumnStack();
            }
            SlideSide(PanelSide.Right, goingOpen);
        }
        else
        {
            if (_slides.Remove(_layersPaned, out var mine)) mine.cancel();
            SlidePanel(layers, on);
        }
        _columnShown = goingOpen;
        UpdateToolbar();
        SyncActionStates();
        UpdatePins();
    }

    // The docked column's width: the saved width, within the column's limits.
    private static int RightColumnWidth => RightColumnRules.ClampWidth(AppSettings.PropertiesWidth);

    // Every panel of the window, with where its slide animates: the divider of the paned that
    // carries it moves to the width or height the panel is given.
    private void SlidePanel(Gtk.Widget panel, bool show, Action landed = null)
    {
        // The panel heading straight for the place it is left in interrupts the slide the
        // other way, taking the place of its departure instead of racing it.
        if (_slides.Remove(panel, out var departure)) departure.cancel();
        Gtk.Widget element = Shown(panel);
        bool fromStart; Gtk.Paned paned; int size; bool vertical;
        if (panel == _sidebar) { paned = _outerPaned; size = AppSettings.SidebarWidth; fromStart = true; vertical = false; }
        else if (panel == _rightPaned) { paned = _innerPaned; size = RightColumnWidth; fromStart = false; vertical = false; }
        else if (panel == _layersPaned) { paned = _layersPaned; size = (int)Math.Round(RightColumnRules.LayersDividerDistance(_layersPaned.GetHeight(), 1, RightColumnRules.ClampLayersHeight(AppSettings.LayersHeight, _layersPaned.GetHeight(), true)));
            fromStart = true; vertical = true; }
        else if (panel == _inspector) { paned = _rightPaned; fromStart = InspectorFirst; size = Math.Max(120, AppSettings.InspectorHeight); vertical = true; }
        else if (panel == _markupsPanel) { paned = _rightPaned; fromStart = !InspectorFirst; size = Math.Max(120, _rightPaned.GetHeight() - Math.Max(120, AppSettings.InspectorHeight)); vertical = true; }
        else { paned = _layersPaned; size = (int)RightColumnRules.ClampLayersHeight(AppSettings.LayersHeight, _layersPaned.GetHeight(), true); fromStart = false; vertical = true; }
        // Nothing to animate: no map yet (a divider positioned before the window is sized acts as
        // if it were there), or no room to move through.
        if (!Chrome.AnimationsEnabled || !Mapped || Extent() <= 0)
        {
            RelaxColumnMinimums(false);
            element.SetVisible(show);
            if (show) GLib.Functions.IdleAdd(IdlePriority, () => { Settle(); return false; });
            else landed?.Invoke();
            return;
        }
        bool inColumn = paned == _rightPaned || paned == _layersPaned;
        if (inColumn) RelaxColumnMinimums(true);
        // The start point is 0 for a hidden panel, otherwise its current size measured from its
        // own end: a right column in a 1200-pixel split with the divider at 900 starts at 300.
        double from = !element.GetVisible() ? 0 : fromStart ? paned.GetPosition() : Extent() - paned.GetPosition();
        // A panel being shown targets at least one pixel, so a saved size of 0 still differs from
        // closed.
        int to = show ? Math.Max(1, size) : 0;
        RelaxColumnMinimums(true);
        // The divider is put at 0 before the panel is made visible, so it does not flash in at its
        // old size.
        if (show && !element.GetVisible()) { from = 0; paned.SetPosition(Settled(0)); element.SetVisible(true); }
        // Each frame interpolates and then clamps: halfway through a slide from 0 to 300 the
        // divider is asked for 150.
        var cancel = Chrome.Animate(140, f => paned.SetPosition(Settled(from + (to - from) * f)),
            () =>
            {
                paned.SetPosition(Settled(to));
                element.SetVisible(show);
                RelaxColumnMinimums(false);
                if (show) GLib.Functions.IdleAdd(IdlePriority, () => { Settle(); return false; });
                else landed?.Invoke();
            });
        // The slide is recorded under its panel, so a later toggle of that panel can cancel it.
        _slides[panel] = (show, cancel);

        double Extent() => vertical ? paned.GetHeight() : paned.GetWidth();
        // The divider's position through a slide, clamped as GTK does, so the animation never
        // asks for a position the paned cannot return to: one that drifts past an end has the
        // divider stepping back to its settled spot once the animation hands over.
        int Settled(double p) => (int)Math.Clamp(p, paned.MinPosition, paned.MaxPosition);
    }

    // Every slide stops where it is: the notifications it forwarded would otherwise write
    // wherever the divider happens to be in between.
    private void StopSlides()
    {
        // The slides are copied and cleared before any stop runs, so each stop already sees
        // nothing sliding, and none of them changes the dictionary while it is being walked.
        List<(bool, Action)> pending = _slides.Values.ToList();
        _slides.Clear();
        foreach ((bool _, Action stop) in pending) stop();
    }

    // Writes the PDF/A copy: advice or refusal first and the operation itself left untouched, then
    // a save panel, then a second pass over the open file that keeps nothing of the working
    // session. A failure names its reason; the copy is never half written.
    private async Task ExportPdfAAsync()
    {
        if (!Edition.IsPro || !_pageReady || _docToolsBusy) return;
        // The path is taken before any await, so the copy is made from the document open when the
        // export began.
        string path = _path;
        if (path == null || _docUrl == null) return;
        // The busy flag blocks a second export until the finally block clears it.
        _docToolsBusy = true;
        SyncActionStates();

        try
        {
            // Keeping attachments changes the archive's shape (PDF/A-3b), so its switch comes
            // after the report names them; asking again when the answer is read back keeps the
            // advice and the operation it feeds from ever disagreeing.
            bool keep = false;
            // The report is run again whenever the attachments answer changes. First pass
            // keep=false; if the user ticks the box, a second pass runs with keep=true and the
            // dialog shows again. Confirming without a change breaks out.
            while (true)
            {
                PageCallResult reply = await PageWithProgressAsync("Making the PDF/A copy",
                    "window.allelin.pdfa.cancel(); 0",
                    "return await window.allelin.pdfa.run(options);", PdfAText.RunArgs(keep));
                if (_closed) return;
                if (!reply.Ok)
                {
                    await Dialogs.InfoAsync(Window, "Couldn't make a PDF/A copy", reply.Error);
                    return;
                }

                PdfAReport report = PdfAReport.Parse(reply.Value);
                if (!report.CanWrite)
                {
                    await Dialogs.InfoAsync(Window, report.Title, report.Body);
                    return;
                }
                Gtk.CheckButton keepBox = null;
                if (report.HasAttachments)
                {
                    keepBox = Gtk.CheckButton.NewWithLabel("Keep attachments as PDF/A-3");
                    keepBox.SetActive(keep);
                    keepBox.SetTooltipText("Attached files stay in the copy as associated files; the copy is then PDF/A-3b rather than PDF/A-2b");
                }
                if (await Dialogs.ChooseAsync(Window, report.Title,
                        "An archive copy for record sets: markups flattened into the sheets, every font embedded,"
                        + " an sRGB colour profile and archive metadata. The open document is not changed.\n\n"
                        + report.Body,
                        new[] { ("cancel", "Cancel"), ("save", "Save As…") }, "save", null, keepBox) != "save" || _closed)
                    return;
                bool asked = keepBox?.GetActive() == true;
                if (asked == keep) break;
                keep = asked;
                keepBox = null;
            }
            await SavePdfAAsync(path);
        }
        finally
        {
            _docToolsBusy = false;
            if (!_closed) SyncActionStates();
        }
    }

    private async Task SavePdfAAsync(string path)
    {
        string chosen = await Dialogs.SaveFileAsync(Window, "Save the PDF/A copy",
            Path.GetDirectoryName(path), PdfAText.SaveAsName(path), Dialogs.PdfFilter());
        if (chosen == null || _closed) return;
        // The extension is applied before the comparisons, so a name typed without it still
        // matches the open file.
        string target = CombineList.WithPdfExtension(chosen);
        if (target != chosen && !await Dialogs.ReplaceAddedAsync(Window, target) || _closed) return;
        // The copy may not replace this document or any document open in another window.
        if ((AppSettings.SamePath(Path.GetFullPath(target), Path.GetFullPath(path))
                || _app.Windows.Any(w => { string p = w.DocumentPath; return p != null && AppSettings.SamePath(p, target); })))
        {
            await Dialogs.InfoAsync(Window, "Choose another name",
                "The PDF/A copy can't replace the open document. Choose another name.");
            return;
        }
        string url = DocumentScheme.Register(target);
        PageCallResult reply;
        string error;
        try
        {
            reply = await PageAsync("return await window.allelin.pdfa.write(url);", PdfAText.WriteArgs(url),
                DocToolsPage.Timeout);
        }
        finally
        {
            // The scheme's error is read before unregistering, since it is looked up by this URL;
            // the finally block ensures the URL is always released, even if the page call throws.
            error = DocumentScheme.LastError(url);
            DocumentScheme.Unregister(url);
        }
        if (_closed) return;
        if (!reply.Ok)
        {
            // The scheme's own error is preferred over the page's, as it names the write failure
            // itself.
            ReportFailureMessage("export", error ?? reply.Error);
            await Dialogs.InfoAsync(Window, "Couldn't write the PDF/A copy", error ?? reply.Error);
            return;
        }
        if (Program.Debug) Console.Error.WriteLine($"[pdfa] wrote {target}");
        // This is recorded only after the write succeeded.
        Telemetry.Capture("export_completed", new Dictionary<string, object> { ["export_kind"] = "pdfa", ["file_count"] = 1 });
        await RevealAsync(target);
    }
}
