/*
 * Shows a sheet that asks which parts of the markups' notes go into a client copy and which
 * markups are left out, starting from the options used last time. AskAsync builds and presents the
 * sheet, then returns a task that Save completes with options read from the widgets, or that
 * closing the dialog completes with null. Every check box and the markups drop-down refresh the
 * count line, which asks the summary what the current options would keep. The _closed flag is set
 * when the dialog closes, and from then on Save and the count refresh do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Allelin;

// The Send to Client sheet: which parts of the markups' notes a client copy keeps,
// which markups are left out of it, and how many are still going.
internal sealed class ClientCopySheet
{
    private readonly ClientCopySummary _summary;
    /// <summary>
    /// Set only by the dialog's OnClosed handler; Save and UpdateCount test it so nothing acts on
    /// the sheet once it has closed.
    /// </summary>
    private bool _closed;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Gtk.CheckButton _comments = Gtk.CheckButton.NewWithLabel("Comments, replies and column values");
    private readonly Gtk.CheckButton _status = Gtk.CheckButton.NewWithLabel("Markup status (Accepted, Rejected…)");
    private readonly Gtk.CheckButton _authors = Gtk.CheckButton.NewWithLabel("Who made each markup");
    private readonly Gtk.CheckButton _dates = Gtk.CheckButton.NewWithLabel("When");
    /// <summary>
    /// Each pair keeps a summary row with its check box, so Checked can turn the ticked boxes back
    /// into row names.
    /// </summary>
    private readonly List<(ClientCopyRow Row, Gtk.CheckButton Check)> _statuses = new();
    private readonly List<(ClientCopyRow Row, Gtk.CheckButton Check)> _layers = new();
    private readonly List<(ClientCopyRow Row, Gtk.CheckButton Check)> _subjects = new();
    private readonly Gtk.DropDown _markups = Gtk.DropDown.NewFromStrings(ClientCopyText.MarkupChoices.ToArray());
    private readonly Gtk.Label _count = Gtk.Label.New("");
    private readonly Gtk.Button _save = Gtk.Button.NewWithLabel("Save Copy…");
    private readonly Gtk.Button _cancel = Gtk.Button.NewWithLabel("Cancel");
    /// <summary>
    /// Completed once: TrySetResult means whichever of Save or closing runs first decides the
    /// result, and any later attempt is ignored.
    /// </summary>
    private readonly TaskCompletionSource<ClientCopyOptions?> _done = new();

    private ClientCopySheet(ClientCopySummary summary, ClientCopyOptions last)
    {
        _summary = summary;
        Build(last);
        // Closing by any route, Cancel included, ends the task with null unless Save has already
        // set the options.
        _dialog.OnClosed += (_, _) =>
        {
            _closed = true;
            _done.TrySetResult(null);
        };
    }

    // Shows the sheet over the window; the task ends with the chosen options, or null
    // once the sheet is closed without saving.
    public static Task<ClientCopyOptions?> AskAsync(Gtk.Window parent, ClientCopySummary summary, ClientCopyOptions last)
    {
        var sheet = new ClientCopySheet(summary, last);
        A11y.Present(sheet._dialog, parent);
        sheet._save.GrabFocus();
        return sheet._done.Task;
    }

    private void Build(ClientCopyOptions last)
    {
        _comments.SetActive(last.Comments);
        _status.SetActive(last.Status);
        _authors.SetActive(last.Authors);
        _dates.SetActive(last.Dates);
        _comments.SetTooltipText("Notes typed on markups, their replies and custom column values. A text box's or a measurement's own text always stays.");
        _status.SetTooltipText("The review status set on each markup. Off, every kept markup is sent without one.");
        // The drop-down's index comes straight from the remembered options; Options reads it back,
        // and only index 1 counts as true.
        _markups.SetSelected((uint)last.MarkupsIndex);
        A11y.Label(_markups, "Markups", null);
        _count.SetXalign(0f);
        _count.SetWrap(true);
        _count.AddCssClass("rs-form-note");
        A11y.Label(_count, "Markups going", null);

        var form = new FormGrid(FormStyle.Sheet);
        form.Row("They see:", _comments, FormWidth.Natural, _comments, false);
        foreach (var check in new[] { _status, _authors, _dates })
            form.Value(check, FormWidth.Natural);

        var statusesLabel = Sub("Markups with these statuses");
        // Only the first sub-label opens the section, so the layer and subject lists follow it at
        // normal row spacing.
        Section(form.Row("Leave out:", statusesLabel, FormWidth.Natural, null, false), statusesLabel);
        form.Value(ListOf(_statuses, _summary.Statuses, last.ExcludeStatuses, true, "No statuses in use", "Markups with these statuses"), FormWidth.Natural);
        form.Value(Sub("Markups on these layers"), FormWidth.Natural);
        // Layers pass LayersRemembered instead of true, so ClientCopySummary.Ticked decides
        // whether the remembered layer names are taken as a list.
        form.Value(ListOf(_layers, _summary.Layers, last.ExcludeLayers, last.LayersRemembered, "No markup layers", "Markups on these layers"), FormWidth.Natural);
        form.Value(Sub("Markups with these subjects"), FormWidth.Natural);
        form.Value(ListOf(_subjects, _summary.Subjects, last.ExcludeSubjects, true, "No markups", "Markups with these subjects"), FormWidth.Natural);
        Section(form.Row("Markups:", _markups, FormWidth.Natural, _markups, false), _markups);
        var grid = form.Grid;

        foreach (var check in new[] { _comments, _status, _authors, _dates })
            check.OnToggled += (_, _) => UpdateCount();
        // OnNotify fires for every property change, so the name filter below keeps the count from
        // refreshing on unrelated changes.
        _markups.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected")
                UpdateCount();
        };

        _save.AddCssClass("suggested-action");
        _save.OnClicked += (_, _) =>
        {
            if (_closed)
                return;
            // The options are stored before Close, so the null that OnClosed then tries to set is
            // ignored.
            _done.TrySetResult(Options);
            _dialog.Close();
        };
        _cancel.OnClicked += (_, _) => _dialog.Close();

        var content = FormGrid.SheetContent(new Gtk.Widget[]
        {
            FormGrid.Head("Send to Client", "A copy for someone outside the firm. Only what you choose here goes with the markups; everything else is taken out of the copy, not just hidden. The original is not changed.", 60),
            grid,
            _count,
            FormGrid.ButtonRow(FormStyle.Sheet, Array.Empty<Gtk.Widget>(), new Gtk.Widget[] { _cancel, _save }),
        });
        _dialog.SetTitle("Send to Client");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(560);
        _dialog.SetFollowsContentSize(true);
        // Runs once the widgets hold the remembered values, so the count is right before the user
        // touches anything.
        UpdateCount();
    }

    private static Gtk.Label Caption(string text)
    {
        var label = Gtk.Label.New(text);
        label.SetXalign(0f);
        label.AddCssClass("rs-form-note");
        return label;
    }

    private static Gtk.Label Sub(string text)
    {
        var label = FormGrid.SubLabel(text);
        label.SetXalign(0f);
        label.SetHalign(Gtk.Align.Start);
        return label;
    }

    // Opens a section: the row's label and its field both drop by the gap between sections.
    private static void Section(Gtk.Label label, Gtk.Widget field)
    {
        // The row spacing already applies, so only the difference is added: if SectionSpacing were
        // 18 and RowSpacing 6, both the label and the field would get a top margin of 12.
        int gap = FormStyle.Sheet.SectionSpacing - FormStyle.Sheet.RowSpacing;
        label.SetMarginTop(gap);
        field.SetMarginTop(gap);
    }

    // A short scrolling list of check boxes, one per row, ticked as last time.
    private Gtk.Widget ListOf(List<(ClientCopyRow Row, Gtk.CheckButton Check)> into, IReadOnlyList<ClientCopyRow> rows, IReadOnlyList<string> remembered, bool rememberedIsList, string empty, string name)
    {
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        box.SetMarginStart(6);
        box.SetMarginEnd(6);
        box.SetMarginTop(4);
        box.SetMarginBottom(4);
        // With no rows, a caption stands in the box and the paired list stays empty.
        if (rows.Count == 0)
            box.Append(Caption(empty));
        foreach (var row in rows)
        {
            var check = Gtk.CheckButton.NewWithLabel(ClientCopyText.RowTitle(row.Name, row.Count, row.Hidden));
            // Whether a box starts ticked comes from the summary, which matches the row against
            // the remembered names.
            check.SetActive(ClientCopySummary.Ticked(row, remembered, rememberedIsList));
            // List boxes refresh the count the same way the top check boxes do, because leaving
            // markups out changes how many are going.
            check.OnToggled += (_, _) => UpdateCount();
            box.Append(check);
            into.Add((row, check));
        }
        var scroller = Gtk.ScrolledWindow.New();
        scroller.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        // The box stays 84 pixels high at most, so longer lists scroll vertically inside the
        // frame.
        scroller.SetSizeRequest(380, 84);
        scroller.SetMaxContentHeight(84);
        scroller.SetChild(box);
        scroller.AddCssClass("frame");
        A11y.Label(scroller, name, null);
        return scroller;
    }

    private static IReadOnlyList<string> Checked(List<(ClientCopyRow Row, Gtk.CheckButton Check)> list) =>
        list.Where(x => x.Check.GetActive()).Select(x => x.Row.Name).ToArray();

    /// <summary>
    /// Built again on each call, so it always reflects the widgets at that moment; the final
    /// argument is always true, whatever the sheet shows.
    /// </summary>
    private ClientCopyOptions Options =>
        new(_markups.GetSelected() == 1u, _comments.GetActive(), _status.GetActive(), _authors.GetActive(), _dates.GetActive(),
            Checked(_statuses), Checked(_layers), Checked(_subjects), true);

    private void UpdateCount()
    {
        // A toggle that arrives after the sheet closes leaves the label alone.
        if (!_closed)
            _count.SetLabel(_summary.CountLine(Options));
    }
}
