using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Allelin;

partial class MainForm
{
    /// <summary>The full status bar, in display order, with its controls.</summary>
    void BuildStatusBar()
    {
        // The band's renderer also paints the cell wells, hover and pressed states from the
        // colours set in ApplyStatusBarColors, so it must be in place before any item is drawn.
        _statusBar.Renderer = _statusRenderer;
        _sheetStatus.ToolTipText = "The sheet on screen and how many the document has";
        _labelStatus.ToolTipText = "The sheet's label and title (Sheets ▸ Rename, Sheet Index)";
        _compareStatus.ToolTipText = "The comparison, batch or note in progress (Compare ▸ Show Changes)";
        _selectionStatus.ToolTipText = "How many markups are selected";

        // The trial countdown stands in the right-hand block, where the rest of the band's text
        // lives. Hidden until UpdateStatusBar finds a trial running.
        _trialButton = new ToolStripButton
        {
            ToolTipText = "Your free trial: click for license options",
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AutoToolTip = false,
            Visible = false,
        };
        // A click always opens the shared license window, whatever the trial's state.
        _trialButton.Click += (_, _) => LicenseForm.ShowShared(this);

        // Without the arrow the scale reads as plain band text, yet a click still opens the
        // Calibrate and Set Scale menu.
        _scaleStatus = new ToolStripDropDownButton { ShowDropDownArrow = false };
        _scaleStatus.ToolTipText = "The sheet's scale";
        _scaleStatus.AutoToolTip = false;
        var calibrate = new ToolStripMenuItem("Calibrate…", null, (_, _) => SelectTool("calibrate", false));
        var setScale = new ToolStripMenuItem("Set Scale…", null, (_, _) =>
        {
            if (Allowed(Command.SetScale)) SetScaleDialog();
        });
        _scaleStatus.DropDownItems.Add(calibrate);
        _scaleStatus.DropDownItems.Add(setScale);
        _scaleStatus.DropDown.ShowItemToolTips = true;
        // Enabled state and tips are worked out each time the menu opens, so they follow the
        // current edition, page and permissions rather than those at build time.
        _scaleStatus.DropDownOpening += (_, _) =>
        {
            calibrate.Enabled = Allowed(Command.Calibrate);
            setScale.Enabled = Allowed(Command.SetScale) && HasPageFunction("setScale");
            // Same wording as the Markup menu items: the scale isn't on offer until a Pro copy or a
            // trial is running, and the tip says so.
            calibrate.ToolTipText = setScale.ToolTipText =
                Edition.IsPro ? ""
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license "
                + "opens, searches and prints drawings.";
        };

        // ---- The toolbar segments, as small icon buttons (see BandRules / BandLayout) ----
        _fitBandButton = new ToolStripButton("\uE740")
        {
            ToolTipText = "Fit Page (Ctrl+0); Alt-click: Fit Width (Ctrl+1); right-click: Actual Size (Ctrl+2)",
            AutoToolTip = false,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AutoSize = false,
            AccessibleName = AccessibleText.Button("Fit Page", "Ctrl+0"),
            AccessibleDescription = "Fit the sheet in the window; Alt-click fits its width",
        };
        // A left click goes through BandFit, which reads Alt at that moment. A right click never
        // raises Click and is handled in OnBandFitMouseUp.
        _fitBandButton.Click += (_, _) => BandFit();
        _fitBandButton.MouseUp += OnBandFitMouseUp;
        _undoButton.Text = "\uE7A7";
        _redoButton.Text = "\uE7A6";
        // Each entry of the right-click menu carries the same shortcut text as its menu twin.
        foreach (var (label, shortcut, run) in new[]
        {
            ("Fit Page", "Ctrl+0", new Action(() => Call("fit"))),
            ("Fit Width", "Ctrl+1", new Action(() => Call("fitWidth"))),
            ("Actual Size", "Ctrl+2", new Action(() => Call("zoomTo", ActualSize))),
        })
            _bandFitMenu.Items.Add(new ToolStripMenuItem(label, null, (_, _) => run()) { ShortcutKeyDisplayString = shortcut });
        // The same strip as Ctrl+/ (see ToggleKeyboardShortcuts).
        _shortcutsBandButton = new ToolStripButton("?")
        {
            ToolTipText = "Keyboard Shortcuts (Ctrl+/)",
            AutoToolTip = false,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AccessibleName = AccessibleText.Button("Keyboard Shortcuts", "Ctrl+/"),
            AccessibleDescription = "Show every keyboard shortcut",
        };
        _shortcutsBandButton.Click += (_, _) => ToggleKeyboardShortcuts();
        // The band's contents; BandLayout fits them by the strip's presets (BandRules).
        _statusBar.Items.AddRange([
            _sheetStatus, _labelDot, _labelStatus, _scaleDot, _scaleStatus, _formDot, _formStatus,
            _compareDot, _compareStatus, _statusSpring, _trialButton,
            _syncStatusLabel, _selectionDot, _selectionStatus, _presenceAvatars, _shortcutsBandButton,
        ]);
        // The keys are the ids BandRules uses; an id with no cell here (layers, which this window
        // keeps in the View menu) is left out of the band.
        var cells = new Dictionary<string, ToolStripItem>(StringComparer.Ordinal)
        {
            ["undo"] = _undoButton, ["redo"] = _redoButton,
            ["zoomOut"] = _zoomOutButton, ["zoomLevel"] = _zoomDropDown, ["zoomIn"] = _zoomInButton,
            ["fit"] = _fitBandButton, ["palette"] = _popOutButton, ["rule"] = _clusterRule,
            ["sheets"] = _sheetsButton, ["markups"] = _listButton, ["properties"] = _propsButton,
        };
        // The cells are added after the text items, so the toolbar group always sits at the band's
        // right end, in GroupCells order.
        foreach (var id in BandRules.GroupCells.Where(cells.ContainsKey))
        {
            _bandCells[id] = cells[id];
            _statusBar.Items.Add(cells[id]);
        }
        // Each well is one rounded group of cells. Its items come from the same dictionary, so a
        // well and _bandCells always share instances.
        foreach (var well in BandRules.GroupWells)
            _statusBar.Wells.Add(well.Where(cells.ContainsKey).Select(id => cells[id]).ToArray());
        // The renderer tells a toolbar cell from band text by membership in this set.
        _statusRenderer.Cells = _bandCells.Values.ToHashSet();
        _statusBar.SizeChanged += (_, _) => BandLayout();
        SizeStatusBar();
        // Deferred so the form's own DPI rescale finishes first. The queued call can run after the
        // form has closed, hence the IsDisposed check.
        DpiChanged += (_, _) => BeginInvoke(new Action(() =>
        {
            if (!IsDisposed) { SizeStatusBar(); BandLayout(); }
        }));
        // The fonts are replaced on every DPI change, so only the latest ones are still alive to
        // dispose here, after the band's items that use them.
        Disposed += (_, _) =>
        {
            _bandFont?.Dispose();
            _bandStrongFont?.Dispose();
            _bandFitFont?.Dispose();
            _bandFitMenu.Dispose();
        };
        UpdateStatusBar();
    }

