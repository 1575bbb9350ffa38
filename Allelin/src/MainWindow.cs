using System.Text.Json;

using System.Text.Json.Nodes;
using System.Threading.Channels;

using Adw;

using Task = System.Threading.Tasks.Task;

using Gdk;

using Gio;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow
{
    private async Task DetectRevisionsAsync()
    {
        if (_closed
            || !Allowed(Command.Revisions)
            || !_hasDetectRevisions)
            return;
        // Set mode needs a folder and at least one file. Otherwise only the current drawing is
        // searched.
        var set = _setFolder != null && _setFiles.Count > 0;
        if (set)
        {
            // Nothing starts while a set operation is running or its progress is showing.
            if (_setBusy || _setProgress != null)
                return;
            // Unsaved edits are saved first so the set run reads them. A failed or declined save
            // cancels the command.
            if (_dirty && !await SaveAsync(false))
                return;
            // The window can close during the save.
            if (_closed)
                return;
        }
        // The last argument is the file count in set mode and 0 for a single drawing.
        var options = await DetectRevisionsDialog.AskAsync(
            Window,
            set
                ? async () =>
                {
                    var files = _setFiles.Select(FileArg).ToList();
                    var result = await InSetQueueAsync(
                        () => PageAsync("return await window.allelin.batch.detectRevisions(files);",
                            DetectRevisions.SetFindArgs(files), SetBatch.Timeout));

                    // A null result gives an empty list with no error to show.
                    return result == null
                        ? (DetectedRevisions.Empty, null)
                        : result.Ok
                            ? (DetectRevisions.Parse(result.Value), null)
                            : (DetectedRevisions.Empty, result.Error);
                }
                : async () =>
                {
                    var result = await PageAsync("return await window.allelin.detectRevisions({});", new JsonObject(),
                        TimeSpan.FromMinutes(10));

                    return result.Ok
                        ? (DetectRevisions.Parse(result.Value), null)
                        : (DetectedRevisions.Empty, result.Error);
                }, set ? _setFiles.Count : 0);

        // Nothing is applied without options, or when the window closed while the dialog was open.
        if (options == null || _closed)
            return;
        if (set)
        {
            var run = await RunSetOpAsync(SetOp.Revisions,
                "return await window.allelin.batch.applyDetectedRevisions(args, files);",
                _setFiles.Select(FileArg).ToList(), DetectRevisions.SetApplyArgs(options));

            if (run == null)
                return;
            await AfterSetRunAsync(run);
            // The window can close during the set run.
            if (_closed)
                return;
            var (title, body) = DetectRevisions.SetReport(run.Results, run.Extra, run.Error);

            await ShowSetReportAsync(title, body);
        }
        else
        {
            var result = await PageAsync("return window.allelin.applyDetectedRevisions(o);", options);
            // Errors are shown only while the window is still open.
            if (!_closed && !result.Ok)
                await Dialogs.InfoAsync(Window, "Detect Revisions", result.Error);
        }
    }

    /// The Document menu's Detect Revisions… entry, behind the edition's gate.
    private static Gio.Menu WithDetectRevisions(Gio.Menu document, bool pro)
    {
        AppendGated(document, pro, new[]
        {
            Section(new (string, string, string?)[] { ("Detect Revisions…", "detect-revisions", null) }),
        });
        return document;
    }

    /// Markups ▸ Flatten All, once confirmed: every markup becomes part of the drawing.
    private async Task FlattenAllAsync()
    {
        if (!_loaded || !_hasFlatten) return;
        if (await Dialogs.ConfirmAsync(Window, "Flatten all markups?",
                "Markups become part of the drawing and lock. Markups ▸ Unflatten brings them back.", "Flatten")
            && !_closed)
            await Call("flatten()");
    }

    /// The shortcuts window's name for a pane.
    private static string PaneName(FocusPane p)
    {
        // Any pane not listed, including List, is named Markups List.
        return p switch
        {
            FocusPane.Sidebar       => "Sheets sidebar",
            FocusPane.Strip         => "Sheets strip",
            FocusPane.Drawing       => "Drawing",
            FocusPane.SecondDrawing => "Second drawing",
            FocusPane.Properties    => "Properties",
            _                       => "Markups List"
        };
    }

    /// Wraps the window's content in the overlay that holds the shortcuts window.
    private Widget WrapForShortcuts(Widget content)
    {
        _rootOverlay.SetChild(content);
        // Inserting the group here lets "win." actions resolve from widgets inside the overlay.
        _rootOverlay.InsertActionGroup("win", _actionGroup);
        return _rootOverlay;
    }

    /// Every accelerator in the menubar, with whatever names them.
    internal IEnumerable<MenuShortcut> MenuShortcuts()
    {
        var bar = _menuBar.GetMenuModel();
        if (bar == null)
            yield break;
        // Only top-level items with a submenu contribute. Their label, or "" when missing, names
        // the group.
        for (var i = 0; i < bar.GetNItems(); i++)
        {
            var top = Attribute(bar, i, "label") ?? "";

            if (bar.GetItemLink(i, "submenu") is { } sub)
                foreach (var s in MenuItems(sub, top))
                    yield return s;
        }
    }

    /// Every accelerator in a menu and its sections and submenus.
    private static IEnumerable<MenuShortcut> MenuItems(MenuModel model, string top)
    {
        for (var i = 0; i < model.GetNItems(); i++)
        {
            // Sections and submenus recurse with the same top label, so nested accelerators are
            // filed under the top-level menu.
            if (model.GetItemLink(i, "section") is { } section)
            {
                foreach (var s in MenuItems(section, top))
                    yield return s;
                continue;
            }

            if (model.GetItemLink(i, "submenu") is { } sub)
            {
                foreach (var s in MenuItems(sub, top))
                    yield return s;
                continue;
            }

            // Items with no accel, or an empty one, are not shortcuts.
            if (Attribute(model, i, "accel") is not { Length: > 0 } accel)
                continue;

            var action = Attribute(model, i, "action") ?? "";
            var label = Attribute(model, i, "label") ?? "";

            yield return new MenuShortcut(top, label, KeyText.FromGtk(accel),
                // The per-tool rows stand for the whole group, like the toolbar.
                action is "win.tool" or "win.pro-tool");
        }
    }

    /// An item's string attribute, or null where it has none.
    private static string? Attribute(MenuModel model, int index, string name)
    {
        try
        {
            // A missing attribute, or one whose type is not a string, yields null.
            return model.GetItemAttributeValue(index, name, GLib.VariantType.New("s"))?.GetString(out _);
        }
        catch (Exception e) when (e is GLib.GException or InvalidOperationException)
        {
            return null;
        }
    }

    /// Every shortcut, grouped for the shortcuts window.
    internal IReadOnlyList<ShortcutGroup> ShortcutGroups()
    {
        return ShortcutCatalog.Build(
            MenuShortcuts().Append(TabText.CatalogEntry));
    }

    /// Toggles the shortcuts window.
    private void ToggleKeyboardShortcuts()
    {
        // The overlay is created on first use and reused afterwards.
        _shortcutsList ??= new ShortcutsOverlay(_rootOverlay,
            () => _web.GrabFocus(), () => ShortcutsDialog.Show(Window));

        if (_shortcutsList.IsShown)
            _shortcutsList.Close();
        else
            _shortcutsList.Show(
                ShortcutGroups(),
                Window.GetWidth(),
                Window.GetHeight());
    }

    /// The Keyboard Shortcuts page: every shortcut, with a warning for each
    /// chord bound twice.
    internal string ShortcutsMarkdown(TextWriter warnings)
    {
        // Duplicates are checked among menu accelerators only.
        foreach (var d in ShortcutCatalog.Duplicates(MenuShortcuts()))
            warnings.WriteLine($"[shortcuts] warning: {d}");

        return ShortcutCatalog.Markdown(ShortcutGroups(), "Linux");
    }

    /// Ctrl+Tab and Shift+Ctrl+Tab move between panes; plain Tab stays with
    /// each GTK control, and only ever changes which ring is drawn.
    internal bool HandlePaneKey(uint keyval, ModifierType state)
    {
        var mods = state & (ModifierType.ShiftMask | ModifierType.ControlMask |
                            ModifierType.AltMask);

        // Shift+Tab usually arrives as ISO_Left_Tab, so both keyvals count as Tab.
        if (keyval != Gdk.Constants.KEY_ISO_Left_Tab && keyval != Gdk.Constants.KEY_Tab)
            return false;

        // A dialog, the shortcuts window and the palette take over Tab, and
        // must not be moved to.
        if (Window.GetVisibleDialog() != null || _shortcutsList?.IsShown == true || _palette?.IsShown == true)
            return false;

        // Ctrl+Tab is consumed, so no control also moves focus with it.
        if ((mods & ModifierType.ControlMask) != 0)
        {
            // The move is forward only when neither Shift is held nor the keyval is ISO_Left_Tab.
            CyclePane((mods & ModifierType.ShiftMask) == 0 && keyval != Gdk.Constants.KEY_ISO_Left_Tab);
            return true;
        }

        // Plain Tab returns false so the focused control still handles it. It only switches the
        // rings into keyboard mode.
        _keyboardNav = true;
        QueueFocusRings();
        return false;
    }

    private void InstallKeyboard()
    {
        var keys = EventControllerKey.New();

        // Capture phase sees Tab before the focused control consumes it.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) => HandlePaneKey(e.Keyval, e.State);
        _rootOverlay.AddController(keys);

        // A mouse press ends keyboard navigation.
        var mouse = EventControllerLegacy.New();
        mouse.SetPropagationPhase(PropagationPhase.Capture);
        mouse.OnEvent += (_, e) =>
        {
            if (_keyboardNav && e.Event.GetEventType() == EventType.ButtonPress)
            {
                _keyboardNav = false;
                QueueFocusRings();
            }

            // Returning false lets the press reach its target as usual.
            return false;
        };
        _rootOverlay.AddController(mouse);

        // The drawing draws its own shadows, so it pulses instead.
        _web.AddCssClass("rs-drawing");
        _drawingRingTimer = new UiTimer(TimeSpan.FromMilliseconds(1100),
            () => _web.RemoveCssClass("rs-drawing-ring"));

        InstallToolbarFocus();
        InstallListKeys();
        NameChrome();
        A11y.LabelTree(_rootOverlay);
        // The drawing takes focus only when a file is open in the current tab.
        if (_path != null && IsCurrentTab)
            Window.SetFocus(_web);

        // After the first layout, so the role names are reported.
        if (Program.AxDump)
            GLib.Functions.IdleAdd(IdlePriority, () =>
            {
                BeginAxDump();
                return false;
            });
    }

    /// Names the chrome the glyph does not.
    private void NameChrome()
    {
        A11y.Label(_web, "Drawing");
        A11y.Label(_getProButton, "Buy Allelin PDF…",
            "Buy Allelin PDF to keep marking up, measuring and saving drawings after the free trial");
        A11y.Label(_moreButton, "More tools", "More tools (the window is too narrow for all of them)");
        A11y.Label(_paletteToggle, AccessibleText.Button("Tool Palette", "Ctrl+Shift+T"),
            "The tools in a floating window");
        A11y.Label(_sidebarToggle, AccessibleText.Button("Sheets", "Ctrl+Alt+S"), "Show or hide the sheets");
        A11y.Label(_listToggle, AccessibleText.Button("Markups List", "Ctrl+Alt+M"),
            "Show or hide the Markups List");
        A11y.Label(_inspectorToggle, AccessibleText.Button("Properties", "Ctrl+Alt+P"), "Show or hide Properties");
        A11y.Label(_layersToggle, AccessibleText.Button("Layers", ""), "Show or hide the Layers panel");
        A11y.Label(_chestButton, "Tool Chest", "Tool Chest: reusable markups");

        // Tools without a toolbar button are skipped.
        foreach (var tool in Tools.All)
            if (_toolButtons.TryGetValue(tool.Name, out var b))
                A11y.Label(b, AccessibleText.Tool(tool), b.GetTooltipText());

        A11y.Label(_sheetList, "Sheets", "Return renames the sheet");
        A11y.Label(_searchBox, "Search", _searchBox.GetPlaceholderText());
        A11y.Label(_searchResults, "Search results");
        A11y.Label(_setList, "Set");
        A11y.Label(_bookmarkList, "Bookmarks");
        A11y.Label(_bookmarkFilter, "Filter bookmarks");
        A11y.Label(_listFilter, "Filter markups");
        A11y.Label(_listView, "Markups", "Return shows the markup, Delete deletes, Ctrl+Up and Ctrl+Down go between groups");
        A11y.Label(_listMenu, "Markups List actions", "Sort, group, custom columns, export");
        A11y.Label(_statusBar, "Status bar");
    }

    internal void FocusDrawing()
    {
        _web.GrabFocus();
    }

    /// Widgets without a size are not showing.
    private static bool Showing(Widget w)
    {
        // Mapped but collapsed panes, 20 px or less on either side, count as hidden.
        return w.GetMapped() && w.GetWidth() > 20 && w.GetHeight() > 20;
    }

    /// The panes that are showing, in tab order.
    private List<(FocusPane Pane, Widget Target)> FocusPanes()
    {
        var panes = new List<(FocusPane, Widget)>();
        if (LeftOpen && Showing(_sidebar))
            panes.Add((FocusPane.Sidebar, SidebarTarget()));

        if (StripOpen && Showing(_filmstrip.FocusWidget))
            panes.Add((FocusPane.Strip, _filmstrip.FocusWidget));

        // A document takes focus whether the strip is open or not.
        if (_loaded)
            panes.Add((FocusPane.Drawing, _web));

        if (_loaded && _split.IsOpen && _web2 is { } w2)
            panes.Add((FocusPane.SecondDrawing, w2));

        // Properties is skipped when it has no mapped, sensitive editable field to focus.
        if (PanelShown(_inspector) && Showing(_inspector))
            if (FirstField(_inspector) is { } field)
                panes.Add((FocusPane.Properties, field));

        if (PanelShown(_markupsPanel) && Showing(_markupsPanel))
            panes.Add((FocusPane.List, _listView));

        return panes;
    }

    /// Where focusing the sidebar sends you.
    private Widget SidebarTarget()
    {
        // Tab 1 is search, 2 the set, 3 bookmarks; any other value falls back to sheets.
        return _shownTab switch
        {
            1       => _searchBox,
            2       => _setList,
            3       => _bookmarkList,
            _       => _sheetList
        };
    }

    /// The first editable field in a pane.
    private static Widget? FirstField(Widget root)
    {
        return A11y.Descendants(root).FirstOrDefault(w =>
            w.GetMapped() && w.GetSensitive()
                          && (w is Adw.EntryRow or Adw.SpinRow or Gtk.Entry or Gtk.SpinButton));
    }

    /// The pane holding keyboard focus, if one is showing. While a detached
    /// panel is active and this window is not, that panel's pane.
    private FocusPane? CurrentPane()
    {
        // While a detached Properties or List window is active, its pane counts as current. Any
        // other detached section gives no pane.
        if (DetachedPanels.Active() is { } detached && !Window.IsActive)
            return detached switch
            {
                DetachedPanels.Section.Properties => FocusPane.Properties,
                DetachedPanels.Section.List       => FocusPane.List,
                _                                 => null
            };
        var focus = Window.GetFocus();

        bool In(Widget pane)
        {
            // Native handles are compared rather than wrapper objects. This runs only after focus
            // is known to be non-null.
            return focus.Handle.DangerousGetHandle() == pane.Handle.DangerousGetHandle() ||
                   focus.IsAncestor(pane);
        }

        // The first match wins, so the order of these checks decides which pane owns a focus
        // widget that lies in more than one.
        return focus == null ? null
            : In(_sidebar) ? FocusPane.Sidebar
            : In(_filmstrip.FocusWidget) ? FocusPane.Strip
            : In(_web) ? FocusPane.Drawing
            : _web2 != null && In(_web2) ? FocusPane.SecondDrawing
            : In(_inspector) ? FocusPane.Properties
            : In(_markupsPanel) ? FocusPane.List
            : null;
    }

    private void CyclePane(bool forward)
    {
        var panes = FocusPanes();
        var current = CurrentPane();
        // This is -1 when focus is in no pane, or in a pane that is not showing now.
        var from = current == null ? -1 : panes.FindIndex(p => p.Pane == current);
        var next = PaneCycle.Next(panes.Count, from, forward);

        // A negative index leaves focus where it is.
        if (next < 0)
            return;
        var (pane, target)  = panes[next];

        _keyboardNav = true;

        // A pane in a detached window already has keyboard focus, but only if
        // the window it is in is.
        if (target.GetRoot() is Gtk.Window { } cycled && !SameWidget(cycled, Window) &&
            DetachedPanels.Owns(cycled))
            cycled.Present();
        else if (!Window.IsActive)
            Window.Present();
        target.GrabFocus();
        // Called directly, not queued, so the ring follows the move at once.
        UpdateFocusRings();
        if (pane == FocusPane.Drawing)
            FlashDrawingRing();
    }

    /// Once per event-loop turn, so signal spam causes one traversal.
    private void QueueFocusRings()
    {
        // Repeat requests before the idle callback runs share that one callback.
        if (_ringsQueued)
            return;
        _ringsQueued = true;

        GLib.Functions.IdleAdd(IdlePriority, () =>
        {
            // The flag is cleared before the update, so a request made during the update queues
            // one more pass instead of being dropped.
            _ringsQueued = false;
            if (!_closed)
                UpdateFocusRings();
            return false;
        });
    }

    /// Recomputed from focus; the drawing's own ring flashes instead.
    private void UpdateFocusRings()
    {
        // Rings appear only during keyboard navigation. A mouse press clears them.
        var pane = _keyboardNav ? CurrentPane() : null;

        // Every page's caption loses its ring; only the visible one can have it.
        var caption = _sidebarStack.GetVisibleChild()?.GetFirstChild() as Gtk.Label;

        // Every caption is cleared first, so a page switched away from never keeps a ring.
        foreach (var child in A11y.Children(_sidebarStack))
        {
            if (child.GetFirstChild() is Gtk.Label l1 && l1.HasCssClass("rs-caption"))
                Ring(l1, false);
        }

        if (caption != null && caption.HasCssClass("rs-caption"))
            Ring(caption, pane == FocusPane.Sidebar);

        Ring(_inspTitle, pane == FocusPane.Properties);
        Ring(_listCaption, pane == FocusPane.List);
        // On the drawing pane the ring stays until the timer removes it.
        if (pane != FocusPane.Drawing)
            _web.RemoveCssClass("rs-drawing-ring");
    }

    private static void Ring(Widget w, bool on)
    {
        if (on)
            w.AddCssClass("rs-focus-ring");
        else
            w.RemoveCssClass("rs-focus-ring");
    }

    /// The drawing's border shows a ring until the timer removes it.
    private void FlashDrawingRing()
    {
        _web.AddCssClass("rs-drawing-ring");
        _drawingRingTimer?.Start();
    }

    private List<Widget> ToolbarMembers()
    {
        var members = new List<Widget>();

        void Walk(Widget w)
        {
            foreach (var child in A11y.Children(w))
            {
                // These are skipped and their children are not walked either.
                if (child is SpinButton || child is Separator || child is Gtk.Label)
                    continue;
                // Button-like widgets are stops and are not walked into. Any other container is
                // searched for stops.
                if (child is Gtk.Button or MenuButton or ColorDialogButton)
                    members.Add(child);
                else
                    Walk(child);
            }
        }

        Walk(_toolbarBar);
        return members;
    }

    /// Sensitive, and visible along with every ancestor.
    private static bool Reachable(Widget w)
    {
        if (!w.GetSensitive()) return false;
        // The loop starts at the widget itself, so its own visibility counts.
        for (var p = w; p != null; p = p.GetParent())
            if (!p.GetVisible()) return false;
        return true;
    }

    /// The roving tabindex: only the focused member has a finite tab index,
    /// which is what makes Tab move past the whole toolbar in one press.
    private void UpdateRoving()
    {
        if (_toolbarBar == null)
            return;
        var members = ToolbarMembers();
        var reachable = members.Where(Reachable).ToList();

        // The previous stop is kept while it is still reachable; otherwise the first reachable
        // member becomes the stop. When nothing is reachable the stop is null and no member can
        // take focus.
        if (_rovingStop == null || !reachable.Any(m => Same(m, _rovingStop)))
            _rovingStop = reachable.FirstOrDefault();
        foreach (var m in members)
            m.SetCanFocus(_rovingStop != null && Same(m, _rovingStop));
    }

    private static bool Same(Widget a, Widget b)
    {
        return a.Handle.DangerousGetHandle() == b.Handle.DangerousGetHandle();
    }

    private Widget? FocusedMember(List<Widget> members)
    {
        var f = Window.GetFocus();
        if (f == null)
            return null;
        return members.FirstOrDefault(m => Same(m, f) || f.IsAncestor(m));
    }

    /// Rover stops are named controls, never separators or text fields.
    private void InstallToolbarFocus()
    {
        foreach (var m in ToolbarMembers())

        {
            // A click does not take focus into the toolbar.
            m.SetFocusOnClick(false);
            // Direct child buttons, such as a MenuButton's inner button, get the same setting.
            for (var c = m.GetFirstChild(); c != null; c = c.GetNextSibling())
                if (c is Gtk.Button b)
                    b.SetFocusOnClick(false);
        }

        var keys = EventControllerKey.New();
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            var members = ToolbarMembers();
            var current = FocusedMember(members);
            if (current == null)
                return false;
            // Any modifier leaves the arrow key to other handlers.
            if ((e.State & (ModifierType.ControlMask | ModifierType.AltMask | ModifierType.ShiftMask)) != 0)
                return false;

            var dir = e.Keyval switch
            {
                var k when k is Gdk.Constants.KEY_Left or Gdk.Constants.KEY_Up    => -1,
                var k when k is Gdk.Constants.KEY_Right or Gdk.Constants.KEY_Down => 1,
                _                                                                 => 0
            };
            if (dir == 0)
                return false;

            var reachable = members.Where(Reachable).ToList();
            var i = reachable.FindIndex(m => Same(m, current));
            // i is negative when the focused member is not reachable.
            if (i < 0 || reachable.Count == 0)
                return false;

            // Steps wrap around at both ends. With 5 stops, Left at index 0 gives (0 - 1 + 5) % 5
            // = 4, the last stop.
            var stop = reachable[(i + dir + reachable.Count) % reachable.Count];

            _rovingStop = stop;
            _keyboardNav = true;
            UpdateRoving();
            stop.GrabFocus();
            return true;
        };
        _toolbarBar.AddController(keys);

        // Remember which member was reached, so a later focus-in lands there.
        var focus = EventControllerFocus.New();
        focus.OnEnter += (_, _) =>
        {
            if (FocusedMember(ToolbarMembers()) is { } m)
                _rovingStop = m;
        };
        _toolbarBar.AddController(focus);
        UpdateRoving();
    }

    /// Whether keyboard focus is in the Markups List.
    private bool FocusInList()
    {
        var f = Window.GetFocus();
        return f != null && (Same(f, _listView) || f.IsAncestor(_listView));
    }

    /// The list keeps Ctrl+Up and Ctrl+Down, and the sheets keep the zoom
    /// chords, while they have focus.
    private bool ListOwnsKey(string accel)
    {
        // Operator precedence groups this as two clauses, each tied to its own pane. Ctrl+Up and
        // Ctrl+Down clash only while the list has focus. The five zoom chords clash only while the
        // strip or the sheet list has focus.
        var clash = accel is "<Control>Up" or "<Control>Down" && FocusInList() ||
                    accel is "<Control>plus" or "<Control>equal" or "<Control>KP_Add" or
                        "<Control>minus" or "<Control>KP_Subtract" && FocusInSheets();
        return clash;
    }

    private bool FocusInSheets()
    {
        var f = Window.GetFocus();
        return f != null && (Same(f, _filmstrip.FocusWidget) || f.IsAncestor(_filmstrip.FocusWidget) ||
                             Same(f, _sheetList) || f.IsAncestor(_sheetList));
    }

    /// Row keys: Return reveals the markup, Delete deletes the selection,
    /// F2 edits the first selected row, Ctrl+Up / Ctrl+Down move between groups.
    private void InstallListKeys()
    {
        var keys = EventControllerKey.New();
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            var mods = e.State & (ModifierType.ShiftMask | ModifierType.ControlMask |
                                  ModifierType.AltMask);

            // Return and keypad Enter both reveal the selection.
            if (mods == 0 && e.Keyval is Gdk.Constants.KEY_Return or Gdk.Constants.KEY_KP_Enter)
            {
                RevealListSelection();
                return true;
            }

            // BackSpace and keypad Delete delete too. The key is consumed, so the list does not
            // also act on it.
            if (mods == 0 && e.Keyval is Gdk.Constants.KEY_Delete or Gdk.Constants.KEY_BackSpace or
                    Gdk.Constants.KEY_KP_Delete)
            {
                DeleteListSelectionAsync();
                return true;
            }

            // Finder and Explorer rename in place with F2.
            if (mods == 0 && e.Keyval == Gdk.Constants.KEY_F2)
            {
                // Only the first selected row in list order is edited. F2 is consumed even with
                // nothing selected.
                for (var i = 0; i < _list.Items.Count; i++)
                {
                    if (_listSelection.IsSelected((uint)i) && RowAt(i) is { } rowAtPos)
                    {
                        EditMarkupAsync(rowAtPos);
                        break;
                    }
                }
                return true;
            }

            // Only bare Ctrl counts, so Ctrl+Shift+Up is left alone.
            if (mods == ModifierType.ControlMask && e.Keyval is Gdk.Constants.KEY_Up or Gdk.Constants.KEY_Down)
            {
                StepListGroup(e.Keyval == Gdk.Constants.KEY_Down ? 1 : -1);
                return true;
            }

            return false;
        };
        _listView.AddController(keys);
    }

    /// Only a markup this window (or its sheet set) knows about can be
    /// revealed: cross-file rows from History or Search pin the drawing to
    /// their own file, which a Return would otherwise navigate today.
    private void RevealListSelection()
    {
        // A selection from another file takes precedence over revealing rows here.
        if (RevealOtherFileSelection())
            return;

        // An empty selection only rings the bell.
        if (SelectedListIds().Count == 0)
        {
            Window.ErrorBell();
            return;
        }

        ShowSelectedRows();
    }
}
