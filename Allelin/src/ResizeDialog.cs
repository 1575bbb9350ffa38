/*
 * Gathers the paper, orientation, drawing rule and position for resizing sheets, and a scope popup
 * for which sheets get them. The constructor preselects every control from the remembered options,
 * and Options reads them back. Options uses "archD" as the paper key when there are no papers.
 */
namespace Allelin;

/// <summary>
/// Resize Pages…: the paper size the sheets go onto and the rule for the
/// drawing on them.
/// </summary>
internal sealed class ResizeDialog : PageToolDialog
{
    private readonly IReadOnlyList<Paper> _papers;
    private readonly SheetScopeModel _scope;
    private readonly ComboBox _scopeBox;
    private readonly ComboBox _paper;
    private readonly ComboBox _orientation = Popup("Orientation", ResizeOptions.OrientationTitles, 0);
    private readonly ComboBox _content = Popup("Drawing", ResizeOptions.ContentTitles, 0);
    private readonly ComboBox _position = Popup("Position", ResizeOptions.PositionTitles, 0);
    private readonly Button _resize = new() { Text = "Resize", AutoSize = true, DialogResult = DialogResult.OK };

    public ResizeDialog(ResizeOptions remembered, IReadOnlyList<Paper> papers, SheetScopeModel scope)
        : base("Resize Pages", "Each sheet goes onto the new paper. Its markups move and scale with the drawing; Edit ▸ Undo puts the sheets back.", 480)
    {
        _papers = papers;
        _scope = scope;
        _scopeBox = ScopePopup(scope, "Apply to");
        _paper = Popup("Paper", papers.Select(p => p.Title), 0);
        // Skipped for an empty paper list, which has no entry to select; Options then returns
        // "archD".
        if (papers.Count > 0)
            _paper.SelectedIndex = Papers.IndexOf(papers, remembered.Paper, "archD");
        // The clamp keeps the remembered value within entries 0 to 2.
        _orientation.SelectedIndex = Math.Clamp(remembered.Orientation, 0, 2);
        // Each boolean becomes entry 1 when true and entry 0 when false, which Options reverses.
        _content.SelectedIndex = remembered.Keep ? 1 : 0;
        _position.SelectedIndex = remembered.TopLeft ? 1 : 0;
        Tips.SetToolTip(_content, "Scaling changes the sheet's scale with it, so measurements read the same");

        Row("Apply to:", _scopeBox);
        Row("Paper:", _paper);
        Row("Orientation:", _orientation);
        Row("Drawing:", _content);
        Row("Position:", _position);
        Build(_resize);
    }

    public SheetScopeKind Scope => _scope.KindAt(_scopeBox.SelectedIndex);

    public ResizeOptions Options => new()
    {
        Paper = _papers.Count > 0 ? _papers[Math.Max(0, _paper.SelectedIndex)].Key : "archD",
        Orientation = Math.Max(0, _orientation.SelectedIndex),
        Keep = _content.SelectedIndex == 1,
        TopLeft = _position.SelectedIndex == 1,
    };
}
