namespace Allelin;

/// <summary>Compare Sets' options: sensitivity, resolution, cloud colour, whether to cloud the
/// changes on the open sheet and whether to save a report, the choices last made filled in.</summary>
internal sealed class BatchCompareOptionsDialog : AskSheet
{
    private readonly ComboBox _sensitivity;
    private readonly ComboBox _dpi;
    private readonly ComboBox _colour;
    private readonly CheckBox _cloud;
    private readonly CheckBox _report;

    private BatchCompareOptionsDialog(string previousName, BatchCompareSettings last)
        : base("Compare Sets", BatchCompare.SheetBody(previousName), "Compare")
    {
        _sensitivity = Row("Sensitivity:", Choice(CompareDocs.Sensitivities.Select(c => c.Title).ToList(), last.SensitivityIndex));
        _dpi = Row("Resolution:", Choice(BatchCompare.Resolutions.Select(r => r.Label).ToList(), last.DpiIndex));
        _colour = Row("Cloud colour:", Choice(CompareDocs.Colours.Select(c => c.Item1).ToList(), last.ColourIndex));
        _cloud = Row(null, new CheckBox { Text = "Cloud the changes on the open sheet", Checked = last.Cloud, AutoSize = true });
        _report = Row(null, new CheckBox { Text = "Save a Compare Report", Checked = last.Report, AutoSize = true });
    }

    /// <summary>The chosen options; null when cancelled.</summary>
    public static BatchCompareSettings? Ask(IWin32Window owner, string previousName, BatchCompareSettings last)
    {
        using var dialog = new BatchCompareOptionsDialog(previousName, last);
        return dialog.AskOver(owner)
            ? BatchCompareSettings.FromForm([dialog._sensitivity.SelectedIndex, dialog._dpi.SelectedIndex, dialog._colour.SelectedIndex],
                dialog._cloud.Checked, dialog._report.Checked)
            : null;
    }
}
