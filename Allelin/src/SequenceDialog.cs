namespace Allelin;

/// <summary>New Sequence: a numbered series placed one click at a time (D-01, D-02 …): its name,
/// prefix, first number, step, padding, number format, what it places, and whether the tool
/// chest keeps it. It starts on <see cref="Sequences.DialogDefaults"/>.</summary>
internal sealed class SequenceDialog : AskSheet
{
    private readonly TextBox _name, _prefix;
    private readonly NumericUpDown _start, _step, _padding;
    private readonly ComboBox _format, _kind;
    private readonly CheckBox _keep;

    private SequenceDialog() : base("New Sequence", null, "Create")
    {
        var d = Sequences.DialogDefaults;
        _name = Row("Name:", new TextBox { Text = d.Name, Width = LogicalToDeviceUnits(200) });
        _prefix = Row("Prefix:", new TextBox { Text = d.Prefix, Width = LogicalToDeviceUnits(80) });
        _start = Row("Start at:", new NumericUpDown { Minimum = 0, Maximum = 99999, Value = d.Start });
        _step = Row("Step:", new NumericUpDown { Minimum = 1, Maximum = 1000, Value = d.Step });
        _padding = Row("Digits:", new NumericUpDown { Minimum = 0, Maximum = 6, Value = d.Padding });
        _format = Row("Format:", Choice(Sequences.Formats.Select(f => f.Title).ToList(), d.Format));
        _kind = Row("Place as:", Choice(Sequences.Kinds.Select(k => k.Title).ToList(), d.Kind));
        _keep = Row(null, new CheckBox { Text = "Keep in the tool chest", Checked = d.Keep, AutoSize = true });
    }

    /// <summary>The new sequence; null when cancelled or left without a name.</summary>
    public static SequenceRequest? Ask(IWin32Window owner)
    {
        using var dialog = new SequenceDialog();
        if (!dialog.AskOver(owner) || dialog._name.Text.Trim().Length == 0) return null;
        return new SequenceRequest(dialog._name.Text.Trim(), dialog._prefix.Text, (int)dialog._start.Value, (int)dialog._step.Value,
            (int)dialog._padding.Value, Math.Max(0, dialog._format.SelectedIndex), Math.Max(0, dialog._kind.SelectedIndex), dialog._keep.Checked);
    }
}
