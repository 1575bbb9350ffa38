using System.Globalization;
using Gdk;
using Gtk;
using WebKit;
using Menu = Gio.Menu;

namespace Allelin;

internal sealed partial class MainWindow
{
    private MenuButton _chestButton;
    // The tool's preset in use, and whether the tool stays after one markup.
    private ToolPreset? _preset;
    private bool _sticky;
    // The Tool Chest button's popover and separator, and the toolbar fit.
    private Popover _chestPopover;
    private Separator _chestSeparator;
    private bool _chestOnBar, _moreChest, _fitQueued, _fitting;

    // ---------------------------------------------------------------------
    // Toolbar and tools
    // ---------------------------------------------------------------------

    /// <summary>The current tool's style, merged from the tool's base and the active preset:
    /// stroke, color (falling back to the stroke), fill, width and opacity.</summary>
    private System.Text.Json.Nodes.JsonObject ToolStyleBasis()
    {
        var basis = Styles.Merge(Styles.ToolBase(_tool), PresetStyle);
        var line = basis["stroke"]?.DeepClone();
        var properties = new System.Text.Json.Nodes.JsonObject { ["stroke"] = line };
        properties["color"] = basis["color"]?.DeepClone() ?? line?.DeepClone();
        properties["fill"] = basis["fill"]?.DeepClone();
        properties["width"] = basis["width"]?.DeepClone();
        properties["opacity"] = basis["opacity"]?.DeepClone();
        return properties;
    }

    public static Gdk.RGBA Rgba(string hex)
    {
        var c = new Gdk.RGBA();
        if (!c.Parse(hex)) c.Parse("#E00000");
        return c;
    }

    public static string Hex(Gdk.RGBA c)
    {
        static int Byte(float f) => (int)Math.Round(Math.Clamp(f, 0f, 1f) * 255);
        return string.Create(CultureInfo.InvariantCulture,
            $"#{Byte(c.Red):X2}{Byte(c.Green):X2}{Byte(c.Blue):X2}");
    }

    private async Task ActivateToolAsync(string name, bool sticky)
    {
        var tool = Tools.Find(name);
        if (tool is null || !_pageReady || !EditionRules.ToolAllowed(name, Edition.IsPro)
            || (name == "revcloud" && !_hasRevisions) || LinkToolMissing(name))
        {
            SyncToolButtons(); return;
        }
        // the first measuring tool asks for the scale that measuring needs before it starts
        if (await AskScaleBeforeMeasuringAsync(name))
        {
            await ActivateToolAsync("calibrate", false);
            return;
        }
        if (_closed || !_pageReady) return;   // the document changed during the wait
        _rfiTool = null;
        if (name == "stamp" && _loaded && Allowed(Command.Stamps)
            && await SelectLastStampAsync(sticky)) return;
        // a tool that creates markups starts from an empty selection
        if (tool.Creates && _selection.Length > 0)
            await Call("select([])");
        await Call($"setTool({Js(name)}, {{ sticky: {(sticky ? "true" : "false")} }})");
        _sticky = sticky || (_sticky && _tool == name);
        _tool = name; _preset = null;
        if (tool.Creates && AppSettings.ToolStyle(name) is { } overrides)
            await Call("setStyle(" + overrides.ToJsonString() + ")");
        ToolPickedForTips();
        SyncToolButtons(); UpdateStyleStrip(); UpdateInspector(); SyncActionStates();
    }

    private void OnPageTool(string name, bool sticky)
    {
        if (name.Length == 0) return;
        if (name == _tool)
        {
            if (sticky != _sticky) { _sticky = sticky; SyncToolButtons(); }
            return;
        }
        _tool = name; _sticky = sticky;
        if (_preset?.ToolName != name) _preset = null;
        SyncToolButtons(); UpdateStyleStrip(); UpdateInspector(); SyncActionStates();
    }

    private void SyncToolButtons()
    {
        _syncingToolbar = true;
        try
        {
            foreach (var (key, button) in _toolButtons)
            {
                button.SetActive(key == _tool);
                if (key == _tool && _sticky) button.AddCssClass("rs-sticky");
                else button.RemoveCssClass("rs-sticky");
            }
        }
        finally { _syncingToolbar = false; }
        ToolPalette.Mirror(this);
    }

