using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using Gio;
using GLib;
using Gtk;
using WebKit;
using Action = System.Action;
using Application = Gtk.Application;
using Label = Gtk.Label;
using Task = System.Threading.Tasks.Task;
using TimeSpan = System.TimeSpan;
using Window = Gtk.Window;
using File = System.IO.File;

namespace Allelin;

sealed partial class MainWindow
{
    /// <summary>
    /// Builds one tab. CSS classes mark the focused pane's tab, a tab in the other pane, and
    /// unsaved changes.
    /// </summary>
    Widget TabWidget(MainWindow tab, int index, int count, int width)
    {
        var marker = SplitPanes.Marker(PaneState, tab);
        var current = marker == PaneMarker.Focused;

        var box = Box.New(Orientation.Horizontal, 4);
        box.AddCssClass("rs-tab");
        if (current)
            box.AddCssClass("rs-tab-current");
        else if (marker == PaneMarker.Other)
            box.AddCssClass("rs-tab-other");

        if (tab._dirty)
            box.AddCssClass("rs-tab-dirty");

        // Width comes from the caller; height is fixed at 28.
        box.SetSizeRequest(width, 28);
        box.SetTooltipText(tab.TabTooltip);
        // Announced as a tab. The spoken name joins tab and pane text, skipping empty parts.
        A11y.Role(box, AccessibleRole.Tab);
        A11y.Label(box, string.Join(", ",
            new[] { TabText.Spoken(tab.DocumentPath, index, count, current, tab._dirty), PaneText.Spoken(marker) }
                .Where(t => t.Length > 0)));

        var label = Label.New(TabText.Title(tab.DocumentPath));
        label.SetEllipsize(Pango.EllipsizeMode.End);
        label.SetXalign(0);
        label.SetHexpand(true);
        label.AddCssClass("rs-tab-title");
        box.Append(label);

        // A dirty tab shows a dot; hovering it turns the dot into a close button.
        var dot = Label.New("●");
        dot.AddCssClass("rs-tab-dot");
        dot.SetValign(Align.Center);
        box.Append(dot);

        var close = Button.NewFromIconName("window-close-symbolic");
        close.AddCssClass("flat");
        close.AddCssClass("rs-tab-close");
        close.SetFocusOnClick(false);
        close.SetValign(Align.Center);
        close.SetTooltipText("Close this tab (Ctrl+W)");
        A11y.Label(close, AccessibleText.Button("Close tab", "Ctrl+W"));
        close.OnClicked += (_, _) => tab.CloseAsync();
        box.Append(close);

        var click = GestureClick.New();
        click.SetButton(0); // any button — middle closes, right opens the menu
        click.OnReleased += (g, args) =>
        {
            var button = g.GetCurrentButton();
            // Button 2 is middle, 3 is right, 1 is left. Any other button does nothing.
            if (button == 2) tab.CloseAsync();
            else if (button == 3) ShowTabMenu(tab, box, args.X, args.Y);
            else if (button == 1) ChooseTab(tab);
        };
        box.AddController(click);

        return box;
    }

    void BuildTextActions()
    {
        Action("copy-text", () => SetClipboardText(_selectedText));
        Action("search-text", SearchSelectedText);
        StringAction("markup-text", MarkupSelectedText);
    }

    void OnTextSelection(string text)
    {
        _selectedText = text;
        UpdateTextMenu();
        SyncActionStates();
    }

    void UpdateTextMenu()
    {
        // Rebuilt on every selection so the search item's label follows the selected text.
        _searchTextMenu.RemoveAll();
        _searchTextMenu.AppendItem(Item(TextSelection.SearchLabel(_selectedText),
            "search-text"));

        if (Edition.IsPro && _textMarkupMenu != null)
            _searchTextMenu.AppendSubmenu(Mnemonic("Text Markup", 'm'), _textMarkupMenu);
    }

