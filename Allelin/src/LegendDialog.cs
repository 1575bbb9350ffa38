/*
 * Builds the Insert Legend sheet prefilled from the last remembered LegendSettings: a title box,
 * pick lists for grouping and scope, and one check box per legend column. Ask shows it and, on
 * confirm, passes the entries to Legends.FromDialog, which clamps the indices and drops unknown
 * columns; cancelling gives null.
 */
namespace Allelin;

/// <summary>Insert Legend: its title, what groups its rows, which markups it counts, and its
/// columns (<see cref="Legends"/>' choices), starting on the ones used last.</summary>
internal sealed class LegendDialog : AskSheet
{
    private readonly TextBox _title;
    private readonly ComboBox _group, _scope;
    private readonly List<CheckBox> _columns = new();

    private LegendDialog(LegendSettings last) : base("Insert Legend", "A table of the markups on the sheet, placed where you click next.", "Insert")
    {
        _title = Row("Title:", new TextBox { Text = last.Title, Width = LogicalToDeviceUnits(220) });
        _group = Row("Group by:", Choice(Legends.Groups.Select(g => g.Title).ToList(), last.GroupIndex));
        _scope = Row("Markups:", Choice(Legends.Scopes.Select(s => s.Title).ToList(), last.ScopeIndex));
        // The width cap makes the check boxes wrap onto more lines; a height of 0 leaves the
        // height unlimited.
        var columns = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(LogicalToDeviceUnits(300), 0) };
        foreach (var column in Legends.Columns)
        {
            // Tag carries the column key, so Ask collects the checked keys without matching
            // titles.
            var box = new CheckBox { Text = column.Title, Tag = column.Key, Checked = last.Has(column.Key), AutoSize = true };
            _columns.Add(box);
            columns.Controls.Add(box);
        }
        Row("Columns:", columns);
    }

    /// <summary>The legend's settings; null when cancelled.</summary>
    public static LegendSettings? Ask(IWin32Window owner, LegendSettings last)
    {
        using var dialog = new LegendDialog(last);
        // The controls are read here, before the using statement disposes the dialog.
        return dialog.AskOver(owner)
            ? Legends.FromDialog(dialog._title.Text, dialog._group.SelectedIndex, dialog._scope.SelectedIndex,
                dialog._columns.Where(c => c.Checked).Select(c => (string)c.Tag!))
            : null;
    }
}