    /// <summary>The touch screen preference (loupe, offset, loupe for a pen) to the page: on load and when it changes.</summary>
    private void PushTouchPlacing()
    {
        if (_pageReady && !_closed) RunScriptAsync(TouchRules.Script(AppSettings.TouchPlacing, AppSettings.TouchLoupePen));
    }

    /// <summary>Fingers and pens on the page: the page tells them apart itself; the window keeps its touch preference current.</summary>
    private void InstallStylus(WebView web)
    {
        AppSettings.TouchPlacingChanged += PushTouchPlacing;
        // The event is static: a closed window must not stay hooked.
        Closed += () => AppSettings.TouchPlacingChanged -= PushTouchPlacing;
    }

    /// <summary>Capture-phase shortcuts for the one-key tools, so the plain keys work without the
    /// overlay taking focus; modified combinations keep reaching the menu.</summary>
    private void InitToolKeys(WebView web)
    {
        var controller = EventControllerKey.New();
        controller.SetPropagationPhase(PropagationPhase.Capture);
        controller.OnKeyPressed += (_, e) =>
        {
            if (!_loaded || _pageEditingText || Window.GetVisibleDialog() is not null)
                return false;
            var mods = e.State;
            if ((mods & (ModifierType.ControlMask | ModifierType.SuperMask | ModifierType.MetaMask)) != 0)
                return false;
            var key = (char)Gdk.Functions.KeyvalToUnicode(Gdk.Functions.KeyvalToLower(e.Keyval));
            if ((mods & ModifierType.AltMask) == 0
                && Stencils.KeyTaken(_tool, (char)Gdk.Functions.KeyvalToUnicode(e.Keyval),
                    (mods & ModifierType.ShiftMask) != 0))
                return false;   // the open stencil owns its keys
            if (_tool == "stamp" && (mods & ModifierType.AltMask) == 0)
            {
                var step = Tools.StampStepFor((char)Gdk.Functions.KeyvalToUnicode(e.Keyval),
                    (mods & ModifierType.ShiftMask) != 0);
                if (step != 0) { StepStamp(step); return true; }
            }
            if (key is not ((>= 'a' and <= 'z') or (>= '0' and <= '9'))) return false;
            if (TryPenDigit(key, mods)) return true;
            var info = Tools.ForKey(key, (mods & ModifierType.ShiftMask) != 0,
                (mods & ModifierType.AltMask) != 0);
            if (info is null) return false;
            ActivateToolAsync(info.Name, false);
            return true;
        };
        web.AddController(controller);
        InstallStylus(web);
    }

    private void UpdateToolbar()
    {
        foreach (var widget in _needsDocument) widget.SetSensitive(_loaded);
        ApplyEditionUi();
        _syncingToolbar = true;
        try
        {
            _sidebarToggle.SetActive(PanelShown(_sidebar));
            _listToggle.SetActive(PanelShown(_markupsPanel));
            _inspectorToggle.SetActive(PanelShown(_inspector));
            _layersToggle.SetActive(_layersOn);
            _paletteToggle.SetActive(PaletteOut);
        }
        finally { _syncingToolbar = false; }
        SyncToolButtons();
        UpdateStyleStrip();
        UpdateZoomLabels();
    }

    /// <summary>Edition-dependent toolbar chrome: the Get Pro button, Undo/Redo and the palette
    /// toggle, then a re-fit of the bar.</summary>
    private void ApplyEditionUi()
    {
        var pro = Edition.IsPro;
        var palette = PaletteOut;
        _getProButton.SetVisible(EditionRules.ShowGetPro(
            Edition.DeveloperBuild || Edition.IsLicensed) && !_toolbarVertical);
        BandOwnerShows(EditionRules.ShowUndoRedo(pro), _undoRedo.ToArray());
        BandOwnerShows(pro, _paletteToggle, _paletteSeparator);
        QueueFitBand();
        FitToolbar();
    }

    /// <summary>The toolbar entries that can give way when the bar outgrows its space: the Tool
    /// Chest button, then every tool button.</summary>
    private IEnumerable<(string Key, Widget[] Widgets)> GiveWayWidgets()
    {
        yield return ("toolChest", [_chestButton]);
        foreach (var (key, button) in _toolButtons)
            yield return (key, [button]);
    }