    void SyncTextActions(Action<string, bool> enable)
    {
        enable("copy-text", _loaded && _selectedText.Length > 0);
        enable("search-text", _loaded && TextSelection.CanSearch(_hasSearch, _selectedText));
        enable("markup-text", _loaded && TextSelection.CanMarkup(
            Edition.IsPro, _hasMarkupText, _selectedText));
    }

    // Native Ctrl+C. GTK does not allow one action to own both menu and accelerator wiring with a
    // runtime predicate, so keep the actual focus decision here and out of GtkApplication's
    // accelerator matching.
    bool CopyPageText()
    {
        // Returning false leaves Ctrl+C unhandled here, so text being edited in the page or focus
        // outside the viewer keeps its own copy.
        if (_selectedText.Length == 0 || _pageEditingText || !WebHasFocus())
            return false;

        SetClipboardText(_selectedText);
        return true;
    }

    bool WebHasFocus()
    {
        var web = _web.Handle.DangerousGetHandle();
        // True when the focused widget is the web view or anything inside it. Native handles are
        // compared, not wrapper objects.
        for (var w = Window.GetFocus(); w != null; w = w.GetParent())
            if (w.Handle.DangerousGetHandle() == web) return true;
        return false;
    }

    void SetClipboardText(string text)
    {
        // Empty text never overwrites the clipboard.
        if (text.Length > 0) Window.GetClipboard().SetText(text);
    }

    void SearchSelectedText()
    {
        var query = TextSelection.SearchQuery(_selectedText);
        // An empty query or no search available does nothing, and the search bar stays closed.
        if (query.Length == 0 || !_hasSearch)
            return;

        ShowSearch();
        _searchBox.SetText(query);
        RunSearch(null);
    }

    void MarkupSelectedText(string type)
    {
        if (!TextSelection.CanMarkup(Edition.IsPro, _hasMarkupText, _selectedText))
            return;

        var style = Styles.Merge(Styles.ToolBase(type), AppSettings.ToolStyle(type));
        if (TextSelection.MarkupScript(type, style) is { } script)
            RunScriptAsync(script);
    }

    Menu TextContextMenuModel(bool pro)
    {
        var menu = Menu.New();
        var section = Menu.New();

        foreach (var menuItem in TextSelection.ContextMenu(pro))
        {
            // A null entry marks a section break. The pending section is closed and a new one
            // started.
            if (menuItem is not { } item)
            {
                menu.AppendSection(null, section);
                section = Menu.New();
                continue;
            }

            switch (item)
            {
                case TextMenuItem.Copy:
                    section.AppendItem(Item("Copy", "copy-text", "<Control>c"));
                    break;
                case TextMenuItem.Search:
                    section.AppendItem(Item(TextSelection.SearchLabel(_selectedText),
                        "search-text"));
                    break;
                case TextMenuItem.FitPage:
                    section.AppendItem(Item("Fit Page", "fit-page", "<Control>0"));
                    break;
                case TextMenuItem.Redact:
                    section.AppendItem(Item("Mark for Redaction", "redact-text"));
                    break;
                default:
                    var type = TextSelection.MarkupType(item);
                    // First throws if no markup type matches, so every markup item must have an
                    // entry in MarkupTypes.
                    var label = TextSelection.MarkupTypes
                        .First(t => t.Type == type).Label;
                    // Drops the trailing " Text" from the label, e.g. "Highlight Text" →
                    // "Highlight". Every markup label must end with it.
                    section.AppendItem(Item(label[..^" Text".Length],
                        "markup-text::" + type));
                    break;
            }
        }

        // The last section is appended only when it holds items, so a trailing break adds no empty
        // section.
        if (section.GetNItems() > 0) menu.AppendSection(null, section);
        return menu;
    }

    /// <summary>
    /// Each item's mnemonic is the first letter of its label.
    /// </summary>
    static Menu MarkupTextMenu() => Section(TextSelection.MarkupTypes.Select(t =>
        (Mnemonic(t.Label, t.Label[0]), "markup-text::" + t.Type, (string)null))
        .ToArray());

