/*
 * Drives tool selection, per-tool markup styles and the Tool Chest menus of saved presets on the
 * main form. Selecting a tool builds one script for the page (clear selection, setTool, setStyle)
 * and then updates _tool, _sticky, the check marks and the shown style. OnToolChanged handles tool
 * changes reported back by the page. A tool's style layers its base style, validated saved
 * defaults and the per-session overrides in _sessionStyles, which ApplyStyle and UsePreset write.
 * The menus are rebuilt from settings each time they open, disposing old items and generated
 * bitmaps, and the Palette* members let the pop-out palette read state and act through the same
 * paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Rebuilds the overflow dropdown from _moreTools, skipping names Tools.Find doesn't know, then
    /// adds the chest submenu when _moreChest is set, and ends with a disabled placeholder if
    /// nothing was added.
    /// </summary>
    void FillMoreToolsMenu()
    {
        // Icons are generated per DPI; disposing old ones stops them piling up.
        foreach (var item in _moreButton.DropDownItems.Cast<ToolStripItem>().ToList())
        {
            // The image is read before the item is disposed so the bitmap made by ToolGlyphImage
            // can be released as well.
            var image = item.Image;
            item.Dispose();
            image?.Dispose();
        }

        foreach (var name in _moreTools)
        {
            if (Tools.Find(name) is not { } info) continue;
            var tool = name;
            // Holding Shift while clicking selects the tool as sticky.
            _moreButton.DropDownItems.Add(new ToolStripMenuItem(
                info.Title,
                ToolGlyphImage(info.Glyph),
                (_, _) => SelectTool(tool, ModifierKeys.HasFlag(Keys.Shift)))
            {
                ShortcutKeyDisplayString = info.Key,
                Checked = name == _tool,
                Enabled = _ready,
                ImageScaling = ToolStripItemImageScaling.None,
            });
        }

        if (_moreChest)
        {
            // The separator only goes between tool items and the chest, never at the top of an
            // otherwise empty menu.
            if (_moreButton.DropDownItems.Count > 0)
                _moreButton.DropDownItems.Add(new ToolStripSeparator());
            var chest = new ToolStripMenuItem("Tool Chest");
            // The placeholder gives the submenu an arrow; FillToolChestItems replaces it with real
            // entries on each opening.
            chest.DropDownItems.Add(new ToolStripMenuItem("No saved tools yet") { Enabled = false });
            chest.DropDownOpening += (_, _) => FillToolChestItems(chest.DropDownItems);
            _moreButton.DropDownItems.Add(chest);
        }

        if (_moreButton.DropDownItems.Count == 0)
            _moreButton.DropDownItems.Add(new ToolStripMenuItem("More tools") { Enabled = false });
    }

    Bitmap ToolGlyphImage(string glyph)
    {
        // The 16-unit square scales with DPI, and the point size is turned into pixels at
        // DeviceDpi, e.g. 9 pt at 144 DPI gives 18 px. The caller owns the returned bitmap.
        var size = LogicalToDeviceUnits(16);
        var image = new Bitmap(size, size);
        using var graphics = Graphics.FromImage(image);
        using var font = new Font(_toolGlyphFont.FontFamily, _toolGlyphFont.SizeInPoints * DeviceDpi / 72f, _toolGlyphFont.Style, GraphicsUnit.Pixel);
        TextRenderer.DrawText(graphics, glyph, font, new Rectangle(0, 0, size, size), Chrome.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        return image;
    }

    // Width below which the toolbar stops shrinking and its panels start to give way.
    void UpdateMinimumWidth()
    {
        if (IsDisposed || _toolButtons.Count == 0)
        {
            return;
        }
        // Items in give-way groups named in GiveWayOrder are left out of the sum because they can
        // collapse instead of widening the window.
        var gives = GiveWayItems().Where(group => ToolbarOverflow.GiveWayOrder.Contains(group.Item1)).SelectMany(group => group.Item2).ToHashSet();
        // Sums widths of visible items other than separators, the More button and give-way items.
        var desired = _toolbar.Items.Cast<ToolStripItem>()
            .Where(item => item is not ToolStripSeparator && item != _moreButton && !gives.Contains(item) && item.Available)
            .Sum(ItemWidth);
        // What surrounds the toolbar but arranges nothing: window borders and panels.
        var chrome = Width - ClientSize.Width;
        // While either slide animation runs, side panels are not counted and only the window
        // border difference applies.
        if (!_sidebarSlide.Running && !_columnSlide.Running)
        {
            // A docked, expanded left panel adds its splitter distance plus splitter width;
            // floating or collapsed panels add nothing.
            if (!_floating.Contains(PanelSide.Left) && !_outer.Panel1Collapsed)
                chrome += _outer.SplitterDistance + _outer.SplitterWidth;
            if (!_floating.Contains(PanelSide.Right) && !_docSplit.Panel2Collapsed)
                chrome += _docSplit.Panel2.Width + _docSplit.SplitterWidth;
        }
        // Takes the larger of the toolbar's own need (items, four separators, More button,
        // padding) and the band's compact minimum, then adds the surrounding chrome.
        var minimum = Math.Max(desired + 4 * SeparatorWidth + ItemWidth(_moreButton) + _toolbar.Padding.Horizontal,
            (int)BandRules.MinimumWidth(BandFixedWidth(), BandGroupWidth(compact: true))) + chrome;
        // Falls back to a 1024×768 area when no screen can be found.
        var screenArea = (IsHandleCreated ? Screen.FromControl(this) : Screen.PrimaryScreen)?.WorkingArea ?? new Rectangle(0, 0, 1024, 768);
        // Clamped between 640 logical units and the screen width; e.g. a 1500 px minimum on a 1366
        // px-wide work area gives 1366.
        var width = Math.Min(Math.Max(LogicalToDeviceUnits(640), minimum), screenArea.Width);
        var height = Math.Min(LogicalToDeviceUnits(420), screenArea.Height);
        // Assigning only on change avoids a needless re-layout of the form.
        if (MinimumSize.Width != width || MinimumSize.Height != height)
        {
            MinimumSize = new Size(width, height);
        }
    }

    /// <summary>
    /// Palette notifications arriving after the form is disposed are ignored.
    /// </summary>
    void OnToolPaletteChanged() { if (!IsDisposed) SetPaletteMode(ToolPalette.IsOut); }

    void SetPaletteMode(bool paletteOut)
    {
        // Check marks are synced on every call; the early return only skips the re-layout when the
        // mode is unchanged.
        _paletteMenuItem.Checked = _popOutButton.Checked = paletteOut;
        if (_paletteOut == paletteOut) return;
        _paletteOut = paletteOut;
        ApplyEditionUi();
        UpdateOptionsBar();
        _toolbar.Invalidate();
    }

    /// <summary>
    /// Editing needs both a ready page and an open document.
    /// </summary>
    internal (string Tool, StyleView Style, bool CanEdit) PaletteState => (_tool, _shownStyle, _ready && _docId is not null);
    internal void PaletteSelectTool(string name, bool sticky) => SelectTool(name, sticky);
    internal void PaletteApplyStyle(JsonObject partial) => ApplyStyle(partial);
    /// <summary>
    /// The picker starts from the currently shown fill or stroke.
    /// </summary>
    internal string PaletteChooseColour(bool fill) => ChooseColour(fill ? _shownStyle.Fill : _shownStyle.Stroke);
    internal OptionsState PaletteOptions => ComputeOptionsState();
    internal string PaletteLastFill => _lastFill;

    internal bool PaletteKey(Keys keys)
    {
        // Looks for a main-menu item with the same shortcut; the click is deferred, so true is
        // returned before the command runs.
        var item = FindShortcut(MainMenuStrip.Items, keys);
        if (item is null) return false;
        BeginInvoke(() => item.PerformClick());
        return true;
    }

    void SelectTool(string name, bool sticky = false)
    {
        // Unknown tools and tools the edition forbids are ignored without feedback, as is any call
        // before the page is ready.
        if (Tools.Find(name) is null || !EditionRules.ToolAllowed(name, Edition.IsPro))
        {
            return;
        }
        if (!_ready)
        {
            return;
        }
        // When this returns true the calibrate tool is chosen instead, non-sticky, after checking
        // the form still exists.
        if (AskScaleBeforeMeasuring(name))
        {
            if (!IsDisposed) SelectTool("calibrate", false);
            return;
        }
        if (IsDisposed)
        {
            return;
        }
        var script = new StringBuilder();
        var creates = Tools.CreatesMarkups(name);
        // A markup-creating tool first clears the page selection so the new style isn't applied to
        // selected markups.
        if (creates && _selection.Count > 0)
        {
            script.Append(Js.Statement("select", new JsonArray()));
        }
        script.Append(Js.Statement("setTool", name, new JsonObject { ["sticky"] = sticky }));
        if (creates)
        {
            script.Append(Js.Statement("setStyle", ToolStyle(name)));
        }
        // All statements go in one call; the trailing " 0" makes the script's last expression a
        // plain number. Local state is updated without waiting for the result.
        ExecAsync(script.Append(" 0").ToString());
        _tool = name;
        _sticky = sticky;
        UpdateToolButtons();
        // With a selection and a non-creating tool, the panels keep showing the selection's style.
        if (_selection.Count == 0 || creates)
        {
            ShowStyle(ToolStyleView(name));
        }
    }

    void OnToolKey(string name)
    {
        // Ignore keystrokes typed while a text field is focused.
        if (_pageEditing)
        {
            return;
        }
        // Deferred so selection runs after the current key handling finishes.
        BeginInvoke(() => SelectTool(name, false));
    }

    void OnToolChanged(string name)
    {
        // An empty name from the page is ignored.
        if (name.Length == 0)
        {
            return;
        }
        _tool = name;
        // Returning to the select tool always drops stickiness.
        if (name == "select")
        {
            _sticky = false;
        }
        UpdateToolButtons();
        if (_selection.Count == 0)
        {
            ShowStyle(ToolStyleView(name));
        }
        UpdateInspector();
    }

    JsonObject ToolStyle(string tool)
    {
        // Only the out value of Validate is used; the merge layers base, saved defaults and
        // session overrides in that order.
        Styles.Validate(AppSettings.ToolDefault(tool), out var defaults);
        return Styles.Merge(Styles.ToolBase(tool), defaults, _sessionStyles.GetValueOrDefault(tool));
    }

    /// <summary>
    /// Tools that create no markups get a view built from null.
    /// </summary>
    StyleView ToolStyleView(string tool) => StyleView.From(Tools.CreatesMarkups(tool) ? ToolStyle(tool) : null);

    void UpdateToolButtons()
    {
        // Exactly the entry whose name equals _tool is checked, both on the toolbar and in the
        // menu.
        foreach (var (name, button) in _toolButtons)
        {
            button.Checked = name == _tool;
        }
        foreach (var (name, item) in _toolMenuItems)
        {
            item.Checked = name == _tool;
        }
        ToolPalette.Mirror(this);
    }

    void ApplyEditionUi()
    {
        var isPro = Edition.IsPro;
        // Visibility changes alter item widths, so band layout, toolbar fit and minimum width are
        // recomputed afterwards in that order.
        _undoButton.Available = _redoButton.Available = EditionRules.ShowUndoRedo(isPro);
        _getProButton.Available = EditionRules.ShowGetPro(Edition.DeveloperBuild || Edition.IsLicensed);
        _popOutButton.Available = _clusterRule.Available = isPro;
        BandLayout();
        FitToolbar();
        UpdateMinimumWidth();
        ToolPalette.Mirror(this);
    }

    void ApplyStyle(JsonObject partial)
    {
        // _syncingStyle is set while ShowStyle fills the controls, so their change events don't
        // send the same style back to the page.
        if (_syncingStyle || !_ready || !EditionRules.InspectorEditable(Edition.IsPro))
        {
            return;
        }
        // Nothing is sent when filtering leaves no properties.
        partial = StandardsFilter(partial);
        if (partial.Count == 0)
        {
            return;
        }
        // With nothing selected, the change is kept as a session override for a creating tool, so
        // the next SelectTool sends it again.
        if (_selection.Count == 0 && Tools.CreatesMarkups(_tool))
        {
            _sessionStyles[_tool] = Styles.Merge(_sessionStyles.GetValueOrDefault(_tool), partial);
        }
        Call("setStyle", partial, OptionsBarRules.EditOptions());
        var current = _shownStyle.ToJson();
        // The shown style is updated locally by merging the change, not by reading it back from
        // the page.
        ShowStyle(StyleView.From(Styles.Merge(current, partial)));
    }

    void ShowStyle(StyleView style)
    {
        _shownStyle = style;
        // Cleared in finally so an exception while filling the controls can't leave ApplyStyle
        // blocked.
        _syncingStyle = true;
        try
        {
            // _lastFill keeps the most recent non-null fill; a style without fill leaves it
            // unchanged.
            if (style.Fill is not null)
            {
                _lastFill = style.Fill;
            }
            ShowInspectorStyle(style);
            ShowOptionsStyle(style);
        }
        finally
        {
            _syncingStyle = false;
        }
        ToolPalette.Mirror(this);
    }

    void OnProjectTools(ProjectToolsState state)
    {
        _projectTools = state;
        // Only cached when both server and project are non-empty, since the cache key needs them.
        if (state.Server.Length > 0 && state.Project.Length > 0)
        {
            AppSettings.SetProjectToolsCache(ProjectTools.CacheKey(state.Server, state.Project), ProjectTools.CacheEntry(state));
        }
        // The chest menu fills itself each time it opens, so nothing else is needed here.
    }

    void BuildToolChest()
    {
        _chestButton = new ToolStripDropDownButton("Tool Chest")
        {
            ToolTipText = "Tool Chest: reusable markups",
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AutoToolTip = false,
        };
        // Placeholder so the button shows a dropdown before it is first opened.
        _chestButton.DropDownItems.Add(new ToolStripMenuItem("No saved tools yet") { Enabled = false });
        // Rebuilt each time it's about to open, since the entries in AppSettings, or whether
        // the open document has anything to read, may have changed while it was closed.
        _chestButton.DropDownOpening += (_, _) => FillToolChestMenu();
    }

    void FillToolChestMenu() => FillToolChestItems(_chestButton.DropDownItems);

    void FillToolChestItems(ToolStripItemCollection items)
    {
        // Old items and then the swatch bitmaps made for them are released before rebuilding.
        foreach (var item in items.Cast<ToolStripItem>().ToList())
        {
            item.Dispose();
        }
        DisposeChestImages();
        var entries = ToolChest.Entries(AppSettings.ToolChestEntries);
        // With no entries the placeholder is shown but the action items still follow; only the
        // Remove submenu is skipped below.
        if (entries.Count == 0)
        {
            items.Add(new ToolStripMenuItem("No saved tools yet") { Enabled = false });
        }
        // Entries without a set go at the top level and named sets become submenus; each preset is
        // paired with an index used for removal.
        var (unsorted, sets) = ToolChest.Grouped(entries);
        foreach (var (index, preset) in unsorted)
        {
            items.Add(PresetItem(preset));
        }
        foreach (var (name, sorted) in sets)
        {
            var set = new ToolStripMenuItem(MenuText(name));
            foreach (var (_, preset) in sorted)
            {
                set.DropDownItems.Add(PresetItem(preset));
            }
            items.Add(set);
        }
        // Project tools appear only when the project state says they should be shown.
        if (_projectTools.Shown)
        {
            var project = new ToolStripMenuItem("Project Tools") { ToolTipText = "Tools shared with everyone in this document's sync project" };
            foreach (var preset in _projectTools.Tools)
            {
                project.DropDownItems.Add(new ToolStripMenuItem(MenuText(ProjectTools.Label(preset)), ChestSwatch(preset), (_, _) => UsePreset(preset)));
            }
            items.Add(project);
        }
        items.Add(new ToolStripSeparator());
        // Needs a ready page, a selection, the page's presetFrom function and permission for the
        // command.
        items.Add(new ToolStripMenuItem("Add Selected Markup to Tool Chest…", null, (_, _) => AddSelectionToToolChestAsync())
        {
            Enabled = _ready && _selection.Count > 0 && HasPageFunction("presetFrom") && Allowed(Command.AddToToolChest),
        });
        items.Add(new ToolStripMenuItem("Create Stamp…", null, (_, _) => CreateStamp()) { Enabled = _ready && Allowed(Command.Stamps) });
        items.Add(new ToolStripMenuItem("Import Bluebeam Tool Set…", null, (_, _) => ImportToolSetAsync()) { Enabled = CanImportToolSet });
        items.Add(new ToolStripMenuItem("Manage Tool Chest…", null, (_, _) => ManageToolChest()) { Enabled = CanManageToolChest });
        if (entries.Count == 0)
        {
            return;
        }
        // The Remove submenu mirrors the layout above, with a separator only when both loose
        // entries and sets exist.
        var remove = new ToolStripMenuItem("Remove");
        foreach (var (index, preset) in unsorted)
        {
            remove.DropDownItems.Add(RemoveItem(index, preset));
        }
        if (unsorted.Count > 0 && sets.Count > 0)
        {
            remove.DropDownItems.Add(new ToolStripSeparator());
        }
        foreach (var (name, sorted) in sets)
        {
            var set = new ToolStripMenuItem(MenuText(name));
            // Each set starts with an item removing the whole set; removals go to AppSettings and
            // show up when the menu next opens.
            set.DropDownItems.Add(new ToolStripMenuItem(MenuText(ToolChest.RemoveAllIn(name)), null, (_, _) => AppSettings.RemoveToolChestSet(name)));
            set.DropDownItems.Add(new ToolStripSeparator());
            foreach (var (index, preset) in sorted)
            {
                set.DropDownItems.Add(RemoveItem(index, preset));
            }
            remove.DropDownItems.Add(set);
        }
        items.Add(remove);
    }

    ToolStripMenuItem PresetItem(ToolPreset preset) => new(MenuText(preset.Name), ChestSwatch(preset), (_, _) => UsePreset(preset));

    static ToolStripMenuItem RemoveItem(int index, ToolPreset preset) => new(MenuText(preset.Name), null, (_, _) => AppSettings.RemoveToolChestEntry(index));

    // Escape the ampersand, or ToolStrip renders it as an accelerator and drops it.
    static string MenuText(string name) => name.Replace("&", "&&");

    /// <summary>A neutral markup in the preset's own fill and stroke.</summary>
    Image ChestSwatch(ToolPreset preset)
    {
        // At 96 DPI the size is 14, giving padding 1.54, corner radius 2.1 and an edge of 10.92;
        // the four arcs trace the corners clockwise from top-left.
        var size = LogicalToDeviceUnits(14);
        var image = new Bitmap(size, size);
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var padding = size * 0.11f;
            var radius = size * 0.15f;
            var edge = size - 2 * padding;
            using var path = new GraphicsPath();
            path.AddArc(padding, padding, 2 * radius, 2 * radius, 180, 90);
            path.AddArc(padding + edge - 2 * radius, padding, 2 * radius, 2 * radius, 270, 90);
            path.AddArc(padding + edge - 2 * radius, padding + edge - 2 * radius, 2 * radius, 2 * radius, 0, 90);
            path.AddArc(padding, padding + edge - 2 * radius, 2 * radius, 2 * radius, 90, 90);
            path.CloseFigure();
            if (Styles.Rgb(preset.SwatchFill) is (var r, var g, var b))
            {
                // Alpha 153 of 255 draws the fill at 60% opacity.
                using var brush = new SolidBrush(Color.FromArgb(153, r, g, b));
                graphics.FillPath(brush, path);
            }
            // An unparsable stroke falls back to the chrome text colour.
            var border = Styles.Rgb(preset.SwatchStroke) is (var sr, var sg, var sb)
                ? Color.FromArgb(sr, sg, sb)
                : Chrome.Text;
            // The pen is at least 1.5 px wide; at size 14 it is 1.75.
            using var pen = new Pen(border, Math.Max(1.5f, size / 8f));
            graphics.DrawPath(pen, path);
        }
        // Tracked so DisposeChestImages can free it when the menu is rebuilt.
        _chestImages.Add(image);
        return image;
    }

    void DisposeChestImages()
    {
        foreach (var image in _chestImages)
        {
            image.Dispose();
        }
        _chestImages.Clear();
    }

    void UsePreset(ToolPreset preset)
    {
        // Signature presets are handed off before the readiness and permission checks.
        if (Signatures.IsSignature(preset))
        {
            UseSignature(preset);
            return;
        }
        if (!_ready || !Allowed(Command.ToolChest) || !EditionRules.ToolAllowed(preset.ToolName, Edition.IsPro))
        {
            return;
        }
        ExecAsync(preset.ApplyScript());
        if (preset.Style is not null)
        {
            // A deep copy keeps later session edits from altering the preset itself.
            _sessionStyles[preset.ToolName] = (JsonObject)preset.Style.DeepClone();
        }
        _tool = preset.ToolName;
        // Presets always select their tool as sticky.
        _sticky = true;
        UpdateToolButtons();
        ShowStyle(ToolStyleView(_tool));
        UpdateInspector();
    }

    async Task AddSelectionToToolChestAsync()
    {
        if (_selection.Count == 0 || !Allowed(Command.AddToToolChest) || !HasPageFunction("presetFrom"))
        {
            return;
        }
        // Only the first selected markup is turned into a preset.
        var json = Js.DecodeString(await ExecAsync(Js.Value("presetFrom", _selection[0])));
        // The form may have closed while awaiting the page.
        if (IsDisposed)
        {
            return;
        }
        var preset = ToolPreset.Parse(json);
        if (preset is null)
        {
            MessageBox.Show(this, "This markup can't be saved as a tool.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var name = InputDialog.Ask(this, "Add to Tool Chest", ToolChest.AddPrompt(preset), preset.Name);
        // Null means the dialog was cancelled, so nothing is saved.
        if (name is null)
        {
            return;
        }
        AppSettings.AddToolChestEntry(preset.WithName(name).Json);
    }

    /// <summary>
    /// Importing needs an open document, the page's importToolSet function and Tool Chest
    /// permission.
    /// </summary>
    bool CanImportToolSet => _docId is not null && HasPageFunction("importToolSet") && Allowed(Command.ToolChest);
}
