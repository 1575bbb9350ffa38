/*
 * Shows a sheet of site-report options filled from a starting SiteReportOptions and returns,
 * through the task from AskAsync, either a copy of those options updated from the controls or
 * null. Drop builds each dropdown from a (key, label) list, and Key reads it back through the same
 * list, so dropdown position is what links a stored key to its label. Options is rebuilt from the
 * widgets on every read, and the scope handler uses it to keep Save enabled only while something
 * is listed. Save and closing both complete one shared TaskCompletionSource, and the first to do
 * so wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Adw;
using Gtk;

namespace Allelin;

/// <su><c>File → Site Report…</c>: the generation options.</su>
internal sealed class SiteReportSheet
{
    readonly Adw.Dialog _dialog = Adw.Dialog.New();

    readonly Entry _title = Entry.New();
    readonly Entry _project = Entry.New();
    readonly Entry _weather = Entry.New();
    readonly Entry _attendees = Entry.New();
    readonly TextView _notes = TextView.New();

    /// <summary>
    /// The options the sheet opened with; Options copies it with a with-expression, so any field
    /// the sheet has no control for passes through unchanged.
    /// </summary>
    readonly SiteReportOptions _start;
    /// <summary>
    /// The scope choices built from the starting counts, kept so Key can map the scope dropdown's
    /// position back to its key.
    /// </summary>
    readonly IReadOnlyList<(string Key, string Label)> _scopes;
    readonly DropDown _scope;
    readonly DropDown _group;
    readonly DropDown _page;
    readonly DropDown _photos;
    readonly CheckButton _resolved = CheckButton.NewWithLabel("Include resolved items");
    readonly Button _save = Button.NewWithLabel("Save Report…");
    readonly Button _cancel = Button.NewWithLabel("Cancel");

    /// <summary>
    /// Completed by Save with the current options, or with null by the Closed handler; TrySetResult
    /// makes whichever comes second a no-op.
    /// </summary>
    readonly TaskCompletionSource<SiteReportOptions?> _done = new();
    bool _closed;

    SiteReportSheet(SiteReportOptions start)
    {
        _start = start;
        _scopes = SitePhotosText.ScopeChoices(start.Counts);
        _scope = Drop(_scopes, start.Scope);
        _group = Drop(SitePhotosText.GroupChoices, start.GroupBy);
        _page = Drop(SitePhotosText.PageChoices, start.PageSize);
        _photos = Drop(SitePhotosText.PhotoChoices, start.PhotoSize);
        foreach (var (widget, label) in new (Widget What, string Text)[]
        {
            (_scope, "Items"), (_title, "Title"), (_project, "Project"),
            (_weather, "Weather"), (_attendees, "Attendees"), (_notes, "Notes"),
            (_group, "Group by"), (_page, "Page size"), (_photos, "Photos"),
        })
        {
            A11y.Label(widget, label);
        }
        A11y.Label(_project, "Project");
        A11y.Label(_weather, "Weather");
        A11y.Label(_attendees, "Attendees");
        A11y.Label(_notes, "Notes");
        _title.SetText(start.Title);
        _project.SetText(start.Project);
        _weather.SetText(start.Weather);
        _attendees.SetText(start.Attendees);
        // The length -1 inserts the whole notes string; word-char wrapping lets long words break,
        // matching the scroller below, which has no horizontal scrollbar.
        _notes.GetBuffer().SetText(start.Notes, -1);
        _notes.SetWrapMode(WrapMode.WordChar);
        _resolved.SetActive(start.IncludeResolved);
        _resolved.SetTooltipText("Completed, accepted, cancelled and closed items");

        var style = FormStyle.Sheet;
        foreach (var entry in new[] { _title, _project, _weather, _attendees })
        {
            FormGrid.FixWidth(entry, style.Wide);
        }
        var notes = ScrolledWindow.New();
        notes.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The notes box is as wide as the wide entries and 70 pixels tall, and gains a vertical
        // scrollbar when the text is longer.
        notes.SetSizeRequest(style.Wide, 70);
        notes.SetChild(_notes);
        notes.AddCssClass("frame");
        var grid = new FormGrid(style);
        grid.Row("Items:", _scope, FormWidth.Wide);
        grid.Section();
        grid.Row("Title:", _title, FormWidth.Natural);
        grid.Row("Project:", _project, FormWidth.Natural);
        grid.Row("Weather:", _weather, FormWidth.Natural);
        grid.Row("Attendees:", _attendees, FormWidth.Natural);
        grid.Row("Notes:", notes, FormWidth.Natural, _notes, true);
        grid.Section();
        grid.Row("Group by:", _group, FormWidth.Wide);
        grid.Value(_resolved, FormWidth.Natural);
        grid.Row("Page size:", _page, FormWidth.Wide);
        grid.Row("Photos:", _photos, FormWidth.Wide);

        _save.AddCssClass("suggested-action");
        _save.OnClicked += (_, _) =>
        {
            if (_closed) return;
            // The result is set before Close, so the Closed handler's TrySetResult(null) finds the
            // task already done and the options are kept.
            _done.TrySetResult(Options);
            _dialog.Close();
        };
        _cancel.OnClicked += (_, _) => _dialog.Close();
        _scope.OnNotify += (_, e) =>
        {
            // Only a change of the selected item matters; other property notifications are
            // ignored.
            if (e.Pspec.GetName() == "selected")
            {
                // Save is enabled only while the options for the chosen scope list at least one
                // item; the same test runs once below for the starting selection.
                _save.SetSensitive(Options.Listed > 0);
            }
        };
        _save.SetSensitive(Options.Listed > 0);

        var body = FormGrid.SheetContent(
        [
            FormGrid.Head("Site Report", "A PDF for the contractor: a cover, one "
                + "block per item with its location on the sheet and its photos, and a summary. "
                + "The drawing is not changed.", 60),
            grid.Grid,
            FormGrid.ButtonRow(style, [], [_cancel, _save]),
        ]);

        _dialog.SetTitle("Site Report");
        _dialog.AddCssClass(style.CssClass);
        _dialog.SetChild(body);
        _dialog.SetContentWidth(520);
        _dialog.SetFollowsContentSize(true);
        _dialog.OnClosed += (_, _) =>
        {
            _closed = true;
            _done.TrySetResult(null);
        };
    }

    /// <su>A dropdown keeps its choices in a fixed order, the key the report
    /// stores paired with the shown label; the given key starts selected.</su>
    static DropDown Drop(
        IReadOnlyList<(string Key, string Label)> choices,
        string? key)
    {
        // Labels are added in list order, so dropdown position i is choices[i] both here and in
        // Key.
        var dropDown = DropDown.NewFromStrings([.. choices.Select(c => c.Label)]);
        // A key not among the choices, null included, gives IndexOf -1, which Math.Max raises to
        // 0, the first choice.
        dropDown.SetSelected((uint)Math.Max(0, choices.Select(c => c.Key).ToList().IndexOf(key!)));
        return dropDown;
    }

    /// <su>The options as the dialog's controls say them; a selection out of
    /// range takes the first choice.</su>
    SiteReportOptions Options => _start with
    {

        Scope = Key(_scope, _scopes),
        Title = _title.GetText(),
        Project = _project.GetText(),
        Weather = _weather.GetText(),
        Attendees = _attendees.GetText(),
        Notes = _notes.GetBuffer().Text ?? "",
        GroupBy = Key(_group, SitePhotosText.GroupChoices),
        IncludeResolved = _resolved.GetActive(),
        PageSize = Key(_page, SitePhotosText.PageChoices),
        PhotoSize = Key(_photos, SitePhotosText.PhotoChoices),
    };

    static string Key(DropDown dropDown,
        IReadOnlyList<(string Key, string Label)> choices)
    {
        var index = dropDown.GetSelected();
        // GetSelected is unsigned, so a position past the end, such as GTK's no-selection value
        // 4294967295, fails the test and falls back to the first key.
        return index < choices.Count ? choices[(int)index].Key : choices[0].Key;

    }

    /// <su>The options to print the report with — the snapshot is built when a
    /// button is pressed, with whatever the sheet holds now. Null when the
    /// dialog is closed another way.</su>
    public static Task<SiteReportOptions?> AskAsync(
        Gtk.Window parent, SiteReportOptions start)
    {
        var sheet = new SiteReportSheet(start);
        A11y.Present(sheet._dialog, parent);
        sheet._save.GrabFocus();
        return sheet._done.Task;

    }
}
