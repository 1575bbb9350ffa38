using System.Collections.Generic;
using Gdk;
using Gtk;

namespace Allelin;

// The sheet selection (#32) and its strip styles (#33): ctrl/shift-click,
// arrows, Delete and Escape.
internal sealed partial class MainWindow
{
    private void BuildSheetSelection()
    {
        _filmstrip.TileClicked += (index, toggle, extend) =>
        {
            if (!_loaded) return;
            // Only ctrl- or shift-clicks reveal the clicked tile; a plain click passes -1.
            SetSheetSelection(_sheetSelection.Click(index, toggle, extend, _selectedSheets, _pageIndex, PageTotal),
                toggle || extend ? index : -1);
        };
        _filmstrip.SelectionKeyPressed += OnSheetSelectionKey;
        // Null refuses the drag; otherwise the result is the set of sheets a drag from that tile
        // moves.
        _filmstrip.DragSheets = index =>
            Allowed(Command.PageOps) && _hasMovePages && _loaded
                ? SheetSelection.ActsOn(index, SelectedSheets) : null;
        _filmstrip.TilesDropped += (moved, slot) =>
        {
            int to = PageOps.DropTarget(moved, slot);
            // A drop that leaves the order unchanged sends nothing.
            if (!SheetSelection.MoveChangesOrder(moved, to, PageTotal)) return;
            // The move waits for an idle pass, so it starts only after the drop handler has
            // returned.
            GLib.Functions.IdleAdd(0, () => { MoveSheetsAsync(moved, to); return false; });
        };
        var keys = EventControllerKey.New();
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            // Tab 0 is Sheets; keys pass through while a sheet is being renamed or another tab is
            // shown.
            if (_renamingSheet >= 0 || _shownTab != 0
                || SheetKeys.Name(e.Keyval) is not { } named) return false;
            bool cmd = (e.State & ModifierType.ControlMask) != 0;
            bool shift = (e.State & ModifierType.ShiftMask) != 0;
            bool alt = (e.State & ModifierType.AltMask) != 0;
            var key = SheetSelection.Key(named, cmd, shift, alt, true, false);
            // Combinations with no selection meaning go on to the list's own handling.
            if (key == SheetSelectionKey.None) return false;
            OnSheetSelectionKey(key);
            return true;
        };
        _sheetList.AddController(keys);
    }

    // Two truths only: the selected set and the lead (reveal target).
    private void SetSheetSelection(IReadOnlyList<int> sheets, int reveal = -1)
    {
        _selectedSheets.Clear();
        // Clean bounds the set to PageTotal before it is stored.
        foreach (int page in SheetSelection.Clean(sheets, PageTotal)) _selectedSheets.Add(page);
        ApplySheetHighlight();
        UpdateSheetsMenus();
        if (reveal < 0) return;
        _filmstrip.Reveal(reveal);
        var row = _sheetList.GetRowAtIndex(reveal);
        // A row is focused only when focus is already among the sheets but outside the strip.
        if (row is not null && FocusInSheets() && !SheetsStripFocused())
            row.GrabFocus();
    }

    // Any widget OF the strip (tile focus-fodder, rail), not just its scroller.
    private bool SheetsStripFocused()
    {
        var focus = Window.GetFocus();
        return focus is not null && (ReferenceEquals(focus, _filmstrip.FocusWidget)
            || focus.IsAncestor(_filmstrip.FocusWidget));
    }

    private void OnSheetSelectionKey(SheetSelectionKey key)
    {
        // An empty document has no sheets to select or delete.
        if (!_loaded || PageTotal == 0) return;
        switch (key)
        {
            case SheetSelectionKey.SelectAll:
                SetSheetSelection(_sheetSelection.SelectAll(_pageIndex, PageTotal));
                break;
            case SheetSelectionKey.Collapse:
                SetSheetSelection(_sheetSelection.Collapse(_pageIndex, PageTotal));
                break;
            case SheetSelectionKey.Delete:
                RunSheetCommandAsync(SheetCommand.Delete);   // the shared path
                break;
            default:
                var next = _sheetSelection.Extend(SheetSelection.StepFor(key), _selectedSheets,
                    _pageIndex, PageTotal);
                // The reveal follows the lead, so the extending end stays in view.
                SetSheetSelection(next, _sheetSelection.Lead);
                break;
        }
    }

    // True when ctrl+A belongs to the strip (focus in it). Rename mode's own
    // ctrl+A (select the editable text) stays native.
    private bool SelectAllSheetsIfFocused()
    {
        if (!_loaded || _renamingSheet >= 0 || !FocusInSheets()) return false;
        OnSheetSelectionKey(SheetSelectionKey.SelectAll);
        return true;
    }

    private void HookSheetsStrip()
    {
        AppSettings.StripStyleChanged += OnStripStyleChanged;
        // The handler is removed on close, so a later style change no longer reaches this window.
        Closed += () => AppSettings.StripStyleChanged -= OnStripStyleChanged;
        _filmstrip.SetNamesOnly(AppSettings.NamesOnlyStrip);
        ApplyInvertToSheets(AppSettings.InvertDrawing);
    }

    private void OnStripStyleChanged()
    {
        // A change arriving after close touches no widgets.
        if (_closed) return;
        // Before the switch: Names Only keeps the trailing column (only the
        // band repositions, the strip keeps its width) while the other styles
        // drop it — KeepFit restores the picture size already in hand.
        if (StripOpen && !StripColumn) KeepFit();
        _filmstrip.SetNamesOnly(AppSettings.NamesOnlyStrip);
        ApplyListThumbnailSize();
        SyncLayoutActions();
        // Names Only backfills the whole page set itself when its rail opens;
        // going back to tiles, nudge the worker for sheets missed meanwhile.
        if (!AppSettings.NamesOnlyStrip) RequestAllThumbnails();
        else if (_thumbnailsRequested && _hasThumbnails && _loaded)
            Call(ThumbnailRequest([]));
    }

    // The one chokepoint every styling path feeds the strip through — open,
    // restore, and the command itself. Idempotent.
    private void ApplyInvertToSheets(bool on)
    {
        _filmstrip.SetInverted(on);
        if (on) _sheetList.AddCssClass("rs-inverted");
        else _sheetList.RemoveCssClass("rs-inverted");
    }

    private void BuildSheetsStripActions()
    {
        var style = Gio.SimpleAction.NewStateful("strip-style", GLib.VariantType.New("s"),
            GLib.Variant.NewString(SheetsStrip.Key(AppSettings.SheetsStripStyle)));
        style.OnActivate += (action, e) =>
        {
            // The "strip-style::pictures" and "strip-style::names" menu items supply this string
            // parameter.
            if (e.Parameter?.GetString(out _) is { } chosen)
                AppSettings.SheetsStripStyle = SheetsStrip.Parse(chosen);
        };
        Register(style, false, []);
        var onOpen = Gio.SimpleAction.NewStateful("sheets-on-open", null,
            GLib.Variant.NewBoolean(AppSettings.SheetsOnOpen));
        onOpen.OnActivate += (_, _) =>
        {
            AppSettings.SheetsOnOpen = !AppSettings.SheetsOnOpen;
            // Once an activate handler is connected, GIO leaves the state alone, so it is set
            // again here.
            SyncSheetsStripActions();
        };
        Register(onOpen, false, []);
    }

    private void SyncSheetsStripActions()
    {
        if (_actions.TryGetValue("strip-style", out var style))
            style.SetState(GLib.Variant.NewString(SheetsStrip.Key(AppSettings.SheetsStripStyle)));
        if (_actions.TryGetValue("sheets-on-open", out var onOpen))
            onOpen.SetState(GLib.Variant.NewBoolean(AppSettings.SheetsOnOpen));
    }

    // The settings the strip's own context menu exposes, as plain items with
    // no shortcut.
    private static Gio.Menu SheetsStripSection()
    {
        var section = Gio.Menu.New();
        section.AppendItem(Item("Sheet Pictures", "strip-style::pictures"));
        section.AppendItem(Item("Sheet Names Only", "strip-style::names"));
        section.AppendItem(Item("Show Sheets When a Document Opens", "sheets-on-open"));
        return section;
    }
}
