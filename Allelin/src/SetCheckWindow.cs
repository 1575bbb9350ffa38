using Adw;
using Gio;
using Gsk;
using Gdk;
using Graphene;

using Gtk;
using GLib;
using GObject;
using Pango;
using Microsoft.Win32.SafeHandles;
using Task = System.Threading.Tasks.Task;
using Array = System.Array;
using Box = Gtk.Box;

namespace Allelin;

/// <summary>
/// The Check Set results window. It runs the check and lists the findings, which a filter
/// can narrow. From the list the user can go to a finding, ignore it or bring it back, or
/// export the report.
/// </summary>
internal sealed class SetCheckWindow
{
    private readonly Adw.Window _window = Adw.Window.New();
    private readonly Gtk.Label _summary = Gtk.Label.New("");
    private readonly Gtk.Button _go = Gtk.Button.NewWithLabel("Go To");
    private readonly Gtk.Button _ignore = Gtk.Button.NewWithLabel("Ignore");
    private readonly Gtk.MenuButton _export = Gtk.MenuButton.New();
    private readonly Gtk.Button _run = Gtk.Button.NewWithLabel("Run Again");
    private readonly Gtk.Button _done = Gtk.Button.NewWithLabel("Done");
    private readonly int _sheetChars;
    private readonly ReviewTable _table;
    private readonly Gtk.ListBox _list;
    private readonly Gtk.DropDown _filter;
    private readonly bool _set;
    private bool _running;
    private bool _closed;
    private CheckReport _report = CheckReport.Empty;
    private IReadOnlyList<CheckFinding> _shown = Array.Empty<CheckFinding>();

    /// <summary>
    /// Runs the check and returns the report. The message is set when nothing could be read
    /// at all.
    /// </summary>
    public Func<Task<(CheckReport Report, string? Error)>> RunCheck { get; init; } =
        () => System.Threading.Tasks.Task.FromResult<(CheckReport, string?)>((CheckReport.Empty, null));

    /// <summary>Shows the finding's sheet.</summary>
    public Func<CheckFinding, Task> ShowFinding { get; init; } = _ => Task.CompletedTask;

    /// <summary>Leaves these findings out of (or back into) the report, and remembers the choice with the document.</summary>
    public Func<IReadOnlyList<CheckFinding>, bool, Task> IgnoreFindings { get; init; } = (_, _) => Task.CompletedTask;

    /// <summary>Writes the report as a PDF, a workbook or a CSV file.</summary>
    public Func<string, CheckReport, Task> ExportReport { get; init; } = (_, _) => Task.CompletedTask;

    public event System.Action? Closed;
    public bool IsClosed => _closed;

    /// <summary>The last report, empty until the first run comes back.</summary>
    public CheckReport Report => _report;

    public SetCheckWindow(bool set, SimpleActionGroup exportActions)
    {
        _set = set;
        // A set's sheet column is 30 characters wide, wider than a single document's 18
        // (Widths[1]). Widths is static, so it is already filled in when this constructor runs.
        _sheetChars = set ? 30 : Widths[1];
        _window.SetTitle("Check Set");
        _window.SetDefaultSize(900, 520);
        _window.SetSizeRequest(640, 320);

        // The summary and the filter share the row above the list.
        _summary.SetXalign(0);
        _summary.SetWrap(true);
        _summary.SetHexpand(true);
        _summary.SetValign(Align.Center);
        _summary.AddCssClass("rs-form-note");
        _summary.SetMarginTop(2);
        _filter = DropDown.NewFromStrings(SetCheck.FilterTitles.ToArray());
        _filter.SetSelected(0);
        _filter.SetValign(Align.Center);
        A11y.Label(_filter, "Show", "Which findings the list shows");
        // The dropdown sends notifications for several properties; only a change of "selected"
        // refills the list.
        _filter.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected") Fill();
        };
        var head = Box.New(Orientation.Horizontal, FormStyle.Sheet.PairGap);
        head.Append(_summary);
        head.Append(_filter);

        _table = new ReviewTable([
            ("Severity", Widths[0], false),
            ("Sheet", _sheetChars, false),
            ("Finding", 0, true)]);
        _list = _table.List;
        _list.SetSelectionMode(SelectionMode.Multiple);
        A11y.Label(_list, "Findings", "Each finding's severity, sheet and what to look at; Enter or a double-click shows it");
        _list.OnRowActivated += (_, _) => _ = GoAsync();
        _list.OnSelectedRowsChanged += (_, _) => SelectionChanged();

        // The Export menu, then Go To, Ignore, Run Again and Done.
        var export = Menu.New();
        foreach (var (title, kind) in SetCheck.Exports)
            export.Append(title, "setcheck.export::" + kind);
        _export.SetLabel("Export");
        _export.SetMenuModel(export);
        _export.SetTooltipText("Write the report as a PDF, an Excel workbook or a CSV file");
        _window.InsertActionGroup("setcheck", exportActions);
        _go.SetTooltipText("Show the finding on its sheet (a double-click does too)");
        _ignore.SetTooltipText("Leave this finding out of the report; it is remembered with the document (a set: in .allelin/set.json)");
        _run.SetTooltipText("Read the sheets again");
        _go.OnClicked += (_, _) => _ = GoAsync();
        _ignore.OnClicked += (_, _) => _ = ToggleIgnoredAsync();
        _run.OnClicked += (_, _) => _ = RunAsync();
        _done.OnClicked += (_, _) => _window.Close();
        _done.AddCssClass("suggested-action");
        var buttonRow = FormGrid.ButtonRow(
            FormStyle.Sheet, [_go, _ignore, _export], [_run, _done]);

