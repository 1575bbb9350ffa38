using Pango;

namespace Allelin;

/// <summary>
/// The frame for a tool's popup dialog: Cancel/Done buttons, the form,
/// and the small helpers the tool sheets share. One implementation, so
/// the sheets cannot drift apart in how they look or close.
///
/// A concrete sheet builds <see cref="Form"/>, hands it to
/// <see cref="Build"/>, then ends with
/// <c>return Show(parent);</c> — which reports null once the sheet
/// closes any other way (Escape, clicking away). Closing this way runs
/// no handler at all, which is exactly what Cancel is.
/// </summary>
internal abstract class PageToolSheet<T> where T : class
{
    /// <summary>
    /// Set once the dialog has closed by any route. Finish reads it so it never closes a dialog
    /// that is already gone.
    /// </summary>
    protected bool Closed;
    protected readonly Adw.Dialog Dialog = Adw.Dialog.New();
    protected readonly FormGrid Form = new(FormStyle.Sheet);
    protected readonly Gtk.Button CancelButton = Gtk.Button.NewWithLabel("Cancel");

    /// <summary>
    /// Only the first TrySetResult counts. An answer from Finish is not overwritten by the null
    /// that closing sets afterwards.
    /// </summary>
    private readonly TaskCompletionSource<T?> _done = new();

    protected PageToolSheet()
    {
        // Any close (Escape, clicking away, or Finish itself) resolves the task with null. If
        // Finish already set an answer, this null is ignored.
        Dialog.OnClosed += (_, _) =>
        {
            Closed = true;
            _done.TrySetResult(null);
        };

        CancelButton.OnClicked += (_, _) => Finish(null);
    }

    /// <summary>A dropdown of the items, spoken by its name.</summary>
    protected static Gtk.DropDown Popup(string name, IEnumerable<string> items)
    {
        var dropdown = Gtk.DropDown.NewFromStrings([.. items]);
        A11y.Label(dropdown, name);
        return dropdown;
    }