    private static IReadOnlyList<string> GiveWayOrder => ToolbarOverflow.GiveWayOrder;

    private static bool OnBar(string key, bool pro, bool palette)
    {
        var info = Tools.Find(key);
        return info is not null
            ? EditionRules.ShowToolGroup(info.Group, pro) && (!palette || info.Group == ToolGroup.Navigate)
            : key != "toolChest" || EditionRules.ShowToolChest(pro);
    }

    /// <summary>Minimum width plus a 4px margin.</summary>
    private static int MinWidth(Widget w) => MinExtent(w, false);

    /// <summary>Minimum length along the bar's own direction, margin included; 0 when hidden.</summary>
    private static int MinExtent(Widget w, bool vertical)
    {
        if (!w.GetVisible()) return 0;
        w.Measure(vertical ? Orientation.Vertical : Orientation.Horizontal,
            -1, out var min, out _, out _, out _);
        return min + 4;
    }

    private void QueueFitToolbar()
    {
        if (_fitQueued || _closed) return;
        _fitQueued = true;
        GLib.Functions.IdleAdd(100, () =>
        {
            _fitQueued = false;
            if (!_closed) FitToolbar();
            return false;
        });
    }

    /// <summary>Shows the toolbar entries the edition allows and, when the bar outgrows its
    /// scroller, retires entries in <see cref="GiveWayOrder"/> to the More menu, re-measuring up to
    /// three times. The More menu is rebuilt only when its content changed.</summary>
    private void FitToolbar()
    {
        if (_fitting || _toolButtons.Count == 0 || _toolbarBar is null) return;
        _fitting = true;
        try
        {
            bool pro = Edition.IsPro, palette = PaletteOut;
            var widgets = GiveWayWidgets().ToList();
            foreach (var (key, toolWidgets) in widgets)
                foreach (var w in toolWidgets) w.SetVisible(OnBar(key, pro, palette));
            _chestOnBar = OnBar("toolChest", pro, palette);
            _moreButton.SetVisible(false);   // the bar is measured without the More button
            TidySeparators();
            var vertical = _toolbarVertical;
            var budget = vertical ? _toolbarScroller.GetHeight() : _toolbarScroller.GetWidth();
            IReadOnlyList<string> give = Array.Empty<string>();
            if (budget > 0)
            {
                var mainSize = vertical ? Orientation.Vertical : Orientation.Horizontal;
                _toolbarBar.Measure(mainSize, -1, out var need, out _, out _, out _);
                var byKey = widgets.ToDictionary(p => p.Key, p => p.Widgets, StringComparer.Ordinal);
                _moreButton.SetVisible(true);
                var reservation = MinExtent(_moreButton, vertical) + 8 + 4;
                _moreButton.SetVisible(false);
                var retained = 0;
                for (var attempts = 0; ; attempts++)
                {
                    give = ToolbarOverflow.Fit(GiveWayOrder, key => byKey.TryGetValue(key, out var ws)
                        ? ws.Max(w => MinExtent(w, vertical)) : 0, need, budget - retained, reservation);
                    foreach (var (key, toolWidgets) in widgets)
                        foreach (var w in toolWidgets)
                            w.SetVisible(OnBar(key, pro, palette) && give.Contains(key) is false);
                    _moreButton.SetVisible(ToolbarOverflow.MoreShown(give));
                    TidySeparators();
                    _toolbarBar.Measure(mainSize, -1, out var actual, out _, out _, out _);
                    if (actual <= budget || attempts >= 3) break;
                    retained += actual - budget;
                }
                _moreButton.SetVisible(false);
            }

            var (moreTools, moreChest) = ToolbarOverflow.MoreMenu(give);
            if (!moreTools.SequenceEqual(_moreTools) || moreChest != _moreChest)
            {
                _moreTools = moreTools; _moreChest = moreChest;
                _moreButton!.SetMenuModel(MoreToolsMenu(moreTools, moreChest));
            }
            _moreButton!.SetVisible(moreTools.Count > 0 || moreChest);
            TidySeparators();
        }
        finally { _fitting = false; }
    }

