using System;
using System.Collections.Generic;
using System.Linq;
using Adw;
using Gdk;
using GLib;
using Gtk;

namespace Allelin;

// The folder rows of the sidebar's drawing and layer lists. CSS does the
// getting-dragged-over feedback.
internal static class FolderGtk
{
    // How long a fold or unfold takes, in milliseconds.
    public const uint SlideMs = 140;

    // Which CSS class marks the row a drag is currently hovering over.
    private const string Before = "rs-fdrop-before", After = "rs-fdrop-after", Onto = "rs-fdrop-onto";

    // One folder row, shared by the drawing and layer lists.
    public static ListBoxRow FolderRow(LayerFolder f, string kind, bool allowed,
        bool collapsed, Actions act, out Button chevron)
    {
        var row = ListBoxRow.New();
        row.SetSelectable(false);
        row.AddCssClass("rs-folder-row");
        // Chevron, eye, lock, folder icon and name; the solo tag only while
        // soloing; the count right-aligned after a stretching gap.
        var body = Box.New(Orientation.Horizontal, 6);

        // A plain flat chevron-end/chevron-down button that folds the folder.
        var chevronBtn = A11y.Named(Button.New(), LayerFolders.CollapseName(collapsed));
        chevronBtn.AddCssClass("flat");
        chevronBtn.SetValign(Align.Center);
        chevronBtn.SetFocusOnClick(false);
        SetChevron(chevronBtn, collapsed);
        // Toggling the chevron only calls back; the caller re-sets the icon with SetChevron.
        chevronBtn.OnClicked += (_, _) => act.Toggle();
        body.Append(chevronBtn);
        chevron = chevronBtn;

        // Folder-level eye and lock.
        var eye = CheckButton.New();
        eye.AddCssClass("rs-layer-check");
        // The state is set before OnToggled is hooked up, so building the row never fires
        // act.SetVisible.
        eye.SetActive(f.Visible);
        eye.SetValign(Align.Center);
        eye.SetTooltipText("Show or hide everything in the folder");
        A11y.Label(eye, "Show or hide everything in the folder");
        eye.OnToggled += (_, _) => act.SetVisible(eye.GetActive());
        body.Append(eye);

        var lockBtn = ToggleButton.New();
        lockBtn.SetIconName(f.Locked ? "changes-prevent-symbolic" : "changes-allow-symbolic");
        lockBtn.AddCssClass("flat");
        lockBtn.AddCssClass("rs-layer-cell");
        // As with the eye, set before the handler is attached so the initial state doesn't call
        // act.SetLocked.
        lockBtn.SetActive(f.Locked);
        lockBtn.SetValign(Align.Center);
        lockBtn.SetSensitive(allowed);
        lockBtn.SetTooltipText(allowed
            ? "Lock or unlock everything in the folder"
            : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
        A11y.Label(lockBtn, "Lock or unlock everything in the folder");
        lockBtn.OnToggled += (_, _) => act.SetLocked();
        body.Append(lockBtn);

        var type = Image.NewFromIconName("folder-symbolic");
        A11y.Label(type, "Folder");
        body.Append(type);

        var name = Label.New(f.Name);
        name.SetXalign(0);
        name.SetEllipsize(Pango.EllipsizeMode.End);
        name.AddCssClass("rs-folder-name");
        name.AddCssClass("rs-layer-name");
        name.SetValign(Align.Baseline);
        // Greyed out when either the folder's own eye is off or something else keeps it from
        // showing.
        if (!f.Visible || !f.Shown) name.AddCssClass("rs-layer-hidden");
        body.Append(name);
        if (f.Solo)
        {
            var solo = Label.New("Solo");
            solo.AddCssClass("rs-solo-tag");
            solo.SetValign(Align.Baseline);
            body.Append(solo);
        }

        var gap = Box.New(Orientation.Horizontal, 0);
        gap.SetHexpand(true);
        body.Append(gap);
        var count = Label.New(LayerFolders.CountText(kind, f));
        count.AddCssClass("rs-layer-count");
        count.SetValign(Align.Baseline);
        body.Append(count);
        row.SetChild(body);
        row.SetTooltipText(LayerFolders.FolderRowTip(kind));
        A11y.Label(row, LayerFolders.RowName(kind, f));

        // Double-click on the name starts renaming; right-click anywhere on
        // the row opens the folder's menu.
        var press = GestureClick.New();
        press.OnPressed += (_, e) =>
        {
            // Only the second press of a double-click renames; single presses on the name pass
            // through.
            if (e.NPress == 2) act.Rename();
        };
        name.AddController(press);

        var menu = GestureClick.New();
        // Right button only, so left clicks and drags on the row are not taken.
        menu.SetButton(3);
        menu.OnPressed += (_, e) => act.Menu(e.X, e.Y);
        row.AddController(menu);

        // Enter/Space fold or unfold the folder, like the chevron.
        row.SetActivatable(false);
        var keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            var key = e.Keyval;
            // Every other key returns false and goes on to the list's own handling.
            if (key != Gdk.Constants.KEY_space && key != Gdk.Constants.KEY_Return
                && key != Gdk.Constants.KEY_KP_Enter)
                return false;
            act.Toggle();
            return true;
        };
        row.AddController(keys);
        return row;
    }