    /// <summary>Runs <paramref name="changed"/> whenever the dropdown changes.</summary>
    protected static void OnSelected(Gtk.DropDown dropdown, Action changed)
    {
        // Notify fires for every property change, so only "selected" is passed on.
        dropdown.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected")
            {
                changed();
            }
        };
    }

    /// <summary>A dropdown's row, clamped at the first while nothing is chosen.</summary>
    protected static int Index(Gtk.DropDown dropdown) =>
        dropdown.GetSelected() == uint.MaxValue
            ? 0
            : (int)dropdown.GetSelected();

    /// <summary>A line of an entry and what it is for, spoken as one name.</summary>
    protected static Gtk.Entry Field(string name, int chars = 0, string text = "")
    {
        var entry = Gtk.Entry.New();
        entry.SetText(text);
        if (chars > 0)
        {
            entry.SetWidthChars(chars);
        }

        A11y.Label(entry, name);
        return entry;
    }

    /// <summary>A label that wraps, in the sheet's quieter colour.</summary>
    protected static Gtk.Label Muted(string text = "")
    {
        var label = Gtk.Label.New(text);
        label.SetXalign(0f);
        label.SetWrap(true);
        label.AddCssClass("rs-dim");
        return label;
    }

    /// <summary>Boxes side by side at the sheet's small gap.</summary>
    protected static Gtk.Box Line(params Gtk.Widget[] widgets) =>
        FormGrid.Line(FormStyle.Sheet.SubGap, widgets);

    /// <summary>
    /// Rows in pairs, so no widget is wider than a control and its note
    /// put together.
    /// </summary>
    protected static Gtk.Box Pairs(params Gtk.Widget[] widgets)
    {
        var cells = new List<Gtk.Widget>();
        // Widgets are taken two at a time. With an odd count the last widget is not placed.
        for (var i = 0; i + 1 < widgets.Length; i += 2)
        {
            cells.Add(FormGrid.Line(FormStyle.Sheet.SubGap, widgets[i], widgets[i + 1]));
        }

        return FormGrid.Line(FormStyle.Sheet.PairGap, [.. cells]);
    }

    /// <summary>A quiet note inline with its control, never a row.</summary>
    protected static Gtk.Label Small(string text) => FormGrid.SubLabel(text);

    /// <summary>A dimmed note filling the width its row gives it.</summary>
    protected static Gtk.Label NoteBeside(string text = "") => FormGrid.NoteBeside(text);

    /// <summary>Groups a row's cells as one section.</summary>
    protected static void Section(params Gtk.Widget[] cells) => SheetRows.Section(cells);

    /// <summary>A control stacked over the note it belongs with.</summary>
    protected static Gtk.Box Under(Gtk.Widget control, Gtk.Label note) =>
        SheetRows.Under(control, note);

    /// <summary>Raises a label's last line next to a tall control.</summary>
    protected static void Top(Gtk.Label label) => SheetRows.Top(label);

    /// <summary>A quiet name beside a control.</summary>
    protected static Gtk.Label MutedValue(string text = "") => SheetRows.MutedValue(text);

    /// <summary>
    /// A dropdown over a tool's areas. A selection landing on a choice
    /// that is not enabled is set back to the last one.
    /// </summary>
    protected static Gtk.DropDown ScopePopup(SheetScopeModel scope, string name)
    {
        var dropdown = Popup(name, scope.Choices.Select(c => c.Title));

        // The last enabled row, restored when the user picks a disabled one.
        var last = (uint)scope.IndexOf(scope.Initial);
        dropdown.SetSelected(last);

        OnSelected(
            dropdown,
            () =>
            {
                var chosen = Index(dropdown);
                if (!scope.Choices[chosen].Enabled)
                {
                    // This SetSelected fires the notify again. That pass lands on an enabled row,
                    // so it stops there.
                    dropdown.SetSelected(last);
                    return;
                }

                last = (uint)chosen;
            });
        return dropdown;
    }

    /// <summary>
    /// Lays out the sheet: heading, form, what goes below it, and the
    /// Cancel/OK row with the suggested button last.
    /// </summary>
    protected void Build(
        string title,
        string note,
        int width,
        Gtk.Button primary,
        IEnumerable<Gtk.Widget>? below = null,
        IEnumerable<Gtk.Widget>? leading = null,
        bool noteUnder = false)
    {
        primary.AddCssClass("suggested-action");

        List<Gtk.Widget> widgets =
        [
            FormGrid.Head(title, note, width / 8),
            Form.Grid,
        ];

        var belowWidgets = (below ?? []).ToList();
        // With noteUnder, the last two widgets below the form are stacked in one vertical box.
        // With fewer than two, the list is used as it is.
        if (noteUnder && belowWidgets.Count >= 2)
        {
            var pair = Gtk.Box.New(Gtk.Orientation.Vertical, FormStyle.Sheet.RowSpacing);
            foreach (var widget in belowWidgets.Skip(belowWidgets.Count - 2))
            {
                pair.Append(widget);
            }

            belowWidgets = [.. belowWidgets.Take(belowWidgets.Count - 2), pair];
        }

        widgets.AddRange(belowWidgets);
        widgets.Add(
            FormGrid.ButtonRow(FormStyle.Sheet, leading ?? [], [CancelButton, primary]));

        Dialog.SetTitle(title);
        Dialog.AddCssClass(FormStyle.Sheet.CssClass);
        Dialog.SetChild(FormGrid.SheetContent([.. widgets]));
        Dialog.SetContentWidth(width);
        Dialog.SetFollowsContentSize(true);
        // Enter activates the suggested button.
        Dialog.SetDefaultWidget(primary);
    }

    /// <summary>Finish now, closing the dialog.</summary>
    protected void Finish(T? answer)
    {
        // The answer is set before closing. The OnClosed handler then finds the task done, and its
        // null cannot replace the answer.
        _done.TrySetResult(answer);
        if (!Closed)
        {
            Dialog.Close();
        }
    }

    /// <summary>
    /// Shows the sheet and waits: the answer, or null closed any other
    /// way.
    /// </summary>
    protected Task<T?> Show(Gtk.Window parent)
    {
        // The task resolves through Finish or through any close, whichever comes first.
        A11y.Present(Dialog, parent);
        return _done.Task;
    }

    /// <summary>The chosen folder, or a prompt when there is none.</summary>
    protected static void ShowFolder(Gtk.Label label, string? folder)
    {
        label.SetText(folder is null ? "Choose a folder" : PageTools.ShortPath(folder));
        // The tooltip holds the full path, which the label may shorten. It is empty when no folder
        // is chosen.
        label.SetTooltipText(folder ?? "");
    }

    /// <summary>A folder's path, shortened in the middle to the width its cell gives it.</summary>
    protected static Gtk.Label FolderLabel()
    {
        var label = MutedValue();
        // Middle ellipsis keeps both the start and the end of the path readable.
        label.SetEllipsize(EllipsizeMode.Middle);
        label.SetHexpand(true);
        return label;
    }
}
