namespace Allelin;

/// <summary>
/// The one sheet behind Split Document: chunk size, output folder and
/// base name asked once; the document is never changed.
///
/// Every change asks the engine what the files would be, and the table
/// below shows that answer, so the list can never disagree with the
/// result.
/// </summary>
internal sealed class SplitSheet : PageToolSheet<SplitSheet.Answer>
{
    private readonly Gtk.Window _parent;
    private readonly Func<System.Text.Json.Nodes.JsonObject, Task<PageCallResult>> _plan;
    private readonly string _document;
    private readonly int _pageCount;

    private readonly Gtk.DropDown _mode = Popup("Split by", SplitOptions.Modes.Select(m => m.Item1));
    private readonly Gtk.Entry _ranges = Field("Sheet ranges", 0, "");
    private readonly Gtk.Entry _every = Field("Sheets per file", 4, "");
    private readonly Gtk.Entry _base = Field("File names start with", 0, "");
    private readonly Gtk.Label _rangesLabel;
    private readonly Gtk.Label _everyLabel;
    private readonly Gtk.Box _everyLine;
    private readonly Gtk.Label _folderLabel = FolderLabel();
    private readonly Gtk.Label _summary = Muted();
    private readonly Gtk.ListBox _rows = Gtk.ListBox.New();
    private readonly Gtk.Button _split = Gtk.Button.NewWithLabel("Split");
    private readonly Gtk.Button _choose = Gtk.Button.NewWithLabel("Choose…");

    private string? _folder;
    private SplitPlan _current = SplitPlan.Empty;
    /// <summary>
    /// Starts true so Split stays blocked until the first plan has been answered.
    /// </summary>
    private bool _error = true;

    /// <summary>A tick, so a burst of changes shows its last answer once.</summary>
    private uint _timer;

    /// <summary>A number for each ask; a slower answer for an older one is dropped.</summary>
    private int _generation;

    private SplitSheet(
        Gtk.Window parent,
        SplitOptions options,
        string? folder,
        string document,
        int pageCount,
        Func<System.Text.Json.Nodes.JsonObject, Task<PageCallResult>> plan)
    {
        _parent = parent;
        _plan = plan;
        _document = document;
        _pageCount = pageCount;
        _folder = folder;

        // The dropdown row is cast to and from SplitMode, so SplitOptions.Modes must list the
        // modes in enum order.
        _mode.SetSelected((uint)options.Mode);
        _ranges.SetText(options.Ranges);
        _ranges.SetPlaceholderText("1-3, 4-6, 7-");
        _ranges.SetTooltipText("Each range becomes a file: 1-3, 4-6, 7- (to the last sheet)");
        // Invariant culture keeps the digits the same whatever the user's locale.
        _every.SetText(options.Every.ToString(System.Globalization.CultureInfo.InvariantCulture));
        _base.SetText(options.Base);

        Form.Row("Split by:", _mode, FormWidth.Natural, null);
        _rangesLabel = Form.Row("Sheets:", _ranges, FormWidth.Full, null);
        _everyLine = Line(_every, Small("sheets"));
        _everyLabel = Form.Row("Every:", _everyLine, FormWidth.Natural, null);
        Form.Row("Names start:", _base, FormWidth.Full, null);
        Form.Row("Folder:", Line(_folderLabel, _choose), FormWidth.Full, null);

        FormTable.Style(_rows, FormStyle.Sheet);
        _rows.SetSelectionMode(Gtk.SelectionMode.None);
        A11y.Label(_rows, "The files the split makes");
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetMinContentHeight(170);
        scroll.SetVexpand(true);
        scroll.SetChild(_rows);
        scroll.AddCssClass("card");

        Build(
            "Split Document",
            "Each file holds its sheets with their markups, bookmarks, sheet names and scales, " +
            "as Extract Sheets writes them. This document stays as it is.",
            580,
            _split,
            new Gtk.Widget[] { scroll, _summary },
            noteUnder: true);
        // This must follow Build, which turns follows-content-size on. A fixed size keeps the
        // dialog from resizing as the file list grows and shrinks.
        Dialog.SetContentHeight(520);
        Dialog.SetFollowsContentSize(false);

        _split.OnClicked += (_, _) =>
        {
            // The same test as the button's sensitivity is repeated here, so Split never finishes
            // without a current plan and a folder.
            if (!_error && _current.Files.Count > 0 && _folder is not null)
            {
                Finish(new Answer(Options, _current, _folder));
            }
        };

        _choose.OnClicked += async (_, _) =>
        {
            var chosen = await Dialogs.SelectFolderAsync(_parent, "The split files are written into this folder.", _folder);
            // The folder chooser can return after the sheet has closed. Nothing is touched then.
            if (chosen is null || Closed)
            {
                return;
            }

            _folder = chosen;
            ShowFolder(_folderLabel, _folder);
            Replan();
        };

        OnSelected(_mode, () =>
        {
            // Row visibility follows the mode before the new plan is asked for.
            UpdateRows();
            Replan();
        });
        foreach (var entry in new[] { _ranges, _every, _base })
        {
            entry.OnChanged += (_, _) => Replan();
        }

        Dialog.OnClosed += (_, _) =>
        {
            // A pending tick is removed on close, so no plan starts after the sheet is gone.
            if (_timer != 0)
            {
                GLib.Functions.SourceRemove(_timer);
                _timer = 0;
            }
        };

        ShowFolder(_folderLabel, _folder);
        UpdateRows();
        // Blocked until the first plan fills the table.
        _split.SetSensitive(false);
        Replan();
    }