    /// <summary>Sizes the band and its fonts at this window's current DPI.</summary>
    void SizeStatusBar()
    {
        // The height is given in 96-DPI units. For example, at 144 DPI the band's 32 becomes 48
        // device pixels.
        _statusBar.Height = LogicalToDeviceUnits(32);
        _statusBar.Padding = new Padding(LogicalToDeviceUnits(12), 0, LogicalToDeviceUnits(8), 0);
        // The old fonts are disposed before being replaced, since each DPI change builds new ones.
        _bandFont?.Dispose();
        _bandStrongFont?.Dispose();
        _bandFont = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        _bandStrongFont = new Font("Segoe UI Semibold", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        _statusBar.Font = _bandFont;
        _sheetStatus.Font = _bandStrongFont;
        _zoomDropDown.Font = _bandStrongFont;
        _shortcutsBandButton.Font = _bandStrongFont;
        _bandFitFont?.Dispose();
        // Segoe MDL2 Assets carries the Fit, Undo and Redo glyphs the band's cells show.
        _bandFitFont = new Font("Segoe MDL2 Assets", 9f, FontStyle.Regular, GraphicsUnit.Point);
        foreach (ToolStripItem cell in new ToolStripItem[] { _fitBandButton, _undoButton, _redoButton })
            cell.Font = _bandFitFont;
        foreach (var dot in BandDots)
            dot.Padding = new Padding(LogicalToDeviceUnits(4), 0, LogicalToDeviceUnits(4), 0);
        SizeBandCells();
    }

    /// <summary>Squares the toolbar cells into equal heights and per-pair margins, at DPI scale.</summary>
    void SizeBandCells()
    {
        // Cells are square at 24 logical pixels, 36 at 150 %.
        var cell = LogicalToDeviceUnits(24);
        // A text toggle is as wide as its text plus 8 logical pixels either side, and never
        // narrower than a square cell. At 96 DPI, text measuring 40 gives 56.
        int Wide(ToolStripItem i) => Math.Max(cell, TextRenderer.MeasureText(
            i.Text, _bandFont ?? Font, Size.Empty, TextFormatFlags.NoPadding).Width + 2 * LogicalToDeviceUnits(8));
        var gap = LogicalToDeviceUnits(4);
        for (var group = 0; group < BandRules.GroupWells.Count; group++)
        {
            var well = BandRules.GroupWells[group].Where(_bandCells.ContainsKey).ToList();
            for (var slot = 0; slot < well.Count; slot++)
            {
                var item = _bandCells[well[slot]];
                item.AutoSize = false;
                // The right margin is 3 between cells of one well, 7 between wells, and 0 after
                // the last well.
                var after = slot < well.Count - 1 ? 3 : group < BandRules.GroupWells.Count - 1 ? 7 : 0;
                item.Margin = new Padding(0, gap, LogicalToDeviceUnits(after), gap);
                item.Size = new Size(item == _zoomDropDown ? LogicalToDeviceUnits(54)
                    : item is ToolStripSeparator ? LogicalToDeviceUnits(7)
                    : item is PanelToggleButton ? Wide(item) : cell, cell);
            }
        }
        // This button is sized outside the wells, with the band's 12-pixel right-hand gap after
        // it.
        _shortcutsBandButton.AutoSize = false;
        _shortcutsBandButton.Size = new Size(LogicalToDeviceUnits(22), cell);
        _shortcutsBandButton.Margin = new Padding(0, gap, LogicalToDeviceUnits(12), gap);
    }

    /// <summary>The band's colours, from the current palette.</summary>
    void ApplyStatusBarColors()
    {
        var fore = Chrome.BarForeground;
        _statusBar.BackColor = Chrome.Bar;
        _statusBar.ForeColor = fore;
        foreach (var item in new ToolStripItem[] { _sheetStatus, _labelStatus, _compareStatus, _formStatus,
            _scaleStatus, _trialButton, _shortcutsBandButton }) item.ForeColor = fore;
        foreach (var item in _bandCells.Values) item.ForeColor = fore;
        _zoomDropDown.DropDown.Renderer = Chrome.Renderer;
        _zoomDropDown.DropDown.BackColor = Chrome.Surface;
        _zoomDropDown.DropDown.ForeColor = Chrome.Text;
        _statusRenderer.Fore = fore;
        _statusRenderer.BarColour = Chrome.Bar;
        _syncStatusLabel.ForeColor = _selectionStatus.ForeColor = Chrome.BarMuted;
        foreach (var dot in BandDots) dot.ForeColor = Chrome.BarMuted;
        _statusRenderer.Dim = Chrome.BarMuted;
        // The alpha values are shares of 255: 38 is about 15 %, 51 is 20 % and 64 is about 25 % of
        // the foreground colour.
        _statusRenderer.Hover = Color.FromArgb(38, fore);
        _statusRenderer.Pressed = Color.FromArgb(64, fore);
        _statusRenderer.Checked = Color.FromArgb(51, fore);
        var (top, bottom) = Look.BandGradient(Chrome.Palette);
        _statusRenderer.Top = Chrome.Hex(top);
        _statusRenderer.Bottom = Chrome.Hex(bottom);
        _statusBar.Invalidate();
    }

    void UpdateStatusBar()
    {
        var culture = CultureInfo.CurrentCulture;
        // Sheet details show only once a document is open and has at least one sheet. Until then
        // the sheet cell reports opening or failure.
        var show = _docId != null && SheetCount > 0;
        // _pageIndex is zero-based, so the first sheet reads "Sheet 1 of N".
        _sheetStatus.Text = show ? string.Format(culture, "Sheet {0} of {1}", _pageIndex + 1, SheetCount)
            : _docId != null ? (_openError != null ? "Couldn't open this drawing" : "Opening…")
            : "No drawing open";
        _labelStatus.Text = show ? SheetIndexText.StatusLabel(_pageLabel, (_pageIndex + 1).ToString(culture), _model.TitleFor(_pageIndex)) : "";
        _labelStatus.Visible = _labelStatus.Text.Length > 0;
        var note = show ? CompareStatus + (_fillNote.Length > 0 ? " · " + _fillNote : "")
            + (_editTextNote.Length > 0 ? " · " + _editTextNote : "")
            + (_compactNote.Length > 0 ? " · " + _compactNote : "") : "";
        // When CompareStatus is empty, the joined notes start with " · ", and the first three
        // characters are dropped. "" + " · X" becomes "X".
        _compareStatus.Text = note.StartsWith(" · ", StringComparison.Ordinal) ? note[3..] : note;
        _compareStatus.Visible = _compareStatus.Text.Length > 0;
        UpdateFormStatus(show);
        _trialButton.Visible = Edition.InTrial;
        _trialButton.Text = Edition.Trial.Label;
        // A trial whose label is empty still gets a spoken name.
        _trialButton.AccessibleName = _trialButton.Text.Length > 0 ? _trialButton.Text : "Free trial";
        var uncalibrated = show && _model.UsesDefaultScale(_pageIndex);
        // A sheet without a scale shows "No scale" only in a Pro copy, where it leads to setting one.
        _scaleStatus.Visible = show && (!uncalibrated || Edition.IsPro);
        _scaleStatus.Text = uncalibrated ? "No scale" : _model.ScaleFor(_pageIndex).Label;
        _scaleStatus.AccessibleName = "Sheet scale, " + _scaleStatus.Text;
        // Before the first viewport report, _zoom is not positive, and the band shows 100 %.
        _zoomDropDown.Text = _zoom > 0 ? ZoomText : "100%";
        _zoomDropDown.AccessibleName = "Zoom, " + _zoomDropDown.Text;
        _selectionStatus.Text = BandRightText();
        _selectionStatus.Visible = _selectionStatus.Text.Length > 0;
        UpdateSyncStatus();
        UpdatePresence();
        // The layout runs last, so it measures the texts just set.
        BandLayout();
    }

    /// <summary>Hides a dot that has lost its neighbour, so the band never reads a trailing bullet.</summary>
    void TidyBandDots()
    {
        var hasSheet = !string.IsNullOrEmpty(_sheetStatus.Text);
        _labelDot.Visible = hasSheet && _labelStatus.Visible;
        _scaleDot.Visible = hasSheet && _scaleStatus.Visible;
        _formDot.Visible = hasSheet && _formStatus.Visible;
        _compareDot.Visible = hasSheet && _compareStatus.Visible;
        // This dot separates selection text from the sync or trial item before it, so it needs
        // both sides.
        _selectionDot.Visible = (_syncStatusLabel.Visible || _trialButton.Visible) && _selectionStatus.Visible;
    }

    static int BandWidth(ToolStripItem i) => ItemWidth(i);

    /// <summary>The width of every control inside the band's padding, at DPI scale.</summary>
    int BandFixedWidth()
    {
        // The band is not built yet, and there is nothing to measure.
        if (_bandCells.Count == 0) return 0;
        var width = _statusBar.Padding.Horizontal + BandWidth(_shortcutsBandButton);
        if (_trialButton.Visible) width += BandWidth(_trialButton);
        foreach (var dot in new[] { _labelDot, _scaleDot, _formDot, _compareDot })
            if (dot.Visible) width += BandWidth(dot);
        foreach (var split in new ToolStripItem[] { _splitSyncButton, _splitSheetsButton, _splitOffsetButton })
            if (split?.Visible == true) width += BandWidth(split);
        return width;
    }

    /// <summary>One toolbar group's width, at DPI scale; compact leaves out the slots a narrow band hides.</summary>
    int BandGroupWidth(bool compact)
    {
        var width = 0;
        foreach (var id in BandRules.GroupCells)
        {
            if (!_bandCells.TryGetValue(id, out var item)) continue;
            // Compact-hidden slots count in the full width even while hidden, so the plan can tell
            // when there is room to switch back. All other slots count only when Available.
            if (BandRules.CompactHides.Contains(id) ? compact : !item.Available) continue;
            width += BandWidth(item);
        }
        return width;
    }

    /// <summary>The band's sheet-text cells, in the layout's order (BandRules.ShareSheetText).</summary>
    ToolStripItem[] SheetTextItems => [_sheetStatus, _labelStatus, _scaleStatus, _formStatus, _compareStatus];

    /// <summary>Fits the toolbar to the band's width - presets and restraint in BandRules, the share of the text in BandRules.ShareSheetText.</summary>
    void BandLayout()
    {
        // _bandLaying stops the SizeChanged and visibility changes below from starting a nested
        // pass.
        if (_bandLaying || IsDisposed || _bandCells.Count == 0 || _statusBar.ClientSize.Width <= 0) return;
        _bandLaying = true; // SetVisible and the kept-width resize would each lay out a second pass
        _statusBar.SuspendLayout();
        try
        {
            // BandRules works in 96-DPI units. For example, 1200 device pixels at 144 DPI give
            // 1.5, and the rules see 800.
            var scale = _statusBar.DeviceDpi / 96.0;
            var hasSync = !string.IsNullOrEmpty(_syncStatusLabel.Text);
            var hasSelection = !string.IsNullOrEmpty(_selectionStatus.Text);
            var presence = _presenceAvatars.HasPeople ? BandWidth(_presenceAvatars) : 0;
            var rightText = (hasSync ? BandWidth(_syncStatusLabel) : 0)
                + (hasSelection ? BandWidth(_selectionStatus) : 0)
                + ((hasSync || _trialButton.Visible) && hasSelection ? BandWidth(_selectionDot) : 0);
            var sheetItems = SheetTextItems;
            var sheetText = sheetItems.Select(i => (double)i.Width).ToArray();
            var plan = BandRules.Fit(new BandRules.Inputs(
                _statusBar.ClientSize.Width / scale, BandFixedWidth() / scale,
                presence / scale, rightText / scale, 0, 0, sheetText.Sum() / scale, 0,
                [BandGroupWidth(false) / scale, BandGroupWidth(true) / scale], []));
            // Visibility is set only when it differs, since each set queues another layout.
            if (_presenceAvatars.HasPeople && _presenceAvatars.Visible != plan.Presence)
                _presenceAvatars.Visible = plan.Presence;
            if (hasSync && _syncStatusLabel.Visible != plan.Selection) _syncStatusLabel.Visible = plan.Selection;
            if (hasSelection && _selectionStatus.Visible != plan.Selection) _selectionStatus.Visible = plan.Selection;
            // The shares come back in device pixels, in the same order as sheetItems.
            var shares = BandRules.ShareSheetText(sheetText, plan.SheetText * scale);
            for (var i = 0; i < sheetItems.Length; i++)
            {
                if (!sheetItems[i].Visible) continue;
                // A share within half a pixel of the natural width restores AutoSize. Otherwise
                // the item is fixed to its share less its margins, at least 1. A share of 120.7
                // with margins of 4 gives 116.
                if (shares[i] >= sheetText[i] - 0.5) { if (!sheetItems[i].AutoSize) sheetItems[i].AutoSize = true; }
                else
                {
                    sheetItems[i].AutoSize = false;
                    sheetItems[i].Width = Math.Max(1, (int)Math.Floor(shares[i]) - sheetItems[i].Margin.Horizontal);
                }
            }
            // The zoom buttons are visible exactly when the plan is not compact, and this changes
            // them only when they are out of step.
            if (_zoomOutButton.Visible == plan.Compact)
                _zoomOutButton.Visible = _zoomInButton.Visible = !plan.Compact;
            // A compact or full switch is logged only when it changes, and only with
            // ALLELIN_LAYOUT_DEBUG set.
            if (plan.Compact != _bandPlan.Compact && Environment.GetEnvironmentVariable("ALLELIN_LAYOUT_DEBUG") != null)
                Console.Error.WriteLine($"[band] right-hand group {(plan.Compact ? "compact (zoom level and Fit only)" : "full")} at {_statusBar.Width} px");
            // Kept for the next pass's comparison and for BandDescription.
            _bandPlan = plan;
            // The dots follow the visibility just decided, so they must come last.
            TidyBandDots();
        }
        finally { _statusBar.ResumeLayout(true); _bandLaying = false; }
    }

    /// <summary>A one-line account of the band's layout: its size, group, wells and text.</summary>
    internal string BandDescription
    {
        get
        {
            var wells = _statusBar.WellRects().Select(r => $"{(int)r.X}+{(int)r.Width} h{(int)r.Height}");
            var sel = string.IsNullOrEmpty(_selectionStatus.Text) && string.IsNullOrEmpty(_syncStatusLabel.Text) ? "none"
                : _selectionStatus.Visible || _syncStatusLabel.Visible ? "shown" : "gave way";
            var presence = !_presenceAvatars.HasPeople ? "none" : _presenceAvatars.Visible ? "shown" : "gave way";
            return $"height {_statusBar.Height} width {_statusBar.Width} group {(_bandPlan.Compact ? "compact" : "full")} wells [{string.Join(", ", wells)}] " +
                   $"sheet text {(int)_bandPlan.SheetText} selection text {sel} presence {presence}";
        }
    }

    /// <summary>One press of the fit button: Fit Page, or Fit Width under Alt.</summary>
    void BandFit()
    {
        // Ignored until the viewer is ready, as the fit calls would have nothing to act on.
        if (!_ready) return;
        Call((ModifierKeys & Keys.Alt) != 0 ? "fitWidth" : "fit");
    }

    /// <summary>A right-click on the fit button offers every fit.</summary>
    void OnBandFitMouseUp(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || !_ready) return;
        foreach (ToolStripItem item in _bandFitMenu.Items) item.Enabled = _ready;
        // Cursor.Position is in screen coordinates, as Show expects.
        _bandFitMenu.Show(Cursor.Position);
    }

    /// <summary>
    /// The zoom is shown relative to ActualSize, so a _zoom equal to ActualSize passes a ratio of
    /// 1.
    /// </summary>
    string ZoomText => Look.ZoomText(_zoom / ActualSize);

    void OnView(double zoom)
    {
        if (zoom <= 0) return; // keep last known; zoom arrives on the next viewport change
        _zoom = zoom;
        UpdateStatusBar();
    }
}
