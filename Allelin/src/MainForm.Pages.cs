using System.Media;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// Page operations. The marked document's sheets can be rotated, moved, extracted, deleted or have
// pages inserted from the sidebar, so what each one means has to be computed in one place: the same
// operations run from the sheet context menu, the Sheets menu and the sidebar buttons.
internal sealed partial class MainForm : Form
{
    /// <summary>The document's page count as the page commands see it.</summary>
    private int PageTotal => _pageCount > 0 ? _pageCount : _model.PageCount;

    /// <summary>The sheets selected in the sheet overview while it is shown, in order; otherwise none.</summary>
    private IReadOnlyList<int> SelectedSheets =>
        _shownTab == 0
            ? _sheetList.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).OfType<int>().OrderBy(i => i).ToList()
            : [];

    /// <summary>The sheets a sheet command acts on. One entry whenever the sheets are hidden: that sheet.
    /// Otherwise the selection in the sheet overview.</summary>
    private IReadOnlyList<int> TargetSheets => PageOps.Targets(SelectedSheets, _pageIndex);

    /// <summary>A sheet's name for a dialog, built from the actual sheet.</summary>
    private string SheetNameOf(int index) => PageOps.SheetName(SheetLabelOrEmpty(index), index);

    /// <summary>A Sheets menu command, with its shortcut; it needs an open document.</summary>
    private ToolStripMenuItem SheetItem(string text, Keys keys, SheetCommand command) =>
        Doc(Item(text, keys, (_, _) => RunSheetCommand(command)));

    /// <summary>A sheet command on the sheet list's menu, kept with its command so the menu can
    /// show the ones that apply; <paramref name="keys"/> is the shortcut shown beside it.</summary>
    private ToolStripMenuItem PageItem(string text, SheetCommand command, string? keys = null)
    {
        var item = new ToolStripMenuItem(text, null, (_, _) => RunSheetCommand(command)) { ShortcutKeyDisplayString = keys };
        _sheetMenuPageItems.Add((item, command));
        return item;
    }

    /// <summary>The Sheets menu holding the sheet commands, with tooltips shown on its items.</summary>
    private ToolStripMenuItem BuildSheetsMenu()
    {
        var sheets = new ToolStripMenuItem("S&heets");
        _rotateRightItem = SheetItem("Rotate &Right", Keys.Control | Keys.R, SheetCommand.RotateRight);
        _rotateLeftItem = SheetItem("Rotate &Left", Keys.Control | Keys.L, SheetCommand.RotateLeft);
        _moveUpItem = SheetItem("Move Sheet &Up", Keys.None, SheetCommand.MoveUp);
        _moveDownItem = SheetItem("Move Sheet Do&wn", Keys.None, SheetCommand.MoveDown);
        _moveToItem = SheetItem("Move Sheet &To…", Keys.None, SheetCommand.MoveTo);
        _insertItem = SheetItem("&Insert Pages…", Keys.None, SheetCommand.InsertAfter);
        _extractItem = SheetItem("&Extract Sheets…", Keys.None, SheetCommand.Extract);
        _deleteItem = SheetItem("&Delete Sheet…", Keys.None, SheetCommand.Delete);
        sheets.DropDownItems.AddRange([_rotateRightItem, _rotateLeftItem, new ToolStripSeparator(),
            _moveUpItem, _moveDownItem, _moveToItem, new ToolStripSeparator(), _insertItem, _extractItem,
            new ToolStripSeparator(), _deleteItem]);
        sheets.DropDown.ShowItemToolTips = true;
        sheets.DropDownOpening += (_, _) =>
        {
            // The count decides the wording, so the menu says what it will ask before it asks.
            UpdateSheetMenuTitles();
        };
        return sheets;
    }

    /// <summary>The insert and extract commands in the File menu, so users exploring File see the
    /// feature.</summary>
    private void AddPageFileItems(ToolStripMenuItem file)
    {
        _fileInsertItem = Gate(Doc(Feature(
            Item("Insert Pa&ges…", Keys.None, (_, _) => RunSheetCommand(SheetCommand.InsertAfter)), "insertPages")), Command.PageOps);
        _fileExtractItem = Gate(Doc(Feature(
            Item("Extract S&heets…", Keys.None, (_, _) => RunSheetCommand(SheetCommand.Extract)), "extractPages")), Command.PageOps);
        file.DropDownItems.Add(_fileInsertItem);
        file.DropDownItems.Add(_fileExtractItem);
        file.DropDownItems.Add(new ToolStripSeparator());
        // The extract title follows the selection here too.
        file.DropDownOpening += (_, _) => _fileExtractItem.Text = Mnemonic(PageOps.ExtractTitle(TargetSheets.Count), "heets");
    }

    /// <summary>Amounts in the sheet commands' titles, rebuilt from the selection every time a menu opens
    /// so what is pressed and what it does agree.</summary>
    private void UpdateSheetMenuTitles()
    {
        int count = TargetSheets.Count;
        _moveUpItem.Text = Mnemonic(PageOps.MoveTitle(SheetCommand.MoveUp, count), "Up");
        _moveDownItem.Text = Mnemonic(PageOps.MoveTitle(SheetCommand.MoveDown, count), "wn");
        _moveToItem.Text = Mnemonic(PageOps.MoveTitle(SheetCommand.MoveTo, count), "To");
        _extractItem.Text = Mnemonic(PageOps.ExtractTitle(count), "Extract");
        _deleteItem.Text = Mnemonic(PageOps.DeleteTitle(count), "Delete");
    }

    /// <summary>The title with its accelerator before the anchor's last occurrence, the way the hand-written
    /// titles already were: "Move Sheet &Up", "Move Sheet Do&wn".</summary>
    private static string Mnemonic(string title, string anchor)
    {
        // The last occurrence is used because the anchor text may appear earlier in the title as
        // well. When the anchor isn't found, the title keeps no accelerator.
        int at = title.LastIndexOf(anchor, StringComparison.Ordinal);
        return at < 0 ? title : title.Insert(at, "&");
    }

    /// <summary>Wires the sheet overview for dragging and puts the sheet commands at the top of its
    /// right-click menu.</summary>
    private void BuildPageOps()
    {
        _sheetList.AllowDrop = true;
        _sheetList.ItemDrag += OnSheetItemDrag;
        _sheetList.DragEnter += OnSheetDragOver;
        _sheetList.DragOver += OnSheetDragOver;
        _sheetList.DragLeave += (_, _) => _dropLine.Visible = false;
        _sheetList.DragDrop += OnSheetDrop;
        _dropLine.BackColor = Chrome.Accent;
        _sheetList.Controls.Add(_dropLine);
        ToolStripItem[] items =
        [
            PageItem("Rotate Right", SheetCommand.RotateRight, "Ctrl+R"),
            PageItem("Rotate Left", SheetCommand.RotateLeft, "Ctrl+L"),
            new ToolStripSeparator(),
            PageItem("Move Up", SheetCommand.MoveUp),
            PageItem("Move Down", SheetCommand.MoveDown),
            PageItem("Move To…", SheetCommand.MoveTo),
            new ToolStripSeparator(),
            PageItem("Insert Pages After…", SheetCommand.InsertAfter),
            PageItem("Extract Sheet…", SheetCommand.Extract),
            new ToolStripSeparator(),
            PageItem("Delete Sheet…", SheetCommand.Delete),
            new ToolStripSeparator()
        ];
        // The items are inserted at indexes 0 onward, so they sit above the menu's own items in
        // the same order.
        for (int i = 0; i < items.Length; i++)
        {
            _sheetMenu.Items.Insert(i, items[i]);
            // Only the separators are recorded here with no command, so their visibility is
            // handled together with the page items.
            if (items[i] is ToolStripSeparator s)
            {
                _sheetMenuPageItems.Add((s, null));
            }
        }
        _sheetMenu.ShowItemToolTips = true;
    }

    /// <summary>Shows the sheet commands in the context menu when it opened over a row, with titles for
    /// the sheets they act on.</summary>
    private void UpdateSheetMenuPageItems(bool overRow)
    {
        IReadOnlyList<int> targets = TargetSheets;
        bool licensed = Allowed(Command.PageOps);
        foreach ((ToolStripItem item, SheetCommand? command) in _sheetMenuPageItems)
        {
            // Everything is hidden when no document is open or the menu didn't open over a row.
            // Separators are included.
            item.Visible = overRow && _docId != null;
            if (command is { } cmd)
            {
                // Greyed under a trial like Search and Print, with write without a license as the tooltip:
                // the commands would otherwise look clickable and then refuse with nothing in between to
                // say why. The viewer can lack the feature too, which takes the grey and the reason.
                item.Enabled = licensed && HasPageFunction(PageOps.FunctionFor(cmd));
                item.ToolTipText = licensed ? ""
                    : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
                // The targets may be a selection of several, which the title should say.
                if (cmd == SheetCommand.Extract)
                {
                    item.Text = PageOps.ExtractContextTitle(targets.Count);
                }
                else if (cmd == SheetCommand.Delete)
                {
                    item.Text = PageOps.DeleteContextTitle(targets.Count);
                }
            }
        }
    }

    /// <summary>Whether any sheet command is showing. Used to decide if the overview's own items are
    /// about to be preceded by a separator.</summary>
    private bool AnySheetMenuPageItem => _sheetMenuPageItems.Any(i => i.Item1.Visible);

    /// <summary>Starts a sheet drag once one row leaves the overview. The drag carries the selected
    /// sheets when the grabbed row is part of them, and just that row otherwise.</summary>
    private void OnSheetItemDrag(object? sender, ItemDragEventArgs e)
    {
        // Only a left drag of a row moves sheets, and not while a row is being renamed.
        if (e.Button != MouseButtons.Left || !Allowed(Command.PageOps) || !HasPageFunction("movePages")
            || _renamingItem != null
            || e.Item is not ListViewItem { Tag: int row })
        {
            return;
        }

        // When the grabbed row isn't in the selection, the drag moves only that row, and the
        // selection is left unchanged.
        var sheets = SelectedSheets;
        if (!sheets.Contains(row))
        {
            sheets = [row];
        }
        // _dragSheets marks this as a sheet drag started here. Drag-over and drop accept the sheet
        // format only while it is set.
        _dragSheets = sheets;
        try
        {
            // The drag names every sheet that moves.
            _sheetList.DoDragDrop(new DataObject(SheetDragFormat, string.Join(",", sheets)), DragDropEffects.Move);
        }
        finally
        {
            _dragSheets = null;
            _dropLine.Visible = false;
        }
    }

    /// <summary>Shows where dragged sheets would land. The sheets stay where they are until the drop, so
    /// cancelling the drag leaves the document untouched.</summary>
    private void OnSheetDragOver(object? sender, DragEventArgs e)
    {
        // Dropped files are pictures to insert, not a sheet drag.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
        {
            OnPicturesDragOver(sender, e);
            _dropLine.Visible = false;
            return;
        }
        // Without _dragSheets, sheet data could come from another window, and it is refused.
        if (_dragSheets == null || e.Data?.GetDataPresent(SheetDragFormat) != true)
        {
            e.Effect = DragDropEffects.None;
            _dropLine.Visible = false;
            return;
        }

        e.Effect = DragDropEffects.Move;
        var point = _sheetList.PointToClient(new Point(e.X, e.Y));
        int row = DropRow(point);
        ShowDropLine(row);

        // Near the top or bottom edge the list scrolls one row at a time.
        int edge = LogicalToDeviceUnits(18);
        if (_sheetList.Items.Count == 0)
        {
            return;
        }
        // The top zone is 22 logical units deeper than the bottom one, 40 against 18 at 100%
        // scale.
        if (point.Y < edge + LogicalToDeviceUnits(22))
        {
            var top = _sheetList.TopItem;
            if (top != null && top.Index > 0)
            {
                _sheetList.Items[top.Index - 1].EnsureVisible();
                return;
            }
        }
        if (point.Y > _sheetList.ClientSize.Height - edge && row < _sheetList.Items.Count)
        {
            // The index is clamped so that a row at the end never asks for an item past the last
            // one.
            _sheetList.Items[Math.Min(row + 1, _sheetList.Items.Count - 1)].EnsureVisible();
        }
    }

    /// <summary>Which row a point belongs to: the item under it, or the end when the point is below the
    /// last row. Dropping on a item's upper half means "before it", the lower half "after".</summary>
    private int DropRow(Point point)
    {
        int count = _sheetList.Items.Count;
        if (count == 0)
        {
            return 0;
        }
        // X is kept inside the client area so GetItemAt can still find a row when the pointer is
        // at the edge or outside it.
        int x = Math.Clamp(point.X, 1, Math.Max(1, _sheetList.ClientSize.Width - 2));
        var item = _sheetList.GetItemAt(x, point.Y);
        if (item != null)
        {
            var bounds = item.Bounds;
            // A point in the lower half counts as after the item. For example, for row 3 with Top
            // 60 and Height 20, a Y of 71 gives 4.
            return item.Index + (point.Y > bounds.Top + bounds.Height / 2 ? 1 : 0);
        }
        // A point above the first row gives 0, and one below the last row gives count.
        return point.Y < _sheetList.Items[0].Bounds.Top ? 0 : count;
    }

    /// <summary>Draws the accent line over the boundary a drop there would insert at.</summary>
    private void ShowDropLine(int row)
    {
        int count = _sheetList.Items.Count;
        if (count == 0)
        {
            return;
        }
        // Boundary count has no row under it, so the line is drawn at the last row's bottom.
        int y = row < count ? _sheetList.Items[row].Bounds.Top : _sheetList.Items[count - 1].Bounds.Bottom;
        // The line is 2 units tall and raised by 1 so that it sits centred on the boundary; it is
        // clamped at 0.
        _dropLine.SetBounds(0, Math.Max(0, y - 1), _sheetList.ClientSize.Width, LogicalToDeviceUnits(2));
        _dropLine.BringToFront();
        _dropLine.Visible = true;
    }

    /// <summary>A drop ends the drag and moves the sheets, unless it went nowhere.</summary>
    private void OnSheetDrop(object? sender, DragEventArgs e)
    {
        _dropLine.Visible = false;
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
        {
            OnPicturesDrop(sender, e);
            return;
        }
        if (_dragSheets is not { Count: > 0 } sheets || e.Data?.GetDataPresent(SheetDragFormat) != true)
        {
            return;
        }
        var point = _sheetList.PointToClient(new Point(e.X, e.Y));
        int row = DropRow(point);
        int to = PageOps.DropTarget(sheets, row);
        // The move is deferred until after the drop event returns, so that the drag operation has
        // finished before the viewer changes the sheets.
        BeginInvoke(() => MoveSheets(sheets, to));
    }

    private void RunSheetCommand(SheetCommand command)
    {
        // Sheet changes need a document, the paid edition and a viewer that has the page function.
        if (_docId == null || PageTotal == 0 || !HasPageFunction(PageOps.FunctionFor(command)) || !RequirePro())
        {
            return;
        }
        // A synced document refuses the sheet changes its sync server can't carry.
        if (PageOps.RefusedWhileSynced(command, _syncLink, _syncStatus))
        {
            ShowSyncRefusal();
            return;
        }
        var targets = TargetSheets;
        switch (command)
        {
            case SheetCommand.RotateRight:
            case SheetCommand.RotateLeft:
                // The rotated sheets stay selected.
                _pendingSheetSelection = targets;
                RunPageOpAsync("return await window.allelin.rotatePages(indexes, degrees);",
                    PageOps.RotateArgs(targets, command == SheetCommand.RotateRight));
                break;
            case SheetCommand.MoveUp:
                // Null means the move isn't possible, for example at the top already, and the beep
                // is then the only feedback.
                if (PageOps.MoveUpTarget(targets) is { } up)
                {
                    MoveSheets(targets, up);
                }
                else
                {
                    SystemSounds.Beep.Play();
                }
                break;
            case SheetCommand.MoveDown:
                if (PageOps.MoveDownTarget(targets, PageTotal) is { } down)
                {
                    MoveSheets(targets, down);
                }
                else
                {
                    SystemSounds.Beep.Play();
                }
                break;
            case SheetCommand.MoveTo:
                AskMoveTo(targets);
                break;
            case SheetCommand.Delete:
                ConfirmDelete(targets);
                break;
            case SheetCommand.InsertAfter:
                // Insert goes after the last target, and targets are in ascending order.
                ChooseInsertAsync(targets[^1]);
                break;
            case SheetCommand.Extract:
                ChooseExtractAsync(targets);
                break;
        }
    }

    /// <summary>The refusal of a sheet change in a project that syncs.</summary>
    private void ShowSyncRefusal() => MessageBox.Show(this,
        "Sheets can't be changed on this sync server\n\n" +
        "This document is synced through an older Atrium that keeps only markup changes, so a sheet " +
        "that turns, moves or disappears can't be sent. Extract Sheets… still works. Ask whoever runs " +
        "the server to update it, or disconnect the document (Sync ▸ Disconnect Document) to " +
        "reorganise its sheets; the project then stops following this file.", Edition.DisplayName,
        MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>Moves sheets to the given boundary in the file, keeping the selection on them.</summary>
    private void MoveSheets(IReadOnlyList<int> sel, int to, JsonArray? refs = null, JsonNode? dest = null)
    {
        if (_docId == null || sel.Count == 0 || !HasPageFunction("movePages") || !RequirePro())
        {
            return;
        }
        // Every move is checked as MoveTo, which includes drops and the up and down commands.
        if (PageOps.RefusedWhileSynced(SheetCommand.MoveTo, _syncLink, _syncStatus))
        {
            ShowSyncRefusal();
            return;
        }
        // The selection to restore is worked out from where the sheets land, for sel.Count rows
        // starting at the target boundary.
        _pendingSheetSelection = PageOps.SelectionAfterMove(to, sel.Count);
        RunPageOpAsync("return await window.allelin.movePages(indexes, to);",
            refs != null ? PageOps.MoveArgs(refs, dest ?? to) : PageOps.MoveArgs(sel, to));
    }

    /// <summary>Identities of the given sheets, resolved once so a rejection can be checked in place
    /// instead of against numbers that have since moved.</summary>
    private JsonArray SheetRefs(IEnumerable<int> sheets) => PageOps.Refs(sheets, _model.PageInfo);

    /// <summary>Runs a page operation in the viewer and reports whether it succeeded.</summary>
    private async Task<bool> RunPageOpAsync(string body, JsonObject args, string? busy = null)
    {
        // This call isn't awaited, so a change that finishes at once skips the busy dialog.
        var call = PageAsync(body, args);
        // A slow change shows a busy dialog instead of leaving the window on the wait cursor.
        if (busy != null && !call.IsCompleted)
        {
            BusyDialog.Run(this, busy, call);
        }
        var result = await call;
        if (IsDisposed)
        {
            return false;
        }
        if (!result.Ok)
        {
            // After a failure no selection is restored, since the sheets didn't move.
            _pendingSheetSelection = null;
            MessageBox.Show(this, "Couldn't change the sheets\n\n" + result.Error, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    /// <summary>Asks where the selected sheets should go and moves them there.</summary>
    private void AskMoveTo(IReadOnlyList<int> sel)
    {
        var (positions, current) = PageOps.MoveToChoices(sel, PageTotal, i => _model.LabelFor(i));

        // The references are taken before the dialog opens, while the indexes still match the
        // sheets.
        var refs = SheetRefs(sel);
        var rest = PageOps.RestRefs(sel, PageTotal, _model.PageInfo);
        if (MoveToDialog.Ask(this, PageOps.MoveToTitle(sel, SheetNameOf), PageOps.MoveToPrompt(sel.Count),
                positions, current) is { } dest)
        {
            MoveSheets(sel, dest, refs, PageOps.MoveDestination(rest, dest));
        }
    }
}