    /// <summary>The More menu: the retired tools, then the retired Tool Chest as a submenu.</summary>
    private Menu MoreToolsMenu(IReadOnlyList<string> names, bool chest)
    {
        var menu = Menu.New();
        var toolSection = Menu.New();
        foreach (var name in names)
        {
            var info = Tools.Find(name);
            if (info is null) continue;
            var item = Item(info.Title, "pro-tool::" + info.Name, Accel(info));
            item.SetLabel(info.Glyph + "\u2003" + info.Title);
            toolSection.AppendItem(item);
        }
        menu.AppendSection(null, toolSection);
        if (chest)
        {
            var chestSection = Menu.New();
            chestSection.AppendSubmenu("Tool Chest", ChestSubmenu());
            menu.AppendSection(null, chestSection);
        }
        return menu;
    }

    /// <summary>The Tool Chest drawn as a menu: the saved presets, folders as submenus, the sync
    /// project's tools, then Add/Create/Import/Manage, and last a Remove submenu. The preset list
    /// behind the chest-preset action is rebuilt along with it.</summary>
    private Menu ChestSubmenu()
    {
        static string Text(string name) => name.Replace("_", "__");

        var menu = Menu.New();
        _moreChestPresets.Clear();
        var entries = ToolChest.Entries(AppSettings.ToolChestEntries);
        var (loose, sets) = ToolChest.Grouped(entries);

        var use = Menu.New();
        if (entries.Count == 0)
            foreach (var line in ToolChest.EmptyLines) use.AppendItem(Gio.MenuItem.New(Text(line), "win.none"));
        foreach (var (_, preset) in loose)
            use.AppendItem(Item(Text(preset.Name), "chest-preset::" + MoreChestKey(preset)));
        foreach (var (set, presets) in sets)
        {
            var folder = Menu.New();
            foreach (var (_, preset) in presets)
                folder.AppendItem(Item(Text(preset.Name), "chest-preset::" + MoreChestKey(preset)));
            use.AppendSubmenu(Text(set), folder);
        }
        // the sync project's shared tools join the menu
        if (_projectTools.Shown)
        {
            var folder = Menu.New();
            foreach (var preset in _projectTools.Tools)
                folder.AppendItem(Item(Text(ProjectTools.Label(preset)), "chest-preset::" + MoreChestKey(preset)));
            use.AppendSubmenu("Project Tools", folder);
        }
        menu.AppendSection(null, use);

        var store = Menu.New();
        store.AppendItem(Item("Add Selected Markup to Tool Chest…", "add-to-chest"));
        store.AppendItem(Item("Create Stamp…", "create-stamp"));
        store.AppendItem(Item("Import Bluebeam Tool Set…", "import-tool-set"));
        store.AppendItem(Item("Manage Tool Chest…", "manage-tool-chest"));
        menu.AppendSection(null, store);

        if (entries.Count > 0)
        {
            var remove = Menu.New();
            foreach (var (index, preset) in loose)
                remove.AppendItem(Item(Text(preset.Name),
                    "chest-remove::" + index.ToString(CultureInfo.InvariantCulture)));
            foreach (var (set, presets) in sets)
            {
                var folder = Menu.New();
                folder.AppendItem(Item(Text(ToolChest.RemoveAllIn(set)), "chest-remove-set::" + set));
                foreach (var (index, preset) in presets)
                    folder.AppendItem(Item(Text(preset.Name),
                        "chest-remove::" + index.ToString(CultureInfo.InvariantCulture)));
                // GTK names a submenu's page by its label; the mnemonic mark keeps this page apart
                // from the set's own submenu above, which shows the same words.
                remove.AppendSubmenu("_" + Text(set), folder);
            }
            var section = Menu.New();
            section.AppendSubmenu("Remove", remove);
            menu.AppendSection(null, section);
        }
        return menu;
    }

    /// <summary>Rebuilds the More menu's Tool Chest submenu after the chest entries changed.</summary>
    private void RefreshMoreChest()
    {
        if (_moreChest && _moreButton is not null)
            _moreButton.SetMenuModel(MoreToolsMenu(_moreTools, true));
    }

