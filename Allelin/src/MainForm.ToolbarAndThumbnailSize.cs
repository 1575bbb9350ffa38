/*
 * Sizes the sheet thumbnails, asks the page for them, and builds and fits the toolbar. Grip drags,
 * size steps and the Sheets menu write the size settings, and the settings' ThumbnailSizeChanged
 * event drives ApplyStripSize, ApplyListThumbnailSize, the menu state and a fresh
 * RequestAllThumbnails pass, in that order. The toolbar is built once, and then FitToolbar runs
 * again on each strip resize and each DPI change. FitToolbar resets item availability by edition
 * and palette state, then hides what the ToolbarOverflow planner says will not fit, and records
 * those items for the ⋯ menu.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Subscribes the filmstrip's grip, step and thumbnail events and the settings event, then
    /// sizes the strip once. A grip reset writes a logical height of 104. The settings handler is
    /// removed on FormClosed, so later setting changes no longer call into this form.
    /// </summary>
    private void BuildThumbnailSizing()
    {
        _filmstrip.GripMoved += OnStripGripMoved;
        _filmstrip.GripReset += () => AppSettings.FilmstripHeight = 104;
        _filmstrip.SizeStep += StepThumbnailSize;
        _filmstrip.ThumbnailsNeeded += sheets => RequestThumbnails(sheets);
        AppSettings.ThumbnailSizeChanged += OnThumbnailSizeChanged;
        FormClosed += (_, _) => AppSettings.ThumbnailSizeChanged -= OnThumbnailSizeChanged;
        ApplyStripSize();
    }

    private void ApplyStripSize()
    {
        // The paper comes from the logical strip height. The control heights use StripHeight,
        // which is in device units.
        _filmstrip.Paper = StripSizing.Paper(StripHeightLogical);
        _filmstrip.Height = StripHeight;
        // While the strip is sliding, the host's height belongs to the animation.
        if (_stripSlide == null)
        {
            _filmstripHost.Height = StripHeight;
        }
    }

    /// <summary>
    /// Called repeatedly during a grip drag with done false, then once with done true. The height
    /// is clamped against a cap taken from the middle pane's logical client height and the options
    /// row. While dragging, the strip's visible-sheet notice is held back. Only the release
    /// persists FilmstripHeight and calls NoticeVisible, so the intermediate steps never write the
    /// setting.
    /// </summary>
    private void OnStripGripMoved(double height, bool done)
    {
        int cap = StripSizing.MaxStrip(Logical(_middle.ClientSize.Height), OptionsRowLogical);
        int logical = StripSizing.Drag(height, cap);
        _filmstrip.HoldVisibleNotice = !done;
        _filmstrip.Paper = StripSizing.Paper(logical);
        _filmstrip.Height = LogicalToDeviceUnits(logical);
        if (_stripSlide == null)
        {
            _filmstripHost.Height = LogicalToDeviceUnits(logical);
        }
        if (done)
        {
            AppSettings.FilmstripHeight = logical;
            _filmstrip.NoticeVisible();
        }
    }

    private void OnThumbnailSizeChanged()
    {
        // A settings change can arrive after the form is gone, and then nothing here may touch the
        // controls.
        if (IsDisposed)
        {
            return;
        }
        // The strip and list are resized before the request, so RequestAllThumbnails reads the new
        // ThumbnailBox and the new visible sheets.
        ApplyStripSize();
        ApplyListThumbnailSize();
        UpdateSheetsSizeMenu();
        RequestAllThumbnails();
    }

    /// <summary>
    /// The image size is the list well plus 6 logical pixels of height. At 144 DPI, a well height
    /// of 60 gives LogicalToDeviceUnits(66), which is 99 device pixels.
    /// </summary>
    private void ApplyListThumbnailSize()
    {
        (int wellWidth, int wellHeight) = ListThumbnails.Well(AppSettings.SheetsListThumbnails);
        Size size = new(LogicalToDeviceUnits(wellWidth), LogicalToDeviceUnits(wellHeight + 6));
        if (_thumbs.ImageSize == size)
        {
            return; // already the right size — keep the cache and the requested images
        }
        // A size change throws every cached thumbnail away and disposes it, because an ImageList
        // holds only one image size.
        _thumbs.Images.Clear();
        foreach (Image image in _thumbImages)
        {
            image.Dispose();
        }
        _thumbImages.Clear();
        _thumbs.ImageSize = size;
        // Detaching and reattaching the list, then blanking each ImageKey, leaves every row
        // without an image until new thumbnails are stored under fresh keys.
        _sheetList.SmallImageList = null; // force a key re-work so the list lets go of the old images
        _sheetList.SmallImageList = _thumbs;
        foreach (ListViewItem item in _sheetList.Items)
        {
            item.ImageKey = "";
        }
    }

    /// <summary>The well a thumbnail is asked for and drawn into — the filmstrip's paper when the sheets
    /// are at the bottom (<see cref="StripSizing.RequestWidth"/>), otherwise the Sheets list's well.</summary>
    private (int width, int height) ThumbnailBox() => SheetsAtBottom
        ? (StripSizing.RequestWidth(_filmstrip.Paper), _filmstrip.Paper)
        : ListThumbnails.Well(AppSettings.SheetsListThumbnails);

    /// <summary>
    /// Does nothing until thumbnails are enabled and the page exposes requestThumbnails. The
    /// indices are enumerated once, into JSON numbers, and an empty set sends no call.
    /// </summary>
    private void RequestThumbnails(IEnumerable<int> indices)
    {
        if (!_thumbnailsRequested || !HasPageFunction("requestThumbnails"))
        {
            return;
        }
        JsonNode[] targets = indices.Select(i => (JsonNode)i).ToArray();
        if (targets.Length == 0)
        {
            return;
        }
        (int frameWidth, int height) = ThumbnailBox();
        // The device DPI over 96 gives the scale, so 144 DPI gives 1.5. The same scale feeds the
        // request options and the oversample choice.
        double dpiScale = DeviceDpi / 96d;
        // The oversample override is null when the variable is absent or is not an integer, and
        // then StripSizing.Oversample picks the value itself.
        int? oversample = int.TryParse(Environment.GetEnvironmentVariable("ALLELIN_THUMB_OVERSAMPLE"), out int forced)
            ? forced
            : null; // visual diagnostics only — not product UI
        Call("requestThumbnails", new JsonArray(targets), frameWidth,
            StripSizing.RequestOptions(height, dpiScale, StripSizing.Oversample(dpiScale, height, oversample)));
    }

    /// <summary>Asks for every page, the visible sheets first (<see cref="ThumbnailPriority"/>).</summary>
    private void RequestAllThumbnails()
    {
        // There is nothing to request before thumbnails are enabled or while the model has no
        // pages.
        if (!_thumbnailsRequested || _model.PageCount == 0)
        {
            return; // no strip to draw, or nothing loaded yet
        }
        // The visible rows come from the filmstrip when the sheets are at the bottom. Otherwise
        // they are computed from the list's top item, with its row height floored at 1. With no
        // top item the visible set is empty.
        IReadOnlyList<int> visible = SheetsAtBottom
            ? _filmstrip.VisibleSheets
            : _sheetList.TopItem is { } top
                ? ThumbnailPriority.VisibleRows(top.Index, _sheetList.ClientSize.Height, Math.Max(1, top.Bounds.Height), _sheetList.Items.Count)
                : Array.Empty<int>();
        // Visible indices beyond the page count are dropped, and then the remaining pages follow
        // in ascending order. With 5 pages and visible rows [2,3], the request order is 2, 3, 0,
        // 1, 4.
        List<int> first = visible.Where(i => i < _model.PageCount).ToList();
        RequestThumbnails(first.Concat(Enumerable.Range(0, _model.PageCount).Where(i => !first.Contains(i))));
    }

    /// <summary>
    /// ThumbnailStep.Next returns either a new strip paper or a new list size, depending on where
    /// the sheets are. When it returns neither, the size is already at its limit in that direction
    /// and a beep is played instead.
    /// </summary>
    private void StepThumbnailSize(int direction)
    {
        (int? stripPaper, ListThumbnailSize? listSize) =
            ThumbnailStep.Next(SheetsAtBottom, StripSizing.Paper(AppSettings.FilmstripHeight), AppSettings.SheetsListThumbnails, direction);
        if (stripPaper is int paper)
        {
            // The setting stores the strip height, not the paper, so the stepped paper is
            // converted back through StripSizing.Height.
            AppSettings.FilmstripHeight = StripSizing.Height(paper);
        }
        else if (listSize is ListThumbnailSize size)
        {
            AppSettings.SheetsListThumbnails = size;
        }
        else
        {
            System.Media.SystemSounds.Beep.Play();
        }
    }

    /// <summary>
    /// Builds the Sheets submenu with Larger and Smaller, each stepping by +1 or −1. The enabled
    /// state is refreshed each time the drop-down opens, and on each size change.
    /// </summary>
    private ToolStripMenuItem BuildSheetsSizeMenu()
    {
        ToolStripMenuItem sheets = new("Sheets");
        _sizeLargerItem = new ToolStripMenuItem("Larger Thumbnails", null, (_, _) => StepThumbnailSize(1))
        {
            ToolTipText = ThumbnailStep.Tip(1, true),
        };
        _sizeSmallerItem = new ToolStripMenuItem("Smaller Thumbnails", null, (_, _) => StepThumbnailSize(-1))
        {
            ToolTipText = ThumbnailStep.Tip(-1, true),
        };
        sheets.DropDownItems.AddRange(new ToolStripItem[] { _sizeLargerItem, _sizeSmallerItem });
        sheets.DropDown.ShowItemToolTips = true;
        sheets.DropDownOpening += (_, _) => UpdateSheetsSizeMenu();
        return sheets;
    }

    private void UpdateSheetsSizeMenu()
    {
        // Returns when the menu has not been built yet. OnThumbnailSizeChanged can run before
        // BuildSheetsSizeMenu.
        if (_sizeLargerItem == null)
        {
            return;
        }
        int stripPaper = StripSizing.Paper(AppSettings.FilmstripHeight);
        ListThumbnailSize listSize = AppSettings.SheetsListThumbnails;
        _sizeLargerItem.Enabled = ThumbnailStep.Can(SheetsAtBottom, stripPaper, listSize, 1);
        _sizeSmallerItem.Enabled = ThumbnailStep.Can(SheetsAtBottom, stripPaper, listSize, -1);
    }

    /// <summary>
    /// Creates a text-only toolbar button whose click runs the given action.
    /// </summary>
    private static ToolStripButton Button(string text, string tip, Action onClick)
    {
        ToolStripButton button = new(text)
        {
            ToolTipText = tip,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Same as Button, but creates a PanelToggleButton, which the toolbar later joins into the
    /// segmented pill.
    /// </summary>
    private static PanelToggleButton Toggle(string text, string tip, Action onClick)
    {
        PanelToggleButton button = new(text)
        {
            ToolTipText = tip,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Creates the buttons and tool groups, fills the strip, sizes it, and hooks resize and DPI
    /// handling before the first tool state is shown.
    /// </summary>
    private void BuildToolbar()
    {
        _toolbar.Renderer = Chrome.Renderer;

        _undoButton = Button("Undo", "Undo (Ctrl+Z)", Undo);
        _redoButton = Button("Redo", "Redo (Ctrl+Y)", Redo);
        _getProButton = Button("Buy Allelin PDF…", "Buy Allelin PDF to keep marking up, measuring and saving drawings after the free trial",
            () => UpgradePrompt.Show(this));

        // A ToolStripDropDownButton with an item list, themed and scaled the same as the rest of the strip.
        _zoomDropDown = new PillDropDownButton("100%") { ToolTipText = "Zoom" };
        FillZoomMenu(_zoomDropDown.DropDownItems);

        _sheetsButton = Toggle("Sheets", "Show or hide the sidebar (Ctrl+Alt+S)", ToggleSidebar);
        _listButton = Toggle("Markups", "Show or hide the Markups List (Ctrl+Alt+M)", ToggleMarkupsList);
        _propsButton = Toggle("Properties", "Show or hide Properties (Ctrl+Alt+P)", ToggleProperties);
        _popOutButton = Toggle("Palette", "Tool Palette (Ctrl+Shift+T): pop the tools out into a floating window",
            () => ToolPalette.Toggle(this));
        // The zoom factors are reciprocals, 0.8 × 1.25 = 1, so one step out followed by one step
        // in returns to the same zoom.
        _zoomOutButton = Button("−", "Zoom out (Ctrl+-)", () => Call("zoomBy", 0.8));
        _zoomInButton = Button("+", "Zoom in (Ctrl++)", () => Call("zoomBy", 1.25));

        // Buy Allelin PDF stays at the right end of the row.
        _getProButton.Alignment = ToolStripItemAlignment.Right;

        // The panel toggles share one segmented pill.
        foreach (PanelToggleButton toggle in new[] { _sheetsButton, _listButton, _propsButton, _popOutButton })
        {
            toggle.Segmented = true;
        }

        // Holds the tools the overflow pass hides; shown only when something is hidden.
        _moreButton = new ToolStripDropDownButton("⋯")
        {
            ToolTipText = "More tools (the window is too narrow for all of them)",
            AutoToolTip = false,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Font = _toolGlyphFont,
            AccessibleName = "More tools",
            Available = false,
            AutoSize = false,
            ShowDropDownArrow = false,
        };
        // The only fixed entry is a disabled heading. The tools shown under it are filled on each
        // opening from the last FitToolbar pass.
        _moreButton.DropDownItems.Add(new ToolStripMenuItem("More tools") { Enabled = false });
        _moreButton.DropDownOpening += (_, _) => FillMoreToolsMenu();

        // Tool groups: each change of group starts a separator and a new well.
        List<ToolStripItem> items = new();
        ToolGroup? previous = null;
        List<List<ToolStripItem>> wells = new();
        foreach (ToolInfo tool in Tools.All)
        {
            // A separator goes only between groups, never before the first one, while each group,
            // the first included, starts a new well. Groups A, A, B give the items A1 A2 | B1 and
            // the wells [[A1, A2], [B1]].
            if (previous != null && tool.Group != previous)
            {
                items.Add(new ToolStripSeparator());
            }
            if (tool.Group != previous)
            {
                wells.Add(new List<ToolStripItem>());
            }
            previous = tool.Group;
            ToolStripButton button = new(tool.Glyph)
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = _toolGlyphFont,
                AutoSize = false,
                DoubleClickEnabled = true,
                AutoToolTip = false,
                ToolTipText = tool.Title + " (" + tool.Key + "). Shift-click or double-click keeps it selected.",
                AccessibleName = AccessibleText.Tool(tool),
                AccessibleRole = AccessibleRole.RadioButton,
            };
            button.AccessibleDescription = button.ToolTipText;
            // The name is copied into a local so each handler selects its own tool.
            string name = tool.Name;
            // Holding Shift at click time asks SelectTool to keep the tool selected, matching the
            // double-click path.
            button.Click += (_, _) => SelectTool(name, (Control.ModifierKeys & Keys.Shift) != 0);
            button.DoubleClick += (_, _) => SelectTool(name, true);
            _toolButtons[name] = button;
            wells[^1].Add(button);
            items.Add(button);
        }
        // After the tools come the ⋯ button, the chest and the buy button, each set off by a
        // separator.
        items.Add(new ToolStripSeparator());
        items.Add(_moreButton);
        items.Add(new ToolStripSeparator());
        items.Add(_chestButton);
        items.Add(new ToolStripSeparator());
        items.Add(_getProButton);
        _toolbar.Items.AddRange(items.ToArray());
        foreach (List<ToolStripItem> group in wells)
        {
            _toolbar.Wells.Add(group.ToArray());
        }
        SizeToolbar();
        // Every width change refits the toolbar and then updates the window's minimum width.
        _toolbar.SizeChanged += (_, _) =>
        {
            FitToolbar();
            UpdateMinimumWidth();  // the toolbar is what sets the floor
        };
        DpiChanged += (_, _) =>
        {
            // Re-lay the toolbar at the new scale, from the queue, after ToolStrip's own DPI handling has run.
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed)
                {
                    return;
                }
                SizeToolbar();
                FitToolbar();
                UpdateMinimumWidth();
            }));
        };
        UpdateToolButtons();
        ShowStyle(ToolStyleView(_tool));
    }

    /// <summary>
    /// Converts the logical toolbar height, the 6 and 8 padding and the square tool-button size to
    /// the current DPI. Tool buttons and ⋯ are not auto-sized, so they need this explicit size.
    /// </summary>
    private void SizeToolbar()
    {
        _toolbar.Height = LogicalToDeviceUnits(ToolbarHeight);
        int inset = LogicalToDeviceUnits(6);
        _toolbar.Padding = new Padding(LogicalToDeviceUnits(8), inset, LogicalToDeviceUnits(8), inset);
        int size = LogicalToDeviceUnits(ToolButtonSize);
        foreach (ToolStripButton button in _toolButtons.Values)
        {
            button.Size = new Size(size, size);
        }
        _moreButton.Size = new Size(size, size);
        // A margin between the right-aligned buy button and the toolbar's right edge.
        _getProButton.Margin = new Padding(0, _getProButton.Margin.Top, LogicalToDeviceUnits(8), _getProButton.Margin.Bottom);
    }

    private void FillZoomMenu(ToolStripItemCollection items)
    {
        foreach (int percent in ZoomPresets)
        {
            // Each preset scales ActualSize, so 150 sends zoomTo with 1.5 × ActualSize.
            items.Add(new ToolStripMenuItem($"{percent}%", null, (_, _) => Call("zoomTo", percent / 100d * ActualSize)));
        }
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem("Fit Page", null, (_, _) => Call("fit")));
        items.Add(new ToolStripMenuItem("Fit Width", null, (_, _) => Call("fitWidth")));
    }

    private string ChooseColour(string current)
    {
        // The dialog starts at the current colour when that colour parses. A cancelled dialog
        // returns null.
        using var dialog = new ColorDialog { FullOpen = true, AnyColor = true };
        if (Styles.Rgb(current) is var (r, g, b))
        {
            dialog.Color = Color.FromArgb(r, g, b);
        }
        return dialog.ShowDialog(this) == DialogResult.OK ? Styles.Hex(dialog.Color.R, dialog.Color.G, dialog.Color.B) : null;
    }

    /// <summary>
    /// Draws a bordered square of 14 logical pixels. A value that does not parse as RGB becomes
    /// white with a red diagonal, whose pen width is size/8 with a minimum of 1, so 1.75 at 96 DPI.
    /// </summary>
    private Image Swatch(string hex)
    {
        int size = LogicalToDeviceUnits(14);
        Bitmap bitmap = new(size, size);
        using Graphics graphics = Graphics.FromImage(bitmap);
        Color fill = Styles.Rgb(hex) is var (r, g, b) ? Color.FromArgb(r, g, b) : Color.White;
        using SolidBrush brush = new(fill);
        graphics.FillRectangle(brush, 0, 0, size, size);
        if (Styles.Rgb(hex) == null)
        {
            // 'None' — a red slash on white.
            using Pen red = new(Color.FromArgb(224, 0, 0), Math.Max(1f, size / 8f));
            graphics.DrawLine(red, size - 1, 0, 0, size - 1);
        }
        using Pen grey = new(Color.FromArgb(128, 128, 128));
        graphics.DrawRectangle(grey, 0, 0, size - 1, size - 1);
        // The bitmap stays owned by _swatches and is freed in DisposeSwatches, so callers must not
        // dispose it.
        _swatches.Add(bitmap);
        return bitmap;
    }

    private void DisposeSwatches()
    {
        foreach (Image image in _swatches)
        {
            image.Dispose();
        }
        _swatches.Clear();
    }

    private void SetStroke(string hex)
    {
        // The same colour is sent under both the stroke and color keys.
        ApplyStyle(new JsonObject { ["stroke"] = hex, ["color"] = hex });
    }

    /// <summary>The toolbar items that may give way to the overflow menu, each under its key.</summary>
    private IEnumerable<(string key, ToolStripItem[] items)> GiveWayItems()
    {
        // The tool chest is yielded first, then each tool button under its tool name. These keys
        // are the ones the overflow planner names.
        yield return ("toolChest", new ToolStripItem[] { _chestButton });
        foreach ((string key, ToolStripButton button) in _toolButtons)
        {
            yield return (key, new ToolStripItem[] { button });
        }
    }

    /// <summary>
    /// A tool stays on the bar when its group is allowed in this edition. While the palette is
    /// popped out, only the Navigate group stays. The chest follows its own edition rule, and any
    /// other key stays shown.
    /// </summary>
    private bool OnBar(string key, bool pro)
    {
        ToolInfo tool = Tools.Find(key);
        if (tool != null)
        {
            return EditionRules.ShowToolGroup(tool.Group, pro) && (!_paletteOut || tool.Group == ToolGroup.Navigate);
        }
        return key == "toolChest" ? EditionRules.ShowToolChest(pro) : true;
    }

    /// <summary>
    /// Auto-sized items are measured by their preferred width, fixed-size items by their set Width,
    /// and the horizontal margins are added in both cases.
    /// </summary>
    private static int ItemWidth(ToolStripItem i) =>
        (i.AutoSize ? i.GetPreferredSize(Size.Empty).Width : i.Width) + i.Margin.Horizontal;

    /// <summary>Lays the toolbar against its width, through the planner in <see cref="ToolbarOverflow"/>:
    /// what does not fit drops to the ⋯ menu in the planner's give-way order. Runs on every resize of
    /// the strip.</summary>
    private void FitToolbar()
    {
        // Setting Available and resuming layout can resize the strip again, so _fitting blocks a
        // nested pass until this one ends.
        if (_fitting || _toolButtons.Count == 0)
        {
            return;
        }
        _fitting = true;
        _toolbar.SuspendLayout();
        try
        {
            bool pro = Edition.IsPro;
            var hideable = GiveWayItems().ToList();
            // Every pass starts from the full edition-allowed set, so items hidden at a narrower
            // width come back when the window grows.
            foreach ((string key, ToolStripItem[] items) in hideable)
            {
                foreach (ToolStripItem i in items)
                {
                    i.Available = OnBar(key, pro);
                }
            }
            _moreButton.Available = false;
            TidySeparators();
            int width = _toolbar.ClientSize.Width - _toolbar.Padding.Horizontal;
            // An early return still runs the finally block, so layout always resumes and _fitting
            // is always cleared.
            if (width <= 0) // before the strip is attached or laid out
            {
                _moreTools = Array.Empty<string>();
                _moreChest = false;
                return;
            }
            // ToolbarDemand counts every available item, including the right-aligned buy
            // button. Whether that matches the planner's idea of the total is the planner's
            // business.
            int total = _toolbar.Items.Cast<ToolStripItem>().Sum(ToolbarDemand);
            // The planner works in keys, and this map turns each key back into its items. A key
            // that is not in the map has a demand of 0.
            Dictionary<string, ToolStripItem[]> byKey = hideable.ToDictionary(g => g.key, g => g.items, StringComparer.Ordinal);
            int separatorWidth = SeparatorWidth;
            // The reserve passed to the planner is the ⋯ button's width plus one separator, the
            // room the ⋯ cell needs once anything is hidden.
            IReadOnlyList<string> hidden = ToolbarOverflow.Fit(ToolbarOverflow.GiveWayOrder,
                key => byKey.TryGetValue(key, out ToolStripItem[] items) ? items.Sum(ToolbarDemand) : 0,
                total, width, ItemWidth(_moreButton) + separatorWidth);
            foreach (string key in hidden)
            {
                foreach (ToolStripItem item in byKey[key])
                {
                    item.Available = false;
                }
            }
            (_moreTools, _moreChest) = ToolbarOverflow.MoreMenu(hidden);
            _moreButton.Available = ToolbarOverflow.MoreShown(hidden);
            TidySeparators();
        }
        finally
        {
            _toolbar.ResumeLayout(true);
            _fitting = false;
        }
    }

    /// <summary>The widest separator, as the overflow pass's margin for the ⋯ button's own cell, or a
    /// logical 6 when there is none.</summary>
    private int SeparatorWidth =>
        _toolbar.Items.OfType<ToolStripSeparator>().Select(ItemWidth).DefaultIfEmpty(LogicalToDeviceUnits(6)).Max();

    /// <summary>Shows or hides the separators among the strip's left-aligned items as the planner decides
    /// (<see cref="ToolbarOverflow.ShownSeparators"/>).</summary>
    private void TidySeparators()
    {
        // Only left-aligned items are passed to the planner, so the right-aligned buy button never
        // affects which separators show. The shown list is indexed in parallel with left.
        List<ToolStripItem> left = _toolbar.Items.Cast<ToolStripItem>()
            .Where(i => i.Alignment == ToolStripItemAlignment.Left).ToList();
        IReadOnlyList<bool> shown = ToolbarOverflow.ShownSeparators(left
            .Select(i => (separator: i is ToolStripSeparator, available: i.Available)).ToList());
        for (int i = 0; i < left.Count; i++)
        {
            if (left[i] is ToolStripSeparator separator)
            {
                separator.Available = shown[i];
            }
        }
    }
}
