/*
 * Arranges the sheet sidebar, filmstrip and right-hand column around the drawing, and keeps the
 * inspector, invert-drawing controls and layers menu in step with settings and the page. Each side
 * panel either docks into a split container or floats over the web stage. ResolveLayout picks a
 * mode from the form's logical width and the settings, and SetFloating moves a host between docked
 * and floating. Tweens animate either the per-side offsets in _away or the filmstrip host's
 * height. Settings and pin changes all go through OnLayoutChanged; BuildLayout wires those events,
 * and FormClosed unhooks them and disposes any animations still running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

/// Keyboard *following*: refreshing the inspector's list doesn't move a
/// keyboard user, so this does: when the selection's makeup changes, one
/// section is revealed into view. Which section is PropertiesSections'
/// decision; the scroll only moves as far as the section needs.

partial class MainForm
{
    void FollowSelectionSection(IEnumerable<string> types)
    {
        // _sectionFollow returns null when nothing should move; otherwise the reveal is posted
        // with BeginInvoke, which needs a created window handle, hence the IsHandleCreated check.
        var id = _sectionFollow.Next(
                types, AppSettings.PropertiesCollapsed, PaneFieldHasKeyboard());
        if (id != null && IsHandleCreated)
            BeginInvoke(() => RevealSection(id, animate: !Chrome.ReduceMotion));
    }

    /// Whether the focused control is an editing field inside the inspector.
    bool PaneFieldHasKeyboard()
    {
        // Walks the ActiveControl chain from the form down to the innermost focused control,
        // stopping at a control that isn't a container or has no active child.
        Control item = this;
        // descend through nested containers
        while (item is ContainerControl container && container.ActiveControl is { } active)
            item = active;

        // Only text boxes, combo boxes and numeric spinners count; Contains also matches controls
        // nested at any depth inside the inspector.
        return (item is TextBoxBase or ComboBox or NumericUpDown)
            && _inspector.Contains(item);
    }

    /// Scroll the inspector so the section with the given id is in view,
    /// gliding there unless animate is false.
    void RevealSection(string id, bool animate)
    {
        if (IsDisposed)
            return;

        // A header must also be a visible SectionHeader, so hidden or collapsed-away sections are
        // never scrolled to.
        var group = _inspectorSections.FirstOrDefault(g => g.Header.Name == id);
        if (group.Header is not SectionHeader header || !header.Visible)
            return;

        // Forces a layout pass first so the positions measured below reflect the current rows
        // rather than stale ones.
        _inspectorGrid.PerformLayout();
        // DeviceAt turns screen position into a Y within the scrolled content, and top and bottom
        // grow to cover the header plus every visible body row; e.g. a header at 300 with height
        // 24 and rows reaching 480 gives top 300, bottom 480.
        var headerY = DeviceAt(header);
        var top = headerY;
        var bottom = headerY + header.Height;
        foreach (var body in group.Body.Where(r => r.Visible))
        {
            var y = DeviceAt(body);

            top = Math.Min(top, y);
            bottom = Math.Max(bottom, y + body.Height);
        }

        // AutoScrollPosition reads back as a negative offset, so negating it gives the current
        // scroll; scrolled down 200 px reads as -200, making from 200.
        var from = -_inspector.AutoScrollPosition.Y;
        // A 4-logical-unit margin kept around the section, scaled for DPI (8 px at 200%).
        var gutter = LogicalToDeviceUnits(4);
        // PropertiesSections decides the destination offset; null means the section is already
        // placed acceptably and nothing moves.
        var to = PropertiesSections.ScrollTarget(
            headerY, top, bottom, from,
            _inspector.ClientSize.Height, _inspector.DisplayRectangle.Height, gutter);
        if (to == null)
            return;

        // Any glide still running is disposed first so two tweens never drive the scroll at once.
        _sectionScroll?.Dispose();
        _sectionScroll = null;
        if (!animate)
        {
            SetInspectorScroll(to.Value);
            return;
        }

        // Interpolates linearly from the current offset; from 200 to 500 at t = 0.5 sets 350.
        var tween = new Tween(
            140,
            t => SetInspectorScroll(from + ((to.Value - from) * t)),
            () => {});
        _sectionScroll = tween;
        tween.Start();

        // Where a control sits in the inspector's scrolled content.
        double DeviceAt(Control control) =>
            _inspector.PointToClient(control.PointToScreen(Point.Empty)).Y - _inspector.AutoScrollPosition.Y;

        // Setting AutoScrollPosition takes a positive offset, unlike reading it, so the rounded
        // target is passed as is.
        void SetInspectorScroll(double y) =>
            _inspector.AutoScrollPosition = new Point(0, (int)Math.Round(y));
    }

    ToolStripMenuItem BuildInvertDrawingItem()
    {
        _invertMenuItem = Item("Inv&ert Drawing", Keys.Control | Keys.Alt | Keys.I,
            (_, _) => ToggleInvertDrawing(), null);
        _invertMenuItem.Checked = AppSettings.InvertDrawing;
        return _invertMenuItem;
    }

    void BuildInvertBandButton()
    {
        _invertBandButton = new MoonButton { On = AppSettings.InvertDrawing };
        _invertBandButton.Click += (_, _) => ToggleInvertDrawing();
        // The band button goes just before the shortcuts button, or at the end when that button
        // isn't on the status bar (IndexOf returns -1).
        var at = _statusBar.Items.IndexOf(_shortcutsBandButton);
        _statusBar.Items.Insert(at < 0 ? _statusBar.Items.Count : at, _invertBandButton);
    }

    void ToggleInvertDrawing()
    {
        // Only the stored setting flips here; the menu check, band button and page are brought
        // into line by ApplyInvertDrawing.
        AppSettings.InvertDrawing = !AppSettings.InvertDrawing;
    }

    void ApplyInvertDrawing()
    {
        var on = AppSettings.InvertDrawing;
        _invertMenuItem.Checked = on;
        _invertBandButton.On = on;
        // The page is told only when it exposes the function, so a page without it still gets the
        // menu and button updated.
        if (HasPageFunction("setInvertDrawing"))
            Call("setInvertDrawing", new object[] { on });
    }

    ToolStripMenuItem BuildLayersMenu()
    {
        // A disabled placeholder gives the menu something to open before any layers are known.
        var menu = new ToolStripMenuItem("La&yers");
        menu.DropDownItems.Add(new ToolStripMenuItem("No Layers") { Enabled = false });
        menu.DropDownOpening += (_, _) =>
        {
            // Shows the cached layers at once, then asks the page for fresh ones; the task is
            // discarded, and OnLayers refills the menu if it is still open when the answer
            // arrives.
            FillLayersMenu();
            _ = RefreshLayersAsync();
        };
        return menu;
    }

    void FillLayersMenu()
    {
        var items = _layersMenuItem.DropDownItems;
        // Copies the items first, since disposing an item removes it from the collection being
        // walked.
        foreach (var old in items.Cast<ToolStripItem>().ToList())
            old.Dispose();

        // A separator is added whenever IsPdf changes between neighbours; starting at null avoids
        // a leading one. For PDF, PDF, markup, a single separator falls between the second and
        // third.
        bool? lastWasPdf = null;
        foreach (var layer in Layers.Ordered(_layers))
        {
            if (lastWasPdf.HasValue && lastWasPdf.Value != layer.IsPdf)
                items.Add(new ToolStripSeparator());
            lastWasPdf = layer.IsPdf;

            // Each item captures its own id and the opposite of its current visibility, so a click
            // toggles that layer.
            var id = layer.Id;
            var show = !layer.Visible;
            // Ampersands are doubled so a label shows a literal & instead of a mnemonic.
            items.Add(new ToolStripMenuItem(Layers.Label(layer).Replace("&", "&&"), null,
                (_, _) => SetLayerVisible(id, show))
            {
                Checked = layer.Visible,
                ToolTipText = layer.IsPdf ? "A layer of the PDF drawing" : "Markups on this layer",
            });
        }

        // Restores the placeholder when there are no layers to list.
        if (items.Count == 0)
            items.Add(new ToolStripMenuItem("No Layers") { Enabled = false });
    }

    async Task RefreshLayersAsync()
    {
        // Without an open document or the page function, the cached list is kept unchanged.
        if (!HasPageFunction("getLayers") || _docId == null)
            return;

        var json = Js.DecodeString(await ExecAsync(Js.Value("getLayers", Array.Empty<object>())));
        // The form may have closed during the await, so disposal is rechecked before touching the
        // menu.
        if (json == null || IsDisposed)
            return;

        OnLayers(PageMessage.ParseLayers(json));
    }

    void OnLayers(IReadOnlyList<LayerInfo> layers)
    {
        // The cache is always replaced, but the menu is rebuilt only while its dropdown is
        // showing.
        _layers = layers;
        if (_layersMenuItem.DropDown.Visible)
            FillLayersMenu();
    }

    void SetLayerVisible(string id, bool visible)
    {
        if (!HasPageFunction("setLayerVisible"))
            return;

        Call("setLayerVisible", new object[] { id, visible });
        // The cache is updated right away with a copied record, so the menu reflects the change
        // before the page reports layers again.
        _layers = _layers.Select(l => l.Id == id ? l with { Visible = visible } : l).ToList();
    }

    bool SheetsAtBottom => _placement == "bottom";

    bool LeftOpen => PanelLayout.LeftOpen(SheetsAtBottom, _sidebarShown, _searchOpen);

    bool StripOpen => PanelLayout.StripOpen(SheetsAtBottom, _sidebarShown);

    bool RightOpen => ColumnOpen;

    /// <summary>
    /// A floating host is shown by its own visibility; a docked one by whether its split panel is
    /// collapsed.
    /// </summary>
    bool RightHostShown => _floating.Contains(PanelSide.Right)
        ? _rightHost.Visible
        : !_docSplit.Panel2Collapsed;

    void BuildLayout()
    {
        _leftHost.Controls.Add(_sidebar);
        _rightHost.Controls.Add(_rightSplit);
        _outer.Panel1.Controls.Add(_leftHost);
        _docSplit.Panel2.Controls.Add(_rightHost);
        _stage.Controls.Add(_outer);

        // The filmstrip and its host start at the same height; only a slide makes them differ.
        _filmstrip.Height = _filmstripHost.Height = StripHeight;
        _filmstripHost.Controls.Add(_filmstrip);
        BuildThumbnailSizing();
        _filmstrip.SheetChosen += GoToSheet;
        _filmstrip.AllowDrop = true;
        _filmstrip.DragEnter += OnPicturesDragOver;
        _filmstrip.DragOver += OnPicturesDragOver;
        _filmstrip.DragDrop += OnPicturesDrop;
        // Thumbnail priority is only requested while the strip is actually on screen.
        _filmstrip.VisibleSheetsChanged += sheets =>
        {
            if (_filmstripHost.Visible)
                PrioritizeThumbnails(sheets);
        };

        var buttonSize = LogicalToDeviceUnits(22);
        foreach (var button in new[] { _leftPin, _rightPin, _closeSearch, _propsPopOut, _listPopOut })
            button.Size = new Size(buttonSize, buttonSize);

        // Each button's backdrop follows the pane it sits on, left or right.
        _leftPin.Backdrop = _closeSearch.Backdrop = () => PaneBack(PanelSide.Left);
        _rightPin.Backdrop = _propsPopOut.Backdrop = _listPopOut.Backdrop = () => PaneBack(PanelSide.Right);

        _propsPopOut.Click += (_, _) => DetachedPanels.SetDetached(ColumnSection.Properties, true);
        _listPopOut.Click += (_, _) => DetachedPanels.SetDetached(ColumnSection.List, true);
        _rightHost.Controls.Add(_propsPopOut);
        _rightHost.Controls.Add(_listPopOut);
        // Brought to front so the buttons draw over _rightSplit, which shares the host.
        _propsPopOut.BringToFront();
        _listPopOut.BringToFront();

        // The pin toggles against the side's current floating state.
        _leftPin.Click += (_, _) => PanelPins.Session.Toggle(PanelSide.Left, _floating.Contains(PanelSide.Left));
        _rightPin.Click += (_, _) => PanelPins.Session.Toggle(PanelSide.Right, _floating.Contains(PanelSide.Right));
        _closeSearch.Click += (_, _) => CloseSearch();
        _closeSearch.AccessibleName = "Close";
        _layoutTips.SetToolTip(_closeSearch, "Close search and set (Sheets are in the strip below the drawing)");
        _sidebarCaption.Controls.Add(_closeSearch);
        _sidebarCaption.Controls.Add(_leftPin);
        _rightHost.Controls.Add(_rightPin);
        _rightPin.BringToFront();

        // Pins are repositioned whenever the caption, host, splitter or inspector layout changes,
        // since a scrollbar appearing shifts the right pin.
        _sidebarCaption.Resize += (_, _) => PositionPins();
        _rightHost.Resize += (_, _) => PositionPins();
        _rightSplit.SplitterMoved += (_, _) => PositionPins();
        _inspector.Layout += (_, _) => PositionPins();
        _webStage.Resize += (_, _) => PositionFloats();
        _middle.Resize += (_, _) => ClampStrip();
        _optionsRow.Resize += (_, _) => ClampStrip();
        Resize += (_, _) => ResolveLayout();

        // The host height is left alone while a strip slide is running, because the slide owns it
        // until it lands.
        DpiChanged += (_, _) =>
        {
            var height = StripHeight;
            _filmstrip.Height = height;
            if (_stripSlide == null)
                _filmstripHost.Height = height;
            foreach (var button in new[] { _leftPin, _rightPin, _closeSearch, _propsPopOut, _listPopOut })
                button.Size = new Size(LogicalToDeviceUnits(22), LogicalToDeviceUnits(22));
            PositionFloats();
            PositionPins();
            ApplyShades();
        };

        // These are long-lived events, so FormClosed unhooks them and disposes every running tween
        // before the form goes away.
        AppSettings.LayoutChanged += OnLayoutChanged;
        PanelPins.Session.Changed += OnLayoutChanged;
        FormClosed += (_, _) =>
        {
            AppSettings.LayoutChanged -= OnLayoutChanged;
            PanelPins.Session.Changed -= OnLayoutChanged;
            foreach (var slide in _floatSlides.Values)
                slide.Dispose();
            _floatSlides.Clear();
            foreach (var fade in _materialFades.Values)
                fade.Dispose();
            _materialFades.Clear();
            _stripSlide?.Dispose();
            _stripSlide = null;
            _layoutTips.Dispose();
        };
    }

    /// <summary>
    /// Jumps any floating slides and the strip slide straight to their end state; floating slides
    /// are removed from the map before finishing.
    /// </summary>
    void FinishLayoutSlides()
    {
        foreach (var side in Sides)
        {
            if (_floatSlides.Remove(side, out var slide))
                slide.Finish();
        }
        _stripSlide?.Finish();
    }

    /// <summary>
    /// Does nothing before the first layout, after disposal or while minimized. Width is converted
    /// to logical units so the mode thresholds don't shift with DPI.
    /// </summary>
    void ResolveLayout()
    {
        if (!_laidOut || IsDisposed || WindowState == FormWindowState.Minimized)
            return;

        var width = Logical(ClientSize.Width);
        if (width <= 0)
            return;

        // Only sides whose floating decision differs from the current state are moved, so repeated
        // resizes don't reparent hosts.
        _layoutMode = PanelLayout.ModeFor(AppSettings.OverlayPanels, width, AppSettings.OverlayPanelsBelow);
        foreach (var side in Sides)
        {
            var floats = PanelPins.Session.Floats(side, _layoutMode);
            if (floats != _floating.Contains(side))
                SetFloating(side, floats);
        }
        PositionFloats();
        UpdatePins();
    }

    /// <summary>
    /// Does nothing until the first layout and after disposal, like ResolveLayout.
    /// </summary>
    void OnLayoutChanged()
    {
        if (IsDisposed || !_laidOut)
            return;

        var placement = AppSettings.SheetsPlacement;
        if (placement != _placement)
        {
            // Open states are captured before the placement changes so only panels whose
            // visibility actually flips get animated; any open search is closed by the switch.
            var wasLeftOpen = LeftOpen;
            var wasStripOpen = StripOpen;
            _placement = placement;
            _searchOpen = false;
            if (LeftOpen != wasLeftOpen)
                SlideLeft(LeftOpen);
            if (StripOpen != wasStripOpen)
                SlideFilmstrip(StripOpen);
            RequestAllThumbnails();
        }

        ApplyRightColumn();
        ResolveLayout();
        UpdatePanelToggles();
        UpdateLayoutMenu();
    }

    /// <summary>
    /// Moves a side's host between its split panel and the web stage. Running slides on that side
    /// are finished first so no animation keeps moving the host while it is reparented.
    /// </summary>
    void SetFloating(PanelSide side, bool floats)
    {
        var left = side == PanelSide.Left;
        Panel host = left ? _leftHost : _rightHost;
        SplitterPanel dock = left ? _outer.Panel1 : _docSplit.Panel2;
        (left ? _sidebarSlide : _columnSlide).Finish();
        if (_floatSlides.Remove(side, out var slide))
            slide.Finish();

        var open = left ? LeftOpen : RightOpen;
        // The flag is true only while hosts are being moved, and the finally clears it even if a
        // step throws.
        _movingPanels = true;
        SuspendLayout();
        try
        {
            if (floats)
            {
                // Floating: the host leaves the split and is placed by hand. A 1 px padding on its
                // inner edge, filled with the border colour, draws its edge line; FloatWidth adds
                // that pixel.
                dock.Controls.Remove(host);
                if (left)
                    _outer.Panel1Collapsed = true;
                else
                    _docSplit.Panel2Collapsed = true;
                host.Dock = DockStyle.None;
                host.Padding = left ? new Padding(0, 0, 1, 0) : new Padding(1, 0, 0, 0);
                host.BackColor = Chrome.Border;
                // An offset of 0 means fully in place; open decides whether the host shows.
                _away[side] = 0;
                host.Visible = open;
                _floating.Add(side);
                _webStage.Controls.Add(host);
                host.BringToFront();
                PositionFloats();
                SetMaterial(side, true, open);
            }
            else
            {
                // Docking: the host fills its split panel again, and the splitter is restored from
                // the saved width when the side is open.
                _webStage.Controls.Remove(host);
                host.Dock = DockStyle.Fill;
                host.Padding = Padding.Empty;
                host.BackColor = Chrome.Canvas;
                host.Visible = true;
                _floating.Remove(side);
                SetMaterial(side, false, false);
                dock.Controls.Add(host);
                if (left)
                {
                    _outer.Panel1Collapsed = !open;
                    if (open)
                        SetDistance(_outer, LogicalToDeviceUnits(AppSettings.SidebarWidth));
                }
                else
                {
                    _docSplit.Panel2Collapsed = !open;
                    if (open)
                        SetDistance(_docSplit, _docSplit.Width - _docSplit.SplitterWidth
                            - LogicalToDeviceUnits(RightColumnRules.ClampWidth(AppSettings.PropertiesWidth)));
                }
            }
        }
        finally
        {
            ResumeLayout(true);
            _movingPanels = false;
        }
        ApplyShades();
    }

    /// <summary>
    /// The left width has a 120-unit floor; both sides add 1 px for the border padding.
    /// </summary>
    int FloatWidth(PanelSide side) => side == PanelSide.Left
        ? LogicalToDeviceUnits(Math.Max(120, AppSettings.SidebarWidth)) + 1
        : LogicalToDeviceUnits(RightColumnRules.ClampWidth(AppSettings.PropertiesWidth)) + 1;

    /// <summary>
    /// _away pushes a floating host off its edge: the left one moves left, the right one moves
    /// right. With a 1000 px stage and a 301 px host, offset 0 puts the right host at x 699 and
    /// offset 100 at x 799.
    /// </summary>
    void PositionFloats()
    {
        var height = _webStage.ClientSize.Height;
        if (_floating.Contains(PanelSide.Left))
            _leftHost.SetBounds(-_away[PanelSide.Left], 0, FloatWidth(PanelSide.Left), height);
        if (_floating.Contains(PanelSide.Right))
        {
            var width = FloatWidth(PanelSide.Right);
            _rightHost.SetBounds(_webStage.ClientSize.Width - width + _away[PanelSide.Right], 0, width, height);
        }
    }

    /// <summary>
    /// A floating sidebar slides by offset; a docked one runs _sidebarSlide and restores the
    /// splitter distance once shown.
    /// </summary>
    void SlideLeft(bool show)
    {
        if (_floating.Contains(PanelSide.Left))
            SlideFloating(PanelSide.Left, show);
        else
            _sidebarSlide.Run(show, LogicalToDeviceUnits(AppSettings.SidebarWidth), () =>
            {
                if (show)
                    SetDistance(_outer, LogicalToDeviceUnits(AppSettings.SidebarWidth));
            });
        UpdatePins();
    }

    /// <summary>
    /// Any earlier slide on the side is finished first, and the shade is dropped for the duration.
    /// Without motion, a handle or visibility, the end state is applied at once.
    /// </summary>
    void SlideFloating(PanelSide side, bool show)
    {
        Panel host = side == PanelSide.Left ? _leftHost : _rightHost;
        if (_floatSlides.Remove(side, out var previous))
            previous.Finish();

        ApplyShade(side, false);
        var away = LogicalToDeviceUnits(PanelLayout.SlideDistance(
            side == PanelSide.Left ? AppSettings.SidebarWidth : AppSettings.PropertiesWidth));

        if (Chrome.ReduceMotion || !IsHandleCreated || !Visible)
        {
            host.Visible = show;
            Land();
            return;
        }

        // When showing, the host starts fully off its edge, then becomes visible.
        if (show)
        {
            _away[side] = away;
            PositionFloats();
            host.Visible = true;
            host.BringToFront();
            SetMaterial(side, true, true);
        }

        // Showing moves the offset from away to 0, hiding from 0 to away; with away 200, showing
        // at t = 0.25 gives 150.
        var slide = new Tween(140, t =>
        {
            _away[side] = (int)Math.Round(away * (show ? 1 - t : t));
            PositionFloats();
        }, Land);
        _floatSlides[side] = slide;
        slide.Start();

        // Land clears the offset whichever way the slide went, so a hidden host sits in place for
        // its next show.
        void Land()
        {
            host.Visible = show;
            _away[side] = 0;
            PositionFloats();
            SetMaterial(side, true, show);
            ApplyShades();
        }
    }

    /// <summary>
    /// Any running strip slide is finished first; the height is animated from 0 up or from full
    /// down.
    /// </summary>
    void SlideFilmstrip(bool show)
    {
        _stripSlide?.Finish();
        var height = StripHeight;
        _filmstrip.Height = height;

        if (Chrome.ReduceMotion || !IsHandleCreated || !Visible)
        {
            _filmstripHost.Visible = show;
            Land();
            if (show)
                _filmstrip.ScrollToCurrent(80);
            return;
        }

        if (show)
        {
            _filmstripHost.Height = 0;
            _filmstripHost.Visible = true;
            _filmstrip.ScrollToCurrent(80);
        }

        _stripSlide = new Tween(140,
            t => _filmstripHost.Height = (int)Math.Round(height * (show ? t : 1 - t)),
            Land);
        _stripSlide.Start();

        // Land clears _stripSlide so DPI changes resize the host again, and restores the full
        // height for the next show.
        void Land()
        {
            _stripSlide = null;
            _filmstripHost.Visible = show;
            _filmstripHost.Height = height;
        }
    }

    void RevealSidebar()
    {
        // With sheets at the bottom the left panel only holds search, so it opens through the
        // search path.
        if (SheetsAtBottom)
        {
            RevealSidebarForSearch();
            return;
        }
        if (!_sidebarShown)
            ToggleSidebar();
    }

    void RevealSidebarForSearch()
    {
        // Only applies with sheets at the bottom, and does nothing when search is already open.
        if (!SheetsAtBottom || _searchOpen)
            return;
        _searchOpen = true;
        SlideLeft(true);
    }

    void CloseSearch()
    {
        if (!_searchOpen)
            return;
        _searchOpen = false;
        SlideLeft(false);
    }

    void UpdatePins()
    {
        foreach (var (pin, side) in new[] { (_leftPin, PanelSide.Left), (_rightPin, PanelSide.Right) })
        {
            var floats = _floating.Contains(side);
            // A pin shows as on when its side is docked.
            pin.On = !floats;
            pin.AccessibleName = PanelLayout.PinName(floats);
            _layoutTips.SetToolTip(pin, PanelLayout.PinTip(floats));
        }
        _closeSearch.Visible = SheetsAtBottom;
        UpdatePopOutButtons();
        PositionPins();
    }

    void PositionPins()
    {
        var size = LogicalToDeviceUnits(22);
        var margin = LogicalToDeviceUnits(8);
        var caption = _sidebarCaption.ClientSize;
        // Buttons are centred vertically in the caption, clamped at 0 when it is shorter than a
        // button.
        var y = Math.Max(0, (caption.Height - size) / 2);
        _closeSearch.Location = new Point(caption.Width - margin - size, y);
        // With sheets at the bottom the close button sits at the right edge and the left pin moves
        // 24 units further left.
        _leftPin.Location = new Point(caption.Width - margin - size - (SheetsAtBottom ? LogicalToDeviceUnits(24) : 0), y);

        var area = _rightHost.DisplayRectangle;
        var at = new Point(area.Right - margin - size, area.Top + LogicalToDeviceUnits(5));
        // True when the list heads the column: properties are absent, or the list is placed before
        // them. With neither section shown it is false.
        var besideList = (!ColumnHasProperties || (!_propsFirstPlaced && ColumnHasList))
            && (ColumnHasProperties || ColumnHasList);
        if (!besideList)
        {
            if (_inspector.VerticalScroll.Visible)
                at.X -= SystemInformation.VerticalScrollBarWidth;
        }
        else
        {
            at = new Point(area.Right - LogicalToDeviceUnits(48), area.Top + LogicalToDeviceUnits(5));
            if (_listBar.IsHandleCreated && _rightHost.IsHandleCreated && _listMenuButton.Visible)
            {
                var button = _listMenuButton.Bounds;
                // Converts the list menu button's position from list-bar to host coordinates
                // through screen space, then places the pin just left of it, centred on its
                // height.
                var origin = _rightHost.PointToClient(_listBar.PointToScreen(button.Location));
                at = new Point(origin.X - size - LogicalToDeviceUnits(2), origin.Y + (button.Height - size) / 2);
            }
        }

        // Location is set only on change, and the pin is brought forward only when it isn't
        // already at z-index 0 (frontmost), as this runs on every resize and layout.
        if (_rightPin.Location != at)
            _rightPin.Location = at;
        if (_rightHost.Controls.GetChildIndex(_rightPin) != 0)
            _rightPin.BringToFront();
        PositionPopOut(at, besideList);
    }

    void SyncFilmstrip()
    {
        // Rebuilds the strip's sheets from the model and marks the current page.
        _filmstrip.SetSheets(FilmstripLayout.Sheets(_model, SheetCount));
        _filmstrip.Current = _pageIndex;
    }

    void AddLayoutMenuItems(ToolStripMenuItem view)
    {
        view.DropDownItems.Add(new ToolStripSeparator());
        _sheetsLeftItem = new ToolStripMenuItem("Sheets &at Left", null,
            (_, _) => AppSettings.SheetsPlacement = "left");
        _sheetsBottomItem = new ToolStripMenuItem("Sheets at &Bottom", null,
            (_, _) => AppSettings.SheetsPlacement = "bottom");

        var overlay = new ToolStripMenuItem("Panels Overla&y the Drawing");
        foreach (var (label, choice) in PanelLayout.OverlayChoices)
        {
            var item = new ToolStripMenuItem(label, null, (_, _) =>
            {
                // Pins set during the session are cleared before the new overlay choice is stored.
                PanelPins.Session.Clear();
                AppSettings.OverlayPanels = choice;
            });
            // Only the automatic choice gets a tooltip, describing when it applies.
            if (choice == "auto")
                item.ToolTipText = PanelLayout.AutomaticTip(AppSettings.OverlayPanelsBelow);
            _overlayItems.Add((item, choice));
            overlay.DropDownItems.Add(item);
        }
        overlay.DropDown.ShowItemToolTips = true;

        view.DropDownItems.AddRange(new ToolStripItem[] { _sheetsLeftItem, _sheetsBottomItem, BuildSheetsSizeMenu(), overlay });
        UpdateLayoutMenu();
    }
}
