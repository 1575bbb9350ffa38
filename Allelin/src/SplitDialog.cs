/*
 * Previews a document split before committing to it. Changing the mode, ranges, count, name start
 * or folder calls Replan, which disables Split, advances a generation counter and restarts a 150
 * ms timer. When the timer fires, PlanAsync checks the options locally, then awaits the injected
 * plan function, and drops the answer if the form is disposed or another change arrived in the
 * meantime. Show stores the plan, fills the table and summary, and enables Split only with no
 * error, at least one file and a folder. OnFormClosing blocks an OK close unless that holds.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Split Document… Shows what the split would make — the list refreshes as
/// the user types.
/// </summary>
internal sealed class SplitDialog : PageToolDialog
{
    private readonly ComboBox _mode = Popup("Split by", SplitOptions.Modes.Select(m => m.Item1), 0);
    private readonly TextBox _ranges = new() { PlaceholderText = "1-3, 4-6, 7-", AccessibleName = "Sheet ranges" };
    private readonly TextBox _every = new() { AccessibleName = "Sheets per file" };
    private readonly TextBox _base = new() { AccessibleName = "File names start with" };
    private readonly ListView _table = new()
    {
        View = View.Details,
        FullRowSelect = true,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
        MultiSelect = false,
    };
    private readonly Label _summary = Muted("");
    private readonly Button _split = new() { Text = "Split", AutoSize = true, DialogResult = DialogResult.OK };
    private readonly Label _rangesCaption;
    private readonly Label _everyCaption;
    private readonly Label _folderPath;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so its handler can update the controls
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _debounce = new() { Interval = 150 };
    private readonly Func<JsonObject, Task<PageCallResult>> _plan;
    private readonly string _document;
    private readonly int _pageCount;
    /// <summary>
    /// Shared by Replan and PlanAsync; a plan whose stored number no longer equals this counter is
    /// ignored.
    /// </summary>
    private int _generation;

    public SplitPlan Plan { get; private set; } = SplitPlan.Empty;
    /// <summary>
    /// Can be null; Show then keeps Split disabled.
    /// </summary>
    public string Folder { get; private set; }

    public SplitOptions Options => new()
    {
        Mode = (SplitMode)Math.Max(0, _mode.SelectedIndex),
        Ranges = _ranges.Text,
        Every = SplitOptions.ParseEvery(_every.Text),
        Base = _base.Text,
    };

    public SplitDialog(SplitOptions options, string folder, string documentPath, int pageCount,
                       Func<JsonObject, Task<PageCallResult>> plan)
        : base("Split Document", "Each file holds its sheets with their markups, bookmarks, sheet names and scales, as Extract Sheets writes them. This document stays as it is.", 580)
    {
        _plan = plan;
        _document = documentPath;
        _pageCount = pageCount;
        Folder = folder;
        _mode.SelectedIndex = (int)options.Mode;
        _ranges.Text = options.Ranges;
        // Invariant culture keeps the number in plain digits whatever the user's culture is.
        _every.Text = options.Every.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _every.Width = Dp(60);
        _ranges.Width = _base.Width = Dp(380);
        Tips.SetToolTip(_ranges, "Each range becomes a file: 1-3, 4-6, 7- (to the last sheet)");
        _base.Text = options.Base;
        var (folderPath, folderBrowse) = FolderControls();
        _folderPath = folderPath;
        _folderPath.Width = Dp(300);

        Row("Split by:", _mode);
        _rangesCaption = Row("Sheets:", _ranges);
        _everyCaption = Row("Every:", Line(_every, new Label { Text = "sheets", AutoSize = true }));
        Row("Names start:", _base);
        Row("Folder:", Line(_folderPath, folderBrowse));
        _table.Columns.Add("File", Dp(330));
        _table.Columns.Add("Sheets", Dp(170));
        _table.AccessibleName = "The files the split makes";
        _table.Size = new System.Drawing.Size(Dp(540), Dp(190));
        _summary.MaximumSize = new System.Drawing.Size(Dp(540), 0);
        Build(_split, [_table, _summary], null);

        folderBrowse.Click += (_, _) =>
        {
            // A null result means no folder was chosen, so the current folder and plan stay.
            if (AskFolder("The split files are written into this folder.", Folder) is not { } folder)
                return;
            Folder = folder;
            ShowFolder(_folderPath, Folder);
            Replan();
        };
        _mode.SelectedIndexChanged += (_, _) => { UpdateRows(); Replan(); };
        foreach (var box in new TextBox[] { _ranges, _every, _base })
            box.TextChanged += (_, _) => Replan();
        // Stopping first makes each burst of changes produce one tick and so one plan request.
        _debounce.Tick += async (_, _) => { _debounce.Stop(); await PlanAsync(); };
        ShowFolder(_folderPath, Folder);
        UpdateRows();
        // Split stays disabled until the first plan arrives, which is requested once the form is
        // shown.
        _split.Enabled = false;
        Shown += (_, _) => Replan();
    }

    private void UpdateRows()
    {
        var options = Options;
        _rangesCaption.Visible = _ranges.Visible = options.ShowsRanges;
        // The count box sits inside the container built by Line together with its "sheets" label,
        // so hiding the parent hides both.
        _everyCaption.Visible = _every.Parent!.Visible = options.ShowsEvery;
    }

    private void Replan()
    {
        // Split waits for the plan that matches the current options; a plan still running is dropped.
        _split.Enabled = false;
        // Advancing the counter here invalidates a plan already being awaited even before the
        // timer fires. Example: a request holding 3 returns after a keystroke made the counter 4,
        // so its result is discarded.
        _generation++;
        _debounce.Stop();
        _debounce.Start();
    }

    private async Task PlanAsync()
    {
        // Captures the new number; only the most recent request can still equal _generation when
        // its await ends.
        var mine = ++_generation;
        var options = Options;
        // A local problem is shown without calling the plan function, and nothing is awaited, so
        // no generation check is needed.
        if (options.LocalProblem(_pageCount) is { } problem)
        {
            Show(SplitPlan.Empty, problem, error: true);
            return;
        }
        var result = await _plan(options.ToPage());
        // IsDisposed covers the form being closed while the plan was running.
        if (IsDisposed || mine != _generation)
            return;
        if (!result.Ok)
        {
            Show(SplitPlan.Empty, result.Error, error: true);
            return;
        }
        var plan = SplitPlan.Parse(result.Value);
        // Summary is given File.Exists to test paths, and it returns the text along with whether
        // that text is an error.
        var (text, error) = plan.Summary(Folder, _document, File.Exists, _pageCount);
        Show(plan, text, error);
    }

    private void Show(SplitPlan plan, string text, bool error)
    {
        Plan = plan;
        _table.BeginUpdate();
        _table.Items.Clear();
        foreach (var file in plan.Files)
            _table.Items.Add(new ListViewItem([file.Name, file.SheetsText]));
        _table.EndUpdate();
        _summary.Text = text;
        // Errors show in red; otherwise the summary uses the muted system text color.
        _summary.ForeColor = error ? Color.Firebrick : SystemColors.GrayText;
        _split.Enabled = !error && plan.Files.Count > 0 && Folder is not null;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // An OK close is cancelled while Split is disabled or the plan has no files, so the dialog
        // stays open instead of returning without a usable plan.
        if (DialogResult == DialogResult.OK && (!_split.Enabled || Plan.Files.Count == 0))
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is a field rather than part of the form's components, so it is disposed here
        // with the form.
        if (disposing)
            _debounce.Dispose();
        base.Dispose(disposing);
    }
}