    public static void SetChevron(Button b, bool collapsed)
    {
        b.SetIconName(collapsed ? "pan-end-symbolic" : "pan-down-symbolic");
        b.SetTooltipText(LayerFolders.CollapseName(collapsed));
        A11y.Label(b, LayerFolders.CollapseName(collapsed));
    }

    // Hides a row once its revealer has finished closing, so it can't take
    // a click or show up as a drag target while it shows nothing.
    public static Revealer Slider(ListBoxRow row, Widget content, bool open)
    {
        // The folder's content sits 16px further right than its header.
        content.SetMarginStart(content.GetMarginStart() + 16);
        var rev = Revealer.New();
        rev.SetTransitionType(RevealerTransitionType.SlideDown);
        rev.SetTransitionDuration(SlideMs);
        rev.SetRevealChild(open);
        rev.SetChild(content);
        row.SetChild(rev);
        // A closed row starts hidden rather than waiting for a notify that never comes.
        row.SetVisible(open);
        rev.OnNotify += (_, e) =>
        {
            // Hides only when the close has finished and no reopen is pending; a reopen during the
            // slide keeps the row visible.
            if (e.Pspec.GetName() == "child-revealed" && !rev.GetChildRevealed()
                && !rev.GetRevealChild())
                row.SetVisible(false);
        };
        return rev;
    }

    public static void Slide(ListBoxRow row, Revealer rev, bool open)
    {
        // Nothing to animate, but a row still hidden from an earlier close is shown again.
        if (rev.GetRevealChild() == open)
        {
            // Make sure a re-open isn't left hidden.
            if (open) row.SetVisible(true);
            return;
        }
        // Shown first so the slide-down is visible; a hidden row would reveal nothing.
        if (open) row.SetVisible(true);
        // Closing: the row stays visible until the revealer's own
        // child-revealed notify fires (Slider above).
        rev.SetRevealChild(open);
    }