    /// <summary>Actions of the More menu's Tool Chest submenu: GIO menu actions are string-valued,
    /// so indices travel as text.</summary>
    private void BuildMoreChestActions()
    {
        StringAction("chest-preset", s =>
        {
            if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var index)
                && index < _moreChestPresets.Count)
                _ = UsePresetAsync(_moreChestPresets[index], true);
        });
        StringAction("chest-remove", s =>
        {
            if (int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
                AppSettings.RemoveToolChestEntry(index);
        });
        StringAction("chest-remove-set", set => AppSettings.RemoveToolChestSet(set));
    }

    /// <summary>Refreshes the wells, hides separators left without a visible neighbour, and
    /// updates the roving focus.</summary>
    private void TidySeparators()
    {
        UpdateWells();
        var children = new List<Widget>();
        for (var w = _toolbarBar!.GetFirstChild(); w is not null && w != _toolbarSpacer; w = w.GetNextSibling())
            children.Add(w);
        var shown = ToolbarOverflow.ShownSeparators(
            children.Select(w => (IsSeparator: w is Separator, Visible: IsShown(w))).ToList());
        for (var i = 0; i < children.Count; i++)
            if (children[i] is Separator) children[i].SetVisible(shown[i]);
        UpdateRoving();
    }

    private void UpdateZoomLabels()
    {
        var text = Look.ZoomText(_zoom);
        _zoomLabel!.SetLabel(text);
        A11y.Label(_zoomMenu!, "Zoom, " + text, "Zoom presets");
    }

    /// <summary>Stores the sync project's shared tools and caches them per server and project.</summary>
    private void OnProjectTools(ProjectToolsState state)
    {
        _projectTools = state;
        if (state.Server.Length > 0 && state.Project.Length > 0)
            AppSettings.SetProjectToolsCache(
                ProjectTools.CacheKey(state.Server, state.Project), ProjectTools.CacheEntry(state));
    }

    // ---- tool chest ----

    private (Widget Separator, Widget Button) BuildToolChest()
    {
        _chestSeparator = Separator();
        _chestBox.SetMarginTop(6); _chestBox.SetMarginBottom(6); _chestBox.SetMarginStart(6);
        _chestBox.SetMarginEnd(6);
        _chestBox.AddCssClass("rs-chest-menu");
        SheetRows.EnsureCss();

        _chestPopover = Popover.New();
        _chestPopover.SetChild(_chestBox);
        _chestPopover.OnShow += (_, _) => FillToolChest();

        _chestButton = MenuButton.New();
        _chestButton.SetLabel("Tool Chest");
        _chestButton.SetTooltipText("Tool Chest: reusable markups");
        _chestButton.AddCssClass("flat");
        _chestButton.SetPopover(_chestPopover);
        _needsDocument.Add(_chestButton);
        return (_chestSeparator, _chestButton);
    }

    /// <summary>With the other action states: the chest button says when the edition lacks the
    /// Tool Chest (the chest is filled afresh each time it opens).</summary>
    private void UpdateToolChestButton()
    {
        if (_chestButton == null) return;
        _chestButton.SetTooltipText(Allowed(Command.ToolChest)
            ? "Tool Chest: reusable markups" : "Tool Chest: reusable markups (Pro)");
    }

    private void FillToolChest()
    {
        for (var child = _chestBox.GetFirstChild(); child is not null; child = _chestBox.GetFirstChild())
            _chestBox.Remove(child);

        var entries = ToolChest.Entries(AppSettings.ToolChestEntries);
        if (entries.Count == 0)
        {
            foreach (var line in ToolChest.EmptyLines)
            {
                var emptyLabel = Label.New(line);
                emptyLabel.AddCssClass("rs-chest-empty");
                emptyLabel.SetWrap(true);
                emptyLabel.SetMaxWidthChars(34);
                emptyLabel.SetXalign(0);
                emptyLabel.SetMarginTop(4); emptyLabel.SetMarginBottom(4);
                emptyLabel.SetMarginStart(8); emptyLabel.SetMarginEnd(8);
                _chestBox.Append(emptyLabel);
            }
        }
        var (loose, sets) = ToolChest.Grouped(entries);
        foreach (var (_, preset) in loose)
            _chestBox.Append(PresetButton(preset));
        foreach (var (set, presets) in sets)
        {
            var group = ChestGroup();
            foreach (var (_, preset) in presets)
                group.Append(PresetButton(preset));
            _chestBox.Append(ChestExpander(set, group));
        }
        if (_projectTools.Shown)
        {
            var group = ChestGroup();
            foreach (var preset in _projectTools.Tools)
                group.Append(ChestButton(ProjectTools.Label(preset), Swatch(preset),
                    () => _ = UsePresetAsync(preset, true)));
            var section = ChestExpander("Project Tools", group);
            section.SetTooltipText("Tools shared with everyone in this document's sync project");
            _chestBox.Append(section);
        }
        _chestBox.Append(Gtk.Separator.New(Orientation.Horizontal));

        var addButton = ChestButton("Add Selected Markup to Tool Chest…", null,
            () => _ = AddSelectionToToolChestAsync());
        addButton.SetSensitive(_loaded && _selection.Length > 0
            && _hasPresetFrom && Allowed(Command.AddToToolChest));
        _chestBox.Append(addButton);
        var stampButton = ChestButton("Create Stamp…", null, () => _ = CreateStampAsync());
        stampButton.SetSensitive(_loaded && Allowed(Command.Stamps));
        _chestBox.Append(stampButton);
        var importButton = ChestButton("Import Bluebeam Tool Set…", null, () => _ = ImportToolSetAsync());
        importButton.SetSensitive(CanImportToolSet);
        _chestBox.Append(importButton);
        var manageButton = ChestButton("Manage Tool Chest…", null, ManageToolChest);
        manageButton.SetSensitive(CanManageToolChest);
        _chestBox.Append(manageButton);

        if (entries.Count == 0) return;

        var removals = ChestGroup();
        foreach (var (index, preset) in loose)
            removals.Append(RemoveButton(index, preset));
        if (loose.Count > 0 && sets.Count > 0)
            removals.Append(Gtk.Separator.New(Orientation.Horizontal));
        foreach (var (set, presets) in sets)
        {
            var name = set;
            var group = ChestGroup();
            group.Append(ChestButton(ToolChest.RemoveAllIn(set), null,
                () => AppSettings.RemoveToolChestSet(name)));
            group.Append(Gtk.Separator.New(Orientation.Horizontal));
            foreach (var (index, preset) in presets)
                group.Append(RemoveButton(index, preset));
            removals.Append(ChestExpander(set, group));
        }
        _chestBox.Append(ChestExpander("Remove", removals));
    }

    /// <summary>A saved preset row: a signature shows its thumbnail, any other preset its style
    /// swatch.</summary>
    private Button PresetButton(ToolPreset preset)
    {
        return ChestButton(preset.Name,
            Signatures.IsSignature(preset) ? SignatureSwatch(preset) : Swatch(preset),
            () => _ = UsePresetAsync(preset, true));
    }

    /// <summary>A signature preset's thumbnail at 16px, or an empty image when it has none.</summary>
    private static Widget SignatureSwatch(ToolPreset preset)
    {
        var thumb = SignatureTexture(preset);
        var image = thumb != null ? Image.NewFromPaintable(thumb) : Image.New();
        image.SetPixelSize(16);
        return image;
    }

    private Button RemoveButton(int index, ToolPreset preset)
    {
        return ChestButton(preset.Name, null, () => AppSettings.RemoveToolChestEntry(index));
    }

    private static Box ChestGroup() => Box.New(Orientation.Vertical, 0);

    private static Expander ChestExpander(string title, Widget child)
    {
        var expander = Expander.New(title);
        expander.SetChild(child);
        return expander;
    }

    /// <summary>A chest row: optional swatch and a left-aligned, ellipsized name; clicking closes
    /// the popover and runs the action.</summary>
    private Button ChestButton(string text, Widget? icon, Action run)
    {
        var row = Box.New(Orientation.Horizontal, 8);
        if (icon is not null) row.Append(icon);
        var name = Label.New(text);
        name.SetXalign(0);
        name.SetEllipsize(Pango.EllipsizeMode.End);
        name.SetMaxWidthChars(32);
        row.Append(name);
        var button = Button.New();
        button.SetChild(row);
        button.AddCssClass("flat");
        button.AddCssClass("rs-chest-row");
        row.SetValign(Align.Center);   // the name is centered against the swatch
        button.OnClicked += (_, _) =>
        {
            _chestPopover.Popdown();
            run();
        };
        return button;
    }

    /// <summary>The style of the preset in use, which the tool's own look is read over.</summary>
    private System.Text.Json.Nodes.JsonObject? PresetStyle => _preset?.Style;

    private static bool IsShown(Widget widget) => widget.GetVisible();

    private static Widget Swatch(ToolPreset preset) => ToolChestManagerDialog.Swatch(preset);

    private bool CanImportToolSet => _loaded && _hasImportToolSet && Allowed(Command.ToolChest);

    /// <summary>Sets the tool a saved preset names, with its style and options; a signature takes its own path.</summary>
    private async Task UsePresetAsync(ToolPreset preset, bool sticky)
    {
        if (Signatures.IsSignature(preset))
        {
            await UseSignatureAsync(preset);
            return;
        }
        if (!_pageReady || _closed || !EditionRules.ToolAllowed(preset.ToolName, Edition.IsPro)) return;
        await RunScriptAsync(preset.ApplyScript(sticky));
        if (preset.ToolName == "stamp") NoteStampChosen(preset);
        _tool = preset.ToolName;
        _preset = preset;
        _sticky = sticky;
        SyncToolButtons(); UpdateStyleStrip(); UpdateInspector(); SyncActionStates();
    }

    /// <summary>Saves the selected markup's look and tool as a Tool Chest entry, under a name asked for.</summary>
    private async Task AddSelectionToToolChestAsync()
    {
        if (_selection.Length == 0 || !_hasPresetFrom || !Allowed(Command.AddToToolChest)) return;
        string json = await ScriptStringAsync("JSON.stringify(window.allelin.presetFrom(" + Js(_selection[0]) + "))");
        if (_closed) return;
        if (ToolPreset.Parse(json) is not { } preset)
        {
            await Dialogs.InfoAsync(Window, "Add to Tool Chest", "This markup can't be saved as a tool.");
            return;
        }
        // A cancelled prompt saves nothing.
        if (await Dialogs.AskTextAsync(Window, "Add to Tool Chest", ToolChest.AddPrompt(preset), preset.Name, "Add") is not { } name
            || _closed) return;
        AppSettings.AddToolChestEntry(preset.WithName(name).Json);
    }

    /// <summary>Asks for tool set files, reads them through the page, and adds the tools after confirmation.</summary>
    private async Task ImportToolSetAsync()
    {
        if (!CanImportToolSet) return;
        List<string>? files = await Dialogs.OpenFilesAsync(Window,
            "Choose a tool set exported from Revu's Tool Chest (.btx), a .zip containing one, or a Revu profile (.bpx) for its tool sets.",
            _path != null ? System.IO.Path.GetDirectoryName(_path) : null,
            Dialogs.Filter("Bluebeam tool sets", "*.btx", "*.BTX", "*.zip", "*.ZIP", "*.bpx", "*.BPX"),
            Dialogs.Filter("XML", "*.xml", "*.XML"), Dialogs.Filter("All files", "*"));
        if (files is not { Count: > 0 } || _closed) return;
        // Files are read off the main loop; unreadable ones come back as errors shown with the rest.
        var (sources, errors) = await Task.Run(() => ToolSetFiles.Read(files));
        var import = new ToolSetImport();
        foreach (var error in errors) import.AddError(error);
        foreach (var (name, text) in sources)
        {
            if (_closed) return;
            import.AddAnswer(name, await PageAsync("return await window.allelin.importToolSet(text, name);",
                ToolChest.ImportArgs(text, name)));
        }
        if (_closed) return;
        // Zero tools ends with an explanation and changes nothing in the Tool Chest.
        if (import.ToolCount == 0)
        {
            await Dialogs.InfoAsync(Window, "Nothing to import", import.NothingBody);
            return;
        }
        if (await Dialogs.ConfirmAsync(Window, import.ConfirmTitle, import.ConfirmBody, "Import") && !_closed)
            AppSettings.AddToolChestEntries(import.Tools);
    }
}
