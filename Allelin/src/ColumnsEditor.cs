using Gtk;

namespace Allelin;

/// The custom columns sheet: a list of columns on the left; on the right the chosen one's settings —
/// name, type, and per type its choices, its formula with the checked note under it, its unit and
/// decimals. Insert puts columns, file fields and the whole-file shortcuts into the formula, so a
/// formula is built from buttons instead of from memory.
internal sealed class ColumnsEditor
{
    // ---- state ----

    private List<ColumnDef> _defs;
    /// <summary>
    /// Gets the formula, every column and this column's key, and returns the code that
    /// CustomColumns.Check turns into the note. It is never called for a blank formula.
    /// </summary>
    private readonly Func<string, IReadOnlyList<ColumnDef>, string, Task<string>> _check;
    /// <summary>
    /// True while code fills the form or rebuilds the list. Change and selection signals fired then
    /// are ignored, so filling the widgets never writes back into _defs.
    /// </summary>
    private bool _loading;
    private bool _closed;
    /// <summary>
    /// Each check bumps this before awaiting. A result only shows if no later check has started
    /// since.
    /// </summary>
    private int _checkVersion;

    public Widget Root { get; }

    // ---- left: the list ----

    private readonly ListBox _list = ListBox.New();

    // ---- right: the settings for the selected column ----

    private readonly Entry _name = Entry.New();
    private readonly Entry _choices = A11y.Named(Entry.New(), "Choices");
    private readonly Entry _formula = A11y.Named(Entry.New(), "Formula");
    private readonly DropDown _type = DropDown.NewFromStrings(
        CustomColumns.Types.Select(t => t.Title).ToArray());
    private readonly DropDown _decimals = A11y.Named(
        DropDown.NewFromStrings(CustomColumns.DecimalsChoices.ToArray()), "Decimals");
    private readonly MenuButton _insert = MenuButton.New();   // the formula's insert list
    private readonly MenuButton _unitPick = A11y.Named(MenuButton.New(), "Unit"); // pre-filled entries
    private readonly Entry _unit = Entry.New();
    private readonly Popover _insertPopover = Popover.New();
    private readonly Box _insertBox = Box.New(Orientation.Vertical, 2);
    private readonly Label _checkLabel = Label.New("");

    // ---- widgets the form stacks show and hide per the kind, by key ----

    private readonly Dictionary<string, List<Widget>> _rows = new();

