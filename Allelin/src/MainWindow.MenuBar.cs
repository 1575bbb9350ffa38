/*
 * Builds the window's keyboard routing and its menu bar model. NewShortcutController turns each
 * effective key binding into a capture-phase shortcut whose callback either activates a named
 * action from _actions or returns false so that a dialog, a text field, a list or the page gets
 * the key instead. BuildMenu assembles the whole menu bar as one Gio model, where each entry pairs
 * a label with an action name and an optional accelerator. Most sections pass through AppendGated
 * or AppendJoined together with the edition flag. Menus held in fields (recent files, profiles,
 * sheets, layers, stamps, signatures, text menus) are inserted by reference, so code that updates
 * those fields changes the bar after it is built.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Gio;
using Gtk;

namespace Allelin;

/// <summary>
/// The application window: a WebKitGTK view of the reader, with native controls around it.
/// </summary>
internal sealed partial class MainWindow
{
    /// <summary>A shortcut controller for <paramref name="source"/> that sends the effective key bindings to
    /// this window's actions, leaving a key alone where a text field or a list owns it.</summary>
    internal Gtk.ShortcutController NewShortcutController(Gtk.Window source)
    {
        // A new controller is made for each source window, so the source captured by the callbacks
        // below decides how every key is routed.
        var c = Gtk.ShortcutController.New();
        // Local scope handles keys only for the widget the controller is attached to. The capture
        // phase runs it before the focused child sees the key, which is why the callback must
        // return false whenever a text field or list should keep the key.
        c.SetScope(Gtk.ShortcutScope.Local);
        c.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        // Each binding carries a flag marking keys that also have a meaning inside text or a list;
        // only those keys are subject to the ownership test below.
        foreach (var (accel, name, document) in EffectiveShortcuts())
        {
            // An accelerator string that GTK cannot parse gives null and is skipped, so one bad
            // binding does not stop the others from being installed.
            var trigger = Gtk.ShortcutTrigger.ParseString(accel);
            if (trigger is null) continue;
            // Returning true consumes the key. Returning false lets it continue to the focused
            // widget.
            var act = Gtk.CallbackAction.New((_, _) =>
            {
                // While any dialog is visible, no shortcut fires, so every key reaches the dialog.
                if (Window.GetVisibleDialog() is not null) return false;
                // The routing differs by host: the front window knows the page's own input state, but
                // a tool window knows only its own focus. So a tool window tests whether the focus is
                // actually on a text field.
                bool toolWindow = source != Window;
                bool texty = toolWindow
                    ? source.GetFocus() is Gtk.Text or Gtk.TextView
                    : FocusIsText();
                // A document key belongs to the text while text has the focus or the page is editing text,
                // and to a list for the keys that list owns.
                if (document && (texty || _pageEditingText ||
                    (toolWindow ? accel is "<Control>Up" or "<Control>Down" : ListOwnsKey(accel))))
                    return false;

                // Previous/next view go to the page itself while the view holds the focus.
                if (!toolWindow && name is "previous-view" or "next-view"
                    && Window.GetFocus() == _web)
                    return false;

                // In the front window, copy/paste act on sheets first when the sheet list has the focus.
                if (!toolWindow && name is "copy" or "paste"
                    && CopyOrPasteSheetsIfFocused(name == "paste"))
                    return true;

                // A binding whose action name is unknown or disabled falls through with false. For
                // example, <Control>c with copy disabled reaches the focused widget unchanged.
                if (_actions.TryGetValue(name, out var a) && a.GetEnabled())
                {
                    // The scope from Telemetry.Via("shortcut") stays open around the activation
                    // and is disposed when this block ends.
                    using var via = Telemetry.Via("shortcut");
                    a.Activate(null);
                    return true;
                }
                return false;
            });
            // Each shortcut owns its own trigger and callback. The controller is returned
            // unattached, and the caller adds it to the window.
            c.AddShortcut(Gtk.Shortcut.New(trigger, act));
        }
        return c;
    }

    /// <summary>Whether the focus in the front window is on a text field.</summary>
    private bool FocusIsText()
    {
        // Only the front window is checked here; tool windows test their own focus inside the
        // shortcut callback.
        var f = Window.GetFocus();
        // In GTK 4 an Entry's focus sits on its inner Gtk.Text child, so this test also covers
        // entries and search fields.
        return f is Gtk.Text or Gtk.TextView;
    }

    /// <summary>The window's menu bar, built from <see cref="BuildMenu"/>.</summary>
    private PopoverMenuBar MakeMenuBar()
    {
        // Each call builds a fresh model and replaces _menuBar, so the field always refers to the
        // most recently built bar.
        _menuBar = PopoverMenuBar.NewFromModel(BuildMenu());
        return _menuBar;
    }

    /// <summary>The full File → Edit → View → Sheets → Tools → Markups → Forms → Document → Sync → Window → Help
    /// tree as one Gio menu model.</summary>
    private Gio.MenuModel BuildMenu()
    {
        // Measure tools use MeasureLabel, with an ellipsis added only for "calibrate". Other tools
        // use their title. The target is "tool::name" when EditionRules.ToolAllowed(name, false)
        // allows the tool, and "pro-tool::name" otherwise, using Gio's action::target syntax.
        Gio.MenuItem ToolItem(ToolInfo t) =>
            Item(t.Group == ToolGroup.Measure ? MeasureLabel(t) + (t.Name == "calibrate" ? "…" : "") : t.Title,
                 (EditionRules.ToolAllowed(t.Name, false) ? "tool::" : "pro-tool::") + t.Name, Accel(t));

        // The edition is read once, so the whole tree is built for a single edition even if it
        // changes during the build.
        bool isPro = Edition.IsPro;
        var menuBar = Gio.Menu.New();
        var fileMenu = Gio.Menu.New();
        // The two branches differ only by the cloud open entries. The same CloudFeature.Shown test
        // picks the Save and Settings sections below.
        var openItems = CloudFeature.Shown
            ? Section(("New Window", "new-window", "<Control>n"),
                ("New Tab", "new-tab", "<Control>t"), ("New from Copied Sheets…", "new-from-copied-sheets", null),
                ("Open…", "open", "<Control>o"), ("Open Folder as Set…", "open-set", "<Control><Shift>o"),
                ("Open from Cloud…", "open-from-cloud", null), ("Open Set from Cloud…", "open-set-from-cloud", null))
            : Section(("New Window", "new-window", "<Control>n"), ("New Tab", "new-tab", "<Control>t"), ("New from Copied Sheets…", "new-from-copied-sheets", null),
                ("Open…", "open", "<Control>o"), ("Open Folder as Set…", "open-set", "<Control><Shift>o"));
        // _recentMenu is a live Gio.Menu, so items added to it later appear here without
        // rebuilding the bar.
        openItems.AppendSubmenu("Open Recent", _recentMenu);
        openItems.AppendItem(Item("Open Document Folder", "open-document-folder", null));
        fileMenu.AppendSection(null, openItems);
        AppendGated(fileMenu, isPro, CloudFeature.Shown ? Section(("Save", "save", "<Control>s"),
                                     ("Save As…", "save-as", "<Control><Shift>s"), ("Save to Cloud…", "save-to-cloud", null),
                                     ("Share Link…", "share-link", null), ("Revert to Saved", "revert", null))
                              : Section(("Save", "save", "<Control>s"),
                                     ("Save As…", "save-as", "<Control><Shift>s"), ("Share Link…", "share-link", null),
                                     ("Revert to Saved", "revert", null)));
        // File ▸ Export
        var exportSubmenu = Gio.Menu.New();
        // Every export entry except Trace Sheet as SVG carries a mnemonic letter.
        AppendGated(exportSubmenu, isPro,
            Section((Mnemonic("Markups as CSV…", 'c'), "export-csv", null), (Mnemonic("Markups to Excel…", 'e'), "export-excel", null),
                    (Mnemonic("Takeoff Summary…", 't'), "export-takeoff", null), (Mnemonic("Markups Summary PDF…", 's'), "export-summary", null),
                    (Mnemonic("Site Report…", 'r'), "export-site-report", null),
                    (Mnemonic("Markups to DXF…", 'd'), "export-dxf", null), (Mnemonic("Markups as SVG…", 'v'), "export-svg", null),
                    ("Trace Sheet as SVG…", "export-svg-trace", null),
                    (Mnemonic("Flattened Copy…", 'f'), "export-flattened", null), (Mnemonic("PDF/A-2b Copy…", 'p'), "export-pdfa", null),
                    (Mnemonic("Sheets as Images…", 'i'), "export-sheet-images", null)));
        var exportFileMenu = Gio.Menu.New();
        exportFileMenu.AppendSubmenu(Mnemonic("Export", 'x'), exportSubmenu);
        // The Export submenu, Send to Client, the set operations and slip-sheeting are passed
        // together under the same edition flag.
        AppendJoined(fileMenu, isPro, exportFileMenu,
            Section((Mnemonic("Send to Client…", 'l'), "send-to-client", null)),
            SetOpsSection(),
            Section(("Slip-Sheet from Newer Issue…", "slip-sheet", null)));
        // File ▸ File Tools
        var fileToolsMenu = Gio.Menu.New();
        AppendGated(fileToolsMenu, isPro,
            Section((Mnemonic("Combine Files…", 'c'), "combine-files", null), (Mnemonic("Split Document…", 'd'), "split-document", null),
                    (Mnemonic("Reduce File Size…", 'r'), "reduce-file-size", null), (Mnemonic("Rasterize Sheets…", 'z'), "rasterize-sheets", null),
                    (Mnemonic("Compact File", 'f'), "compact", null)));
        var fileTailMenu = Gio.Menu.New();
        fileTailMenu.AppendSubmenu(Mnemonic("File Tools", 't'), fileToolsMenu);
        fileTailMenu.AppendSubmenu("Profiles", _profilesMenu);
        fileTailMenu.AppendItem(Item("Print…", "print", "<Control>p"));
        fileMenu.AppendSection(null, fileTailMenu);
        fileMenu.AppendSection(null, CloudFeature.Shown ? Section(("Settings…", "settings", "<Control>comma"), ("Connected Accounts…", "connected-accounts", null))
                                                        : Section(("Settings…", "settings", "<Control>comma")));
        fileMenu.AppendSection(null, Section(("Close", "close", "<Control>w"), ("Quit", "quit", "<Control>q")));
        // The underscore in "_File" marks the mnemonic letter, as in the other top-level titles.
        menuBar.AppendSubmenu("_File", fileMenu);

        var editMenu = Gio.Menu.New();
        // In Pro, Undo/Redo and the clipboard entries are plain sections. Otherwise only Copy is
        // ungated, and the rest goes through AppendGated in the else branch.
        if (isPro) editMenu.AppendSection(null, Section(("Undo", "undo", "<Control>z"), ("Redo", "redo", "<Control><Shift>z")));
        if (isPro) editMenu.AppendSection(null, Section(("Cut", "cut", "<Control>x"), ("Copy", "copy", "<Control>c"),
                                        ("Paste", "paste", "<Control>v"), ("Paste in Place", "paste-in-place", "<Control><Shift>v"),
                                        ("Paste in Place on Sheets…", "paste-on-sheets", "<Control><Alt><Shift>v"),
                                        ("Duplicate", "duplicate", "<Control>d"), ("Delete", "delete", "Delete")));
        else
        {
            editMenu.AppendSection(null, Section(("Copy", "copy", "<Control>c")));
            AppendGated(editMenu, isPro, Section(("Undo", "undo", "<Control>z"), ("Redo", "redo", "<Control><Shift>z"),
                ("Cut", "cut", "<Control>x"), ("Paste", "paste", "<Control>v"),
                ("Paste in Place", "paste-in-place", "<Control><Shift>v"),
                ("Paste in Place on Sheets…", "paste-on-sheets", "<Control><Alt><Shift>v"),
                ("Duplicate", "duplicate", "<Control>d"), ("Delete", "delete", "Delete")));
        }
        AppendJoined(editMenu, isPro, Section(("Find…", "find", "<Control>f"), ("Find Next", "find-next", "<Control>g"),
                                        ("Find Previous", "find-previous", "<Control><Shift>g")),
                     Section(("Replace…", "replace", null)));
        // Both text menu fields are assigned before UpdateTextMenu runs, so that call works on
        // these new menus and not on ones from an earlier build.
        _textMarkupMenu = MarkupTextMenu();
        _searchTextMenu = Gio.Menu.New();
        UpdateTextMenu();
        editMenu.AppendSection(null, _searchTextMenu);
        // Only the non-Pro Edit menu carries the Text Markup submenu, and it is gated.
        if (!isPro)
        {
            var markupText = Gio.Menu.New();
            markupText.AppendSubmenu(Mnemonic("Text Markup", 'm'), _textMarkupMenu);
            AppendGated(editMenu, isPro, markupText);
        }
        AppendJoined(editMenu, isPro, Section(("Select All", "select-all", "<Control>a"), ("Deselect", "deselect", "<Control><Shift>a")),
                     EditSelectSection());
        menuBar.AppendSubmenu("_Edit", editMenu);

        // View
        var page = Section(("Zoom In", "zoom-in", "<Control>plus"), ("Zoom Out", "zoom-out", "<Control>minus"),
                             ("Fit Page", "fit-page", "<Control>0"), ("Fit Width", "fit-width", "<Control>1"),
                             ("Actual Size", "actual-size", "<Control>2"), ("Top-Left Corner", "sheet-corner", null));
        // Ctrl+Up and Ctrl+Down here are the same keys that a tool window leaves to its list in
        // the shortcut callback.
        var navigate = Section(("Next Sheet", "next-sheet", "<Control>Down"), ("Previous Sheet", "prev-sheet", "<Control>Up"),
            ("First Sheet", "first-sheet", "<Control>Home"), ("Last Sheet", "last-sheet", "<Control>End"),
            ("Go to Sheet…", "go-to-sheet", "<Control><Alt>g"), ("Previous View", "previous-view", "<Alt>Left"),
            ("Next View", "next-view", "<Alt>Right"));
        var viewMenu = Gio.Menu.New();
        viewMenu.AppendSection(null, page);
        viewMenu.AppendSection(null, navigate);
        var viewPanels = Section(("Tool Palette", "tool-palette", "<Control><Shift>t"));
        // Without Pro, Tool Palette is appended as its own gated section. viewPanels is then
        // replaced with an empty menu, so the panel items below stay ungated. In Pro, Tool Palette
        // stays as the first panel item.
        if (!isPro)
        {
            AppendGated(viewMenu, isPro, viewPanels);
            viewPanels = Gio.Menu.New();
        }
        AddItems(viewPanels, Section(("Show Sheets", "sidebar", "<Control><Alt>s"), ("Show Markups List", "markups-list", "<Control><Alt>m"),
                                ("Markups Table", "markups-table", "<Control><Shift>m"), ("Show Properties", "properties", "<Control><Alt>p")));
        // InstallDetachMenu receives viewPanels after the panel items have been added.
        InstallDetachMenu(viewPanels);
        viewMenu.AppendSection(null, viewPanels);
        // The sheets menus are updated here, before _sheetsMenu is placed in the bar as S_heets.
        UpdateSheetsMenus();
        var sheetsToggles = Section(("Show Markups", "show-markups", null), ("Invert Drawing", "invert-drawing", "<Control><Alt>i"),
            ("Mouse Wheel Zooms", "wheel-zooms", null));
        sheetsToggles.AppendSubmenu(Mnemonic("Appearance", 'a'), AppearanceMenu());
        sheetsToggles.AppendSubmenu(Mnemonic("Show", 's'), Section((Mnemonic("Links", 'l'), "show-links", null), (Mnemonic("Spaces", 's'), "show-spaces", null),
            (Mnemonic("Recognized Text", 'r'), "show-recognized-text", null), (Mnemonic("Collaborators", 'c'), "show-collaborators", null)));
        sheetsToggles.AppendSubmenu("Layers", _layersMenu);
        sheetsToggles.AppendSubmenu(Mnemonic("Trace Paper", 'r'), TraceMenu());
        sheetsToggles.AppendItem(Item(Mnemonic("Scale Ruler", 'u'), "scale-ruler", "<Control><Alt>r"));
        sheetsToggles.AppendItem(Item(Mnemonic("Constrain to Ruler", 'n'), "ruler-constrain", "<Control><Alt><Shift>r"));
        sheetsToggles.AppendItem(Item(Mnemonic("Triangle", 'g'), "triangle", "<Control><Alt><Shift>t"));
        sheetsToggles.AppendItem(Item(Mnemonic("Protractor", 'o'), "protractor", "<Control><Alt><Shift>a"));
        sheetsToggles.AppendSubmenu(Mnemonic("Drawing Guides", 'd'), GuidesMenu());
        AddItems(sheetsToggles, SplitMenuSection());
        sheetsToggles.AppendSubmenu(Mnemonic("Layout", 'l'), LayoutMenu());
        var compare = Gio.Menu.New();
        AppendGated(compare, isPro, Section((Mnemonic("Compare With…", 'w'), "compare-with", "<Control><Shift>k"), (Mnemonic("Compare Documents…", 'd'), "compare-documents", null),
                                    (Mnemonic("Overlay Pages…", 'o'), "overlay-pages", null), (Mnemonic("Previous Sheet", 'p'), "compare-prev", null),
                                    (Mnemonic("Next Sheet", 'n'), "compare-next", null), (Mnemonic("Stop Comparing", 's'), "compare-stop", null)));
        sheetsToggles.AppendSubmenu(Mnemonic("Compare", 'c'), compare);
        viewMenu.AppendSection(null, sheetsToggles);
        // F5 and F11 are bare function keys with no modifier.
        viewMenu.AppendSection(null, Section((Mnemonic("Presentation", 'p'), "presentation", "F5"), ("Enter Full Screen", "fullscreen", "F11")));
        menuBar.AppendSubmenu("_View", viewMenu);

        menuBar.AppendSubmenu("S_heets", _sheetsMenu);

        var tools = Gio.Menu.New();
        var navigateTools = Gio.Menu.New();
        // Navigate-group tools go in an ungated first section, ahead of the category submenus.
        foreach (var t in Tools.All.Where(t => t.Group == ToolGroup.Navigate))
            navigateTools.AppendItem(ToolItem(t));
        tools.AppendSection(null, navigateTools);
        var toolsMenu = Gio.Menu.New();
        // Each category's key list drives its layout: "-" starts a new group, keys beginning with
        // "+" insert fixed submenus or items, and any other key is looked up as a tool name, with
        // unknown names skipped. For example, a, b, -, +stamps gives two groups, {a, b} and
        // {Stamps}.
        foreach (var (cat, items) in MenuLayout.ToolMenus)
        {
            // The list starts with one empty group, so keys before the first "-" have a place to
            // go.
            var groups = new List<Gio.Menu> { Gio.Menu.New() };
            foreach (var key in items)
            {
                var g = groups[groups.Count - 1];
                switch (key)
                {
                    case "-": groups.Add(Gio.Menu.New()); break;
                    case "+stamps": g.AppendSubmenu("Stamps", _stampsMenu); break;
                    case "+chooseStencil": g.AppendItem(Item("Choose Stencil…", "choose-stencil", null)); break;

                    case "+sequence": g.AppendItem(Item("Sequence…", "create-sequence", null)); break;
                    case "+signatures": g.AppendSubmenu("Signatures", _signaturesMenu); break;

                    case "+setScale":
                        var setScale = Gio.Menu.New();
                        var presets = Gio.Menu.New();
                        // Gio labels treat a single underscore as a mnemonic marker, so doubling
                        // it shows a literal underscore. The action target keeps the raw preset
                        // name.
                        foreach (var n in Measure.PresetNames) presets.AppendItem(Item(n.Replace("_", "__"), "set-scale::" + n, null));
                        setScale.AppendSection(null, presets);
                        setScale.AppendSection(null, Section(("Custom…", "custom-scale", null)));
                        g.AppendSubmenu("Set Scale", setScale);
                        break;

                    case "+removeScaleRegions": g.AppendItem(Item("Remove Scale Regions on This Sheet", "remove-viewports", null)); break;
                    default:
                        var t = Tools.Find(key); if (t is not null) g.AppendItem(ToolItem(t));
                        break;
                }
            }
            var gatedTools = Gio.Menu.New();
            AppendGated(gatedTools, isPro, groups.ToArray());
            // The mnemonic letter comes from ToolMenuKeys, or from the category's first character
            // when it is absent. This requires a non-empty category name.
            toolsMenu.AppendSubmenu(Mnemonic(cat, ToolMenuKeys.GetValueOrDefault(cat, cat[0])), gatedTools);
        }
        tools.AppendSection(null, toolsMenu);
        var toolMenuLoose = Gio.Menu.New();
        foreach (var key in MenuLayout.ToolMenuLoose)
        {
            // Loose tools use the same name lookup and are likewise skipped when a key is not
            // found.
            var t = Tools.Find(key); if (t is not null) toolMenuLoose.AppendItem(ToolItem(t));
        }
        AppendGated(tools, isPro, toolMenuLoose);
        var sheetSetup = Gio.Menu.New();
        AppendGated(sheetSetup, isPro, Section((Mnemonic("Link Sheet References…", 'l'), "auto-link", null), (Mnemonic("Detect Sheet Numbers…", 'd'), "detect-sheet-numbers", null),
            (Mnemonic("Sheet Labels from Title Block…", 't'), "sheet-labels-from-title-block", null),
            (Mnemonic("Sheet Index…", 'i'), "sheet-index", null), (Mnemonic("Create Spaces from Rooms…", 's'), "spaces-from-rooms", null),
            (Mnemonic("Copy Spaces to All Sheets", 'o'), "copy-spaces", null)));
        var toolChest = Gio.Menu.New();
        AppendGated(toolChest, isPro, Section((Mnemonic("Import Bluebeam Tool Set…", 'i'), "import-tool-set", null), (Mnemonic("Manage Tool Chest…", 'm'), "manage-tool-chest", null)));
        var utilities = Gio.Menu.New();
        utilities.AppendSubmenu(Mnemonic("Sheet Setup", 's'), sheetSetup);
        utilities.AppendSubmenu(Mnemonic("Tool Chest", 'c'), toolChest);
        tools.AppendSection(null, utilities);
        var snap = Section(("Snap to Drawing", "snap", "<Control><Alt>n"));
        snap.AppendSubmenu("Snap To", SnapToSubmenu());
        snap.AppendItem(Item("Ortho", "ortho", "F8"));
        // The angle menu is three fixed entries plus the step ladder
        var orthoFixed = Section((Mnemonic("Set Angle…", 's'), "ortho-angle", null),
            (Mnemonic("Pick from Drawing", 'p'), "ortho-pick", null), (Mnemonic("Reset to 0°", 'r'), "ortho-reset", null));
        var orthoSteps = Gio.Menu.New();
        // The invariant culture makes the step's target string independent of the user's locale,
        // so the same step value always produces the same action target.
        foreach (var st in PenRules.OrthoSteps) orthoSteps.AppendItem(Item("Step " + PenRules.StepTitle(st), "ortho-step::" + st.ToString(CultureInfo.InvariantCulture), null));
        var orthoLadder = Gio.Menu.New();
        orthoLadder.AppendSection(null, orthoFixed);
        orthoLadder.AppendSection(null, orthoSteps);
        snap.AppendSubmenu(Mnemonic("Ortho Angle", 'a'), orthoLadder);
        AppendGated(tools, isPro, snap);

        menuBar.AppendSubmenu("_Tools", tools);

        menuBar.AppendSubmenu("_Markups", MarkupsMenu(isPro));
        menuBar.AppendSubmenu("F_orms", FormsMenu(isPro));

        // DocumentMenu is innermost, and each With… call receives the previous result plus the
        // edition flag. Their additions therefore apply from WithPageTools outward to
        // WithSiteVisits.
        menuBar.AppendSubmenu("_Document", WithSiteVisits(WithAreaProgram(WithSetCheck(WithDetectRevisions(WithOcr(
            WithSeal(WithDigitalSignatures(WithPageTools(DocumentMenu(isPro), isPro), isPro), isPro), isPro), isPro), isPro), isPro), isPro));

        menuBar.AppendSubmenu("_Sync", SyncMenu(isPro));

        var windowMenu = Gio.Menu.New();
        windowMenu.AppendSection(null, Section(("Welcome", "welcome", "<Control><Shift>1")));
        windowMenu.AppendSection(null, TabMenuSection());
        windowMenu.AppendSection(null, Section(("AI Assistant Activity", "ai-activity", null)));
        menuBar.AppendSubmenu("_Window", windowMenu);

        var help = Gio.Menu.New();
        help.AppendSection(null, Section(("Allelin PDF Help", "help", "F1"), ("Take the Tour", "take-tour", null), ("Keyboard Shortcuts", "keyboard-shortcuts", "<Control>slash"), ("Command Palette…", "command-palette", "<Control>k")));
        help.AppendSection(null, Section(
                ("Online Documentation", "online-docs", null), ("What’s New", "whats-new", null),
            ("Report a Bug…", "report-bug", "<Control><Alt>b"), ("Previous Bug Reports…", "previous-reports", null),
            ("Check for Updates…", "check-updates", null)));
        // _helpLicenseSection is a field held by reference, so its contents can change after the
        // bar is built.
        help.AppendSection(null, _helpLicenseSection);
        help.AppendSection(null, Section(("About Allelin PDF", "about", null)));
        menuBar.AppendSubmenu("_Help", help);
        return menuBar;
    }
}