    void OnTextStyle(JsonElement m)
    {
        _textStyle = TextStyleState.Parse(m);
        if (_textStyle.Note.Length > 0)
        {
            _textStyleNote = _textStyle.Note;
            // One timer is created and reused for every later note. Its callback skips the status
            // bar once the window is closed.
            _textStyleNoteTimer ??= new UiTimer(TextStyles.NoteTime, () =>
            {
                _textStyleNote = "";
                if (!_closed) UpdateStatusBar();
            });
            _textStyleNoteTimer.Start();
        }
        SyncActionStates();
        UpdateStatusBar();
    }

    string TextStyleBand => TextStyles.Band(_textStyle, _textStyleNote);

    void BuildTitleBlockLabelsActions() => DocAction(
        "sheet-labels-from-title-block",
        Gated(Command.DetectSheetNumbers, () => SheetLabelsFromTitleBlockAsync()));

    /// Reads the text in the title-block boxes and turns it into sheet names or numbers.
    /// Pro only.
    async Task SheetLabelsFromTitleBlockAsync()
    {
        if (!_loaded || _path == null || _titleBlockBusy) return;
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command");
            return;
        }

        // Blocks re-entry while the read runs. The finally clears it on every return path.
        _titleBlockBusy = true;
        try
        {
            var path = _path; // a document switch during any await below cancels the operation

            // Let the user draw the boxes where their block is. Remembered per document; the
            // sheet keeps its choice until they ask to pick again.
            var regions = AppSettings.TitleBlockRegions(path);
            // Empty on the first pass. It keeps the range from the dialog across "Change Boxes"
            // loops.
            var range = "";
            while (true)
            {
                var pick = await PageAsync(
                    "return await window.allelin.regionLabels.pick(o);",
                    TitleBlockLabels.PickArgs(regions), TitleBlockLabels.PickTimeout);
                // A closed window or a different document means the result no longer applies, so
                // stop.
                if (_closed || !string.Equals(_path, path, StringComparison.Ordinal)) return;
                if (!pick.Ok)
                {
                    await Dialogs.InfoAsync(Window, "Couldn't read the sheets", pick.Error);
                    return;
                }
                var picked = TitleBlockLabels.PickedRegions(pick.Value);
                // A null result means the user cancelled the box drawing.
                if (picked == null) return; // cancelled
                regions = picked;
                AppSettings.RememberTitleBlockRegions(path, regions);

                var (block, error) = await ReadTitleBlocksAsync(regions, range);
                if (_closed || !string.Equals(_path, path, StringComparison.Ordinal)) return;
                if (block == null)
                {
                    await Dialogs.InfoAsync(Window, "Couldn't read the sheets", error ?? "");
                    return;
                }

                // A box drawn around an empty title block reads nothing: offer to redraw instead of
                // piling on a sheet of errors.
                if (block.Rows.Count > 0 && block.Rows.All(r => r.NoText))
                {
                    if (await Dialogs.ConfirmAsync(Window, "Nothing to read",
                        "None of the sheets has text in the boxes. Change the boxes, or for scanned "
                        + "sheets choose Document ▸ Recognize Text (OCR)… first.",
                        "Change Boxes…", false))
                        continue;
                    return;
                }

                // Declared inside the loop so the dialog's re-read uses the boxes of this pass.
                var boxes = regions;
                var choice = await TitleBlockLabelsDialog.AskAsync(Window, block, range,
                    (rows, format) => TitleBlockPreviewAsync(rows, format),
                    r => ReadTitleBlocksAsync(boxes, r));
                if (choice == null || _closed
                    || !string.Equals(_path, path, StringComparison.Ordinal)) return;
                range = choice.Range;
                // Goes back to drawing boxes, keeping the chosen range.
                if (choice.PickAgain) continue; // back to the box drawing, same preview settings

                var result = await PageAsync(
                    "return JSON.parse(await window.allelin.regionLabels.apply(o));",
                    TitleBlockLabels.ApplyArgs(choice), TimeSpan.FromMinutes(2));
                if (_closed || !string.Equals(_path, path, StringComparison.Ordinal)) return;
                // A failed apply reports an all-zero outcome together with the page's error.
                var done = result.Ok ? TitleBlockLabels.ParseOutcome(result.Value)
                    : new TitleBlockOutcome(0, 0, 0, 0, 0); // the apply itself failed
                await Dialogs.InfoAsync(Window, TitleBlockLabels.ReportTitle(done, !result.Ok),
                    TitleBlockLabels.ReportBody(done, choice, result.Ok ? null : result.Error));
                return;
            }
        }
        finally
        {
            _titleBlockBusy = false;
        }
    }

    async Task<(TitleBlockRead Block, string Error)> ReadTitleBlocksAsync(string regions,
        string range)
    {
        // The overlay is made available first (a no-op when present): the read needs it.
        var result = await PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); "
            + "return JSON.parse(await window.allelin.regionLabels.read(o));",
            TitleBlockLabels.ReadArgs(regions, range), TitleBlockLabels.ReadTimeout);
        // Exactly one of Block and Error is non-null.
        return result.Ok ? (TitleBlockLabels.ParseRead(result.Value), null) : (null, result.Error);
    }

    /// What clicking one of a row's labels in the preview list does: the page previews the
    /// labels in the given format and reports back.
    async Task<LabelPreview> TitleBlockPreviewAsync(IReadOnlyList<TitleBlockRow> rows,
        LabelFormat format)
    {
        var result = await PageAsync(
            "return JSON.parse(window.allelin.regionLabels.preview(o));",
            TitleBlockLabels.PreviewArgs(rows, format));
        // A failed preview shows as an empty preview rather than an error.
        return result.Ok ? TitleBlockLabels.ParsePreview(result.Value) : LabelPreview.Empty;
    }


    static Button IconButton(string icon, string tip, Action onClick)
    {
        var b = Button.NewFromIconName(icon);
        b.SetTooltipText(tip);
        b.AddCssClass("flat");
        b.AddCssClass("rs-momentary"); // momentary, with room for the coloured down ring
        b.SetFocusOnClick(false);
        b.OnClicked += (_, _) => onClick();
        return b;
    }

    static Button TextButton(string text, string tip, Action onClick)
    {
        var b = Button.NewWithLabel(text);
        b.SetTooltipText(tip);
        b.AddCssClass("flat");
        b.AddCssClass("rs-momentary");
        b.SetFocusOnClick(false);
        b.OnClicked += (_, _) => onClick();
        return b;
    }

    static Separator Separator() => Gtk.Separator.New(Orientation.Vertical);

    /// A tight strip of toolbar buttons. In the ribbon every group sits on a well, so the band
    /// reads as related clusters rather than a run of loose rulers.
    Box Well(params Widget[] children)
    {
        var box = Box.New(Orientation.Horizontal, 2);
        box.AddCssClass("rs-well");
        box.SetValign(Align.Center);
        foreach (var c in children) box.Append(c);
        _wells.Add(box);
        return box;
    }

    /// A well never shows an empty box: when all its buttons are hidden (most groups in a narrow
    /// window), the well goes too.
    void UpdateWells()
    {
        foreach (var well in _wells)
        {
            var any = false;
            // Stops at the first visible child.
            for (var w = well.GetFirstChild(); w != null && !any; w = w.GetNextSibling())
                any = w.GetVisible();
            // Visibility is set only when it differs.
            if (well.GetVisible() != any) well.SetVisible(any);
        }
    }

    Widget BuildToolbar()
    {
        // Tools are grouped (select | measure markup shape | edit): groups sit apart, buttons sit
        // together — a well around each group.
        var bar = Box.New(Orientation.Horizontal, 2);
        bar.AddCssClass("rs-toolbar");
        ToggleButton group = null;
        ToolGroup? prev = null;
        Box well = null;
        foreach (var t in Tools.All)
        {
            // A new well starts at the first tool and at every change of group. The separator goes
            // only between wells, so it never leads the bar.
            if (well == null || prev != t.Group)
            {
                if (well is not null) bar.Append(Separator());
                well = Well();
                bar.Append(well);
            }
            prev = t.Group;

            var b = ToggleButton.NewWithLabel(t.Glyph);
            b.AddCssClass("flat");
            b.AddCssClass("rs-tool");
            if (ToolIconDraw.ButtonIcon(b, t.Name, 18) is { } toolDrawing)
                b.SetChild(toolDrawing);
            b.SetTooltipText(t.Key.Length > 0 ? t.Title + " (" + t.Key + ")" : t.Title);
            A11y.Role(b, AccessibleRole.Radio);
            // The first button becomes the radio group's anchor and every later one joins it, so
            // only one tool is active at a time.
            if (group != null) b.SetGroup(group);
            group ??= b;
            var info = t;
            var press = GestureClick.New();
            // Runs in the capture phase, before the toggle handles the click, so `_stickyPress` is
            // already set when `OnToggled` fires. Shift or a double click means sticky.
            press.SetPropagationPhase(PropagationPhase.Capture);
            press.OnPressed += (g, e) =>
            {
                var shift = (g.GetCurrentEventState() & ModifierType.ShiftMask) != 0;
                _stickyPress = shift || e.NPress >= 2;
                // Pressing the active button fires no toggle. A sticky press on the current
                // non-sticky tool has to re-activate it here instead.
                if (b.GetActive() && _stickyPress && _tool == info.Name && !_sticky)
                    ActivateToolAsync(info.Name, true);
            };
            b.AddController(press);
            b.OnToggled += (_, _) =>
            {
                // Ignores programmatic syncs and the button a radio switch turns off. Only the
                // newly active button activates its tool.
                if (_syncingToolbar || !b.GetActive())
                    return;
                ActivateToolAsync(info.Name, _stickyPress);
                // Reset after use, so the next plain click is not sticky.
                _stickyPress = false;
            };
            _toolButtons[t.Name] = b;
            _needsDocument.Add(b);
            well.Append(b);
        }

        // The shelf, the overflow menu and the word toggle sit apart from the tools.
        bar.Append(Separator());

        // A narrow band parks the tools that no longer fit on a "…".
        _moreButton = MenuButton.New();
        _moreButton.SetIconName("view-more-symbolic");
        _moreButton.SetTooltipText("More tools (the window is too narrow for all of them)");
        _moreButton.AddCssClass("flat");
        _moreButton.SetVisible(false);
        bar.Append(Well(_moreButton));

        var (shelf, toggles) = BuildToolChest();
        bar.Append(shelf);
        bar.Append(toggles);

        // Pushes the buy button to the far end of the bar.
        var spacer = Box.New(Orientation.Horizontal, 0);
        spacer.SetHexpand(true);
        bar.Append(spacer);
        _toolbarSpacer = spacer;

        _getProButton = Button.NewWithLabel("Buy Allelin PDF…");
        _getProButton.SetTooltipText("Buy Allelin PDF to keep marking up, measuring and saving "
            + "drawings after the free trial");
        _getProButton.AddCssClass("suggested-action");
        _getProButton.SetValign(Align.Center);
        _getProButton.OnClicked += (_, _) => UpgradePrompt.ShowAsync(Window, "badge");
        bar.Append(_getProButton);

        // The ribbon band: the same toolbar as one scroller — the bar grows with the window,
        // and the scroller takes the overflow gracefully on a narrow window.
        var scroller = ScrolledWindow.New();
        scroller.AddCssClass("rs-toolbar-bar");
        // External lets the bar scroll without ever showing a horizontal scrollbar.
        scroller.SetPolicy(PolicyType.External, PolicyType.Never);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(bar);
        _toolbarScroller = scroller;
        _toolbarBar = bar;

        // Whenever the viewer changes size, re-park the tools that no longer fit.
        scroller.GetHadjustment().OnNotify += (_, e) =>
        {
            // Horizontal page size always re-fits. Vertical page size re-fits only on a side band.
            if (e.Pspec.GetName() == "page-size") QueueFitToolbar();
        };
        scroller.GetVadjustment().OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "page-size" && _toolbarVertical) QueueFitToolbar();
        };
        var menu = GestureClick.New();
        menu.SetButton(3);
        menu.OnPressed += (g, e) =>
        {
            // Walks up from the widget under the pointer to the bar. A press on any button, or
            // inside one, is left unclaimed for that button.
            for (var w = bar.Pick(e.X, e.Y, PickFlags.Default);
                 w != null && w != bar; w = w.GetParent())
                if (w is Button or MenuButton) return; // a button defends its own menu
            g.SetState(EventSequenceState.Claimed);
            ShowDockMenu(bar, thumbnails: false, e.X, e.Y);
        };
        bar.AddController(menu);
        return scroller;
    }

    /// Puts the toolbar on its band: every well's orientation follows the band, and on a
    /// vertical band so does the bar. The overflow menu's arrow follows the side — just inside
    /// the window.
    void SetToolbarSide(string position)
    {
        if (_toolbarBar is null) return;
        var vertical = DockLayout.IsSide(position);
        var left = position == "left";
        _toolbarVertical = vertical;
        _toolbarBar.SetOrientation(vertical ? Orientation.Vertical : Orientation.Horizontal);
        if (vertical) _toolbarBar.AddCssClass("rs-vertical");
        else _toolbarBar.RemoveCssClass("rs-vertical");
        _toolbarScroller.RemoveCssClass("rs-at-left");
        _toolbarScroller.RemoveCssClass("rs-at-right");
        if (vertical)
            _toolbarScroller.AddCssClass(left ? "rs-at-left" : "rs-at-right");
        // The scroller scrolls only along the band; the other axis takes the bar's natural size.
        _toolbarScroller.SetPolicy(vertical ? PolicyType.Never : PolicyType.Automatic,
            vertical ? PolicyType.Automatic : PolicyType.Never);
        _toolbarScroller.SetPropagateNaturalHeight(!vertical);
        _toolbarScroller.SetPropagateNaturalWidth(vertical);
        _toolbarScroller.SetVexpand(vertical);
        for (var item = _toolbarBar.GetFirstChild(); item != null; item = item.GetNextSibling())
            if (item is Separator separator)
                separator.SetOrientation(vertical ? Orientation.Horizontal : Orientation.Vertical);
        foreach (var well in _wells)
        {
            well.SetOrientation(vertical ? Orientation.Vertical : Orientation.Horizontal);
            well.SetValign(vertical ? Align.Start : Align.Center);
            well.SetHalign(vertical ? Align.Center : Align.Start);
        }

        _toolbarSpacer.SetHexpand(!vertical);
        _toolbarSpacer.SetVexpand(vertical);
        // A horizontal band pops menus down. A left band pops them rightwards and a right band
        // leftwards, so they open into the window.
        var enter = !vertical ? ArrowType.Down : left ? ArrowType.Right : ArrowType.Left;
        _moreButton.SetDirection(enter);
        _chestButton.SetDirection(enter);
        if (_paletteToggle is not null) ApplyEditionUi(); // the free palette lives on the ribbon
    }

    /// The right-click menu of the toolbar or the thumbnails: the sides they can dock to, and for
    /// the thumbnails the sheets strip's own section.
    void ShowDockMenu(Widget parent, bool thumbnails, double x, double y)
    {
        var section = Menu.New();
        var choices = thumbnails ? DockLayout.ThumbnailChoices : DockLayout.ToolbarChoices;
        foreach (var (title, value) in choices)
            section.AppendItem(Item(DockLayout.ShortTitle(title),
                (thumbnails ? "thumbnails-position" : "toolbar-position") + "::" + value));

        var menu = Menu.New();
        menu.AppendSection(thumbnails ? "Thumbnails" : "Toolbar", section);
        if (thumbnails)
            menu.AppendSection(null, SheetsStripSection());
        // One popover per parent widget. Later right-clicks reuse it with a fresh model.
        if (!_dockMenus.TryGetValue(parent, out var popover))
        {
            popover = PopoverMenu.NewFromModel(menu);
            popover.SetParent(parent);
            popover.SetHasArrow(false);
            popover.SetHalign(Align.Start);
            _dockMenus[parent] = popover;
            // Unparent before the popover is finalised at exit.
            Closed += () => popover.Unparent();
        }
        else
            popover.SetMenuModel(menu);
        SyncLayoutActions();
        // A 1×1 rectangle at the click point anchors the menu under the pointer.
        popover.SetPointingTo(new Gdk.Rectangle
        {
            X = (int)x, Y = (int)y, Width = 1, Height = 1
        });
        popover.Popup();
    }

    /// A toolbar group shown as a word on a band wide enough: a toggle carrying the word as its
    /// label and accessible name, with its own tooltip.
    ToggleButton WordToggle(string word, string tip, Action toggle)
    {
        var toggleButton = ToggleButton.New();
        toggleButton.SetLabel(word);
        toggleButton.SetTooltipText(tip);
        A11y.Label(toggleButton, word);
        _bandWords.Add((toggleButton, word));
        toggleButton.AddCssClass("flat");
        toggleButton.AddCssClass("rs-toggle");
        toggleButton.AddCssClass("rs-band-word");
        // Margins are added only when the toggle's child is a plain Label.
        if (toggleButton.GetChild() is Label childLabel)
        {
            childLabel.SetMarginStart(8);
            childLabel.SetMarginEnd(8);
        }
        // Programmatic state syncs must not run the group's action.
        toggleButton.OnToggled += (_, _) => { if (!_syncingToolbar) toggle(); };
        return toggleButton;
    }

    static Menu ZoomMenu()
    {
        var presets = Menu.New();
        foreach (var percent in new[] { 25, 50, 100, 200, 400, 800 })
        {
            var item = MenuItem.New($"{percent}%", null);
            item.SetActionAndTargetValue("win.zoom-to",
                Variant.NewString((percent / 100.0).ToString(CultureInfo.InvariantCulture)));
            presets.AppendItem(item);
        }

        var fit = Section(("Fit Page", "fit-page", "<Control>0"),
            ("Fit Width", "fit-width", "<Control>1"),
            ("Actual Size", "actual-size", "<Control>2"));

        var menu = Menu.New();
        menu.AppendSection(null, presets);
        menu.AppendSection(null, fit);
        return menu;
    }

    /// A change from either tool panel: apply, and show the merged result in both from one apply.
    /// Free users see the values but change nothing.
    void ApplyAndReflectStyle(JsonObject partial)
    {
        if (!EditionRules.InspectorEditable(Edition.IsPro)) return;
        ApplyStyle(partial);
        // With a selection the inspector update is deferred; without one it refreshes at once.
        if (_selection.Length != 0) UpdateInspectorSoon();
        else UpdateInspector();
    }

    void PickHotColour(string hex, bool fill)
    {
        // All stroke keys, so a pick changes the whole pair of strokes (or its one colour).
        var partial = fill
            ? new JsonObject { ["fill"] = hex }
            : new JsonObject { ["stroke"] = hex, ["color"] = hex };
        ApplyAndReflectStyle(partial);
    }

    void ApplyStyle(JsonObject partial)
    {
        // Checked again because ApplyStyle is also called directly, not only through
        // ApplyAndReflectStyle.
        if (!EditionRules.InspectorEditable(Edition.IsPro)) return;
        partial = StandardsFilter(partial);
        // When StandardsFilter removes every key, no setStyle call is made.
        if (partial.Count == 0) return; // everything was filtered out — nothing to do
        Call($"setStyle({partial.ToJsonString()}, {OptionsBarRules.EditOptions().ToJsonString()})");
        // Keep the drawing tool's own look across tool switches and restarts.
        if (_selection.Length == 0 && Tools.Find(_tool) is { Creates: true })
            AppSettings.MergeToolStyle(_tool, AppSettings.ToolStyle(_tool) is null
                ? Styles.Merge(ToolStyleBasis(), partial)
                : partial);
    }
}