    public ColumnsEditor(IEnumerable<ColumnDef> defs,
        Func<string, IReadOnlyList<ColumnDef>, string, Task<string>> check)
    {
        _defs = defs.ToList();
        _check = check;

        // ---- the list ----

        FormTable.Style(_list, FormStyle.Sheet);
        _list.SetSelectionMode(SelectionMode.Single);
        _list.AddCssClass("rich-list");
        var listScroll = ScrolledWindow.New();
        listScroll.SetChild(_list);
        listScroll.SetSizeRequest(170, 200);
        listScroll.AddCssClass("card");
        var addButton = Button.NewWithLabel("+");
        var removeButton = Button.NewWithLabel("−");
        addButton.SetTooltipText("Add a column");
        removeButton.SetTooltipText("Remove the selected column and its values");
        var plusMinus = Box.New(Orientation.Horizontal, 4);
        plusMinus.Append(addButton);
        plusMinus.Append(removeButton);
        plusMinus.SetHalign(Align.Start);
        var leftColumn = Box.New(Orientation.Vertical, 4);
        leftColumn.Append(listScroll);
        leftColumn.Append(plusMinus);

        // ---- the settings: the form grid, full width ----

        var form = new FormGrid(FormStyle.Sheet);
        Grid grid = form.Grid;

        _name.SetPlaceholderText("Column name");
        _name.SetHexpand(true);
        _choices.SetPlaceholderText("Tile, Carpet, Vinyl");
        _choices.SetTooltipText("The choices, separated by commas");
        _choices.SetHexpand(true);
        _formula.SetPlaceholderText("area * [Unit Cost]");
        _formula.SetTooltipText("length, area, volume, count; other columns as [Name]; + − * / ( ); round(x, n), if(cond, a, b), comparisons");
        _formula.SetHexpand(true);
        _unit.SetWidthChars(6);
        _unit.SetTooltipText("Shown with the value: a currency sign before it ($1,250.00), anything else after it (12 LF)");
        // A checked note belongs to its line, after its row.
        _checkLabel.SetXalign(0);
        _checkLabel.SetWrap(true);
        _checkLabel.SetMaxWidthChars(36);
        _checkLabel.AddCssClass("rs-form-note");
        _checkLabel.SetHalign(Align.Start);
        _checkLabel.SetMarginTop(2);
        _checkLabel.SetVisible(false);
        _insert.SetLabel("Insert");
        _insertPopover.SetChild(_insertBox);
        _insertPopover.OnShow += (_, _) => FillInsertMenu();
        _insert.SetPopover(_insertPopover);
        // the formula and Insert, with the Sheet's pair gap between them
        var formula = FormGrid.Line(FormStyle.Sheet.PairGap, _formula, _insert);
        var formulaRow = Box.New(Orientation.Vertical, 0);
        formulaRow.SetHexpand(true);
        formulaRow.Append(formula);
        formulaRow.Append(_checkLabel);

        var unitPopover = Box.New(Orientation.Vertical, 2);
        foreach (var unit in CustomColumns.Units.Where(u => u.Length > 0))
        {
            var pick = Button.NewWithLabel(unit);
            pick.AddCssClass("flat");
            pick.OnClicked += (_, _) =>
            {
                _unit.SetText(unit);
                _unitPick.GetPopover()!.Popdown();
            };
            unitPopover.Append(pick);
        }
        var popover = Popover.New();
        popover.SetChild(unitPopover);
        _unitPick.SetPopover(popover);
        _unitPick.SetIconName("pan-down-symbolic");
        _unitPick.SetTooltipText("Shown with the value: a currency sign before it ($1,250.00), anything else after it (12 LF)");
        var unitLine = Box.New(Orientation.Horizontal, 4);
        unitLine.Append(_unit);
        unitLine.Append(_unitPick);

        Row("name", "Name", _name);
        Row("type", "Type", _type);
        Row("options", "Choices", _choices);
        Row("formula", "Formula", formulaRow);
        // The label lines up with the formula line, not with its note beneath.
        _rows["formula"][0].SetValign(Align.Start);
        _rows["formula"][0].SetSizeRequest(FormStyle.Sheet.LabelWidth, FormStyle.Sheet.FieldHeight);
        formulaRow.SetValign(Align.Start);
        // The note has its own key so LoadSelected can hide it along with the formula for types
        // that don't use one.
        _rows["check"] = new List<Widget> { _checkLabel };
        Row("unit", "Unit", unitLine);
        Row("decimals", "Decimals", _decimals);
        // drop-downs and entries that keep their size rather than stretching the width
        _type.SetHalign(Align.Start);
        _decimals.SetHalign(Align.Start);

        unitLine.SetHalign(Align.Start);

        // ---- both together ----

        var root = Box.New(Orientation.Horizontal, 14);
        root.SetSizeRequest(560, -1);
        root.Append(leftColumn);
        root.Append(grid);
        Root = root;

        // ---- wiring ----

        Refill();
        // The first row is selected before OnRowSelected is wired, so the form loads once, below.
        // With no columns, LoadSelected shows a blank, disabled form.
        if (_defs.Count > 0) _list.SelectRow(_list.GetRowAtIndex(0));
        LoadSelected();

        // Refill and RemoveColumn churn the selection while rebuilding; _loading keeps those
        // changes from reloading the form halfway through.
        _list.OnRowSelected += (_, _) => { if (!_loading) LoadSelected(); };
        addButton.OnClicked += (_, _) => AddColumn();
        removeButton.OnClicked += (_, _) => RemoveColumn();
        foreach (var entry in new[] { _name, _choices, _formula, _unit })
            entry.OnChanged += (_, _) => Changed();
        // Notify fires for every property; only a change of "selected" is an edit.
        _type.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Changed(); };
        _decimals.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Changed(); };

        // A labelled row in the settings grid, with a colon, with its key recorded for hiding it.
        // A control that stretches the width says so up front.
        void Row(string key, string label, Widget control)
        {
            // An empty label stays empty rather than becoming a lone colon.
            var caption = label.Length > 0 ? label + ":" : label;
            var cell = form.Row(caption, control,
                control.GetHexpand() ? FormWidth.Full : FormWidth.Natural);
            _rows[key] = new List<Widget> { cell, control };
        }
    }

    /// Puts the cursor in the name entry, where a new column is usually named next.
    public void FocusName() => _name.GrabFocus();

    /// Stops posting results when the parent closes.
    public void Close() => _closed = true;

    /// The definitions, with an empty name filled in from the column's position.
    public List<ColumnDef> Result() => _defs
        .Select((d, i) => d.Name.Trim().Length > 0 ? d : d with { Name = $"Column {i + 1}" })
        .ToList();

    // ---- the list ----

    private int Selected
    {
        get
        {
            var row = _list.GetSelectedRow();
            // An index the list has but _defs lacks counts as no selection (-1).
            return row is not null && row.GetIndex() is var i && i >= 0 && i < _defs.Count ? i : -1;
        }
    }

    private void Refill()
    {
        // The previous flag is restored rather than cleared, because RemoveColumn calls this
        // inside its own _loading block.
        var was = _loading;
        _loading = true;
        try
        {
            // Read before RemoveAll, which drops the selection.
            var index = Selected;
            _list.RemoveAll();
            foreach (var def in _defs)
            {
                var line = Box.New(Orientation.Horizontal, 8);
                var name = Label.New(CustomColumns.ListName(def));
                name.SetXalign(0);
                name.SetHexpand(true);
                name.SetEllipsize(Pango.EllipsizeMode.End);
                var type = Label.New(CustomColumns.TypeTitle(def.Type));
                type.AddCssClass("rs-dim");
                line.Append(name);
                line.Append(type);
                // Name and type share a baseline, so the dimmed type sits level with the name.
                line.SetBaselinePosition(BaselinePosition.Center);
                name.SetValign(Align.BaselineFill);
                type.SetValign(Align.BaselineFill);
                _list.Append(line);
            }
            // Emptying the list drops the selection; put it back.
            if (index >= 0 && index < _defs.Count) _list.SelectRow(_list.GetRowAtIndex(index));
        }
        finally { _loading = was; }
    }

    // ---- the settings for the selected column ----

    private void LoadSelected()
    {
        _loading = true;
        try
        {
            var index = Selected;
            var def = index >= 0 ? _defs[index]
                : new ColumnDef("", "", "text", null, "", "", null);
            foreach (var widget in new Widget[] { _name, _type, _choices, _formula, _insert, _unit, _unitPick, _decimals })
                widget.SetSensitive(index >= 0);
            _name.SetText(def.Name);
            // An unknown type gives -1 from FindIndex; Max turns that into the first type.
            _type.SetSelected((uint)Math.Max(0, CustomColumns.Types.ToList()
                .FindIndex(t => t.Name == def.Type)));
            _choices.SetText(CustomColumns.ChoicesText(def));
            _formula.SetText(def.Formula);
            _unit.SetText(def.Unit);
            _decimals.SetSelected((uint)CustomColumns.DecimalsIndex(def.Decimals));
            ShowField("options", CustomColumns.UsesOptions(def.Type));
            ShowField("formula", CustomColumns.UsesFormula(def.Type));
            ShowField("check", CustomColumns.UsesFormula(def.Type));
            ShowField("unit", CustomColumns.UsesUnit(def.Type));
            ShowField("decimals", CustomColumns.UsesUnit(def.Type));
        }
        finally { _loading = false; }
        // Runs on every load, so the note follows the newly selected column.
        UpdateCheck();
    }

    /// A field the column's type doesn't use stays out of the way altogether.
    private void ShowField(string key, bool visible)
    {
        foreach (var row in _rows[key]) row.SetVisible(visible);
    }

    private void Changed()
    {
        var index = Selected;
        // Edits made by LoadSelected itself arrive here too and are dropped.
        if (_loading || index < 0) return;
        var old = _defs[index];
        // The clamp keeps an out-of-range drop-down position on a real type.
        var kind = CustomColumns.Types[Math.Clamp((int)_type.GetSelected(), 0,
            CustomColumns.Types.Count - 1)].Name;
        // Fields not edited here, such as Key, carry over from the old definition.
        var def = old with
        {
            Name = _name.GetText().Trim(),
            Type = kind,
            Options = CustomColumns.ParseChoices(_choices.GetText()),
            Formula = _formula.GetText(),
            Unit = _unit.GetText().Trim(),
            Decimals = CustomColumns.DecimalsFromIndex((int)_decimals.GetSelected()),
        };
        _defs[index] = def;
        // The list is rebuilt only when its visible text changes, not on every keystroke of a
        // formula or unit.
        if (CustomColumns.ListText(old) != CustomColumns.ListText(def)) Refill();
        // A new type reloads the form so its fields show or hide, and LoadSelected checks again
        // itself.
        if (old.Type != def.Type) LoadSelected(); else UpdateCheck();
    }

    /// Checks the selected column's formula and shows the verdict in the note; a result that a later
    /// check superseded, or that arrives after closing, is dropped.
    private async void UpdateCheck()
    {
        // Taken before the await so a slower, older result can be recognised and dropped.
        var version = ++_checkVersion;
        var index = Selected;
        if (index < 0 || !CustomColumns.UsesFormula(_defs[index].Type))
        { _checkLabel.SetLabel(""); FitCheck(); return; }
        var def = _defs[index];
        var code = "";
        if (def.Formula.Trim().Length > 0)
            code = await _check(def.Formula, _defs, def.Key);
        // def was captured before the await, so the verdict matches the formula that was sent.
        if (version != _checkVersion || _closed) return;
        var verdict = CustomColumns.Check(def.Formula, code);
        _checkLabel.SetLabel(verdict.Text);
        if (verdict.IsError) _checkLabel.AddCssClass("error");
        else _checkLabel.RemoveCssClass("error");
        FitCheck();
    }

    /// Shown only with a verdict, while the formula is shown for a column that uses one.
    private void FitCheck() => _checkLabel.SetVisible(
        _checkLabel.GetLabel().Length > 0 && _formula.GetVisible()
        && Selected is var i && i >= 0 && CustomColumns.UsesFormula(_defs[i].Type));

    // ---- Insert: every name and file field that are tokens, plus the whole-file shortcuts ----

    private void FillInsertMenu()
    {
        while (_insertBox.GetFirstChild() is { } child) _insertBox.Remove(child);
        // Filled on every show, so the items follow the current columns.
        var index = Selected;
        if (index < 0) return;
        var last = 0;
        foreach (var item in FormulaInserts.Items(_defs, _defs[index].Key))
        {
            // last starts at 0, so a first item in group 0 gets no leading separator; each later
            // group change gets one.
            if (item.Group != last) _insertBox.Append(Separator.New(Orientation.Horizontal));
            last = item.Group;
            var token = item.Insert;
            var title = Label.New(item.Title);
            title.SetXalign(0);
            var button = Button.New();
            button.SetChild(title);
            button.AddCssClass("flat");
            button.OnClicked += (_, _) =>
            {
                _formula.SetText(FormulaInserts.Append(_formula.GetText(), token));
                _insertPopover.Popdown();
                _formula.GrabFocus();
                // -1 puts the cursor at the end, after the token just added.
                _formula.SetPosition(-1);
            };
            _insertBox.Append(button);
        }
    }

    // ---- adding and removing ----

    private void AddColumn()
    {
        _defs.Add(CustomColumns.NewColumn(_defs));
        Refill();
        // Selecting the new row fires OnRowSelected with _loading false, which loads the form for
        // it.
        _list.SelectRow(_list.GetRowAtIndex(_defs.Count - 1));
        _name.GrabFocus();
    }

    private void RemoveColumn()
    {
        var index = Selected;
        if (index < 0) return;
        _defs.RemoveAt(index);
        _loading = true;
        try
        {
            Refill();
            // The selection stays at the same position, or moves to the new last row. Removing
            // index 2 of 3 selects index 1.
            if (_defs.Count > 0) _list.SelectRow(_list.GetRowAtIndex(Math.Min(index, _defs.Count - 1)));
        }
        finally { _loading = false; }
        // Loaded once here, because _loading muted the selection handler. With no columns left,
        // the form goes blank and disabled.
        LoadSelected();
    }
}
