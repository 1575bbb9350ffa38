/*
 * Edits the CombineList it is given in place: each button calls a list method, then Fill redraws
 * the rows, reselects the rows the method returned and updates the problem line and the Combine
 * button. The Markups and Page labels popups hold two of the options as index 0 or 1, which
 * Options reads back. Combine re-checks the list and the files on disk and asks for the target
 * path. Only then does it store the options as shared defaults, set Target and close with OK; the
 * caller reads Target, Files and Options.
 */
namespace Allelin;

/// <summary>
/// Combine Files…: the PDFs in the order they are joined (added, removed, moved), what the
/// combined file keeps, and its name. The list's rules are <see cref="CombineList"/>'s.
/// </summary>
internal sealed class CombineDialog : PageToolDialog
{
    private readonly CombineList _list;
    private readonly IReadOnlyList<string> _setPaths;
    private readonly string? _folder;
    private readonly ListBox _files = new() { SelectionMode = SelectionMode.MultiExtended, Width = 420, Height = 200, IntegralHeight = false, AccessibleName = "Files to combine" };
    private readonly Label _problem = Muted("");
    private readonly ComboBox _markups = Popup("Markups", DocToolsText.MarkupChoices, 0),
        _labels = Popup("Page labels", DocToolsText.LabelChoices, 0);
    private readonly CheckBox _bookmarks = new() { Text = "A bookmark per file (its sheets under it)", AutoSize = true },
        _openAfter = new() { Text = "Open the combined file", AutoSize = true };
    private readonly Button _combine = new() { Text = "Combine…", AutoSize = true };

    public CombineDialog(CombineList initial, IReadOnlyList<string> setPaths, CombineOptions remembered, string? folder)
        : base("Combine Files", "The files are joined in this order into one new PDF; the originals stay as they are.", 520)
    {
        // The caller's list itself rather than a copy, so Files reads the edited order.
        _list = initial;
        _setPaths = setPaths;
        _folder = folder;
        _bookmarks.Checked = remembered.Bookmarks;
        // Index 1 of each popup stands for true; Options compares against 1 the same way.
        _markups.SelectedIndex = remembered.Flatten ? 1 : 0;
        _labels.SelectedIndex = remembered.LabelsFromFiles ? 1 : 0;
        _openAfter.Checked = remembered.OpenAfter;
        var add = new Button { Text = "Add Files…", AutoSize = true };
        var remove = new Button { Text = "Remove", AutoSize = true };
        var up = new Button { Text = "Move Up", AutoSize = true };
        var down = new Button { Text = "Move Down", AutoSize = true };
        var buttons = new List<Control> { add, remove, up, down };
        // The set button is added only when there are set files to use.
        if (setPaths.Count > 0)
        {
            var set = new Button { Text = "Combine the Set", AutoSize = true };
            // UseSet replaces the whole list, so no row stays selected.
            set.Click += (_, _) => { _list.UseSet(_setPaths); Fill([]); };
            buttons.Add(set);
        }
        Row("Files:", _files);
        Row("", Line([.. buttons]));
        Row("", _problem);
        Row("Markups:", _markups);
        Row("Page labels:", _labels);
        Row("", _bookmarks);
        Row("", _openAfter);
        Build(_combine);
        add.Click += (_, _) => AddFiles();
        remove.Click += (_, _) => { _list.Remove(Selected()); Fill([]); };
        // Nudge returns null when a row is already at the edge; the list is then left as it was
        // and is not redrawn.
        up.Click += (_, _) => { if (_list.Nudge(Selected(), -1) is { } moved) Fill(moved); };
        down.Click += (_, _) => { if (_list.Nudge(Selected(), 1) is { } moved) Fill(moved); };
        _combine.Click += (_, _) => Combine();
        Fill([]);
    }

    /// <summary>The combined file's path; null until Combine… chose one.</summary>
    public string? Target { get; private set; }

    public CombineOptions Options => new(_bookmarks.Checked, _markups.SelectedIndex == 1, _labels.SelectedIndex == 1, _openAfter.Checked);

    public IReadOnlyList<string> Files => _list.Files;

    private IReadOnlyList<int> Selected() => _files.SelectedIndices.Cast<int>().ToList();

    private void Fill(IReadOnlyList<int> select)
    {
        _files.BeginUpdate();
        _files.Items.Clear();
        for (var i = 0; i < _list.Count; i++) _files.Items.Add(CombineList.RowText(i, _list.Files[i]));
        // Rows past the end are skipped when reselecting.
        foreach (var row in select) if (row < _files.Items.Count) _files.SetSelected(row, true);
        _files.EndUpdate();
        // Shows why Combine is off, or else the count, such as "3 files".
        _problem.Text = _list.Problem ?? _list.Summary;
        _combine.Enabled = _list.CanCombine;
    }

    private void AddFiles()
    {
        using var open = new OpenFileDialog { Title = "Add Files", Filter = "PDF files (*.pdf)|*.pdf", Multiselect = true, InitialDirectory = _folder ?? "" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // New files go in after the last selected row and come back selected: with rows 0 and 1 of
        // four selected, two new files land at rows 2 and 3. Files already listed are skipped.
        Fill(_list.AddOpen(open.FileNames, Selected()));
    }

    private void Combine()
    {
        // Problem is checked again, and then every listed file must still exist on disk at this
        // moment.
        if ((_list.Problem ?? _list.MissingProblem(File.Exists)) is { } problem) { Say(problem); return; }
        using var save = new SaveFileDialog
        {
            Title = "Combine Files", Filter = "PDF files (*.pdf)|*.pdf",
            InitialDirectory = _list.SuggestedFolder ?? _folder ?? "", FileName = _list.SuggestedName,
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        // A name typed without .pdf gets it added: "Plans" becomes "Plans.pdf".
        var target = CombineList.WithPdfExtension(save.FileName);
        // The result may not overwrite one of its own inputs.
        if (_list.NameProblem(target) is { } nameProblem) { Say(nameProblem); return; }
        // The choices become the shared defaults only when a target is accepted.
        DocToolsSettings.Shared.Combine = Options;
        Target = target;
        // The Combine button was given no DialogResult when it was created; this line sets OK once
        // the target passes the checks.
        DialogResult = DialogResult.OK;
    }

    private void Say(string text) =>
        MessageBox.Show(this, text, "Couldn't combine", MessageBoxButtons.OK, MessageBoxIcon.Information);
}