    // A plain popover pointing at the click; a null item is a separator.
    // Submenus open as a new popup once this one has closed, and the closed
    // popover is unparented from an idle callback.
    public static void Popup(Widget anchor, IReadOnlyList<Item> items, double x, double y)
    {
        var pop = Popover.New();
        var column = Box.New(Orientation.Vertical, 0);
        foreach (var item in items)
        {
            if (item is null)
            {
                column.Append(Separator.New(Orientation.Horizontal));
                continue;
            }
            var button = Button.NewWithLabel(
                item.Title + (item.Sub is null ? item.Checked ? "  ✓" : "" : "  ▸"));
            button.AddCssClass("flat");
            if (button.GetChild() is Label l) l.SetXalign(0);
            button.SetSensitive(item.Enabled);
            if (item.Tip is not null) button.SetTooltipText(item.Tip);
            // Screen readers get the plain title plus "checked", not the ✓ or ▸ glyphs.
            A11y.Label(button, item.Title + (item.Checked ? ", checked" : ""));
            button.OnClicked += (_, _) =>
            {
                // Closed before acting, so a submenu or an action never runs with this popover
                // still up.
                pop.Popdown();
                if (item.Sub is { } sub)
                {
                    // Delay to schedule an entirely new popup.
                    GLib.Functions.IdleAdd(200, () => { Popup(anchor, sub, x, y); return false; });
                    return;
                }
                // An item without Act and without Sub just closes the menu.
                item.Act?.Invoke();
            };
            column.Append(button);
        }
        pop.SetChild(column);
        pop.SetParent(anchor);
        // A 1×1 rectangle at the click point, so the popover points at the cursor rather than the
        // whole anchor.
        pop.SetPointingTo(new Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        pop.OnClosed += (_, _) =>
            GLib.Functions.IdleAdd(200, () => { pop.Unparent(); return false; });
        pop.Popup();
    }

    public sealed record Actions(Action Toggle, Action<bool> SetVisible,
        Action SetLocked, Action Rename, Action<double, double> Menu);

    // One menu row; a row with Sub opens that list as a submenu.
    public sealed record Item(string Title, bool Enabled = true, bool Checked = false,
        Action? Act = null, IReadOnlyList<Item>? Sub = null, string? Tip = null);

    // Shared across a list's own drag source, drag target and a
    // row's own hover marking.
    public sealed class DragState
    {
        public FolderRow? Dragging;
        // The row whose CSS class is marking it — one at a time, moved as
        // the cursor moves.
        public Widget? Marked;
    }

    // The folder actions menu.
    public static IReadOnlyList<Item?> FolderMenu(LayerFolder f, bool allowed,
        Action rename, Action<bool> setVisible, Action<bool> setLocked, Action<bool> setSolo,
        Action delete, Action newFolder)
    {
        var why = allowed ? null : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        return new Item?[]
        {
            new("Rename Folder…", allowed, Act: rename, Tip: why),
            new(f.Visible ? "Hide Folder" : "Show Folder", Act: () => setVisible(!f.Visible)),
            new(f.Locked ? "Unlock Folder" : "Lock Folder", allowed,
                Act: () => setLocked(!f.Locked), Tip: why),
            new("Solo Folder", Checked: f.Solo, Act: () => setSolo(!f.Solo)),
            null,
            new("Delete Folder", allowed, Act: delete, Tip: why),
            null,
            new("New Folder…", allowed, Act: newFolder, Tip: why),
        };
    }

    // The Move to Folder submenu; the caller runs the move itself.
    public static Item MoveTo(IEnumerable<LayerFolder> folders, string? current,
        bool allowed, Action<string?> move)
    {
        var entries = new List<Item?>();
        foreach (var f in folders)
        {
            // Copied out of the loop so each item's Act moves to its own folder.
            var id = f.Id;
            entries.Add(new(f.Name, Checked: current == id, Act: () => move(id)));
        }
        entries.Add(null);
        // A null current means the item sits in no folder, so "No Folder" is checked.
        entries.Add(new("No Folder", Checked: current == null, Act: () => move(null)));
        // The entries aren't disabled themselves; a disabled parent keeps the submenu from
        // opening.
        return new("Move to Folder", allowed,
            Sub: entries,
            Tip: allowed ? null : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
    }

    // One folder row's own drag source and drop target.
    public static void Attach(ListBoxRow row, FolderRow item, DragState state,
        Func<bool> canDrag, Func<IReadOnlyList<(ListBoxRow, FolderRow)>> rows,
        Action<FolderRow, FolderDrop?> drop)
    {
        // The none row can be dropped onto but never dragged.
        if (!item.IsNone)
        {
            var source = DragSource.New();
            source.SetActions(DragAction.Move);
            // The content carries nothing in particular: the drop reads the
            // dragged row from the shared DragState.
            source.OnPrepare += (s, a) =>
            {
                // Returning null cancels the drag before anything is recorded.
                if (!canDrag()) return null;
                state.Dragging = item;
                // A failed set_icon here just means no drag preview — no
                // reason to let it unwind a drag that otherwise works.
                try { s.SetIcon(WidgetPaintable.New(row), 0, 0); }
                catch (Exception ex) when (ex is GLib.GException or InvalidOperationException) { }
                // A string value, so it matches the String-typed drop targets below.
                return ContentProvider.NewForValue(new GObject.Value("layerfolder"));
            };
            source.OnDragEnd += (_, _) =>
            {
                state.Dragging = null;
                Mark(state, null, null);
            };
            row.AddController(source);
        }
        // Enter/motion/leave/drop all fire on the same controller, and the
        // cursor's y decides between "before", "after" and "onto".
        var target = DropTarget.New(GObject.Type.String, DragAction.Move);
        (FolderDrop? drop, string? css) Place(double y)
        {
            var dragged = state.Dragging;
            if (dragged is null) return (null, null);
            // Only visible rows count, so rows folded shut don't shift the drop index.
            var visible = rows().Where(r => r.Item1.GetVisible()).ToList();
            var index = visible.FindIndex(r => r.Item1 == row);
            // The row itself is hidden, so it offers no place.
            if (index < 0) return (null, null);
            var list = visible.Select(r => r.Item2).ToList();
            // Cursor height as a fraction of the row; Math.Max keeps a zero height from dividing
            // by zero. With a 40px row, y = 12 gives 0.3 (onto, for a folder) and y = 8 gives 0.2
            // (before).
            var at = y / Math.Max(1, row.GetHeight());
            // Onto a folder or the none row in its middle half; else the
            // boundary nearer the cursor.
            if (item.IsFolder || item.IsNone)
            {
                if (at > 0.25 && at < 0.75)
                {
                    var onto = LayerFolders.DropOnto(list, dragged, index);
                    return (onto, onto is not null ? Onto : null);
                }
            }
            // Upper half drops at this row's index, lower half at the next.
            var between = LayerFolders.DropBetween(list, dragged, at < 0.5 ? index : index + 1);
            return (between, between is not null ? at < 0.5 ? Before : After : null);
        }
        DragAction Hover(double y)
        {
            var (to, css) = Place(y);
            Mark(state, css is not null ? row : null, css);
            // Zero refuses the drop, so a place LayerFolders rejects shows no mark and can't be
            // dropped on.
            return to is not null ? DragAction.Move : 0;
        }
        target.OnEnter += (_, e) => Hover(e.Y);
        target.OnMotion += (_, e) => Hover(e.Y);
        target.OnLeave += (_, _) => Mark(state, null, null);
        target.OnDrop += (_, e) =>
        {
            // Taken now because drag-end clears state.Dragging, possibly before the idle callback
            // below runs.
            var dragged = state.Dragging;
            // Worked out again from the drop point rather than trusting the last hover.
            var (to, _) = Place(e.Y);
            Mark(state, null, null);
            if (dragged is null || to is null) return false;
            // The move runs after the drop handler has returned, not inside it.
            GLib.Functions.IdleAdd(0, () => { drop(dragged, to); return false; });
            return true;
        };
        row.AddController(target);
    }

    private static void Mark(DragState state, Widget? row, string? css)
    {
        // Every marking class comes off the old row, whichever one it had.
        if (state.Marked is { } old)
        {
            old.RemoveCssClass(Before);
            old.RemoveCssClass(After);
            old.RemoveCssClass(Onto);
        }
        state.Marked = row;
        if (row is not null && css is not null) row.AddCssClass(css);
    }
}
