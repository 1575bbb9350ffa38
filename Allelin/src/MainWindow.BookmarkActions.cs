/*
 * Runs the bookmark sidebar of the main window: following a bookmark to a sheet or a link,
 * registering and enabling the bookmark actions and menus, and adding, renaming, deleting,
 * generating and moving outline entries. It also holds the page message bridge and failure
 * reporting. Each edit goes to _outline first. CommitBookmarks then refreshes _bookmarks and
 * commits _outlineSession, and RebuildBookmarkModel redraws the list with the nodes to select. The
 * async commands await the page through PageAsync and return early if _closed was set during the
 * await. UpdateBookmarkActions rebuilds the menus, then combines the conditions in
 * SyncBookmarkActions with the edition gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Adw;
using GLib;
using GObject;
using Gdk;
using Gio;
using Gtk;
using WebKit;
using Action = System.Action;
using Menu = Gio.Menu;
using Task = System.Threading.Tasks.Task;
using Array = System.Array;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Resolve the chosen tab against what the loaded drawing makes possible.
    /// </summary>
    private void UpdateBookmarkTab()
    {
        // Index 3 is the bookmarks tab, the same index SelectSidebarTab uses below. The sidebar
        // switches only when EffectiveTab resolves the chosen tab to something other than what is
        // already shown.
        _sidebarTabs[3].SetVisible(BookmarksTabAvailable);
        if (EffectiveTab(_chosenTab) != _shownTab) ShowSidebarTab(EffectiveTab(_chosenTab));
    }

    // =====================================================================
    // Bookmarks
    // =====================================================================

    private void FollowPosition(uint position)
    {
        // Nothing happens when there is no model, the position has no row, or the row has no node.
        if (_bookmarkTreeModel?.GetRow(position) is { } row && NodeAt(row) is { } node)
        {
            FollowBookmark(node.Row);
        }
    }

    /// <summary>Go to the bookmark's sheet, or open its link after asking.</summary>
    private void FollowBookmark(BookmarkRow row)
    {
        // Nothing can be followed before a drawing has loaded.
        if (!_loaded) return;

        if (row.OpensSheet)
        {
            // When the page offers goToOutline, it gets the bookmark's JSON item and resolves the
            // destination itself. Otherwise the stored page number is used, and a row without a
            // page does nothing.
            if (_hasGoToOutline)
            {
                // ToJsonString yields a JSON literal, which is also a valid JavaScript expression,
                // so it can be spliced into the call text.
                Call("goToOutline(" + row.Item.ToJsonString() + ")");
                return;
            }

            if (row.Page is { } page) GoToSheet(page);
            return;
        }

        // The confirmation runs asynchronously and its task is discarded. A row that neither opens
        // a sheet nor a link is ignored.
        if (row.OpensLink) _ = OpenBookmarkLinkAsync(row);
    }

    private async Task OpenBookmarkLinkAsync(BookmarkRow row)
    {
        // The URL is the dialog body, so the user sees the target before Xdg.Open runs.
        if (await Dialogs.ConfirmAsync(Window, "Open link?", row.Url, "Open", false))
        {
            Xdg.Open(row.Url);
        }
    }

    private void BuildBookmarkActions()
    {
        // Handlers wrapped in Gated take Command.Bookmarks. The async handlers discard their task,
        // so the action callback returns at once.
        DocAction("add-bookmark", Gated(Command.Bookmarks, () => _ = AddBookmarkAsync(false)), Array.Empty<string>());
        DocAction("bookmarks-from-labels", Gated(Command.Bookmarks, () => _ = BookmarksFromSheetLabelsAsync()), Array.Empty<string>());
        DocAction("bookmark-markup", Gated(Command.Bookmarks, () => _ = BookmarkMarkupAsync()), Array.Empty<string>());
        // Following a bookmark is not gated, unlike the editing actions registered around it.
        Action("bookmark-go", () =>
        {
            // Actions on the selection act on its last node.
            if (SelectedBookmarks().LastOrDefault() is { } node) FollowBookmark(node.Row);
        }, Array.Empty<string>());
        Action("bookmark-add-child", Gated(Command.Bookmarks, () => _ = AddBookmarkAsync(true)), Array.Empty<string>());
        Action("bookmark-rename", Gated(Command.Bookmarks, () =>
        {
            if (SelectedBookmarks().LastOrDefault() is { } node) BeginRename(node);
        }), Array.Empty<string>());
        Action("bookmark-delete", Gated(Command.Bookmarks, DeleteBookmarks), Array.Empty<string>());
    }

    /// <summary>Enable or disable the bookmark-editing actions and the
    /// sidebar buttons to the selection and the drawing.</summary>
    private void SyncBookmarkActions(Action<string, bool> enable)
    {
        var loaded = _loaded;
        var canEdit = CanEditBookmarks;
        var hasSelection = SelectedBookmarks().Count > 0;

        // Adding and generating need a loaded drawing and the page capabilities reported in the
        // _has flags. They do not need CanEditBookmarks.
        enable("add-bookmark", loaded && _hasSetOutline && _hasBookmarkHere);
        enable("bookmarks-from-labels", loaded && _hasSetOutline && _hasSheetBookmarks);
        enable("bookmark-markup", loaded && _selection.Length != 0 && _hasSetOutline && _hasBookmarkMarkup);
        enable("bookmark-go", hasSelection);
        enable("bookmark-add-child", canEdit && hasSelection && _hasBookmarkHere);
        // Rename is also off while filtering, matching the check in BeginRename.
        enable("bookmark-rename", canEdit && hasSelection && !_bookmarkFiltering);
        enable("bookmark-delete", canEdit && hasSelection);

        // The tools show only in the Pro edition. The button sensitivity ignores the per-command
        // Allowed check used for actions.
        _bookmarkTools.SetVisible(Edition.IsPro);
        _bookmarkAddButton.SetSensitive(canEdit && _hasBookmarkHere);
        _bookmarkChildButton.SetSensitive(canEdit && hasSelection && _hasBookmarkHere);
        _bookmarkDeleteButton.SetSensitive(canEdit && hasSelection);
    }

    private void UpdateBookmarkActions()
    {
        // The menus are rebuilt first so that the delete item's label follows the current
        // selection count.
        RebuildBookmarkMenus();
        SyncBookmarkActions((name, on) =>
        {
            // Names that were never registered are skipped silently.
            if (!_actions.TryGetValue(name, out var action)) return;

            // An action is enabled only when its condition holds and, if EditionActions lists it,
            // its command is Allowed.
            action.SetEnabled(on && (!EditionActions.TryGetValue(name, out var command) || Allowed(command)));
        });
    }

    private void RebuildBookmarkMenus()
    {
        var selected = SelectedBookmarks().Count;
        // The same edit items appear in both the more menu and the row menu. None of them carries
        // a target, so the third element is null.
        var editItems = new[]
        {
            ("Add Bookmark", "add-bookmark", (string)null),
            ("Add Child Bookmark", "bookmark-add-child", (string)null),
            ("Rename Bookmark", "bookmark-rename", (string)null),
            (BookmarkText.DeleteItem(selected), "bookmark-delete", (string)null),
        };
        var generateItems = new[]
        {
            ("Bookmarks from Sheet Labels…", "bookmarks-from-labels", (string)null),
            ("Sheet Labels from Title Block…", "sheet-labels-from-title-block", (string)null),
        };
        // Both models are emptied and refilled in place, so popovers already built from them show
        // the new items.
        _bookmarkMoreModel.RemoveAll();
        _bookmarkMoreModel.AppendSection(null, Section(editItems));
        _bookmarkMoreModel.AppendSection(null, Section(generateItems));
        _bookmarkMenuModel.RemoveAll();
        _bookmarkMenuModel.AppendSection(null, Section([("Go to Bookmark", "bookmark-go", (string)null)]));
        _bookmarkMenuModel.AppendSection(null, Section(editItems));
        _bookmarkMenuModel.AppendSection(null, Section(generateItems));
    }

    /// <summary>
    /// Show the row menu at the pointed position, creating it once and
    /// reusing it.
    /// </summary>
    private void ShowBookmarkMenu(BookmarkWidgets w, double x, double y)
    {
        // Each row widget set gets its own popover the first time, parented to its expander.
        if (w.Menu == null)
        {
            w.Menu = PopoverMenu.NewFromModel(_bookmarkMenuModel);
            w.Menu.SetParent(w.Expander);
            w.Menu.SetHasArrow(false);
            w.Menu.SetHalign(Align.Start);
        }

        // A 1×1 rectangle at the pointer, in the expander's coordinates, anchors the popover
        // there.
        w.Menu.SetPointingTo(new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        w.Menu.Popup();
    }

    private void CommitBookmarks()
    {
        // CaptureOpen runs before _bookmarks is replaced. The session commit follows, and the tab
        // is re-resolved last against the new state.
        CaptureOpen();
        _bookmarks = _outline.Rows();
        _outlineSession.Commit();
        UpdateBookmarkTab();
    }

    /// <summary>Add the current sheet and view as a top-level bookmark, or
    /// — with <paramref name="child"/> — as a child of the selection; then
    /// select it and start renaming.</summary>
    private async Task AddBookmarkAsync(bool child)
    {
        if (!_loaded || !_hasSetOutline || !_hasBookmarkHere) return;
        // The Pro check comes after the capability checks, so the upgrade prompt shows only when
        // the command could otherwise run.
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command", null); return; }

        var selected = SelectedBookmarks().LastOrDefault();
        // A child needs a parent, so an empty selection only beeps.
        if (child && selected == null)
        {
            Window.GetDisplay()?.Beep();
            return;
        }

        // The page returns a JSON string that is parsed in the page. ItemFrom yields null when the
        // result is not a usable item.
        var added = await PageAsync("return JSON.parse(window.allelin.bookmarkHere());", new JsonObject());
        // The window may have closed during the await.
        if (_closed) return;
        if (BookmarkText.ItemFrom(added) is not { } item)
        {
            Window.GetDisplay()?.Beep();
            return;
        }

        InsertBookmark(item, selected, child);
    }

    private void InsertBookmark(JsonObject item, OutlineNode selected, bool child)
    {
        // A filtered flat model has no stable row to take the new one's place.
        if (_bookmarkFilter.GetText().Length > 0) _bookmarkFilter.SetText("");
        // The selection is passed even for a top-level add. _outline.Insert decides the placement
        // from it and from child.
        var node = _outline.Insert(item, selected, child);
        CommitBookmarks();
        RevealSidebar();
        SelectSidebarTab(3);
        // The list is rebuilt with the new node selected. Renaming waits 80 ms, and returning
        // false makes the timeout run once.
        RebuildBookmarkModel([node]);
        GLib.Functions.TimeoutAdd(0, 80, () => { BeginRename(node); return false; });
    }

    /// <summary>Delete the selection together with its children, then drop
    /// the selection on the first surviving neighbor.</summary>
    private void DeleteBookmarks()
    {
        var selection = SelectedBookmarks();
        if (!CanEditBookmarks || selection.Count == 0)
        {
            Window.GetDisplay()?.Beep();
            return;
        }

        // PositionOf can be negative, so it is clamped to 0. For example, if the first selected
        // row was at position 5 and 3 rows remain, Min(5, 2) selects position 2, the last row.
        var first = Math.Max(0, PositionOf(selection[0]));
        _outline.Delete(selection);

        CommitBookmarks();
        RebuildBookmarkModel([]);
        if (_bookmarkTreeModel is { } model && model.GetNItems() > 0)
        {
            var position = Math.Min(first, (int)model.GetNItems() - 1);
            if (model.GetRow((uint)position) is { } neighborRow &&
                NodeAt(neighborRow) is { } neighbor)
            {
                SelectBookmarks([neighbor], false);
            }
        }
    }

    /// <summary>Select the node's row and start editing its title.</summary>
    private void BeginRename(OutlineNode node)
    {
        // Renaming is refused while filtering or when the node has no row in the list.
        if (!CanEditBookmarks || _bookmarkFiltering || PositionOf(node) < 0) return;

        SelectBookmarks([node], true);

        // The list may bind the row on the next idle; begin editing once the
        // row widgets know about the new id.
        GLib.Functions.TimeoutAdd(0, 60, () =>
        {
            // The row may have been unbound or the window closed before the timeout fires. Either
            // case skips editing.
            if (_bookmarkRows.Values.FirstOrDefault(r => r.Node == node) is { } row && !_closed)
            {
                row.Title.SetEditable(true);
                row.Title.StartEditing();
            }
            return false;
        });
    }

    /// <summary>Commit the edited title, then show the stored one.</summary>
    private void CommitTitle(BookmarkWidgets w)
    {
        // Widgets that are not bound to a node are ignored.
        if (w.Node is not { } node) return;

        var raw = w.Title.GetText();
        // When Rename returns false or editing is not allowed, nothing is committed, but the text
        // is still reset to the stored title.
        if (CanEditBookmarks && _outline.Rename(node, raw))
        {
            CommitBookmarks();
        }

        // The flag stays up while the stored title is written back and is cleared even if SetText
        // throws.
        _bookmarkBinding = true;
        try { w.Title.SetText(node.Title); }
        finally { _bookmarkBinding = false; }
    }

    private async Task BookmarkMarkupAsync()
    {
        if (_selection.Length == 0 || !_loaded || !_hasSetOutline || !_hasBookmarkMarkup) return;
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command", null); return; }

        var selected = SelectedBookmarks().LastOrDefault();
        // Only the first markup selection is passed, through MarkupArgs, as the id the script
        // reads.
        var added = await PageAsync(
            "return JSON.parse(window.allelin.bookmarkForMarkup(id));",
            BookmarkText.MarkupArgs(_selection[0]));
        if (_closed) return;
        if (BookmarkText.ItemFrom(added) is not { } item)
        {
            Window.GetDisplay()?.Beep();
            return;
        }

        // The new item is inserted with child false, relative to the last selected bookmark.
        InsertBookmark(item, selected, false);
    }

    // =====================================================================
    // Bookmarks from sheet labels
    // =====================================================================

    /// <summary>Generate bookmarks from the sheet labels — asking which way
    /// to merge when there is a question, replacing otherwise.</summary>
    private async Task BookmarksFromSheetLabelsAsync()
    {
        if (!_loaded || !_hasSetOutline || !_hasSheetBookmarks) return;
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command", null); return; }

        // With no question to ask (FromLabelsQuestion returns null), the generated labels replace
        // the outline without a dialog.
        bool? replace = true;
        if (BookmarkText.FromLabelsQuestion(_outline.Count, PageTotal) is { } question)
        {
            var choice = await Dialogs.ChooseAsync(Window, question.Title, question.Body,
                [("replace", question.Replace), ("cancel", question.Cancel),
                    ("after", question.AddAfter)], "replace", null, null);
            // Any other answer, including a dismissed dialog, maps to Cancel.
            var labelsChoice = choice switch
            {
                "replace" => LabelsChoice.Replace,
                "after" => LabelsChoice.AddAfter,
                _ => LabelsChoice.Cancel,
            };
            // A null result from ReplaceFor stops the command at the next check.
            replace = BookmarkText.ReplaceFor(labelsChoice, _outline.Count);
        }

        if (replace is not { } doReplace) return;

        // ensureLabels is awaited only when the page defines it, before the sheet bookmarks are
        // read.
        var generated = await PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
            "return JSON.parse(window.allelin.sheetBookmarks());", new JsonObject());
        if (_closed) return;
        var items = BookmarkText.ItemsFrom(generated);
        // An empty result beeps and leaves the outline untouched.
        if (items.Count == 0)
        {
            Window.GetDisplay()?.Beep();
            return;
        }

        // The filter is cleared for the same reason as in InsertBookmark.
        if (_bookmarkFilter.GetText().Length > 0) _bookmarkFilter.SetText("");
        // doReplace picks between replacing the outline and adding the items to it.
        _outline.SetAll(items, doReplace);
        CommitBookmarks();
        RevealSidebar();
        SelectSidebarTab(3);
        RebuildBookmarkModel([]);
    }

    // =====================================================================
    // Drag and drop
    // =====================================================================

    private (OutlineNode, int index, bool ok, DropZone zone) DropPlace(
        BookmarkWidgets w, double y)
    {
        // The pointer's y divided by the row height gives a fraction, which ZoneAt maps to Before,
        // After or Onto. The height is floored at 1 so an unallocated row cannot divide by zero.
        var moving = _dragBookmarks;
        var node = w.Node;
        var rowHeight = Math.Max(1, w.Expander.GetHeight());
        var frac = y / rowHeight;
        var zone = OutlineTree.ZoneAt(frac);
        var (parent, index) = _outline.Place(node, zone);
        // A drop is refused when CanMove rejects the target parent, or when dropping onto one of
        // the nodes being moved.
        var ok = OutlineTree.CanMove(moving, parent) &&
            (zone != DropZone.Onto || !moving.Contains(node));
        return (parent, index, ok, zone);
    }

    private void MarkDrop(BookmarkWidgets row, DropZone? zone)
    {
        // A null zone gives a null class, which only clears the previous marker.
        var cls = zone switch
        {
            DropZone.Before => "rs-drop-before",
            DropZone.After => "rs-drop-after",
            DropZone.Onto => "rs-drop-onto",
            _ => null,
        };
        // The old row loses its class when the marker moves to another row or changes zone.
        if (_dropRow is { } prev && (!ReferenceEquals(prev, row) || prev.DropClass != cls))
        {
            if (prev.DropClass != null)
            {
                prev.Expander.RemoveCssClass(prev.DropClass);
                prev.DropClass = null;
            }
        }

        _dropRow = row;
        // When the row already has this class, nothing is re-added.
        if (row == null || cls == null || row.DropClass == cls) return;
        row.Expander.AddCssClass(cls);
        row.DropClass = cls;
    }

    /// <summary>Automatic scroll near the list edges so a long move has
    /// targets beyond the visible rows.</summary>
    private void ScrollForDrag(BookmarkWidgets w, double y)
    {
        // If y cannot be translated into the scroller's coordinates, no scrolling happens.
        if (!w.Expander.TranslateCoordinates(_bookmarkScroll, 0, y, out _, out var lv))
            return;
        var adjustment = _bookmarkScroll.GetVadjustment();
        // Within TearOffDistance of the top or bottom edge, each call scrolls 10 pixels toward
        // that edge.
        const double zone = TearOffDistance, step = 10;
        var viewport = _bookmarkScroll.GetHeight();
        if (lv < zone)
            adjustment.SetValue(adjustment.GetValue() - step);
        else if (lv > viewport - zone)
            adjustment.SetValue(adjustment.GetValue() + step);
    }

    /// <summary>Rebuild the model and re-select the moved nodes at their
    /// destination.</summary>
    private void MoveBookmarks(List<OutlineNode> moving, OutlineNode parent, int index)
    {
        // When Move reports no change, nothing is committed or rebuilt.
        if (_closed || !_outline.Move(moving, parent, index)) return;

        CommitBookmarks();
        RebuildBookmarkModel(moving);
    }

    private void InitBridge(WebView web)
    {
        var ucm = web.GetUserContentManager();
        // Pages post to this handler under the name "allelin".
        ucm.RegisterScriptMessageHandler("allelin", null);

        // Each message's value is serialized to compact JSON and passed to OnPageMessage with
        // false.
        ucm.OnScriptMessageReceived += (_, args) =>
            OnPageMessage(args.Value.ToJson(0), false);
    }

    /// <returns>Whether the message was the usage counter shape.</returns>
    private static bool OnUsageMessage(JsonElement m)
    {
        // A usage message feeds every count to Telemetry and returns true. Otherwise, a failure
        // shape is reported and the method still returns false.
        if (PageMessage.Type(m) == "usage")
        {
            foreach (var (event_, gesture, n) in UsageStats.Counts(m))
            {
                Telemetry.Count(event_, gesture, n, true);
            }

            return true;
        }

        if (UsageStats.Failure(m) is { } failure)
        {
            ReportFailure(failure.Item1, failure.Item2, failure.Item3, failure.Item4, failure.Item5);
        }

        return false;
    }

    internal static void ReportFailure(string operation, string reason, string code = null,
        string sizeClass = null, string firstBytes = null)
    {
        // When Properties returns null, nothing is captured.
        var properties = UsageStats.Properties(operation, reason, code, sizeClass, firstBytes);
        if (properties != null) Telemetry.Capture("operation_failed", properties);
    }

    /// <summary>
    /// The overloads derive the reason and code from an exception, or only the reason from a
    /// message.
    /// </summary>
    internal static void ReportFailure(string operation, Exception error) =>
        ReportFailure(operation, UsageStats.Reason(error), UsageStats.Code(error));

    internal static void ReportFailureMessage(string operation, string message) =>
        ReportFailure(operation, UsageStats.Reason(message));
}
