namespace Allelin;

/// <summary>
/// Export Profile…: the profile's name and firm, and whether the signatures' pictures and the
/// office standards go in the file.
/// </summary>
internal sealed class ExportProfileDialog : PageToolDialog
{
    /// <summary>What the profile is exported as.</summary>
    internal sealed record Choice(string Name, string Firm, bool IncludeSignatures, bool IncludeStandards);

    private readonly TextBox _name = new() { Width = 260 }, _firm = new() { Width = 260 };
    private readonly CheckBox _signatures = new() { Text = "Include signatures (their pictures)", AutoSize = true },
        _standards = new() { Text = "Include the office standards", AutoSize = true, Checked = true };
    private readonly Button _export = new() { Text = "Export…", AutoSize = true, DialogResult = DialogResult.OK };

    private ExportProfileDialog(string name, string firm)
        : base("Export Profile", "Your tool sets, stamps, custom columns, layout, defaults, units and status values, in one file to share with your office.", 460)
    {
        _name.Text = name;
        _firm.Text = firm;
        Row("Name:", _name);
        Row("Firm:", _firm);
        Row("", _signatures);
        Row("", Muted("Without it, only the signatures' names go in the file."));
        Row("", _standards);
        Build(_export);
    }

    /// <summary>Asks for the export's name and contents; null when cancelled. An empty name
    /// becomes "My Profile".</summary>
    public static Choice? Ask(IWin32Window owner, string name, string firm)
    {
        using var dialog = new ExportProfileDialog(name, firm);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        var chosen = dialog._name.Text.Trim();
        return new Choice(chosen.Length == 0 ? "My Profile" : chosen, dialog._firm.Text.Trim(),
            dialog._signatures.Checked, dialog._standards.Checked);
    }
}
