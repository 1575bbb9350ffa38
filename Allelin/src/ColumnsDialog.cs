/*
 * Edits a working copy of the document's column definitions: the list box shows one row per
 * column, and the fields below edit the selected one. Each field change rebuilds that column as a
 * new record in _defs and refreshes its list row when the row's text changes. A type change
 * reloads the fields, so only the rows that type uses stay visible. Formula columns are sent to
 * the check callback, and only the newest answer reaches the label. Ask shows the dialog modally
 * and returns the edited copy on OK, null otherwise.
 */
namespace Allelin;

/// <summary>
/// Markups ▸ Columns…: the document's custom columns, each with its name and type, and the
/// choices, formula (checked by the page as it is typed), unit and decimals its type uses.
/// The rules are <see cref="CustomColumns"/>'s.
/// </summary>
internal sealed class ColumnsDialog : PageToolDialog
{
    /// <summary>
    /// The working copy, in list order; its index matches the list box row, so SelectedIndex
    /// addresses it directly.
    /// </summary>
    private readonly List<ColumnDef> _defs;
    /// <summary>
    /// Given the formula, every column and the selected column's key; its answer is passed with the
    /// formula to CustomColumns.Check for the label's text and colour.
    /// </summary>
    private readonly Func<string, IReadOnlyList<ColumnDef>, string, Task<string?>> _check;
    private readonly ListBox _list = new() { Width = 220, Height = 220, IntegralHeight = false, AccessibleName = "Columns" };
    private readonly TextBox _name = new() { Width = 240 }, _choices = new() { Width = 240 }, _formula = new() { Width = 240 };
    private readonly ComboBox _type = Popup("Type", CustomColumns.Types.Select(t => t.Title), 0),
        _decimals = Popup("Decimals", CustomColumns.DecimalsChoices, 0);
    private readonly ComboBox _unit = new() { Width = 120, AccessibleName = "Unit" };
    private readonly Label _checkLabel = Muted("");
    private readonly Button _insert = new() { Text = "Insert ▾", AutoSize = true };
    private readonly Button _ok = new() { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
    /// <summary>
    /// Controls that Show hides or reveals together per key; the formula key holds its label and
    /// the panel around the field and the Insert button, so all of them go together.
    /// </summary>
    private readonly Dictionary<string, Control[]> _rows = [];
    /// <summary>
    /// Set while the code itself fills the list or the fields, so the change events this raises
    /// neither load a row nor write the fields back into _defs.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Counts the formula checks started; a check whose number is no longer the latest drops its
    /// answer.
    /// </summary>
    private int _checkVersion;

    private ColumnsDialog(IEnumerable<ColumnDef> defs, Func<string, IReadOnlyList<ColumnDef>, string, Task<string?>> check)
        : base("Columns", "Columns every markup can fill in, shown in the markups list and exported with it.", 560)
    {
        _defs = defs.ToList();
        _check = check;
        // Blank units are left out of the suggestions; the box still takes typed text, which
        // Changed trims into Unit.
        _unit.Items.AddRange(CustomColumns.Units.Where(u => u.Length > 0).Cast<object>().ToArray());
        // A maximum height of 0 leaves the height open, so a long verdict wraps at this width
        // instead of widening the dialog.
        _checkLabel.MaximumSize = new Size(Dp(260), 0);
        var add = new Button { Text = "Add", AutoSize = true };
        var remove = new Button { Text = "Remove", AutoSize = true };
        Row("Columns:", _list);
        Row("", Line(add, remove));
        Row("Name:", _name);
        Row("Type:", _type);
        _rows["options"] = [Row("Choices:", _choices), _choices];
        var formulaLabel = Row("Formula:", Line(_formula, _insert));
        _rows["formula"] = [formulaLabel, _formula.Parent!];
        _rows["check"] = [Row("", _checkLabel)];
        _rows["unit"] = [Row("Unit:", _unit), _unit];
        _rows["decimals"] = [Row("Decimals:", _decimals), _decimals];
        Build(_ok);
        Tips.SetToolTip(_choices, "The choices, separated by commas");
        // The new column is appended and then selected, which loads it through
        // SelectedIndexChanged before the name gets focus.
        add.Click += (_, _) => { _defs.Add(CustomColumns.NewColumn(_defs)); Refill(); _list.SelectedIndex = _defs.Count - 1; _name.Focus(); };
        remove.Click += (_, _) =>
        {
            var index = _list.SelectedIndex;
            if (index < 0) return;
            _defs.RemoveAt(index);
            Refill();
            // Refill has already reselected the old index under _loading, so setting the same
            // index again raises no change event. The explicit LoadSelected then shows the row
            // that moved into that place, or blank, disabled fields when the list is empty.
            // Removing row 1 of 3 leaves row 1 selected, now holding the former row 2.
            if (_defs.Count > 0) _list.SelectedIndex = Math.Min(index, _defs.Count - 1);
            LoadSelected();
        };
        _list.SelectedIndexChanged += (_, _) => LoadSelected();
        foreach (var box in new Control[] { _name, _choices, _formula, _unit }) box.TextChanged += (_, _) => Changed();
        _type.SelectedIndexChanged += (_, _) => Changed();
        _decimals.SelectedIndexChanged += (_, _) => Changed();
        _insert.Click += (_, _) => ShowInserts();
        Refill();
        if (_defs.Count > 0) _list.SelectedIndex = 0;
        LoadSelected();
    }

    /// <summary>Edits the columns; the edited set, or null when cancelled.</summary>
    public static IReadOnlyList<ColumnDef>? Ask(IWin32Window owner, IEnumerable<ColumnDef> defs,
        Func<string, IReadOnlyList<ColumnDef>, string, Task<string?>> check)
    {
        using var dialog = new ColumnsDialog(defs, check);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        // An empty name is filled in from the column's position.
        return dialog._defs.Select((d, i) => d.Name.Trim().Length > 0 ? d : d with { Name = $"Column {i + 1}" }).ToList();
    }

    private void Refill()
    {
        // Clearing the items drops the selection, so it is read first and restored when it still
        // fits the list.
        var selected = _list.SelectedIndex;
        _loading = true;
        try
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var def in _defs) _list.Items.Add(CustomColumns.ListName(def) + " — " + CustomColumns.TypeTitle(def.Type));
            _list.EndUpdate();
            if (selected >= 0 && selected < _defs.Count) _list.SelectedIndex = selected;
        }
        finally { _loading = false; }
    }

    private void LoadSelected()
    {
        if (_loading) return;
        var index = _list.SelectedIndex;
        _loading = true;
        try
        {
            // With nothing selected, the fields show a blank text column and are disabled.
            var def = index >= 0 && index < _defs.Count ? _defs[index] : new ColumnDef("", "", "text", null, "", "", null);
            foreach (var c in new Control[] { _name, _type, _choices, _formula, _unit, _decimals, _insert }) c.Enabled = index >= 0;
            _name.Text = def.Name;
            // An unknown type name gives -1 from FindIndex, which falls back to the first type.
            _type.SelectedIndex = Math.Max(0, CustomColumns.Types.ToList().FindIndex(t => t.Name == def.Type));
            _choices.Text = CustomColumns.ChoicesText(def);
            _formula.Text = def.Formula;
            _unit.Text = def.Unit;
            _decimals.SelectedIndex = CustomColumns.DecimalsIndex(def.Decimals);
            Show("options", CustomColumns.UsesOptions(def.Type));
            Show("formula", CustomColumns.UsesFormula(def.Type));
            Show("check", CustomColumns.UsesFormula(def.Type));
            Show("unit", CustomColumns.UsesUnit(def.Type));
            Show("decimals", CustomColumns.UsesUnit(def.Type));
        }
        finally { _loading = false; }
        // Started without awaiting; UpdateCheckAsync drops its own stale answers.
        _ = UpdateCheckAsync();
    }

    private void Show(string key, bool visible)
    {
        foreach (var control in _rows[key]) control.Visible = visible;
    }

    private void Changed()
    {
        var index = _list.SelectedIndex;
        if (_loading || index < 0) return;
        var old = _defs[index];
        var def = old with
        {
            Name = _name.Text.Trim(),
            Type = CustomColumns.Types[Math.Clamp(_type.SelectedIndex, 0, CustomColumns.Types.Count - 1)].Name,
            Options = CustomColumns.ParseChoices(_choices.Text),
            Formula = _formula.Text,
            Unit = _unit.Text.Trim(),
            Decimals = CustomColumns.DecimalsFromIndex(_decimals.SelectedIndex),
        };
        _defs[index] = def;
        // The list is rebuilt only when CustomColumns.ListText differs between the old and new
        // record, sparing it a rebuild on other edits.
        if (CustomColumns.ListText(old) != CustomColumns.ListText(def)) Refill();
        // A type change reloads the fields so Show hides or reveals that type's rows; LoadSelected
        // also starts the check, so it isn't started twice.
        if (old.Type != def.Type) LoadSelected(); else _ = UpdateCheckAsync();
    }

    /// <summary>The page's verdict on the selected formula; an answer overtaken by a newer edit isn't shown.</summary>
    private async Task UpdateCheckAsync()
    {
        // Typing "a+" and then "a+b" starts versions 1 and 2; when the answer for version 1
        // arrives, _checkVersion is 2, so that answer is dropped.
        var version = ++_checkVersion;
        var index = _list.SelectedIndex;
        if (index < 0 || !CustomColumns.UsesFormula(_defs[index].Type)) { _checkLabel.Text = ""; return; }
        var def = _defs[index];
        // An empty formula skips the page call and is judged with an empty code.
        string? code = "";
        if (def.Formula.Trim().Length > 0) code = await _check(def.Formula, _defs, def.Key);
        // The dialog may have closed during the await, so a disposed label isn't touched.
        if (version != _checkVersion || IsDisposed) return;
        var (text, isError) = CustomColumns.Check(def.Formula, code);
        _checkLabel.Text = text;
        _checkLabel.ForeColor = isError ? Color.Firebrick : SystemColors.GrayText;
    }

    /// <summary>The other columns and functions a formula can use, added at its end.</summary>
    private void ShowInserts()
    {
        var index = _list.SelectedIndex;
        if (index < 0) return;
        var menu = new ContextMenuStrip();
        var last = 0;
        foreach (var item in FormulaInserts.Items(_defs, _defs[index].Key))
        {
            // A separator goes only between groups, never before the first item, because it needs
            // items already in the menu.
            if (item.Group != last && menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
            last = item.Group;
            // Copied into a local so that each menu item's handler appends its own token.
            var token = item.Insert;
            menu.Items.Add(item.Title, null, (_, _) =>
            {
                // The token is appended at the end, and the caret moves after it so typing
                // continues there.
                _formula.Text = FormulaInserts.Append(_formula.Text, token);
                _formula.Focus();
                _formula.SelectionStart = _formula.Text.Length;
            });
        }
        // Disposal is posted to run after the Closed event has returned, not inside it.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        menu.Show(_insert, new Point(0, _insert.Height));
    }
}
