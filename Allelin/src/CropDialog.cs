/*
 * Edits the CropModel it is given: the crop mode, four margins or a width and height, the units,
 * and a scope popup. Text boxes are filled from the model through Format, and Read parses them
 * back through Points. Read runs whenever Model is read and before a unit change, so numbers typed
 * in the old unit survive the switch. Changed shows the margin rows only for Margins and the size
 * row only for Size, and disables units for Reset. Crop closes with OK and Draw on Sheet closes
 * with Retry, so the caller tells the two apart by DialogResult.
 */
namespace Allelin;

/// <summary>
/// Crop Pages…: what to do, the numbers for it, and which pages to do it to.
/// The crop is only ever the sheet's crop box; markups stay where they are on
/// the sheet.
/// </summary>
internal sealed class CropDialog : PageToolDialog
{
    private readonly CropModel _model;
    private readonly SheetScopeModel _scope;
    private readonly ComboBox _scopeBox;
    private readonly ComboBox _how = Popup("Crop", CropModel.HowTitles, 0);
    private readonly ComboBox _units = Popup("Units", CropModel.Units.Select(u => u.Title), 0);
    private readonly TextBox _top = Field("Top margin");
    private readonly TextBox _bottom = Field("Bottom margin");
    private readonly TextBox _left = Field("Left margin");
    private readonly TextBox _right = Field("Right margin");
    private readonly TextBox _width = Field("Width");
    private readonly TextBox _height = Field("Height");
    private readonly Label _marginsCaption, _sizeCaption, _blankCaption;
    private readonly Control _marginsLine1, _marginsLine2, _sizeLine;
    private readonly Button _crop = new() { Text = "Crop", AutoSize = true, DialogResult = DialogResult.OK };
    private readonly Button _draw = new() { Text = "Draw on Sheet", AutoSize = true, DialogResult = DialogResult.Retry };

    private static TextBox Field(string name) => new() { AccessibleName = name, Width = 64 };

    public CropDialog(CropModel model, SheetScopeModel scope)
        : base("Crop Pages", "The crop sets what each sheet shows and prints (its crop box). Markups stay where they are on the sheet; Edit ▸ Undo or Remove the crop brings the rest back.", 480)
    {
        _model = model;
        _scope = scope;
        _scopeBox = ScopePopup(scope, "Apply to");
        // The mode popup's entries must be in the same order as the CropHow values, because the
        // enum is used directly as the index here and cast back from the index in Read and
        // Changed.
        _how.SelectedIndex = (int)model.How;
        _units.SelectedIndex = model.UnitIndex;
        foreach (var box in new[] { _top, _bottom, _left, _right, _width, _height })
            box.Width = Dp(64);
        // The boxes get their text before the rows are built, so they open showing the model's
        // values.
        ShowNumbers();
        Tips.SetToolTip(_draw, "Drag a rectangle over the sheet; this sheet comes back with the margins it leaves");

        Row("Apply to:", _scopeBox);
        Row("Crop:", _how);
        _marginsLine1 = Line(new Label { Text = "top", AutoSize = true }, _top, new Label { Text = "bottom", AutoSize = true }, _bottom);
        _marginsLine2 = Line(new Label { Text = "left", AutoSize = true }, _left, new Label { Text = "right", AutoSize = true }, _right);
        _sizeLine = Line(new Label { Text = "width", AutoSize = true }, _width, new Label { Text = "height", AutoSize = true }, _height);
        _marginsCaption = Row("Margins:", _marginsLine1);
        // The second margins line has an empty caption; the label is kept so that Changed can hide
        // it with the other margin rows.
        _blankCaption = Row("", _marginsLine2);
        _sizeCaption = Row("Size:", _sizeLine);
        Row("Units:", _units);
        Build(_crop, extraButtons: [_draw]);

        _how.SelectedIndexChanged += (_, _) => Changed();
        // Read runs before UnitIndex changes, so the boxes are parsed while the old unit is still
        // set on the model; ShowNumbers then formats the stored values after the switch. Without
        // Read, edits made before the switch would be overwritten.
        _units.SelectedIndexChanged += (_, _) =>
        {
            Read();
            _model.UnitIndex = Math.Max(0, _units.SelectedIndex);
            ShowNumbers();
        };
        // Run once so the rows shown match the initial mode.
        Changed();
    }

    /// <summary>
    /// Reading Model copies the current control values into the same model instance that was passed
    /// to the constructor, so the caller's object changes and each read overwrites it.
    /// </summary>
    public CropModel Model
    {
        get
        {
            Read();
            return _model;
        }
    }

    public SheetScopeKind Scope => _scope.KindAt(_scopeBox.SelectedIndex);

    private void Read()
    {
        // Math.Max turns "no selection" (-1) into the first mode, as Changed does.
        _model.How = (CropHow)Math.Max(0, _how.SelectedIndex);
        _model.Top = _model.Points(_top.Text);
        _model.Bottom = _model.Points(_bottom.Text);
        _model.Left = _model.Points(_left.Text);
        _model.Right = _model.Points(_right.Text);
        _model.Width = _model.Points(_width.Text);
        _model.Height = _model.Points(_height.Text);
    }

    private void ShowNumbers()
    {
        _top.Text = _model.Format(_model.Top);
        _bottom.Text = _model.Format(_model.Bottom);
        _left.Text = _model.Format(_model.Left);
        _right.Text = _model.Format(_model.Right);
        _width.Text = _model.Format(_model.Width);
        _height.Text = _model.Format(_model.Height);
    }

    private void Changed()
    {
        var how = (CropHow)Math.Max(0, _how.SelectedIndex);
        var margins = how == CropHow.Margins;
        (_marginsCaption.Visible, _blankCaption.Visible, _marginsLine1.Visible, _marginsLine2.Visible) =
            (margins, margins, margins, margins);
        // Reset leaves neither the margins rows nor the size row visible, and it also disables
        // units.
        _sizeCaption.Visible = _sizeLine.Visible = how == CropHow.Size;
        _units.Enabled = how != CropHow.Reset;
    }
}
