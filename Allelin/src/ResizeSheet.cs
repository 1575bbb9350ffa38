/*
 * Builds the Resize Pages form, fills it from the remembered options and, on Resize, answers with
 * a new ResizeOptions and the chosen scope kind. Each drop-down index is written straight back
 * into an option. For the drawing and position lists, index 1 means keep and top-left, and index 0
 * means scale and the other placement. The sheet itself changes no pages.
 */
using Gtk;

namespace Allelin;

/// <summary>
/// Puts each sheet onto a chosen paper size (Resize Pages): which sheets, the paper,
/// its orientation, whether the drawing is scaled or kept, and where it sits on the
/// new paper. The answer carries the options and the scope; the caller does the work.
/// </summary>
internal sealed class ResizeSheet : PageToolSheet<ResizeSheet.Answer>
{
    public sealed record Answer(ResizeOptions Options, SheetScopeKind Scope);

    private readonly IReadOnlyList<Paper> _papers;
    private readonly DropDown _scopeBox;
    private readonly DropDown _paper;
    private readonly DropDown _orientation = Popup("Orientation", ResizeOptions.OrientationTitles);
    private readonly DropDown _content = Popup("Drawing", ResizeOptions.ContentTitles);
    private readonly DropDown _position = Popup("Position", ResizeOptions.PositionTitles);
    private readonly Button _resize = Button.NewWithLabel("Resize");

    private ResizeSheet(ResizeOptions remembered, IReadOnlyList<Paper> papers, SheetScopeModel scope)
    {
        _papers = papers;
        _scopeBox = ScopePopup(scope, "Apply to");
        _paper = Popup("Paper", papers.Select(p => p.Title));
        _paper.SetSelected((uint)Papers.IndexOf(papers, remembered.Paper, "archD"));
        // The stored orientation is kept within 0 to 2 before it selects an entry.
        _orientation.SetSelected((uint)Math.Clamp(remembered.Orientation, 0, 2));
        _content.SetSelected(remembered.Keep ? 1u : 0u);
        _content.TooltipText = "Scaling changes the sheet's scale with it, so measurements read the same";
        _position.SetSelected(remembered.TopLeft ? 1u : 0u);

        Form.Row("Apply to:", _scopeBox, FormWidth.Natural);
        Form.Row("Paper:", _paper, FormWidth.Natural);
        Form.Row("Orientation:", _orientation, FormWidth.Natural);
        Form.Row("Drawing:", _content, FormWidth.Natural);
        Form.Row("Position:", _position, FormWidth.Natural);
        Build("Resize Pages",
            "Each sheet goes onto the new paper. Its markups move and scale with the drawing; "
            + "Edit ▸ Undo puts the sheets back.",
            width: 480, _resize);
        // The scope is resolved from the constructor's model at click time, using whatever entry
        // the scope popup shows then.
        _resize.OnClicked += (_, _) => Finish(new Answer(new ResizeOptions
        {
            Paper = _papers.Count > 0 ? _papers[Index(_paper)].Key : "archD",
            Orientation = Index(_orientation),
            Keep = Index(_content) == 1,
            TopLeft = Index(_position) == 1,
        }, scope.KindAt(Index(_scopeBox))));
    }

    public static Task<Answer?> AskAsync(Window parent, ResizeOptions remembered,
        IReadOnlyList<Paper> papers, SheetScopeModel scope)
        => new ResizeSheet(remembered, papers, scope).Show(parent);
}
