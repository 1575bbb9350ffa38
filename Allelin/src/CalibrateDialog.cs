namespace Allelin;

/// <summary>Calibrate: the real distance between the two points picked on the sheet, its unit, and
/// the sheets the new scale goes to. Feet and inches read as <see cref="Measure.ParseLength"/> reads them.</summary>
internal sealed class CalibrateDialog : AskSheet
{
    private readonly TextBox _distance;
    private readonly ComboBox _unit;
    private readonly ComboBox? _scope;
    private readonly IReadOnlyList<ScaleScope> _shown;

    private CalibrateDialog(string unit, IReadOnlyList<ScaleScopeChoice> scopes)
        : base("Calibrate", "What is the real distance between the two points you picked? Feet and inches can be typed as 12'-6\".", "Calibrate")
    {
        _distance = Row("Distance:", new TextBox { Width = LogicalToDeviceUnits(160) });
        _unit = Row("Unit:", Choice(Measure.LengthUnits, Math.Max(0, Measure.LengthUnits.ToList().IndexOf(unit))));
        _scope = ScopeRow(scopes, out _shown);
    }

    /// <summary>The length, its unit (a unit typed with it wins) and the sheets; null when cancelled.</summary>
    public static (double Length, string Unit, ScaleScope Scope)? Ask(IWin32Window owner, string unit, IReadOnlyList<ScaleScopeChoice> scopes)
    {
        using var dialog = new CalibrateDialog(unit, scopes);
        while (dialog.AskOver(owner))
        {
            string u = Measure.LengthUnits[Math.Max(0, dialog._unit.SelectedIndex)];
            if (Measure.ParseLength(dialog._distance.Text, ref u) is { } length && length > 0)
                return (length, u, Scope(dialog._scope, dialog._shown));
            MessageBox.Show(owner, "\"" + dialog._distance.Text + "\" couldn't be read as a length. Try 10, 12.5 or 12'-6\".",
                "That isn't a distance", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        return null;
    }
}
