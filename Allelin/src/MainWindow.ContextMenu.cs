/*
 * Builds the window's menus in code from `Gio.Menu` and keeps every action's enabled and checked
 * state in step with the document, the selection and the edition. The menu builders put sections
 * together through Item and Section, which bind a label to a `win.` action with an optional string
 * target and accelerator. AppendGated and AppendJoined decide by edition whether sections appear
 * as they are or are folded together, with free editions getting gated items grouped under a
 * purchase heading. ShowContextMenu stores what lay under the pointer, runs SyncActionStates,
 * picks the link, markup or text menu and shows it in one reused popover. RefreshDynamicMenus
 * rebuilds the recent-documents, stamps, profiles and license items in place.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The menus and the action states: the menu models built in code from
/// `Gio.Menu`, the drawing's right-click menu, and the enabled and checked
/// state of every action.
/// </summary>
internal sealed partial class MainWindow
{
    #region Menu construction

    /// <summary>
    /// Gathers the Markups menu's sections in a fixed order: placement items, the RFI section,
    /// revisions and redaction, arrange and lock, the edit menu's markup sections, flatten and
    /// changes, then import and export. All of them go through AppendGated, so Pro shows each as
    /// its own section and a free edition shows every item in one locked section.
    /// </summary>
    private Gio.Menu MarkupsMenu(bool pro)
    {
        var menu = Gio.Menu.New();

        // One radio-style item per status name, each written "status::name"; Item splits that into
        // the action win.status with the name as its string target.
        var statusMenu = Gio.Menu.New();
        foreach (var name in StatusNames)
            statusMenu.AppendItem(Item(name, "status::" + name));

        var cloudSchedule = Gio.Menu.New();
        // Mnemonic picks the letter at a word start, e.g. ("Revision Cloud", 'c') finds 'C' at
        // index 9 after a space and gives "Revision _Cloud".
        cloudSchedule.AppendSubmenu(Mnemonic("Revisions", 'r'), Section(
            (Mnemonic("Revision Cloud", 'c'), "revision-cloud", null),
            (Mnemonic("Revision Schedule…", 's'), "revision-schedule", null),
            (Mnemonic("Insert Revision Schedule", 'i'), "insert-revision-schedule", null)));
        cloudSchedule.AppendSubmenu(Mnemonic("Redaction", 'd'), RedactionMenu());

        var order = Gio.Menu.New();
        order.AppendSubmenu(Mnemonic("Arrange", 'a'), EditOrderMenu());
        order.AppendItem(Item("Lock", "lock"));
        order.AppendItem(Item("Unlock", "unlock"));

        var model = Gio.Menu.New();
        // ("Flatten Selected", 's') matches the 'S' at index 8, which follows a space, so the
        // title becomes "Flatten _Selected".
        model.AppendSubmenu(Mnemonic("Flatten", 'f'), Section(
            (Mnemonic("Flatten Selected", 's'), "flatten-selected", null),
            (Mnemonic("Flatten All", 'a'), "flatten-all", null),
            (Mnemonic("Unflatten", 'u'), "unflatten", null)));
        model.AppendSubmenu(Mnemonic("Changes", 'c'), Section(
            (Mnemonic("Show Changes Since…", 's'), "show-changes", null),
            (Mnemonic("Clear Changes", 'c'), "clear-changes", null),
            (Mnemonic("Remove Compare Clouds", 'r'), "remove-compare-clouds", null)));

        // The edit menu's Markups sections, with the status submenu and the
        // reply item appended to its last one.
        var editSections = EditMarkupsSections().ToList();
        // The last edit section receives the status submenu and the reply item, so
        // EditMarkupsSections must yield at least one section; with none, the index is -1 and the
        // list indexer throws.
        editSections[editSections.Count - 1].AppendSubmenu("Set Status", statusMenu);
        editSections[editSections.Count - 1].AppendItem(Item("Reply…", "reply"));

        var sections = new List<Gio.Menu>
        {
            Section(("Insert Legend…", "insert-legend", null),
                ("Place PDF…", "place-pdf", null),
                ("Place Drawing…", "place-drawing", null),
                ("Save Selection as Stencil…", "save-stencil", null),
                ("Cut Out from Area", "cut-out", null),
                ("Add Link to Markup…", "add-link", null),
                ("Bookmark This Markup", "bookmark-markup", null),
                ("Add Photo…", "add-photo", null)),
            RfiMenuSection(),
            cloudSchedule,
            order
        };
        // The edit sections sit after arrange and lock and before flatten and changes, which fixes
        // their place in both the Pro and the free layout.
        sections.AddRange(editSections);
        sections.Add(model);
        sections.Add(Section(("Export Markups…", "export-markups", null),
                             ("Import Markups…", "import-markups", null)));

        AppendGated(menu, pro, sections.ToArray());
        return menu;
    }

    /// <summary>
    /// Appends a copy of each of from's items, in order, to the end of into; from itself is left
    /// unchanged.
    /// </summary>
    private static void AddItems(Gio.Menu into, Gio.Menu from)
    {
        for (var i = 0; i < from.GetNItems(); i++)
            into.AppendItem(Gio.MenuItem.NewFromModel(from, i));
    }

    /// <summary>Free editions get the open section followed by the gated
    /// sections, locked; Pro joins the gated items into the open section.</summary>
    private static void AppendJoined(Gio.Menu menu, bool pro, Gio.Menu open,
                                     params Gio.Menu[] gated)
    {
        // Free edition: the open section stays as it is and the gated sections follow it, folded
        // into the locked section by AppendGated.
        if (!pro)
        {
            menu.AppendSection(null!, open);
            AppendGated(menu, pro, gated);
            return;
        }
        // Pro: the gated items are appended to open itself, after its own items, so everything
        // shows as one section; the caller's open menu is modified.
        foreach (var sub in gated) AddItems(open, sub);
        menu.AppendSection(null!, open);
    }

    /// <summary>
    /// Marks `key` as the title's mnemonic: at the first word start where it
    /// occurs, otherwise at its first occurrence. A title that already carries
    /// a `_` is left alone.
    /// </summary>
    private static string Mnemonic(string title, char key)
    {
        // A title that already has an underscore keeps its own mnemonic, and so does a title with
        // an escaped "__".
        if (title.Contains('_', StringComparison.Ordinal))
            return title;
        // First pass: the key counts only at index 0 or after a non-letter. For example, ("Show
        // Changes Since…", 's') matches at index 0 and gives "_Show Changes Since…".
        for (int i = 0; i < title.Length; i++)
            if (char.ToLowerInvariant(title[i]) == char.ToLowerInvariant(key)
                && (i == 0 || !char.IsLetter(title[i - 1])))
                return title.Insert(i, "_");
        // Fallback when no word start matches: ("Redaction", 'd') finds 'd' at index 2 after the
        // letter 'e', so the first pass skips it; IndexOf then finds it and gives "Re_daction".
        int at = title.IndexOf(key.ToString(), StringComparison.OrdinalIgnoreCase);
        // If the key does not occur at all, the title is returned without any mnemonic.
        return at >= 0 ? title.Insert(at, "_") : title;
    }

    /// <summary>A tool's menu text in mnemonic form, without the ellipsis.</summary>
    private static string MeasureLabel(ToolInfo t)
        => t.MenuText.Replace('&', '_').Replace("…", "");

    /// <summary>
    /// Pro editions get each section as it is; free editions get every item
    /// of every section in one section under the purchase title.
    /// </summary>
    private static void AppendGated(Gio.Menu menu, bool pro, params Gio.Menu[] sections)
    {
        // Pro: every section is appended untitled and unchanged, keeping its own separators.
        if (pro)
        {
            foreach (var section in sections) menu.AppendSection(null!, section);
            return;
        }
        // Free: the items of all sections are copied in order into one section, keeping their
        // labels and actions; only the grouping and the heading differ from Pro.
        var locked = Gio.Menu.New();
        foreach (var section in sections)
            for (var i = 0; i < section.GetNItems(); i++)
                locked.AppendItem(Gio.MenuItem.NewFromModel(section, i));
        menu.AppendSection("Buy Allelin PDF to use this", locked);
    }

    /// <summary>
    /// The drawing's right-click menu: the edition's context commands, split
    /// into sections, with the extra sections that apply to the markups
    /// under the pointer after Delete.
    /// </summary>
    private static Gio.Menu ContextMenuModel(bool pro, bool overMarkup,
                                             bool textBox = false,
                                             CalloutContext? callout = null,
                                             IReadOnlyList<Command?>? commands = null,
                                             CountContext? count = null,
                                             bool draft = false,
                                             LabelContext? label = null,
                                             bool photo = false,
                                             bool picture = false)
    {
        // menu collects the finished sections, and section is the one currently being filled;
        // every extra block below closes section before adding its own.
        var menu = Gio.Menu.New();
        var section = Gio.Menu.New();
        // With no explicit list, the edition's default context commands are used; a null entry in
        // either list marks a section break.
        foreach (var item in commands ?? EditionRules.ContextMenu(pro, overMarkup))
        {
            // A separator closes the current section into the menu and starts a fresh one.
            if (item is not { } command) { menu.AppendSection(null!, section); section = Gio.Menu.New(); continue; }
            // Set Status becomes a submenu of status targets and skips ContextItem and all the
            // extras below.
            if (command == Command.SetStatus)
            {
                // The status tags as a submenu, as in the Markups menu.
                var statusMenu = Gio.Menu.New();
                foreach (var name in StatusNames)
                    statusMenu.AppendItem(Item(name, "status::" + name));
                section.AppendSubmenu("Set Status", statusMenu);
                continue;
            }
            // A command with no ContextItem entry adds no item of its own, but it can still
            // trigger the extra items further down.
            if (ContextItem(command) is { } entry)
                section.AppendItem(Item(entry.Title, entry.Action, entry.Accel));
            // The stencil and tool-default items only follow Add to Tool Chest in the Pro default
            // menu over a markup. Passing an explicit command list turns them off.
            if (command == Command.AddToToolChest && pro && overMarkup && commands == null)
                section.AppendItem(Item("Save Selection as Stencil…", "save-stencil"));
            if (command == Command.AddToToolChest && pro && overMarkup && commands == null)
                AddToolDefaultItems(section);
            // After Bookmark This Markup, the section closes and a section of warp commands
            // follows, holding the WarpIds that EditOps.Find resolves; later commands start a new
            // section.
            if (command == Command.Bookmarks && pro && overMarkup && commands == null)
            {
                menu.AppendSection(null!, section);
                var warp = Gio.Menu.New();
                foreach (var id in EditOps.WarpIds)
                    if (EditOps.Find(id) is { } cmd) warp.AppendItem(EditItem(cmd));
                menu.AppendSection(null!, warp);
                section = Gio.Menu.New();
            }
            // Extras for text boxes and drafts go in the same section, right after Delete.
            if (command == Command.Delete && pro && overMarkup && textBox)
                if (EditOps.Find("autosize-text") is { } cmd) section.AppendItem(EditItem(cmd));
            if (command == Command.Delete && pro && overMarkup && draft)
                foreach (var id in new[] { "accept-draft", "discard-draft" })
                    if (EditOps.Find(id) is { } cmd) section.AppendItem(EditItem(cmd));
            // Each optional block after Delete first closes the current section, so the block sits
            // right below Delete and its extras. The order is callout, count, photo, RFI, label,
            // then picture scale; a builder that returns null adds nothing.
            if (command == Command.Delete)
                if (CalloutSection(pro, callout) is { } calloutSection)
                {
                    menu.AppendSection(null!, section);
                    menu.AppendSection(null!, calloutSection);
                    section = Gio.Menu.New();
                }
            if (command == Command.Delete)
                if (CountSection(pro, count) is { } countSection)
                {
                    menu.AppendSection(null!, section);
                    menu.AppendSection(null!, countSection);
                    section = Gio.Menu.New();
                }
            if (command == Command.Delete)
                if (PhotoSection(pro, photo) is { } photoSection)
                {
                    menu.AppendSection(null!, section);
                    menu.AppendSection(null!, photoSection);
                    section = Gio.Menu.New();
                }
            if (command == Command.Delete)
                if (RfiContextSection(overMarkup && commands == null) is { } rfiSection)
                {
                    menu.AppendSection(null!, section);
                    menu.AppendSection(null!, rfiSection);
                    section = Gio.Menu.New();
                }
            if (command == Command.Delete)
                if (LabelSection(pro, label) is { } labelSection)
                {
                    menu.AppendSection(null!, section);
                    menu.AppendSection(null!, labelSection);
                    section = Gio.Menu.New();
                }
            if (command == Command.Delete)
                if (PictureScaleSection(pro, picture) is { } pictureScaleSection)
                {
                    menu.AppendSection(null!, section);
                    menu.AppendSection(null!, pictureScaleSection);
                    section = Gio.Menu.New();
                }
        }
        // The trailing section is only added when it has items, so a list that ends right after a
        // block or separator leaves no empty section at the end.
        if (section.GetNItems() > 0) menu.AppendSection(null!, section);
        // Pro's default menu over empty drawing gets a final Place PDF Here item.
        if (pro && !overMarkup && commands == null)
        {
            var placePdf = Gio.Menu.New();
            placePdf.AppendItem(Item("Place PDF Here…", "place-pdf-here"));
            menu.AppendSection(null!, placePdf);
        }
        return menu;
    }

    /// <summary>Title, action, and accel for every command the markup menu carries.</summary>
    private static (string Title, string Action, string? Accel)? ContextItem(Command command)
        => command switch
        {
            Command.Cut => ("Cut", "cut", "<Control>x"),
            Command.Copy => ("Copy", "copy", "<Control>c"),
            Command.Paste => ("Paste", "paste-here", "<Control>v"),
            Command.PasteInPlace => ("Paste in Place", "paste-in-place", "<Control><Shift>v"),
            Command.PasteOnSheets => ("Paste in Place on Sheets…", "paste-on-sheets", "<Control><Alt><Shift>v"),
            Command.Duplicate => ("Duplicate", "duplicate", "<Control>d"),
            Command.Delete => ("Delete", "delete", "Delete"),
            Command.Reply => ("Reply…", "reply", null),
            Command.AddToToolChest => ("Add to Tool Chest…", "add-to-chest", null),
            Command.AddLink => ("Add Link to Markup…", "add-link", null),
            Command.Bookmarks => ("Bookmark This Markup", "bookmark-markup", null),
            Command.BringToFront => ("Bring to Front", "bring-front", null),
            Command.SendToBack => ("Send to Back", "send-back", null),
            Command.Lock => ("Lock", "lock", null),
            Command.Unlock => ("Unlock", "unlock", null),
            Command.ShowProperties => ("Properties", "properties", "<Control><Alt>p"),
            Command.ZoomIn => ("Zoom In", "zoom-in", "<Control>plus"),
            Command.ZoomOut => ("Zoom Out", "zoom-out", "<Control>minus"),
            Command.FitPage => ("Fit Page", "fit-page", "<Control>0"),
            Command.FitWidth => ("Fit Width", "fit-width", "<Control>1"),
            _ => null
        };

    /// <summary>
    /// Makes a menu item bound to a win. action. For example, "status::Open" has its "::" at index
    /// 6, so the action is win.status with the target string "Open". Without "::" the whole name
    /// goes to SetDetailedAction.
    /// </summary>
    private static Gio.MenuItem Item(string label, string action, string? accel = null)
    {
        // A parameterised action is written "status::Open".
        int sep = action.IndexOf("::", StringComparison.Ordinal);
        // The item starts with no action; the action and target are set just below.
        Gio.MenuItem item = Gio.MenuItem.New(label, null);
        if (sep >= 0)
            item.SetActionAndTargetValue("win." + action[..sep],
                GLib.Variant.NewString(action[(sep + 2)..]));
        else
            item.SetDetailedAction("win." + action);

        // The accelerator shown beside the item, as the shortcut bindings
        // resolve it.
        accel = ShortcutBindings.AccelFor(label, action, accel);
        // The accel attribute is only set when ShortcutBindings resolves one; the accel passed in
        // is just an input to that lookup and may be replaced or dropped.
        if (accel != null)
            item.SetAttributeValue("accel", GLib.Variant.NewString(accel));
        return item;
    }

    /// <summary>
    /// Builds one section from (label, action, accel) tuples, keeping their order.
    /// </summary>
    private static Gio.Menu Section(params (string, string, string?)[] items)
    {
        var section = Gio.Menu.New();
        foreach (var (label, action, accel) in items)
            section.AppendItem(Item(label, action, accel));
        return section;
    }

    #endregion

    #region Actions

    /// <summary>
    /// Clears and refills the recent-documents menu on each call, so repeated calls never stack up
    /// old entries.
    /// </summary>
    public void RefreshDynamicMenus()
    {
        _recentMenu.RemoveAll();
        var recent = Gio.Menu.New();
        var items = RecentsStore.Shared.ShownItems;
        foreach (var item in items)
        {
            // Underscores in a document's text are doubled, so they show literally instead of
            // marking a mnemonic.
            var menuItem = Gio.MenuItem.New(RecentCard.MenuText(item).Replace("_", "__"), null);
            // A set and a single document go to different actions, and both carry the path as a
            // string target.
            menuItem.SetActionAndTargetValue(item.IsSet ? "win.open-recent-set" : "win.open-recent",
                GLib.Variant.NewString(item.Path));
            recent.AppendItem(menuItem);
        }
        // An empty list shows one placeholder item bound to win.none instead of an empty section.
        if (items.Count == 0)
            recent.AppendItem(Gio.MenuItem.New("No Recent Documents", "win.none"));
        _recentMenu.AppendSection(null!, recent);
        _recentMenu.AppendSection(null!, Section(("Clear Menu", "clear-recent", null)));

        RebuildStampsMenu();
        RebuildProfilesMenu();

        // Clear Menu is only enabled when there is something to clear.
        _actions["clear-recent"].SetEnabled(items.Count > 0);
        // The license items are copied into the existing help section rather than replacing it, so
        // any menu that holds _helpLicenseSection shows the new items.
        _helpLicenseSection.RemoveAll();
        var license = LicenseSection();
        for (var i = 0; i < license.GetNItems(); i++)
            _helpLicenseSection.AppendItem(Gio.MenuItem.NewFromModel(license, i));
    }

    /// <summary>
    /// Matches each action's enabled and checked state to the current
    /// document and selection.
    /// </summary>
    private void SyncActionStates()
    {
        // Both helpers quietly skip any action name that is not registered, so the lists below can
        // name actions that may not exist.
        void Enable(string action, bool on) { if (_actions.TryGetValue(action, out var a)) a.SetEnabled(on); }
        void Check(string action, bool on) { if (_actions.TryGetValue(action, out var a)) a.SetState(GLib.Variant.NewBoolean(on)); }

        var loaded = _loaded;
        // A selection only counts while a document is loaded.
        var hasSel = loaded && _selection.Length > 0;
        // Actions that carry a shortcut follow whether a document is loaded.
        foreach (var (name, a) in _actions)
            if (_shortcuts.Any(s => s.Item2 == name && s.Item3))
                a.SetEnabled(loaded);

        // Later calls override earlier ones for the same action, so this broad loaded-only pass
        // must come first. The more specific rules that follow, such as the one for copy, then
        // take effect.
        foreach (var a in new[] { "save", "save-as", "revert", "export-csv",
                                  "zoom-in", "zoom-out", "zoom-to",
                                  "fit-page", "fit-width", "actual-size",
                                  "sheet-corner", "go-to-sheet", "undo", "redo",
                                  "paste", "paste-in-place", "paste-on-sheets", "paste-here",
                                  "select-all", "deselect", "tool", "pro-tool",
                                  "custom-scale", "set-scale", "show-markups",
                                  "find" })
            Enable(a, loaded);
        // Actions that work on markups need at least one selected.
        foreach (var a in new[] { "cut", "copy", "duplicate", "delete", "lock", "unlock", "status", "reply" })
            Enable(a, hasSel);
        // Copy also works on selected text, or on pages when the sheets had the keyboard in Pro
        // and there are pages to copy.
        Enable("copy", hasSel || (loaded && _selectedText.Length > 0)
                       || (loaded && _sheetsHadKeyboard && Edition.IsPro && _hasCopyPages && PageTotal > 0));
        SyncTextActions(Enable);
        // _pageIndex is zero-based: with 5 sheets on index 4, 4 + 1 < 5 is false, so Next and Last
        // are off on the final sheet.
        Enable("next-sheet", loaded && _pageIndex + 1 < _pageCount);
        Enable("last-sheet", loaded && _pageIndex + 1 < _pageCount);
        Enable("prev-sheet", loaded && _pageIndex > 0);
        Enable("first-sheet", loaded && _pageIndex > 0);
        Enable("flatten-selected", hasSel && _hasFlatten);
        Enable("flatten-all", loaded && _hasFlatten);
        Enable("unflatten", loaded && _hasUnflatten);
        // Slip-sheeting is held off while a batch is running.
        Enable("slip-sheet", loaded && _hasSlipSheet && _batch == null);
        Enable("slip-sheet-set", loaded && _hasSlipSheet && _setFolder != null && _batch == null);
        SyncSetOpsActions(Enable);
        SyncExcelActions(Enable);
        SyncSnapActions(Enable, Check);
        SyncSearchActions(Enable);
        Enable("compare-with", loaded && _hasCompare);
        foreach (var a in new[] { "compare-prev", "compare-next", "compare-stop" })
            Enable(a, loaded && _compare != null);
        SyncCompareActions(Enable);
        SyncOverlayActions(Enable);
        // Snap does not depend on a loaded document.
        Enable("snap", _hasSnap);
        Enable("ortho", loaded && Edition.IsPro);
        foreach (var a in new[] { "ortho-angle", "ortho-pick", "ortho-reset", "ortho-step" })
            Enable(a, loaded && Edition.IsPro);
        Enable("add-to-chest", loaded && _selection.Length == 1 && _hasPresetFrom);
        Enable("export-flattened", loaded && _hasExports);
        Enable("export-summary", loaded && _hasExports);
        Enable("send-to-client", loaded && _hasClientCopy && Allowed(Command.SendToClient));
        SyncSitePhotoActions(Enable);
        SyncRfiActions(Enable, Check);
        Enable("presentation", loaded && _hasPresentation);
        Check("presentation", _presenting);
        // Export is Pro.
        Enable("export-dxf", loaded && Allowed(Command.ExportCsv));
        Enable("export-svg", loaded && Allowed(Command.ExportCsv));
        Enable("export-svg-trace", loaded && Allowed(Command.ExportCsv));
        Enable("print", loaded);
        Enable("remove-viewports", loaded && _hasViewports);
        Enable("auto-link", loaded && _hasAutoLink && _batch == null);
        Enable("detect-sheet-numbers", loaded && _hasDetectSheetNumbers);
        Enable("sheet-labels-from-title-block", loaded);
        SyncStampActions(Enable);
        SyncSignatureActions(Enable, Check);
        SyncBookmarkActions(Enable);
        SyncColumnActions(Enable);
        SyncRevisionActions(Enable);
        SyncSetCheckActions(Enable);
        SyncAreaProgramActions(Enable);
        SyncIssueActions(Enable);
        SyncTraceActions(Enable, Check);
        SyncRulerActions(Enable, Check);
        SyncDraftingActions(Enable, Check);
        SyncGuidesActions(Enable, Check);
        SyncLayersActions(Enable, Check);
        SyncLinkActions(Enable, Check);
        Enable("rename-sheet", loaded && _hasSetPageLabel);
        SyncPageActions(Enable);
        SyncSplitActions(Enable, Check);
        Enable("import-tool-set", loaded && _hasImportToolSet);
        Enable("manage-columns", loaded && _hasSetColumns);
        SyncExchangeActions(Enable);
        SyncProfileActions(Enable);
        SyncHistoryActions(Enable);
        UpdateToolChestButton();
        SyncEditOpsActions(Enable);
        UpdateSyncActions(Enable);
        SyncRedactionActions(Enable);
        SyncSequenceActions(Enable);
        SyncFormActions(Enable, Check);
        SyncDocToolsActions(Enable);
        SyncPageToolsActions(Enable, Check);
        SyncRasterizeActions(Enable);
        SyncDigitalSignatureActions(Enable);
        SyncSealActions(Enable);
        SyncCompactActions(Enable);
        SyncDocumentFolderActions(Enable);
        SyncOcrActions(Enable, Check);

        // Edition gating runs after all the other passes, so a command the edition disallows stays
        // disabled whatever was set above.
        foreach (var (name, command) in EditionActions)
            if (!Allowed(command)) Enable(name, false);
        // pro-tool is set again after the gating pass, from the loaded state and the Pro flag
        // alone.
        Enable("pro-tool", loaded && Edition.IsPro);

        Check("sidebar", PanelShown(_sidebar));
        Check("markups-list", PanelShown(_markupsPanel));
        Check("properties", PanelShown(_inspector));
        Check("markups-table", TableShowing);
        Enable("tool-palette", Edition.IsPro);
        Check("tool-palette", PaletteOut);
        Check("show-markups", _markupsVisible);
        Check("snap", AppSettings.Snap);
        Check("ortho", AppSettings.Ortho);
        // The ortho step is stored as an invariant-culture string, so a fractional step keeps a
        // '.' separator in any locale.
        if (_actions.TryGetValue("ortho-step", out var step))
            step.SetState(GLib.Variant.NewString(AppSettings.OrthoStep.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        Check("show-collaborators", AppSettings.ShowCollaborators);
        Check("invert-drawing", AppSettings.InvertDrawing);
        Check("wheel-zooms", AppSettings.WheelZooms);
        SyncTabActions(Enable);
        Check("fullscreen", Window.IsFullscreen());
        // The tool selectors' checked row.
        foreach (var a in new[] { "tool", "pro-tool" })
            if (_actions.TryGetValue(a, out var act)) act.SetState(GLib.Variant.NewString(_tool));
    }

    /// <summary>Goes to a sheet by index; an index outside the document is ignored.</summary>
    private void GoToSheet(int index)
    {
        // The index is zero-based; anything outside 0 to _pageCount − 1 is dropped before it
        // reaches the page script.
        if (index < 0 || index >= _pageCount) return;
        Call($"goTo({index})");
    }

    /// <summary>
    /// Go to Sheet's box: takes a sheet number or label, and reports an
    /// answer that matches no sheet.
    /// </summary>
    private async Task GoToSheetAsync()
    {
        // When BeginSheetField handles the request, the dialog is not shown.
        if (BeginSheetField()) return;
        var answer = await Dialogs.AskTextAsync(Window, "Go to Sheet",
            $"A sheet number (1–{_pageCount}) or a sheet label such as A-201.", "", "Go");
        // A cancelled or blank answer does nothing.
        if (string.IsNullOrWhiteSpace(answer)) return;
        // SheetJump resolves the answer as a sheet number or as a label looked up through the
        // model; no match brings up a message quoting the trimmed answer.
        if (SheetJump.Find(answer, _pageCount, i => _model.LabelFor(i)) is { } sheet)
            GoToSheet(sheet);
        else
            await Dialogs.InfoAsync(Window, "No such sheet",
                "\"" + answer.Trim() + "\" isn't a sheet number or label in this document.");
    }

    /// <summary>
    /// The window's one context-menu presenter: records what was under the
    /// pointer, brings the action states up to date, builds the matching menu
    /// and pops it up at the pointer over the drawing.
    /// </summary>
    private void ShowContextMenu(double x, double y, bool overMarkup, string text,
                                 CalloutContext? callout = null,
                                 CountContext? count = null,
                                 LabelContext? label = null)
    {
        // The context is stored before the action states are synced, so SyncCalloutActions works
        // on this click's callout.
        _contextCallout = callout;
        _contextCount = count;
        SyncCalloutActions();
        _selectedText = text;
        UpdateTextMenu();
        // The states are synced before the menu is built. The link menu wins when LinkContextModel
        // returns one; otherwise a click over a markup or with no text gets the markup menu, and
        // selected text away from a markup gets the text menu.
        SyncActionStates();

        // The link menu, when it applies, replaces the rest; selected text
        // away from a markup gets the text menu.
        var menu = LinkContextModel(overMarkup, text)
            ?? ((overMarkup || text.Length == 0)
                ? ContextMenuModel(Edition.IsPro, overMarkup,
                    textBox: EditOps.HasTextBox(_selection.Select(_model.Find).OfType<JsonObject>()),
                    callout: callout,
                    count: count,
                    draft: EditOps.HasDraft(_selection.Select(_model.Find).OfType<JsonObject>()),
                    label: label,
                    photo: overMarkup && SelectionTakesPhotos,
                    picture: overMarkup && PictureScale.Scalable(
                        _selection.Select(_model.Find).OfType<JsonObject>().ToList()))
                : TextContextMenuModel(Edition.IsPro));

        // The popover is created once, parented to the web host, and given the new model on every
        // later click.
        if (_contextMenu == null)
        {
            _contextMenu = Gtk.PopoverMenu.NewFromModel(menu);
            _contextMenu.SetParent(_webHost);
            _contextMenu.SetHasArrow(false);
            _contextMenu.SetHalign(Gtk.Align.Start);
            // The open flag is cleared in an idle callback rather than in the handler itself, so
            // code that runs right after the close still sees the menu as open. Returning false
            // makes the callback run only once.
            _contextMenu.OnClosed += (_, _) => GLib.Functions.IdleAdd(IdlePriority, () =>
            {
                _contextMenuOpen = false;
                return false;
            });
        }
        else _contextMenu.SetMenuModel(menu);

        // The popover points at a 1×1 rectangle at the click, with the coordinates truncated to
        // whole pixels.
        var rect = new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 };
        _contextMenu.SetPointingTo(rect);
        // The flag is set before Popup and cleared only by the idle callback after closing.
        _contextMenuOpen = true;
        _contextMenu.Popup();
    }

    /// <summary>Runs a clipboard script in the second view when it is open,
    /// ready and focused, otherwise in the main one.</summary>
    private async Task<string> ClipboardCallAsync(string script)
        => _split.IsOpen && _split.SecondReady && _split.FocusedSecond
            ? await ExecOn(_web2!, script)
            : await ScriptStringAsync(script);

    /// <summary>
    /// While page text is being edited, runs the editing command in the
    /// focused view and returns true; otherwise returns false.
    /// </summary>
    private bool EditPageText(string command)
    {
        // Returns false when page text is not being edited, so the caller handles the command its
        // usual way.
        if (!_pageEditingText) return false;
        (_split.IsOpen && _split.FocusedSecond && _web2 is not null ? _web2 : _web)
            .ExecuteEditingCommand(command);
        // true tells the caller the command was sent to the editing view and needs nothing more.
        return true;
    }

    #endregion
}