    /// <summary>
    /// The split choices, or <c>null</c> when dismissed. The plan is
    /// asked from the engine as the options change, so the table and the
    /// warnings are the same answer Split will give.
    /// </summary>
    public static Task<Answer?> AskAsync(
        Gtk.Window parent,
        SplitOptions options,
        string? folder,
        string document,
        int pageCount,
        Func<System.Text.Json.Nodes.JsonObject, Task<PageCallResult>> plan) =>
        new SplitSheet(parent, options, folder, document, pageCount, plan).Show(parent);

    private SplitOptions Options => new()
    {
        Mode = (SplitMode)Index(_mode),
        Ranges = _ranges.GetText(),
        Every = SplitOptions.ParseEvery(_every.GetText()),
        Base = _base.GetText(),
    };

    private void UpdateRows()
    {
        var options = Options;
        _rangesLabel.SetVisible(options.ShowsRanges);
        _ranges.SetVisible(options.ShowsRanges);
        _everyLabel.SetVisible(options.ShowsEvery);
        _everyLine.SetVisible(options.ShowsEvery);
    }

    /// <summary>
    /// Asks once the settings stop changing, and shows only the newest
    /// answer.
    /// </summary>
    private void Replan()
    {
        // Each change restarts the 150 ms wait. Typing "12" quickly therefore asks the engine
        // once, with "12".
        // Split waits for the plan that matches the current options; a plan still running is dropped.
        _split.SetSensitive(false);
        _generation++;
        if (_timer != 0)
        {
            GLib.Functions.SourceRemove(_timer);
        }

        _timer = GLib.Functions.TimeoutAdd(0, 150, () =>
        {
            // Returning false removes the source after it runs, so the handle is cleared first.
            _timer = 0;
            _ = PlanAsync();
            return false;
        });
    }

    private async Task PlanAsync()
    {
        // The count rises even when a local problem stops the ask. A slower engine answer for an
        // earlier ask is then dropped and cannot replace the shown error.
        var mine = ++_generation;
        var options = Options;

        // Problems found without the engine are shown at once, and the engine is not asked.
        var problem = options.LocalProblem(_pageCount);
        if (problem is not null)
        {
            Fill(SplitPlan.Empty, problem, error: true);
            return;
        }

        var result = await _plan(options.ToPage());
        // Drops answers that arrive after close or after a newer ask has started.
        if (Closed || mine != _generation)
        {
            return;
        }

        if (!result.Ok)
        {
            Fill(SplitPlan.Empty, result.Error, error: true);
            return;
        }

        var plan = SplitPlan.Parse(result.Value);
        // A warning from the summary is passed as an error, so it blocks Split the same way.
        var (text, warning) = plan.Summary(_folder, _document, File.Exists, _pageCount);
        Fill(plan, text, warning);
    }

    private void Fill(SplitPlan plan, string text, bool error)
    {
        _current = plan;
        _error = error;

        // Removing row 0 until none is left clears the table before it is refilled.
        while (_rows.GetRowAtIndex(0) is { } row)
        {
            _rows.Remove(row);
        }

        foreach (var file in plan.Files)
        {
            var name = Gtk.Label.New(file.Name);
            name.SetXalign(0f);
            name.SetHexpand(true);
            name.SetEllipsize(Pango.EllipsizeMode.Middle);

            var sheets = MutedValue(file.SheetsText);
            sheets.SetXalign(0f);
            sheets.SetEllipsize(Pango.EllipsizeMode.Middle);
            // A fixed minimum width keeps the sheet column aligned from row to row.
            sheets.SetSizeRequest(170, -1);

            var line = Gtk.Box.New(Gtk.Orientation.Horizontal, 12);
            line.Append(name);
            line.Append(sheets);
            _rows.Append(FormTable.Cell(line, FormStyle.Sheet));
        }

        _summary.SetText(text);
        if (error)
        {
            _summary.AddCssClass("error");
        }
        else
        {
            _summary.RemoveCssClass("error");
        }

        // The same condition the click handler checks.
        _split.SetSensitive(!error && plan.Files.Count > 0 && _folder is not null);
    }

    /// <summary>
    /// The settings, and the plan and folder the split is to follow —
    /// the work happens once, with exactly what the sheet showed.
    /// </summary>
    public sealed record Answer(SplitOptions Options, SplitPlan Plan, string Folder);
}