        var content = FormGrid.SheetContent([ReviewSheet.Headed("Check Set", head), _table.View, buttonRow]);
        var header = Adw.HeaderBar.New();
        var toolbar = ToolbarView.New();
        toolbar.AddTopBar(header);
        toolbar.SetContent(content);
        _window.SetContent(toolbar);
        _window.SetDefaultWidget(_done);
        _window.AddCssClass(FormStyle.Sheet.CssClass);
        // _closed is set before the window goes, so any run or ignore still being awaited finds it
        // and touches no widgets. Returning false lets the close go ahead.
        _window.OnCloseRequest += (_, _) =>
        {
            _closed = true;
            Closed?.Invoke();
            return false;
        };
        // Sets the buttons' starting state while nothing is selected yet.
        SelectionChanged();
    }

    public void Present(Gtk.Window owner)
    {
        _window.SetTransientFor(owner);
        _window.Present();
        _ = RunAsync();
    }

    /// <summary>Brings the open window to the front.</summary>
    public void Activate() => _window.Present();

    /// <summary>
    /// Reads the sheets again; a second run while one is going is ignored.
    /// </summary>
    public async Task RunAsync()
    {
        // One run at a time, and none once closed. Each Present starts a run too, so this guard
        // also covers a Run Again click while that run is going.
        if (_running || _closed) return;
        _running = true;
        _run.SetSensitive(false);
        _summary.SetLabel(_set ? SetCheck.LookingSet(_report.Files) : "Reading the sheets…");
        var (report, error) = await RunCheck();
        // A closed window is never refilled. _running stays set, but the _closed check above
        // already stops any later run.
        if (_closed) return;
        // _running is cleared before Fill, so Fill writes the new summary instead of keeping
        // "Reading…", and SelectionChanged can turn Ignore and Export back on.
        _running = false;
        _run.SetSensitive(true);
        _report = report;
        Fill(error);
    }

    /// <summary>
    /// GTK reports "nothing selected" as the largest unsigned value. Cast to int that is -1, and
    /// the clamp turns it into 0, the first filter.
    /// </summary>
    private CheckFilter Filter =>
        (CheckFilter)Math.Clamp((int)_filter.GetSelected(), 0, 3);

    private void Fill(string? error = null)
    {
        // _shown keeps the list's row order. Selected depends on row i being _shown[i].
        _shown = SetCheck.Shown(_report, Filter);
        _list.RemoveAll();
        foreach (var finding in _shown)
        {
            var severity = ReviewTable.Text(finding.SeverityText, Widths[0],
                finding.IsError && !finding.Ignored, finding.Ignored);
            if (finding.IsError && !finding.Ignored) severity.AddCssClass("error");
            var sheet = ReviewTable.Text(finding.SheetText(_set), _sheetChars, true, finding.Ignored);
            sheet.SetTooltipText(finding.SheetText(_set));
            var message = ReviewTable.Text(finding.Message, 0, false, finding.Ignored);
            var row = _table.Row(severity, sheet, message);
            var check = SetCheck.CheckName(finding.Check);
            row.SetTooltipText(finding.Message + (check.Length > 0 ? " (" + check + ")" : ""));
            A11y.Label(row, $"{finding.SeverityText}, {finding.SheetText(_set)}: {finding.Message}");
            _list.Append(row);
        }
        // Fill can run during a check when the filter changes; the "Reading…" text then stays
        // until the run comes back.
        _summary.SetLabel(error != null ? SetCheck.Failed(error)
            : _running ? _summary.GetLabel() : SetCheck.Summary(_report));
        SelectionChanged();
    }

    /// <summary>The selected shown findings, in the list's order.</summary>
    private IReadOnlyList<CheckFinding> Selected
    {
        get
        {
            var picked = new List<CheckFinding>();
            // Only the first _shown.Count rows are read, matching the rows Fill appended in the
            // same order.
            for (int i = 0; i < _shown.Count; i++)
            {
                var row = _list.GetRowAtIndex(i);
                if (row is not null && row.IsSelected()) picked.Add(_shown[i]);
            }
            return picked;
        }
    }

    private void SelectionChanged()
    {
        var selected = Selected;
        _go.SetSensitive(selected.Count == 1);
        // Ignore and Export stay off while a run is going, because that run's report replaces
        // _report when it comes back.
        _ignore.SetSensitive(selected.Count > 0 && !_running);
        _ignore.SetLabel(SetCheck.IgnoreTitle(selected));
        _export.SetSensitive(_report.Findings.Count > 0 && !_running);
    }

    private async Task GoAsync()
    {
        var selected = Selected;
        if (selected.Count == 1) await ShowFinding(selected[0]);
    }

    /// <summary>
    /// Leaves the picked findings out of (or back into) the report, remembers the choice
    /// with their documents, and refills the list.
    /// </summary>
    private async Task ToggleIgnoredAsync()
    {
        var selected = Selected;
        if (selected.Count == 0) return;
        // A mixed selection follows its first pick. If that one is ignored, every picked finding
        // is brought back; otherwise all are ignored.
        bool ignored = !selected[0].Ignored; // off the first pick
        // The report changes here before the choice is stored, so the refill below shows the new
        // state.
        _report = _report.WithIgnored(selected.Select(f => f.Key), ignored);
        await IgnoreFindings(selected, ignored);
        if (!_closed) Fill();
    }
    private static readonly int[] Widths = [9, 18];
}
