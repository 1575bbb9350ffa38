/*
 * A small modal form that collects a note and a status for a new item and hands them back through
 * a task. The heading shows the item's photo count. Add completes the task with the note text and
 * the selected status, and any close completes it with null. Since TrySetResult keeps only the
 * first result, the close that Add itself triggers leaves Add's tuple in place.
 */
using System.Threading.Tasks;
using Adw;
using Gtk;

namespace Allelin;

/// <summary>
/// Adds an item: its note and its status, with the count of its photos in the heading.
/// </summary>
internal sealed class SiteItemSheet
{
    readonly Adw.Dialog _dialog = Adw.Dialog.New();
    readonly Gtk.TextView _note = Gtk.TextView.New();
    readonly Gtk.DropDown _status;
    readonly System.Collections.Generic.IReadOnlyList<string> _statuses;
    readonly System.Threading.Tasks.TaskCompletionSource<(string Note, string Status)?> _done = new();
    /// <summary>
    /// Set when the dialog closes, so a late Add click can't report anything.
    /// </summary>
    bool _closed;

    SiteItemSheet(string heading, System.Collections.Generic.IReadOnlyList<string> statuses, int photos)
    {
        _statuses = statuses;
        _status = Gtk.DropDown.NewFromStrings(statuses.ToArray());
        // The first given status is preselected.
        _status.SetSelected(0);
        A11y.Label(_status, "Status", null);
        // Enter in this box is a break, not "default here": a note is often a paragraph.
        _note.SetWrapMode(WrapMode.WordChar);
        // Tab moves focus out of the note instead of inserting a tab character.
        _note.SetAcceptsTab(false);
        A11y.Label(_note, "Note", null);

        var style = FormStyle.Sheet;
        var scroller = Gtk.ScrolledWindow.New();
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetSizeRequest(320, 86);
        scroller.SetChild(_note);
        scroller.AddCssClass("frame");

        var add = Gtk.Button.NewWithLabel("Add Item");
        var cancel = Gtk.Button.NewWithLabel("Cancel");
        add.AddCssClass("suggested-action");
        add.OnClicked += delegate
        {
            if (_closed) return;
            // A null buffer text becomes an empty note.
            _done.TrySetResult((_note.GetBuffer().Text ?? "", Status));
            _dialog.Close();
        };
        cancel.OnClicked += delegate { _dialog.Close(); };

        var grid = new FormGrid(style);
        grid.Row("Note:", scroller, FormWidth.Natural, _note, tall: true);
        grid.Row("Status:", _status, FormWidth.Short, null, tall: false);

        var content = FormGrid.SheetContent(
            FormGrid.Head(heading, SitePhotosText.PhotosCount(photos), 60),
            grid.Grid,
            FormGrid.ButtonRow(style, [], cancel, add));

        _dialog.SetTitle(heading);
        _dialog.AddCssClass(style.CssClass);
        _dialog.SetChild(content);
        // The width adds up the margins, the label column, the gutter and the 320-pixel note box.
        _dialog.SetContentWidth(style.MarginStart + style.LabelWidth + style.Gutter + 320 + style.MarginEnd);
        _dialog.SetFollowsContentSize(true);
        _dialog.OnClosed += delegate
        {
            _closed = true;
            _done.TrySetResult(null);
        };
    }

    string Status
    {
        get
        {
            var at = _status.GetSelected();
            // With an empty status list, GetSelected gives GTK's invalid position, which is not
            // below the count, so "Open" is returned.
            return (long)at < _statuses.Count ? _statuses[(int)at] : "Open";
        }
    }

    /// <summary>
    /// The note to add and its status, picked from the given statuses, or null when the form was cancelled.
    /// </summary>
    public static Task<(string Note, string Status)?> AskAsync(
        Gtk.Window parent, string heading, System.Collections.Generic.IReadOnlyList<string> statuses,
        int photos)
    {
        var sheet = new SiteItemSheet(heading, statuses, photos);
        A11y.Present(sheet._dialog, parent);
        // Focus goes to the note so typing starts there.
        sheet._note.GrabFocus();
        return sheet._done.Task;
    }
}
