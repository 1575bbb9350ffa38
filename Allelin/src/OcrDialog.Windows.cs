namespace Allelin;

/// <summary>
/// The Recognize Text dialog of the Windows program: which sheets, whether to write an invisible
/// text layer into the file, and whether to keep corrections. Null when cancelled.
/// </summary>
internal sealed class OcrDialog : PageToolDialog
{
    private readonly RadioButton _untexted;
    private readonly RadioButton _one;
    private readonly RadioButton _every;
    private readonly CheckBox _embed = new()
    {
        Text = "Also write an invisible text layer into the file", AutoSize = true,
    };
    private readonly CheckBox _keep = new() { Text = "Keep my corrections", AutoSize = true, Checked = true };

    private OcrDialog(string label, int sheets, int untexted, string body)
        : base("Recognize text on scanned sheets?", body, 440)
    {
        _untexted = new RadioButton { Text = OcrText.Untexted(untexted), AutoSize = true, Enabled = untexted > 0 };
        _one = new RadioButton { Text = OcrText.ThisSheet(label), AutoSize = true };
        _every = new RadioButton { Text = OcrText.AllSheets(sheets), AutoSize = true };
        // Recognition usually starts because a sheet is a picture, so that is the default.
        (OcrScopes.Default(untexted) == OcrScope.Untexted ? _untexted : _one).Checked = true;
        Tips.SetToolTip(_embed, "Other apps can then search and select the text too. The file is rewritten when it is saved.");
        Tips.SetToolTip(_keep, "A word you corrected or removed stays so when the new run finds a word in the same place.");
        var scopes = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty,
        };
        scopes.Controls.AddRange([_untexted, _one, _every]);
        _embed.Margin = new Padding(3, Dp(8), 3, 3);
        var begin = new Button { Text = "Recognize Text", AutoSize = true, DialogResult = DialogResult.OK };
        Build(begin, [scopes, _embed, _keep]);
    }

    private OcrChoice Choice => new(
        _untexted.Checked ? OcrScope.Untexted : _every.Checked ? OcrScope.All : OcrScope.Current,
        _embed.Checked, _keep.Checked);

    public static OcrChoice? Ask(IWin32Window owner, string label, int sheets, int untexted, string body)
    {
        using var dialog = new OcrDialog(label, sheets, untexted, body);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Choice : null;
    }
}
