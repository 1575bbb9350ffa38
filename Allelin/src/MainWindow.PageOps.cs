/*
 * Handles the window's sheet (page) operations and the overlay export job, all by calling
 * functions in the loaded page through PageAsync and RunPageOpAsync. DetectPageOpFeatures records
 * which page functions exist, and HasPageOp turns those flags into per-command availability.
 * SyncPageActions uses that availability to enable actions, and RunSheetCommandAsync uses it to
 * refuse commands. Commands act on TargetSheets, which is the open strip context menu's sheets or
 * else the selection. The sheet list's click, drag and drop controllers keep the selection, drop
 * marks and moves in step, including copying sheets dragged in from another window through the
 * shared static s_sheetDragFrom. Commands that change sheets set _pendingSheetSelection before the
 * page call, and RunPageOpAsync clears it when the call fails.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GLib;

namespace Allelin;

internal sealed partial class MainWindow
{
    // What the page offers for sheets, read when it is ready.
    private bool _hasRotatePages, _hasMovePages, _hasDeletePages, _hasInsertPages, _hasExtractPages;
    /// <summary>
    /// Set on a Ctrl or Shift press so the row activation that follows skips its plain-click
    /// handling; it is cleared by that activation or 60 ms after release.
    /// </summary>
    private bool _modifierClick;
    /// <summary>
    /// _dragSheets holds the indexes a drag started here carries, from prepare until drag end;
    /// _stripMenuSheets holds the sheets an open strip context menu acts on and takes priority in
    /// TargetSheets.
    /// </summary>
    private IReadOnlyList<int>? _dragSheets, _stripMenuSheets;
    /// <summary>
    /// Built on the first strip menu and reused afterwards, with only its menu model swapped.
    /// </summary>
    private Gtk.PopoverMenu? _stripMenu;
    /// <summary>
    /// Shared by the action accelerators and the menu labels so both show the same keys.
    /// </summary>
    private const string RotateRightAccel = "<Control>r", RotateLeftAccel = "<Control>l";
    // The window a sheet drag started in, so a drop in another window can take its sheets.
    private static MainWindow? s_sheetDragFrom;

    /// <summary>
    /// Loads the file in the page as an overlay source starting at page 0 and returns its parsed
    /// page count with a null error, or 0 with the page's error text.
    /// </summary>
    private async Task<(int, string?)> CountOverlaySheetsAsync(string file, Func<string, string> urlFor)
    {
        var source = new JsonObject
        {
            ["page"] = 0,
            ["url"] = urlFor(file),
            ["file"] = Path.GetFileName(file),
        };
        PageCallResult result = await PageAsync(OverlayPages.SourceImageBody, OverlayPages.SourceImageArgs(source, 16), OverlayPages.PreviewTimeout);
        return result.Ok ? (OverlaySourcePicture.Parse(result.Value).PageCount, null) : (0, result.Error);
    }

    private async Task<string?> AskOverlaySavePathAsync(string suggested)
    {
        // The save dialog starts in the current document's folder, or with no folder when the
        // document has no path.
        string? current = _path;
        string? target = await Dialogs.SaveFileAsync(Window, "Save Overlay as PDF",
            current != null ? Path.GetDirectoryName(current) : null, suggested, new[] { Dialogs.PdfFilter() });
        if (target == null || _closed)
            return null;
        // A name typed without the extension gets .pdf added only when the bare name doesn't
        // exist, e.g. "plan" becomes "plan.pdf". Because that new name was never shown in the save
        // dialog, ReplaceAddedAsync is asked about it, and a false answer cancels.
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
        {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed)
                return null;
        }
        // Refuses a target that is this document or a document open in any of the app's windows,
        // since writing the overlay there would overwrite an open file.
        if ((current != null && AppSettings.SamePath(target, current))
            || _app.Windows.Any(w => w.DocumentPath is { } open && AppSettings.SamePath(open, target)))
        {
            await Dialogs.InfoAsync(Window, "Couldn't make the overlay",
                "\"" + Path.GetFileName(target) + "\" is open. Choose another name for the overlay.");
            return null;
        }
        return target;
    }

    private async Task RunOverlayAsync(OverlayChoice choice, Func<string, string> urlFor)
    {
        // The running flag is set and the action states are resynced before any await, so
        // overlay-related actions reflect the job for its whole length; the finally block undoes
        // both.
        _overlayRunning = true;
        // Drops progress left over from an earlier run so a new progress sheet doesn't open
        // showing it.
        _overlayLastProgress = null;
        SyncActionStates();
        string? targetUrl = null;
        try
        {
            string? exportUrl = null;
            string? saveTarget = choice.SaveTarget;
            // When the overlay is saved, the target is registered with DocumentScheme to get a URL
            // the page can export to; the finally block unregisters it whatever the outcome.
            if (saveTarget != null)
            {
                targetUrl = exportUrl = DocumentScheme.Register(saveTarget);
                DocumentScheme.SetExportTarget(targetUrl, saveTarget, false);
            }
            JsonObject spec = choice.Model.ToRunSpec(urlFor, exportUrl);
            Task<PageCallResult> run = PageAsync(OverlayPages.RenderBody, OverlayPages.RunArgs(spec), OverlayPages.Timeout);
            // A progress sheet appears only if the run is still going after ProgressDelay, so
            // short runs finish without one. Its cancel callback calls the page's
            // overlayPages.cancel only if that function exists.
            if (await Task.WhenAny(run, Task.Delay(OverlayPages.ProgressDelay)) != run && !_closed)
            {
                var progress = new OverlayProgressSheet(_overlayLastProgress, () =>
                    RunScriptAsync("if (window.allelin && window.allelin.overlayPages && window.allelin.overlayPages.cancel) window.allelin.overlayPages.cancel(); 0"));
                // Stored so OnOverlayProgress can forward updates; it is set back to null before
                // Close so that later messages reach no sheet.
                _overlayProgress = progress;
                progress.Present(Window);
                try
                {
                    await run;
                }
                finally
                {
                    _overlayProgress = null;
                    progress.Close();
                }
            }
            // Awaiting the already finished task again just yields its result, so both paths read
            // it here.
            PageCallResult result = await run;
            if (_closed)
                return;
            if (!result.Ok)
            {
                // A cancelled run returns quietly without an error dialog.
                if (OverlayPages.IsCancelled(result.Error))
                    return;
                string detail = "";
                // Adds any export error DocumentScheme recorded for the target URL, in parentheses
                // after the page's error text.
                if (targetUrl != null)
                {
                    string? lastError = DocumentScheme.LastError(targetUrl);
                    if (!string.IsNullOrEmpty(lastError))
                        detail = " (" + lastError + ")";
                }
                await Dialogs.InfoAsync(Window, "Couldn't make the overlay", result.Error + detail);
            }
        }
        finally
        {
            if (targetUrl != null)
                DocumentScheme.Unregister(targetUrl);
            _overlayRunning = false;
            if (!_closed)
                SyncActionStates();
        }
    }

    /// <summary>
    /// The message is kept even when no sheet is open, so a sheet created later starts from the
    /// latest progress.
    /// </summary>
    private void OnOverlayProgress(OverlayProgressMessage progress)
    {
        _overlayLastProgress = progress;
        _overlayProgress?.Update(progress);
    }

    /// <summary>
    /// Uses _pageCount once it is positive, and until then falls back to the model's count.
    /// </summary>
    private int PageTotal => _pageCount > 0 ? _pageCount : _model.PageCount;

    /// <summary>
    /// A multi-selection counts only on tab 0 or while the strip is open; elsewhere the list is
    /// empty. ToList returns a copy, so later selection changes don't alter what a caller holds.
    /// </summary>
    private IReadOnlyList<int> SelectedSheets
    {
        get
        {
            if (_shownTab == 0 || StripOpen)
                return _selectedSheets.ToList();
            return [];
        }
    }

    /// <summary>
    /// While the strip menu is open its pinned sheets win. Otherwise PageOps.Targets gets the
    /// selection together with the current page index.
    /// </summary>
    private IReadOnlyList<int> TargetSheets => _stripMenuSheets ?? PageOps.Targets(SelectedSheets, _pageIndex);

    private string SheetNameOf(int index) => PageOps.SheetName(SheetLabelOrEmpty(index), index);

    /// <summary>
    /// names holds the page function names found; each flag records whether one sheet function is
    /// present.
    /// </summary>
    private void DetectPageOpFeatures(HashSet<string> names)
    {
        _hasRotatePages = names.Contains("rotatePages");
        _hasDeletePages = names.Contains("deletePages");
        _hasMovePages = names.Contains("movePages");
        _hasInsertPages = names.Contains("insertPages");
        _hasExtractPages = names.Contains("extractPages");
        _hasCopyPages = names.Contains("copyPages");
    }

    /// <summary>
    /// Several commands share one flag: both rotations need rotatePages, the three moves need
    /// movePages, and the insert and paste-around commands need insertPages. Any command not
    /// listed, Extract among them, falls through to the extract flag.
    /// </summary>
    private bool HasPageOp(SheetCommand command)
    {
        switch (command)
        {
            case SheetCommand.RotateRight:
            case SheetCommand.RotateLeft:
                return _hasRotatePages;
            case SheetCommand.MoveUp:
            case SheetCommand.MoveDown:
            case SheetCommand.MoveTo:
                return _hasMovePages;
            case SheetCommand.Delete:
                return _hasDeletePages;
            case SheetCommand.InsertAfter:
            case SheetCommand.LikeAfter:
            case SheetCommand.PasteAfter:
            case SheetCommand.PasteBefore:
                return _hasInsertPages;
            case SheetCommand.CopySheets:
            case SheetCommand.PasteNew:
                return _hasCopyPages;
            default:
                return _hasExtractPages;
        }
    }

    /// <summary>
    /// Registers each sheet action with its command and accelerators, then the clipboard actions,
    /// and then builds the Sheets menu so its titles match the current target count.
    /// </summary>
    private void BuildPageActions()
    {
        SheetAction("rotate-right", SheetCommand.RotateRight, new[] { RotateRightAccel });
        SheetAction("rotate-left", SheetCommand.RotateLeft, new[] { RotateLeftAccel });
        SheetAction("move-up", SheetCommand.MoveUp, []);
        SheetAction("move-down", SheetCommand.MoveDown, []);
        SheetAction("move-to", SheetCommand.MoveTo, []);
        SheetAction("insert-pages", SheetCommand.InsertAfter, []);
        SheetAction("sheet-like-this", SheetCommand.LikeAfter, []);
        SheetAction("extract-sheets", SheetCommand.Extract, []);
        SheetAction("delete-sheets", SheetCommand.Delete, []);
        BuildSheetClipboardActions();
        UpdateSheetsMenus();
    }

    private void SyncPageActions(Action<string, bool> enable)
    {
        foreach (var (name, command) in PageActions)
            enable(name, _loaded && PageTotal > 0 && HasPageOp(command));
        SyncSheetClipboardActions(enable);
    }

    /// <summary>
    /// Rebuilt from scratch on every call because several titles depend on the number of target
    /// sheets. It is called after selection changes and again once the strip menu closes.
    /// </summary>
    private void UpdateSheetsMenus()
    {
        int count = TargetSheets.Count;
        Gio.Menu[] sections =
        {
            Section(new (string, string, string?)[]
            {
                ("Rotate Right", "rotate-right", RotateRightAccel),
                ("Rotate Left", "rotate-left", RotateLeftAccel),
            }),
            Section(new (string, string, string?)[]
            {
                (PageOps.MoveTitle(SheetCommand.MoveUp, count), "move-up", null),
                (PageOps.MoveTitle(SheetCommand.MoveDown, count), "move-down", null),
                (PageOps.MoveTitle(SheetCommand.MoveTo, count), "move-to", null),
            }),
            Section(new (string, string, string?)[]
            {
                ("Insert Pages…", "insert-pages", null),
                ("Another Sheet Like This", "sheet-like-this", null),
                ("Insert Blank Page…", "insert-blank-page", null),
                ("Insert Image Pages…", "insert-image-pages", null),
                (PageOps.ExtractTitle(count), "extract-sheets", null),
            }),
            SheetClipboardMenuSection(),
            Section(new (string, string, string?)[]
            {
                (PageOps.DeleteTitle(count), "delete-sheets", null),
            }),
            Section(new (string, string, string?)[]
            {
                ("Add Bookmark", "add-bookmark", null),
                ("Bookmarks from Sheet Labels…", "bookmarks-from-labels", null),
            }),
        };
        // RemoveAll comes first so repeated rebuilds don't pile up duplicate sections; the edition
        // flag is passed to AppendGated with the sections.
        _sheetsMenu.RemoveAll();
        AppendGated(_sheetsMenu, Edition.IsPro, sections);
    }

    /// <summary>
    /// Context-menu variant used by the strip menu. It has fixed move titles, count-dependent
    /// context titles, and no blank-page, image or bookmark items.
    /// </summary>
    private void AppendSheetPageItems(Gio.Menu menu)
    {
        int count = TargetSheets.Count;
        AppendGated(menu, Edition.IsPro, new[]
        {
            Section(new (string, string, string?)[]
            {
                ("Rotate Right", "rotate-right", RotateRightAccel),
                ("Rotate Left", "rotate-left", RotateLeftAccel),
            }),
            Section(new (string, string, string?)[]
            {
                ("Move Up", "move-up", null),
                ("Move Down", "move-down", null),
                ("Move To…", "move-to", null),
            }),
            Section(new (string, string, string?)[]
            {
                ("Another Sheet Like This", "sheet-like-this", null),
                ("Insert Pages After…", "insert-pages", null),
                (PageOps.ExtractContextTitle(count), "extract-sheets", null),
            }),
            SheetClipboardContextSection(count),
            Section(new (string, string, string?)[]
            {
                (PageOps.DeleteContextTitle(count), "delete-sheets", null),
            }),
        });
    }

    private void ShowStripMenu(int index, double x, double y)
    {
        // Ignores presses before load or outside 0..PageTotal-1.
        if (!_loaded || index < 0 || index >= PageTotal)
            return;
        // The sheets are computed from the selection before SelectForMenu may replace it, then
        // pinned in _stripMenuSheets so the menu's titles and commands use them.
        IReadOnlyList<int> sheets = SheetSelection.ActsOn(index, _selectedSheets);
        SelectForMenu(index);
        _stripMenuSheets = sheets;
        Gio.Menu menu = Gio.Menu.New();
        AppendSheetPageItems(menu);
        if (_stripMenu == null)
        {
            _stripMenu = Gtk.PopoverMenu.NewFromModel(menu);
            _stripMenu.SetParent(_filmstrip.FocusWidget);
            _stripMenu.SetHasArrow(false);
            _stripMenu.SetHalign(Gtk.Align.Start);
            // The reset is deferred to an idle callback rather than done in the handler, and
            // returning false makes that callback run once. Afterwards the Sheets menu is rebuilt
            // from the real selection.
            _stripMenu.OnClosed += (_, _) =>
            {
                Functions.IdleAdd(IdlePriority, () =>
                {
                    _stripMenuSheets = null;
                    UpdateSheetsMenus();
                    return false;
                });
            };
        }
        else
        {
            _stripMenu.SetMenuModel(menu);
        }
        // A 1×1 rectangle at the press point anchors the popover there instead of at the whole
        // parent widget.
        _stripMenu.SetPointingTo(new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        _stripMenu.Popup();
    }

    /// <summary>
    /// Adds four pieces to the sheet list: a capture-phase click gesture for Ctrl/Shift selection,
    /// a drag source carrying sheet indexes, picture drops, and a drop target that either moves
    /// this window's sheets or copies sheets from another window.
    /// </summary>
    private void BuildPageRowControls()
    {
        Gtk.GestureClick click = Gtk.GestureClick.New();
        click.SetButton(1);
        // The capture phase sees the press before the row does, so the modifier flag is set before
        // OnSheetRowActivated runs.
        click.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        click.OnPressed += (g, e) =>
        {
            Gdk.ModifierType state = g.GetCurrentEventState();
            bool ctrl = (state & Gdk.ModifierType.ControlMask) != 0;
            bool shift = (state & Gdk.ModifierType.ShiftMask) != 0;
            _modifierClick = ctrl || shift;
            // Plain presses are left to row activation, and modifier presses on other tabs only
            // set the flag.
            if (!_modifierClick || _shownTab != 0)
                return;
            Gtk.ListBoxRow? row = _sheetList.GetRowAtY((int)e.Y);
            if (row != null)
                ClickSheetRow(row.GetIndex(), ctrl, shift);
        };
        click.OnReleased += (_, _) =>
        {
            // Clearing after 60 ms rather than at once lets the activation that follows the
            // release still see the flag; returning false runs the timeout once.
            Functions.TimeoutAdd(0, 60, () =>
            {
                _modifierClick = false;
                return false;
            });
        };
        _sheetList.AddController(click);

        Gtk.DragSource drag = Gtk.DragSource.New();
        drag.SetActions(Gdk.DragAction.Copy | Gdk.DragAction.Move);
        drag.OnPrepare += (s, e) =>
        {
            // Returning null content refuses the drag unless page ops are allowed, moves are
            // supported, the document is loaded and the sheet tab is shown.
            if (!Allowed(Command.PageOps) || !_hasMovePages || !_loaded || _shownTab != 0)
                return null;
            Gtk.ListBoxRow? row = _sheetList.GetRowAtY((int)e.Y);
            if (row == null)
                return null;
            IReadOnlyList<int> sheets = SheetSelection.ActsOn(row.GetIndex(), _selectedSheets);
            // Kept both per window and in the static, so a drop here or in another window can read
            // the carried sheets.
            _dragSheets = sheets;
            s_sheetDragFrom = this;
            try
            {
                // The row snapshot is only the drag icon; if it can't be made, the drag goes on
                // without one.
                s.SetIcon(Gtk.WidgetPaintable.New(row), 0, 0);
            }
            catch (Exception ex) when (ex is GException or InvalidOperationException)
            {
            }
            // The content is the indexes joined by commas, e.g. "2,3,5", but the drop handlers
            // read _dragSheets rather than this string.
            return Gdk.ContentProvider.NewForValue(new GObject.Value(string.Join(",", sheets)));
        };
        drag.OnDragEnd += (_, _) =>
        {
            // The static is cleared only if it still points here, so a newer drag from another
            // window isn't wiped.
            if (s_sheetDragFrom == this)
                s_sheetDragFrom = null;
            _dragSheets = null;
            MarkDropRow(-1, false);
        };
        _sheetList.AddController(drag);

        AddPictureDrop(_sheetList);

        // Takes string drops. Motion and enter answer Copy for a drag from another window, Move
        // for this window's own drag, and no action otherwise, which declines other string drags.
        Gtk.DropTarget drop = Gtk.DropTarget.New(GObject.Type.String, Gdk.DragAction.Copy | Gdk.DragAction.Move);
        drop.OnMotion += (_, e) =>
        {
            if (SheetDragFromElsewhere())
            {
                ShowDropMark(e.Y);
                ScrollForDrag(e.Y);
                return Gdk.DragAction.Copy;
            }
            if (_dragSheets == null)
                return default;
            ShowDropMark(e.Y);
            ScrollForDrag(e.Y);
            return Gdk.DragAction.Move;
        };
        drop.OnEnter += (_, _) =>
            SheetDragFromElsewhere() ? Gdk.DragAction.Copy
            : _dragSheets == null ? default
            : Gdk.DragAction.Move;
        drop.OnLeave += (_, _) => MarkDropRow(-1, false);
        // A foreign drop copies the carried list and the drop row at once, then starts
        // DropSheetsFromAsync from an idle callback. An own drop maps the row to a move target and
        // starts the move from idle in the same way.
        drop.OnDrop += (target, e) =>
        {
            if (SheetDragFromElsewhere())
            {
                MainWindow? from = s_sheetDragFrom;
                if (from?._dragSheets is { } carried)
                {
                    // A snapshot is needed because the source window clears _dragSheets when its
                    // drag ends.
                    List<int> copied = carried.ToList();
                    int at = DropRow(e.Y, out _);
                    MarkDropRow(-1, false);
                    Functions.IdleAdd(0, () =>
                    {
                        DropSheetsFromAsync(from, copied, at);
                        return false;
                    });
                    return true;
                }
            }
            IReadOnlyList<int>? moved = _dragSheets;
            if (moved == null || moved.Count <= 0)
                return false;
            int row = DropRow(e.Y, out _);
            MarkDropRow(-1, false);
            int to = PageOps.DropTarget(moved, row);
            // A drop that wouldn't change the order is still accepted but does nothing.
            if (!SheetSelection.MoveChangesOrder(moved, to, PageTotal))
                return true;
            Functions.IdleAdd(0, () =>
            {
                MoveSheetsAsync(moved, to);
                return false;
            });
            return true;
        };
        _sheetList.AddController(drop);

        BuildSheetSelection();
    }

    /// <summary>
    /// If the pressed sheet isn't chosen already (in the selection, or the current page when
    /// nothing is selected), it becomes the only selection and is shown. The menus are rebuilt
    /// either way.
    /// </summary>
    private void SelectForMenu(int index)
    {
        bool selected = _selectedSheets.Count > 0 ? _selectedSheets.Contains(index) : index == _pageIndex;
        if (!selected)
        {
            SetSheetSelection(_sheetSelection.Click(index, false, false, _selectedSheets, _pageIndex, PageTotal), -1);
            Call($"goTo({index})");
        }
        UpdateSheetsMenus();
    }

    private void ClickSheetRow(int index, bool ctrl, bool shift)
    {
        // The selection model works out the new set from the modifiers, the current set, the shown
        // page and the total.
        SetSheetSelection(_sheetSelection.Click(index, ctrl, shift, _selectedSheets, _pageIndex, PageTotal), -1);
    }

    private void OnSheetRowActivated(int index)
    {
        // Skips one activation after a modifier press, since the press handler already applied
        // that click.
        if (_modifierClick)
        {
            _modifierClick = false;
            return;
        }
        SetSheetSelection(_sheetSelection.Click(index, false, false, _selectedSheets, _pageIndex, PageTotal), -1);
        Call($"goTo({index})");
    }

    private void ApplySheetHighlight()
    {
        // A row counts as selected when it is in the multi-selection, or, when that is empty, when
        // it is the shown page. The shown page also always gets its own class.
        for (int i = 0; i < _sheetRows.Count; i++)
        {
            Gtk.ListBoxRow? row = _sheetList.GetRowAtIndex(i);
            if (row == null)
                continue;
            if (_selectedSheets.Count > 0 ? _selectedSheets.Contains(i) : i == _pageIndex)
                row.AddCssClass("rs-sheet-selected");
            else
                row.RemoveCssClass("rs-sheet-selected");
            if (i == _pageIndex)
                row.AddCssClass("rs-sheet-current");
            else
                row.RemoveCssClass("rs-sheet-current");
        }
        // The filmstrip gets the same set, using {_pageIndex} when nothing is multi-selected.
        _filmstrip.SetSelection(_selectedSheets.Count > 0 ? _selectedSheets : new SortedSet<int> { _pageIndex });
    }

    private void SheetShown()
    {
        // Navigating to a sheet outside the selection collapses the selection to the shown page
        // and empties it, so commands then target that page.
        if (_selectedSheets.Count > 0 && !_selectedSheets.Contains(_pageIndex))
        {
            _sheetSelection.Collapse(_pageIndex, PageTotal);
            _selectedSheets.Clear();
        }
        ApplySheetHighlight();
        UpdateSheetsMenus();
    }

    /// <summary>
    /// Maps y to an insertion index in 0..count. No row at y gives 0 above the list and count below
    /// it, and the lower half of a row means after it. Example: for row 3 spanning 100–140, y=125
    /// gives after=true and returns 4, while y=110 returns 3.
    /// </summary>
    private int DropRow(double y, out bool after)
    {
        after = false;
        int count = _sheetRows.Count;
        if (count == 0)
            return 0;
        Gtk.ListBoxRow? row = _sheetList.GetRowAtY((int)y);
        if (row == null)
            return y < 0 ? 0 : count;
        double top = 0;
        if (row.TranslateCoordinates(_sheetList, 0, 0, out _, out double rowY))
            top = rowY;
        after = y > top + row.GetHeight() / 2d;
        return row.GetIndex() + (after ? 1 : 0);
    }

    private void ShowDropMark(double y)
    {
        int row = DropRow(y, out _);
        int count = _sheetRows.Count;
        // Index count has no row to mark above, so the last row is marked on its bottom edge
        // instead.
        if (row < count)
            MarkDropRow(row, false);
        else
            MarkDropRow(count - 1, true);
    }

    /// <summary>
    /// Clears the previously marked row before marking the new one; row -1 only clears.
    /// </summary>
    private void MarkDropRow(int row, bool below)
    {
        if (_dropMarkRow >= 0)
        {
            Gtk.ListBoxRow? marked = _sheetList.GetRowAtIndex(_dropMarkRow);
            if (marked != null)
            {
                marked.RemoveCssClass("rs-drop-above");
                marked.RemoveCssClass("rs-drop-below");
            }
        }
        _dropMarkRow = row;
        if (row >= 0)
        {
            Gtk.ListBoxRow? target = _sheetList.GetRowAtIndex(row);
            target?.AddCssClass(below ? "rs-drop-below" : "rs-drop-above");
        }
    }

    /// <summary>
    /// Scrolls by 28 px on each motion event while the pointer is within 28 px of the top
    /// or bottom of the view. y is in list coordinates, so the scroll value is subtracted. The new
    /// value is clamped to lower and to upper minus the page size.
    /// </summary>
    private void ScrollForDrag(double y)
    {
        Gtk.Adjustment adjustment = _sheetScroll.GetVadjustment();
        // Subtracting the scroll value turns the list coordinate into a position within the
        // visible area.
        double inView = y - adjustment.GetValue();
        double edge = TearOffDistance;
        double step = 28;
        if (inView < edge)
        {
            adjustment.SetValue(Math.Max(adjustment.GetLower(), adjustment.GetValue() - step));
            return;
        }
        if (inView > _sheetScroll.GetHeight() - edge)
            adjustment.SetValue(Math.Min(adjustment.GetUpper() - adjustment.GetPageSize(), adjustment.GetValue() + step));
    }

    /// <summary>
    /// Guards in order: loaded with pages and a supported command, then the Pro edition, then the
    /// sync server's limits. The targets are then read once so every branch acts on the same
    /// sheets.
    /// </summary>
    private async Task RunSheetCommandAsync(SheetCommand command)
    {
        if (!_loaded || PageTotal == 0 || !HasPageOp(command))
            return;
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command", null);
            return;
        }
        if (PageOps.RefusedWhileSynced(command, _syncLink, _syncStatus))
        {
            await Dialogs.InfoAsync(Window, "Sheets can't be changed on this sync server", "This document is synced through an older sync server that keeps only markup changes, so a sheet that turns, moves or disappears can't be sent. Extract Sheets… still works. Ask whoever runs the server to update it, or disconnect the document (Sync ▸ Disconnect Document) to reorganise its sheets; the project then stops following this file.");
            return;
        }
        IReadOnlyList<int> sheets = TargetSheets;
        switch (command)
        {
            case SheetCommand.RotateRight:
            case SheetCommand.RotateLeft:
                // Set before the page call; RunPageOpAsync clears it if the call fails.
                _pendingSheetSelection = sheets;
                await RunPageOpAsync("return await window.allelin.rotatePages(indexes, degrees);", PageOps.RotateArgs(sheets, command == SheetCommand.RotateRight));
                break;
            case SheetCommand.MoveUp:
                // When no upward target is given, the display beeps instead of moving; the down
                // branch works the same way.
                if (PageOps.MoveUpTarget(sheets) is int up)
                    await MoveSheetsAsync(sheets, up);
                else
                    Window.GetDisplay().Beep();
                break;
            case SheetCommand.MoveDown:
                if (PageOps.MoveDownTarget(sheets, PageTotal) is int down)
                    await MoveSheetsAsync(sheets, down);
                else
                    Window.GetDisplay().Beep();
                break;
            case SheetCommand.MoveTo:
                await AskMoveToAsync(sheets);
                break;
            case SheetCommand.Delete:
                await ConfirmDeleteAsync(sheets);
                break;
            case SheetCommand.InsertAfter:
                // Inserting anchors on the last target sheet. LikeAfter likewise selects the new
                // sheet at last+1, e.g. targets [2,4] select 5.
                await ChooseInsertAsync(sheets[sheets.Count - 1]);
                break;
            case SheetCommand.LikeAfter:
                _pendingSheetSelection = new[] { sheets[sheets.Count - 1] + 1 };
                await RunPageOpAsync("return await window.allelin.insertSheetLike(o);", PageOps.LikeArgs(sheets[sheets.Count - 1]));
                break;
            case SheetCommand.Extract:
                await ChooseExtractAsync(sheets);
                break;
            case SheetCommand.CopySheets:
            case SheetCommand.PasteAfter:
            case SheetCommand.PasteBefore:
            case SheetCommand.PasteNew:
                await RunSheetClipboardCommandAsync(command, sheets);
                break;
        }
    }

    /// <summary>
    /// Also reached straight from drops, so it repeats the load, edition and sync guards. When refs
    /// are given they are sent with dest (or to) instead of plain indexes.
    /// </summary>
    private async Task MoveSheetsAsync(IReadOnlyList<int> sel, int to, JsonArray? refs = null, JsonNode? dest = null)
    {
        if (!_loaded || sel.Count == 0 || !_hasMovePages)
            return;
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command", null);
            return;
        }
        if (PageOps.RefusedWhileSynced(SheetCommand.MoveTo, _syncLink, _syncStatus))
        {
            await Dialogs.InfoAsync(Window, "Sheets can't be changed on this sync server", "This document is synced through an older sync server that keeps only markup changes, so a sheet that turns, moves or disappears can't be sent. Extract Sheets… still works. Ask whoever runs the server to update it, or disconnect the document (Sync ▸ Disconnect Document) to reorganise its sheets; the project then stops following this file.");
            return;
        }
        // The selection to apply after the move comes from the target and the number of sheets
        // moved.
        _pendingSheetSelection = PageOps.SelectionAfterMove(to, sel.Count);
        await RunPageOpAsync("return await window.allelin.movePages(indexes, to);",
            refs != null ? PageOps.MoveArgs(refs, dest ?? to) : PageOps.MoveArgs(sel, to));
    }

    private JsonArray SheetRefs(IEnumerable<int> sheets) => PageOps.Refs(sheets, _model.PageInfo);

    /// <summary>
    /// Runs with a null timeout. It returns false without a dialog when the window closed
    /// meanwhile; on a page failure it clears the pending selection, logs only in debug, and shows
    /// the error.
    /// </summary>
    private async Task<bool> RunPageOpAsync(string body, JsonObject args)
    {
        PageCallResult result = await PageAsync(body, args, null);
        if (_closed)
            return false;
        if (!result.Ok)
        {
            _pendingSheetSelection = null;
            if (Program.Debug)
                Console.Error.WriteLine("[pages] failed: " + result.Error);
            await Dialogs.InfoAsync(Window, "Couldn't change the sheets", result.Error);
            return false;
        }
        return true;
    }
}
