namespace Allelin;

/// <summary>The choices of an Excel export: how the take-off is grouped (<see cref="ExcelText"/>'s
/// choices) and, for the markups workbook, whether each group gets a sheet of its own.</summary>
internal sealed class ExcelOptionsDialog : AskSheet
{
    private readonly CheckBox? _sheetPerGroup;
    private readonly ComboBox _by;
    private readonly ToolTip _tips = new();

    private ExcelOptionsDialog(bool? sheetPerGroup, bool groupsEnabled, string? tip, string prompt,
        IReadOnlyList<(string By, string Label)> choices, int index, string title, string detail) : base(title, detail, "Export")
    {
        if (sheetPerGroup is { } on)
        {
            _sheetPerGroup = Row(null, new CheckBox { Text = "A sheet for each group", Checked = on, Enabled = groupsEnabled, AutoSize = true });
            if (tip != null) _tips.SetToolTip(_sheetPerGroup, tip);
        }
        _by = Row(prompt, Choice(choices.Select(c => c.Label).ToList(), index));
    }

    /// <summary>Whether each group gets a sheet (false without the choice) and the grouping's index;
    /// null when cancelled.</summary>
    public static (bool SheetPerGroup, int By)? Ask(IWin32Window owner, bool? sheetPerGroup, bool groupsEnabled, string? tip, string prompt,
        IReadOnlyList<(string By, string Label)> choices, int index, string title, string detail)
    {
        using var dialog = new ExcelOptionsDialog(sheetPerGroup, groupsEnabled, tip, prompt, choices, index, title, detail);
        return dialog.AskOver(owner) ? (dialog._sheetPerGroup?.Checked ?? false, Math.Max(0, dialog._by.SelectedIndex)) : null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }
}
