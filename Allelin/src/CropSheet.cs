using Gtk;

namespace Allelin;

/// <summary>
/// Crops the document's sheets (Crop Pages): what each one shows and prints, its
/// crop box. Reset asks nothing; Margins asks the four edges; Size asks the page's
/// width and height. The units are chosen from a list, and changing them shows the
/// same values in the new unit. Draw on Sheet answers with the Draw flag set, so the
/// caller lets the area be dragged on the sheet itself.
/// </summary>
internal sealed class CropSheet : PageToolSheet<CropSheet.Answer>
{
    public sealed record Answer(CropModel Model, SheetScopeKind Scope, bool Draw);

    private readonly CropModel _model;
    private readonly SheetScopeModel _scope;
    private readonly DropDown _scopeBox;
    private readonly DropDown _how = Popup("Crop", CropModel.HowTitles);
    private readonly DropDown _units = Popup("Units", CropModel.Units.Select(u => u.Title));
    private readonly Entry _top = Field("Top margin", 7, "");
    private readonly Entry _bottom = Field("Bottom margin", 7, "");
    private readonly Entry _left = Field("Left margin", 7, "");
    private readonly Entry _right = Field("Right margin", 7, "");
    private readonly Entry _width = Field("Width", 7, "");
    private readonly Entry _height = Field("Height", 7, "");
    private readonly Label _marginsLabel;
    private readonly Label _blankLabel;
    private readonly Label _sizeLabel;
    private readonly Box _topBottom;
    private readonly Box _leftRight;
    private readonly Box _sizeLine;
    private readonly Button _crop = Button.NewWithLabel("Crop");
    private readonly Button _draw = Button.NewWithLabel("Draw on Sheet");

    private CropSheet(CropModel model, SheetScopeModel scope)
    {
        _model = model;
        _scope = scope;
        _scopeBox = ScopePopup(scope, "Apply to");
        _how.SetSelected((uint)model.How);
        _units.SetSelected((uint)model.UnitIndex);
        // The entries are filled from the model's stored values in the unit already selected
        // above.
        ShowNumbers();
        foreach (var field in new[] { _top, _bottom, _left, _right, _width, _height })
            FormGrid.FixWidth(field, FormStyle.Sheet.Number);
        _draw.TooltipText = "Drag a rectangle over the sheet; this sheet comes back with the margins it leaves";

        Form.Row("Apply to:", _scopeBox, FormWidth.Natural);
        Form.Row("Crop:", _how, FormWidth.Natural);
        // Labels at even positions (top, left, width) share one size group and odd ones (bottom,
        // right, height) share another. This keeps the second column of each pair lined up across
        // the three rows.
        Label[] labels = new[] { "top", "bottom", "left", "right", "width", "height" }.Select(Small).ToArray();
        var columns = SizeGroup.New(SizeGroupMode.Horizontal);
        var valueColumns = SizeGroup.New(SizeGroupMode.Horizontal);
        for (int i = 0; i < labels.Length; i++)
            (i % 2 == 0 ? columns : valueColumns).AddWidget(labels[i]);
        _topBottom = Pairs(labels[0], _top, labels[1], _bottom);
        _leftRight = Pairs(labels[2], _left, labels[3], _right);
        _sizeLine = Pairs(labels[4], _width, labels[5], _height);
        _marginsLabel = Form.Row("Margins:", _topBottom, FormWidth.Natural);
        Section(_marginsLabel, _topBottom);
        // The empty label lets the left/right pair sit under the Margins row as part of the same
        // block.
        _blankLabel = Form.Row("", _leftRight, FormWidth.Natural);
        _sizeLabel = Form.Row("Size:", _sizeLine, FormWidth.Natural);
        Section(_sizeLabel, _sizeLine);
        Form.Row("Units:", _units, FormWidth.Natural);

        Build("Crop Pages",
            "The crop sets what each sheet shows and prints (its crop box). Markups stay where "
            + "they are on the sheet; Edit ▸ Undo or Remove the crop brings the rest back.",
            width: 480, _crop, null, new Widget[] { _draw });
        _crop.OnClicked += (_, _) => DoCrop(false);
        _draw.OnClicked += (_, _) => DoCrop(true);
        // This runs once before the handler is attached, so the first view shows only the block
        // the remembered way of cropping asks for.
        Changed();
        OnSelected(_how, Changed);
        OnSelected(_units, () =>
        {
            // The numbers keep their value but change their name: read what is on the
            // entries in the unit before, remember the new unit, show the same value in it.
            Read();
            // The order matters. If the new unit were stored before Read, a 1 typed in inches
            // would be read as 1 in the new unit.
            _model.UnitIndex = Index(_units);
            ShowNumbers();
        });
    }

    private void DoCrop(bool draw)
    {
        // The typed numbers go into the model first. The answer carries this same model object,
        // changed in place.
        Read();
        Finish(new Answer(_model, _scope.KindAt(Index(_scopeBox)), draw));
    }

    public static Task<Answer?> AskAsync(Window parent, CropModel model, SheetScopeModel scope)
        => new CropSheet(model, scope).Show(parent);

    private void Read()
    {
        // The index is cast straight to CropHow, so the order of HowTitles must match the enum.
        _model.How = (CropHow)Index(_how);
        _model.Top = _model.Points(_top.GetText());
        _model.Bottom = _model.Points(_bottom.GetText());
        _model.Left = _model.Points(_left.GetText());
        _model.Right = _model.Points(_right.GetText());
        _model.Width = _model.Points(_width.GetText());
        _model.Height = _model.Points(_height.GetText());
    }

    private void ShowNumbers()
    {
        _top.SetText(_model.Format(_model.Top));
        _bottom.SetText(_model.Format(_model.Bottom));
        _left.SetText(_model.Format(_model.Left));
        _right.SetText(_model.Format(_model.Right));
        _width.SetText(_model.Format(_model.Width));
        _height.SetText(_model.Format(_model.Height));
    }

    /// <summary>Shows the entry block the chosen way of cropping asks for; Reset asks nothing.</summary>
    private void Changed()
    {
        CropHow how = (CropHow)Index(_how);
        // The left/right row hides along with the top/bottom row.
        foreach (Widget w in new Widget[] { _marginsLabel, _blankLabel, _topBottom, _leftRight })
            w.SetVisible(how == CropHow.Margins);
        _sizeLabel.SetVisible(how == CropHow.Size);
        _sizeLine.SetVisible(how == CropHow.Size);
        // Reset takes no numbers, so the unit has nothing to convert.
        _units.SetSensitive(how != CropHow.Reset);
    }
}
