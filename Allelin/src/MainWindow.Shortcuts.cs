using System;
using System.Collections.Generic;
using System.Linq;
using Gdk;
using Gio;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow
{
    // Load the saved layer once, at window-assembly time.
    private void LoadShortcuts() => ShortcutBindings.Refresh();

    private void InitShortcuts()
    {
        // The delegate is kept so that the same instance is removed on close.
        _shortcutsChanged = ApplyShortcuts;
        AppSettings.ShortcutsChanged += _shortcutsChanged;
        Closed += () =>
        {
            if (_shortcutsChanged is not null) AppSettings.ShortcutsChanged -= _shortcutsChanged;
        };
        // With no saved overrides, the menu and shortcuts are not rebuilt here.
        if (ShortcutBindings.Map.Count > 0) ApplyShortcuts();
    }

    /// <summary>Rows whose action has an override are left out; the
    /// overrides for existing actions follow at the end. actions is the live
    /// table, read directly.</summary>
    private IEnumerable<(string Keys, string Action, bool Document)> EffectiveShortcuts()
    {
        var changed = ShortcutBindings.ActionKeys();
        foreach (var row in _shortcuts)
            if (!changed.ContainsKey(row.Item2)) yield return row;
        foreach (var pair in changed)
            if (pair.Value is { } bound && _actions.ContainsKey(pair.Key))
                yield return (bound, pair.Key, _documentActions.Contains(pair.Key));
    }

    /// <summary>Reload the bindings, rebuild the menu, reinstall the
    /// shortcuts and refresh the tool tips (window, tool palette).</summary>
    private void ApplyShortcuts()
    {
        // Bindings are reloaded first, because the menu, shortcuts and tips below all read them.
        ShortcutBindings.Refresh();
        _menuBar.SetMenuModel(BuildMenu());
        RefreshDynamicMenus();
        InstallShortcuts();
        SyncActionStates();
        var tips = ShortcutBindings.TipKeys();
        RetipTree(_rootOverlay, tips);
        ToolPalette.Retip(tips);
        UpdatePopOut();
    }

    /// <summary>#22: reword inline shortcut references in every tool tip of
    /// the tree; a retipped widget that has an accessible name and whose tip
    /// title names a listed tool gets that tool's accessible name again.</summary>
    internal static void RetipTree(Widget widget,
        IReadOnlyDictionary<string, string> names)
    {
        if (widget.GetTooltipText() is { Length: > 0 } tip)
        {
            var fresh = ShortcutTips.Retip(tip, names);
            if (fresh != tip)
            {
                widget.SetTooltipText(fresh);
                // The title is the text before " (": "Next Sheet (Ctrl+Down)" gives "Next Sheet".
                int end = fresh.IndexOf(" (", StringComparison.Ordinal);
                string title = end > 0 ? fresh[..end] : fresh;
                // Only widgets that already have an accessible name are renamed.
                if (A11y.HasName(widget)
                    && Tools.Listed.FirstOrDefault(t => t.Title == title) is { } info)
                    A11y.Label(widget, AccessibleText.Tool(info));
            }
        }
        foreach (Widget child in A11y.Children(widget)) RetipTree(child, names);
    }

    /// <summary>For the Shortcuts screen: the available keys, and which menu
    /// item holds a given key.</summary>
    internal (IReadOnlyList<string> Available, Func<KeySpec, string?> HolderOf)
        ShortcutSheetInfo()
    {
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var shortcut in MenuShortcuts())
        {
            // Tools and catalog titles are left out of the holder table.
            if (shortcut.IsTool || ShortcutBindings.IsCatalogTitle(shortcut.Title)) continue;
            if (KeySpec.Parse(shortcut.Keys) is not { } spec)
                continue;
            // When two menu items show the same key, the first one listed is reported as its
            // holder.
            owners.TryAdd(spec.MatchKey,
                $"{ShortcutCatalog.CleanTitle(shortcut.Menu)} ▸ {ShortcutCatalog.CleanTitle(shortcut.Title)}");
        }
        return (ShortcutBindings.Available(),
            key => owners.GetValueOrDefault(key.MatchKey));
    }

    private void BuildSidebar()
    {
        SheetsCss.Ensure();
        _sidebar.AddCssClass("rs-sidebar");
        _sidebar.SetSizeRequest(160, -1);
        var tabs = Box.New(Orientation.Horizontal, 0);
        tabs.AddCssClass("linked");
        tabs.AddCssClass("rs-sidebar-tabs");
        tabs.SetHalign(Align.Center);
        string[] titles = ["Sheets", "Search", "Set", "Bookmarks"];
        for (int index = 0; index < titles.Length; index++)
        {
            int tab = index;
            var button = ToggleButton.NewWithLabel(titles[index]);
            // Grouping the buttons makes only one of them active at a time.
            if (index > 0) button.SetGroup(_sidebarTabs[0]);
            button.OnToggled += (_, _) =>
            {
                // Toggled fires for the button going off as well, so only the one turning on acts;
                // programmatic syncing acts on none.
                if (button.GetActive() && !_syncingToolbar)
                    SelectSidebarTab(tab);
            };
            _sidebarTabs[index] = button;
            tabs.Append(button);
        }
        // The Set and Bookmarks tabs start hidden.
        _sidebarTabs[2].SetVisible(false);
        _sidebarTabs[3].SetVisible(false);
        _sidebar.Append(tabs);

        _sheetList.SetSelectionMode(SelectionMode.None);  // GTK owns the rows, never its idea of the selection
        _sheetList.OnRowActivated += (_, e) => OnSheetRowActivated(e.Row.GetIndex());
        // Ctrl with a step key moves through the thumbnails; plain arrows
        // stay the ListBox's own.
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            // Only Ctrl without Alt qualifies; Shift is not checked.
            if ((e.State & (ModifierType.ControlMask | ModifierType.AltMask))
                != ModifierType.ControlMask) return false;
            if (ThumbnailKeys.Step(e.Keyval) is not { } step) return false;
            StepThumbnails(step);
            return true;
        };
        _sheetList.AddController(keys);
        BuildSheetRenaming();
        BuildPageRowControls();
        var scroll = ScrolledWindow.New();
        _sheetScroll = scroll;
        scroll.SetChild(_sheetList);
        scroll.SetVexpand(true);
        // The 80 ms timer gathers bursts of scrolling into one priority request.
        _thumbnailPriorityTimer = new UiTimer(
            TimeSpan.FromMilliseconds(80), SendThumbnailPriority, false);
        scroll.GetVadjustment().OnValueChanged += (_, _) =>
            PrioritizeSheetListThumbnails();

        var sheets = Box.New(Orientation.Vertical, 0);
        sheets.Append(Chrome.Caption("Sheets"));
        sheets.Append(scroll);
        _sidebarStack.AddNamed(sheets, SidebarTabNames[0]);
        _sidebarStack.AddNamed(BuildSearchPage(), SidebarTabNames[1]);
        _sidebarStack.AddNamed(BuildSetPage(), SidebarTabNames[2]);
        _sidebarStack.AddNamed(BuildBookmarksPage(), SidebarTabNames[3]);
        _sidebarStack.SetVexpand(true);
        _sidebar.Append(_sidebarStack);
        // Only Sheets (0) or Search (1) is restored from settings.
        SelectSidebarTab(Math.Clamp(AppSettings.SidebarTab, 0, 1));
        UpdateSearchAvailability();
    }

    private void SelectSidebarTab(int tab)
    {
        _chosenTab = tab;
        // The chosen tab is kept apart from the one shown, which EffectiveTab may change.
        ShowSidebarTab(EffectiveTab(tab));
    }
}
