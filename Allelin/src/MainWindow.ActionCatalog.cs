using Adw;
using Gdk;
using Gio;
using GLib;
using GObject;
using Gtk;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>Rearrange the toolbar, options row, tab strip and thumbnail strip for the
    /// chosen toolbar and thumbnail positions.</summary>
    private void ApplyColumnOrder(bool animate = false)
    {
        if (_toolbarRow is null) return;
        string placement = AppSettings.ToolbarPosition;
        string side = AppSettings.ThumbnailsPosition;
        void Unparent(Widget w)
        {
            if (w.GetParent() is Box parent) parent.Remove(w);
            else if (SameWidget(w.GetParent(), _stage)) _stage.RemoveOverlay(w);
        }
        // A GTK widget can have only one parent, so all four are detached from whichever box or
        // stage overlay holds them before any is placed again.
        foreach (var w in new Widget[] { _toolbarRow, _optionsRowWidget, _tabStripRow, _filmstrip.Widget })
            Unparent(w);
        if (!DockLayout.IsSide(placement))
        {
            // Single column: tab strip, options row and toolbar stacked at the top of the centre.
            _centre.Prepend(_tabStripRow);
            // Each Prepend lands above the one before, so the order from the top is toolbar,
            // options row, tab strip.
            _centre.Prepend(_optionsRowWidget);
            _centre.Prepend(_toolbarRow);
        }
        else
        {
            // Side toolbar: the options row floats over the stage, the toolbar docks at its side.
            _dockInner.Prepend(_tabStripRow);
            _optionsRowWidget.SetValign(Align.Start);
            _optionsRowWidget.SetHalign(Align.Fill);
            _stage.AddOverlay(_optionsRowWidget);
            if (placement == "left") _dockBody.Prepend(_toolbarRow); else _dockBody.Append(_toolbarRow);
        }
        var strip = _filmstrip.Widget;
        if (side == "left") _drawRow.Prepend(strip);
        else if (side == "right") _drawRow.Append(strip);
        else _centre.InsertChildAfter(strip, _tablePaned);
        // Both flags are computed before _dockStrip is overwritten below. Moved after those
        // assignments, they would always be false.
        bool arrangementChanged = DockLayout.IsSide(side) != DockLayout.IsSide(_dockStrip);
        bool changedSide = side != _dockStrip;
        _dockToolbar = placement;
        _dockStrip = side;
        SetToolbarSide(placement);
        _filmstrip.SetColumn(DockLayout.Side(side), LaidStripWidth());
        ApplyOptionsRowShown();
        // Only a switch between a side column and a non-side place reshapes the cards. Moving left
        // to right keeps the rendered thumbnails.
        if (arrangementChanged) RequestAllThumbnails();   // the cards changed shape
        if (animate && changedSide && StripOpen && Chrome.AnimationsEnabled && Mapped)
        {
            // Hide the strip, then show it again, animated, in its new place.
            _filmstrip.Show(false, false);
            // The first argument is the idle priority, not a delay. At 200 it runs after GTK's
            // pending resize and redraw, so the strip reappears in its new place.
            GLib.Functions.IdleAdd(IdlePriority, () =>
            {
                // The window may close, or the strip be hidden, before the idle runs. Returning
                // false runs it once.
                if (!_closed && StripOpen) _filmstrip.Show(true, true);
                return false;
            });
        }
    }

    /// <summary>The column width of the side strip as it is laid out right now: the width
    /// it last had, held at what fits the frame beside the editor's floor.</summary>
    private double LaidStripWidth()
        => DockLayout.Laid(AppSettings.FilmstripWidth,
            _centre.GetWidth(), ToolbarAtSide);

    /// <summary>Keep the side column at its fitting width through the centre panel's
    /// resizes, so the table's share is what moves.</summary>
    private void ClampStripColumn()
    {
        if (StripColumn) _filmstrip.SetColumn(DockLayout.Side(_dockStrip), LaidStripWidth());
    }

    /// <summary>Place the thumbnails at <paramref name="choice"/>, leaving the toolbar
    /// where it is. The settings say whether the sheets should then be shown; with the
    /// sheets at the bottom, the sidebar is toggled to match.</summary>
    private void ChooseThumbnails(string choice)
    {
        // A null result means there is nothing to apply.
        if (AppSettings.ChooseThumbnails(choice) is not { } open) return;
        // The sidebar is toggled only with the sheets at the bottom, and only when it disagrees
        // with the setting.
        if (SheetsAtBottom && open != _sheetsOn) ToggleSidebar();
        SyncLayoutActions();
    }

    /// <summary>Settle the panels a moment after the last request, so a drag does not
    /// thrash them; once the window has settled, the settle animates.</summary>
    private void QueueResolveLayout()
    {
        if (_layoutQueued || _closed) return;
        _layoutQueued = true;
        // Priority 100 runs before pending redraws. Requests arriving before it fires are dropped
        // by _layoutQueued, so a burst settles once.
        GLib.Functions.IdleAdd(100, () =>
        {
            // The flag is cleared before resolving, so a request made during the resolve queues a
            // new pass.
            _layoutQueued = false;
            if (!_closed)
                ResolveLayout(_firstResolved > 0
                    && Environment.TickCount64 - _firstResolved > 600);
            return false;
        });
    }

    private void ResolveLayout(bool animate = false)
    {
        // _layingOut is set while SetFloating reparents panels, which can resize the paned. This
        // stops a nested resolve.
        if (_closed || _layingOut || !Mapped) return;
        int width = _outerPaned.GetWidth();
        // There is nothing to measure before the first allocation.
        if (width <= 0) return;
        // Recorded once, at the first resolve with a real width.
        if (_firstResolved == 0) _firstResolved = Environment.TickCount64;
        _layoutMode = PanelLayout.ModeFor(AppSettings.OverlayPanels, width,
            AppSettings.OverlayPanelsBelow);
        foreach (var side in Sides)
        {
            bool floats = PanelPins.Session.Floats(side, _layoutMode);
            // Only a side whose state differs is switched, so repeated resolves don't reparent
            // panels.
            if (floats != _floating.Contains(side)) SetFloating(side, floats);
        }
        UpdatePins();
        ClampStripColumn();
    }

    private void OnLayoutChanged()
    {
        if (_closed) return;
        string placement = AppSettings.SheetsPlacement;
        if (placement != _placement)
        {
            // These are captured before _placement changes, so the checks below can see what the
            // new placement opened or closed.
            bool wasLeft = LeftOpen, wasStrip = StripOpen;
            _placement = placement;
            _searchOpen = false;
            if (LeftOpen != wasLeft) SlideSide(PanelSide.Left, LeftOpen);  // follows the checks
            if (StripOpen != wasStrip)
            {
                KeepFit();
                _filmstrip.Show(StripOpen, animate: true);
            }
            RequestAllThumbnails();                      // the cards changed shape
        }
        if (AppSettings.ToolbarPosition != _dockToolbar
            || AppSettings.ThumbnailsPosition != _dockStrip)
        {
            KeepFit();   // a window fitted to the old column keeps room for the new one
            ApplyColumnOrder(animate: true);
        }
        // Re-judge the panels before anything measures against the new arrangement.
        ResolveLayout(animate: true);
        UpdatePins();
        SyncLayoutActions();
        UpdateToolbar();
        SyncActionStates();
    }

    /// <summary>
    /// The widths are floored at 160 and 220. A stored sidebar width of 120 floats at 160.
    /// </summary>
    private static int FloatWidth(PanelSide side)
        => (side == PanelSide.Left ? Math.Max(160, AppSettings.SidebarWidth)
                                   : Math.Max(220, AppSettings.PropertiesWidth));

    /// <summary>Switch one panel between its docked form and its floating form: either
    /// push its column up over the editor, or put it back between the canvas and the
    /// cards.</summary>
    private void SetFloating(PanelSide side, bool floats, bool animate = false)
    {
        bool left = side == PanelSide.Left;
        var host = left ? _leftHost : _rightHost;
        var reveal = left ? _leftFloat : _rightFloat;
        var box = left ? _leftFloatBox : _rightFloatBox;
        // A slide in progress on this panel has its stored callback run and is dropped before the
        // panel changes parent.
        if (_slides.Remove(left ? (Widget)_sidebar : _rightPaned, out var slide)) slide.Item2();  // the dock swap interrupts it
        bool shown = left ? LeftOpen : RightOpen;
        bool glide = animate && shown && Chrome.AnimationsEnabled && Mapped;
        // The previous value is restored, not cleared, so a nested call can't end an outer layout
        // pass early.
        bool wasLaying = _layingOut;
        _layingOut = true;
        try
        {
            if (floats)
            {
                // Unparent first so the float box can take the panel.
                if (left) _outerPaned.SetStartChild(null); else _innerPaned.SetEndChild(null);
                host.SetVisible(true);
                box.SetSizeRequest(FloatWidth(side), -1);
                box.SetChild(host);
                reveal.SetVisible(true);
                // Duration 0 makes the reveal snap to its state, then 140 is restored for later
                // toggles.
                reveal.SetTransitionDuration(0);
                // When gliding, the panel starts hidden so the idle below can slide it open.
                reveal.SetRevealChild(shown && !glide);
                reveal.SetTransitionDuration(140);
                _floating.Add(side);
                if (glide) { /* SlideSide runs from the idle below */ }
                else if (shown) FadeInMaterial(side);
                else box.AddCssClass("rs-material");
            }
            else
            {
                // The same snap as above, so the float doesn't animate closed while the panel goes
                // back to its dock.
                reveal.SetTransitionDuration(0);
                reveal.SetRevealChild(false);
                reveal.SetVisible(false);
                reveal.SetTransitionDuration(140);
                box.SetChild(null);
                if (left) _outerPaned.SetStartChild(host); else _innerPaned.SetEndChild(host);
                // Kept hidden while gliding. The idle slides it in.
                host.SetVisible(shown && !glide);
                _floating.Remove(side);
            }
        }
        finally { _layingOut = wasLaying; }
        // This runs after _floating is updated, since the scrims read it.
        UpdateShades();
        if (glide)
        {
            GLib.Functions.IdleAdd(IdlePriority, () =>
            {
                // The reveal can have been cancelled while this slide settles
                // (window closed, panel moved again); do not open it then.
                if (_closed || _floating.Contains(side) != floats
                    || !(left ? LeftOpen : RightOpen)) return false;
                // This slides only if the panel isn't already open in its current form.
                if (floats ? !reveal.GetRevealChild() : !host.GetVisible())
                    SlideSide(side, show: true);
                return false;
            });
        }
        else if (!floats && shown)
            GLib.Functions.IdleAdd(IdlePriority, () =>
            {
                if (!_closed) ApplyPanelSizes();   // the slot the panel settled into
                return false;
            });
    }

    /// <summary>Open or close one side panel, whatever form it currently has.</summary>
    private void SlideSide(PanelSide side, bool show)
    {
        if (!_floating.Contains(side))
        {
            SlidePanel(side == PanelSide.Left ? _sidebar : _rightPaned, show);
            return;
        }
        var reveal = side == PanelSide.Left ? _leftFloat : _rightFloat;
        if (show && !reveal.GetRevealChild()) FadeInMaterial(side);
        // With animations off or the window unmapped, the reveal snaps. The default 140 is
        // restored afterward.
        reveal.SetTransitionDuration((uint)(Chrome.AnimationsEnabled && Mapped ? 140 : 0));
        reveal.SetRevealChild(show);
        reveal.SetTransitionDuration(140);
        UpdateShades();
    }

    private void FadeInMaterial(PanelSide side)
    {
        var box = side == PanelSide.Left ? _leftFloatBox : _rightFloatBox;
        box.RemoveCssClass("rs-material");
        // An unmapped widget gets no frame ticks, so the class goes straight back.
        if (!Chrome.AnimationsEnabled || !Mapped) { box.AddCssClass("rs-material"); return; }
        int frames = 0;
        box.AddTickCallback((Widget _, FrameClock __) =>
        {
            // Ticks 1 and 2 each count a frame, and the class returns on the second. A closed
            // window gets it back at once.
            if (++frames < 2 && !_closed) return true;           // let one frame pass first
            box.AddCssClass("rs-material");
            return false;
        });
    }

    /// <summary>Show the scrim beside each floating panel while that panel is fully
    /// revealed.</summary>
    private void UpdateShades()
    {
        foreach (var side in Sides)
        {
            bool left = side == PanelSide.Left;
            var reveal = side == PanelSide.Left ? _leftFloat : _rightFloat;
            var shade = left ? _leftShade : _rightShade;
            // The margin equals the panel's float width, so the scrim starts where the panel ends.
            if (left) shade.SetMarginStart(FloatWidth(side)); else shade.SetMarginEnd(FloatWidth(side));
            // GetChildRevealed is true only once the transition has finished, so the scrim stays
            // off during the slide.
            shade.SetVisible(_floating.Contains(side) && reveal.GetRevealChild() && reveal.GetChildRevealed());
        }
    }

    /// <summary>Open the sheet list: with the sheets at the bottom as the search panel,
    /// otherwise by showing the sidebar.</summary>
    private void RevealSidebar()
    {
        if (SheetsAtBottom) { RevealSidebarForSearch(); return; }
        if (!_sheetsOn) ToggleSidebar();
    }

    /// <summary>Open the left panel for search while the sheets sit at the bottom.</summary>
    private void RevealSidebarForSearch()
    {
        if (!SheetsAtBottom || _searchOpen) return;
        _searchOpen = true;
        SlideSide(PanelSide.Left, show: true);
        UpdatePins();
    }

    /// <summary>Close the bottom-sheets search panel.</summary>
    private void CloseSearch()
    {
        if (!_searchOpen) return;
        _searchOpen = false;
        SlideSide(PanelSide.Left, show: false);
    }

    /// <summary>Refresh the placement and stacking of the two pin buttons.</summary>
    private void UpdatePins()
    {
        foreach (var (pin, side) in new[] { (_leftPin, PanelSide.Left),
                     (_rightPin, PanelSide.Right) })
        {
            bool popped = _floating.Contains(side);
            // rs-pinned marks a docked panel and is dropped while it floats.
            if (popped) pin.RemoveCssClass("rs-pinned"); else pin.AddCssClass("rs-pinned");
            pin.SetTooltipText(PanelLayout.PinTip(popped));
            A11y.Label(pin, PanelLayout.PinName(popped), PanelLayout.PinTip(popped));
        }
        // Bottom-sheets mode shows the close button beside the left pin;
        // otherwise the button is hidden.
        bool search = SheetsAtBottom;
        _closeSearch.SetVisible(search);
        _closeSearch.SetMarginTop(8);
        _closeSearch.SetMarginEnd(8);
        _leftPin.SetMarginTop(8);
        // 34 is 8 plus 26 for the close button. The filter row below moves by the same 26 (56
        // against 30).
        _leftPin.SetMarginEnd(search ? 34 : 8);
        // The left filter row keeps clear of the pin (and the close button).
        var leftFilterRow = _sidebarTabs[0].GetParent();
        if (leftFilterRow is not null)
            leftFilterRow.SetMarginEnd(search ? 56 : 30);
        _rightPin.SetMarginTop(6);
        bool rightPlain = ColumnHasList && (!InspectorFirst || !ColumnHasInspector);
        _rightPin.SetMarginEnd(8);
        _listFilter.SetMarginEnd(0);
        PlacePopOutButtons(rightPlain);
    }

    private void SyncFilmstrip()
    {
        // The larger of the two page counts is used.
        var model = FilmstripLayout.Sheets(_model, Math.Max(_pageCount, _model.PageCount));
        _filmstrip.SetSheets(model);
        _filmstrip.SetCurrent(_pageIndex);
    }

    private string ThumbnailRequest(IEnumerable<int> indices)
    {
        // Names-only asks the page to stop preview refresh instead of sending sizes.
        if (AppSettings.NamesOnlyStrip) return "stopPreviewRefresh()";
        // The scale is floored at 1.
        int scale = Math.Max(1, Window.GetScaleFactor());
        double boxHeight = SheetsAtBottom ? _filmstrip.Paper
            : ListThumbnails.Well(AppSettings.SheetsListThumbnails).Item2;
        int cardWidth = SheetsAtBottom ? ThumbnailSizes.BoxWidth(_filmstrip.Paper) : ListThumbnails.Well(AppSettings.SheetsListThumbnails).Item1;
        // A side column's box overrides both the paper and the card width worked out above.
        if (SheetsAtBottom && _filmstrip.IsColumn)
        {
            // Side columns ask for the column's own box.
            var box = DockLayout.RequestBox((int)_filmstrip.ColumnPaper);
            boxHeight = box.Item2;
            cardWidth = box.Item1;
        }
        string options = ThumbnailSizes.OptionsJson(boxHeight, scale);
        return $"requestThumbnails({Js(indices.ToArray())}, {cardWidth}, {options})";
    }

    private void RequestAllThumbnails()
    {
        // Nothing is requested before load, when thumbnails are off, or for an empty document.
        if (!_thumbnailsRequested || !_hasThumbnails || !_loaded || _model.PageCount == 0) return;
        // The rows on screen first, then the rest: a long strip finishes its own
        // scroll first instead of idling while the far end renders.
        var visible = SheetsAtBottom ? _filmstrip.VisibleSheets().ToList() : VisibleListSheets();
        // Indices past the page count are dropped. With 10 pages and rows 5–7 visible, the order
        // is 5, 6, 7, 0–4, 8, 9.
        var order = visible.Where(i => i < _model.PageCount)
            .Concat(Enumerable.Range(0, _model.PageCount).Where(i => !visible.Contains(i)));
        Call(ThumbnailRequest(order));
    }

    /// <summary>The sidebar's sheet rows on screen, from the scroll position and the
    /// row height; none while nothing has laid out yet.</summary>
    private List<int> VisibleListSheets()
    {
        // Row 0's height stands for every row. Offset 300 with 60 px rows gives 5 as the first
        // visible row.
        if (_sheetRows.Count == 0
            || _sheetList.GetRowAtIndex(0) is not { } heading
            || heading.GetHeight() <= 0)
            return new List<int>();
        var value = _sheetScroll.GetVadjustment();
        return ThumbnailPriority.VisibleRows((int)(value.GetValue() / heading.GetHeight()),
            (int)value.GetPageSize(), heading.GetHeight(), _sheetRows.Count).ToList();
    }

    private void ThumbnailSizeChanged()
    {
        double height = AppSettings.FilmstripHeight;
        double width = AppSettings.FilmstripWidth;
        var sizing = AppSettings.SheetsListThumbnails;
        // This returns early unless one of the three sizes actually changed, so unrelated setting
        // changes don't re-request every thumbnail.
        if (height == _stripHeightShown && sizing == _listSizeShown
            && width == _stripWidthShown)
            return;   // nothing changed
        _stripHeightShown = height;
        _listSizeShown = sizing;
        _stripWidthShown = width;
        _filmstrip.SetPaper(ThumbnailSizes.Paper(height));
        ClampStripColumn();                     // the column's ceiling moved with the size
        ApplyListThumbnailSize();
        RequestAllThumbnails();
        SyncLayoutActions();
    }

    private void ApplyListThumbnailSize()
    {
        var well = ListThumbnails.Well(AppSettings.SheetsListThumbnails);
        foreach (var (picture, _, _) in _sheetRows)
        {
            picture.SetSizeRequest(well.Item1, well.Item2);
            picture.SetVisible(!AppSettings.NamesOnlyStrip);
        }
    }

    /// <summary>One step through the thumbnail steps in the given direction; the far
    /// steps stop with a bell.</summary>
    private void StepThumbnails(int direction)
    {
        // Column mode is checked before names-only, so a side column's width still steps with
        // names-only on.
        if (SheetsAtBottom && StripColumn)
        {
            if (DockLayout.StepWidth(AppSettings.FilmstripWidth, direction)
                is { } width) AppSettings.FilmstripWidth = width;
            else Window.ErrorBell();
        }
        else if (AppSettings.NamesOnlyStrip) Window.ErrorBell();
        else if (SheetsAtBottom)
        {
            if (ThumbnailSizes.NextPaper(_filmstrip.Paper, direction)
                is { } paper) AppSettings.FilmstripHeight = (int)(paper + 32);
            else Window.ErrorBell();
        }
        else if (ListThumbnails.Step(AppSettings.SheetsListThumbnails, direction)
                     is { } size) AppSettings.SheetsListThumbnails = size;
        else Window.ErrorBell();
    }

    /// <summary>Whether stepping the size has anywhere to go; the two shortcuts grey
    /// while neither direction does (names-only, or the last step).</summary>
    private bool CanStepThumbnails(int direction)
    {
        // The same order as StepThumbnails, so the menu items grey exactly when a step would only
        // ring the bell.
        if (SheetsAtBottom && StripColumn)
            return DockLayout.StepWidth(AppSettings.FilmstripWidth, direction) != null;
        if (AppSettings.NamesOnlyStrip) return false;
        return SheetsAtBottom
            ? ThumbnailSizes.NextPaper(_filmstrip.Paper, direction) != null
            : ListThumbnails.Step(AppSettings.SheetsListThumbnails, direction) != null;
    }

    /// <summary>The Layout menu's actions: where the sheets, thumbnails and toolbar go,
    /// where the panels float, the thumbnail size steps, and docking every panel.</summary>
    private void BuildLayoutActions()
    {
        var placement = SimpleAction.NewStateful("sheets-placement", VariantType.New("s"),
            Variant.NewString(AppSettings.SheetsPlacement));
        placement.OnActivate += (_, e) =>
        {
            // A parameter that isn't a string is ignored.
            if (e.Parameter?.GetString(out var _) is not { } value) return;
            // Choosing bottom also puts the thumbnails at the bottom.
            if (value == "bottom") AppSettings.ThumbnailsPosition = "bottom";
            AppSettings.SheetsPlacement = value;
            SyncLayoutActions();
        };
        Register(placement);
        var strip = SimpleAction.NewStateful("thumbnails-position", VariantType.New("s"),
            Variant.NewString(ThumbnailsCheckedNow));
        strip.OnActivate += (_, e) =>
        {
            if (e.Parameter?.GetString(out var _) is { } value) ChooseThumbnails(value);
        };
        Register(strip);
        var toolbar = SimpleAction.NewStateful("toolbar-position", VariantType.New("s"),
            Variant.NewString(AppSettings.ToolbarPosition));
        toolbar.OnActivate += (_, e) =>
        {
            if (e.Parameter?.GetString(out var _) is { } value) AppSettings.ToolbarPosition = value;
        };
        Register(toolbar);
        var layers = SimpleAction.NewStateful("overlay-panels", VariantType.New("s"),
            Variant.NewString(AppSettings.OverlayPanels));
        layers.OnActivate += (_, e) =>
        {
            if (e.Parameter?.GetString(out var _) is not { } value) return;
            // Session pin state is cleared before the new mode is stored.
            PanelPins.Session.Clear();
            AppSettings.OverlayPanels = value;
        };
        Register(layers);
        Action("thumbnails-larger", () => StepThumbnails(1));
        Action("thumbnails-smaller", () => StepThumbnails(-1));
        BuildSheetsStripActions();
        Action("dock-all-panels", DockAllPanels);
    }

    private static bool AnyPanelFloats => DetachedPanels.All.Any(DetachedPanels.IsDetached)
        || ToolPalette.IsOut;

    /// <summary>Put every panel on every window back in its sidebar, tools included.</summary>
    private static void DockAllPanels()
    {
        if (ToolPalette.IsOut) ToolPalette.Dock();
        foreach (var section in DetachedPanels.All) DetachedPanels.SetDetached(section, false);
        // The detached state is shared, so every window's action is refreshed, not just this one.
        foreach (var window in App.Current.Windows) window.SyncDockAll();
    }

    internal void SyncDockAll()
    {
        if (_actions.TryGetValue("dock-all-panels", out var action)) action.SetEnabled(AnyPanelFloats);
    }

    /// <summary>Refresh the Layout menu's check marks and its thumbnail-size steps.</summary>
    private void SyncLayoutActions()
    {
        // With the sheets stored at the bottom but not checked there, no placement is checked.
        string shown = AppSettings.SheetsAtBottom && !DockLayout.SheetsAtBottomChecked(
            true, AppSettings.ThumbnailsPosition)
            ? "" : AppSettings.SheetsPlacement;
        if (_actions.TryGetValue("sheets-placement", out var placement))
            placement.SetState(Variant.NewString(shown));
        if (_actions.TryGetValue("thumbnails-position", out var strip))
            strip.SetState(Variant.NewString(ThumbnailsCheckedNow));
        if (_actions.TryGetValue("toolbar-position", out var toolbar))
            toolbar.SetState(Variant.NewString(AppSettings.ToolbarPosition));
        if (_actions.TryGetValue("overlay-panels", out var layers))
            layers.SetState(Variant.NewString(AppSettings.OverlayPanels));
        if (_actions.TryGetValue("thumbnails-larger", out var larger))
            larger.SetEnabled(CanStepThumbnails(1));
        if (_actions.TryGetValue("thumbnails-smaller", out var smaller))
            smaller.SetEnabled(CanStepThumbnails(-1));
        SyncSheetsStripActions();
        SyncDockAll();
    }

    private string ThumbnailsCheckedNow => DockLayout.ThumbnailsChecked(
        AppSettings.SheetsAtBottom, _sheetsOn, AppSettings.ThumbnailsPosition);

    /// <summary>The View menu's Layout submenu: thumbnail placement and side, toolbar
    /// position, thumbnail size, and where the panels float.</summary>
    private static Menu LayoutMenu()
    {
        var root = Menu.New()!;
        root.AppendSection(null, Section(
            (Mnemonic("Sheets at Left", 'l'), "sheets-placement::left", null),
            (Mnemonic("Sheets at Bottom", 'b'), "sheets-placement::bottom", null)));
        var strip = Menu.New()!;
        foreach (var (title, value) in DockLayout.ThumbnailChoices)
            strip.AppendItem(Item(title, $"thumbnails-position::{value}", null));
        root.AppendSection(null, strip);
        var toolbar = Menu.New()!;
        foreach (var (title, value) in DockLayout.ToolbarChoices)
            toolbar.AppendItem(Item(title, $"toolbar-position::{value}", null));
        root.AppendSection(null, toolbar);
        root.AppendSection(null, Section(
            (Mnemonic("Larger Thumbnails", 't'), "thumbnails-larger", null),
            (Mnemonic("Smaller Thumbnails", 's'), "thumbnails-smaller", null)));
        var overlay = Menu.New()!;
        foreach (var (title, value) in PanelLayout.OverlayChoices)
            overlay.AppendItem(Item(Mnemonic(MenuLayout.OverlayTitle(title),
                title == "Always" ? 'w' : title[0]), $"overlay-panels::{value}", null));
        root.AppendSection(null, overlay);
        root.AppendSection(null, Section(
            (Mnemonic("Dock All Panels", 'd'), "dock-all-panels", null)));
        return root;
    }

}
