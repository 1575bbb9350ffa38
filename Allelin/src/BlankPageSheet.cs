/*
 * Builds the Insert Blank Page dialog from the remembered options and a paper list, and turns the
 * control choices back into a BlankPageOptions when Insert is clicked. The size dropdown has one
 * extra first row for the current sheet's size, so its rows sit one ahead of the papers list.
 * Dismissing the dialog yields null through the base class.
 */
namespace Allelin;

/// <summary>
/// The small sheet behind Page ▸ Insert Blank Page. Paper, size,
/// orientation, position and how many are asked once; the tool takes
/// it from there.
///
/// The size list starts with the current sheet's own size, ahead of the
/// paper sizes; the remembered size is selected when it is among them.
/// </summary>
internal sealed class BlankPageSheet : PageToolSheet<BlankPageOptions>
{
    /// <summary>
    /// Kept so Options can map size row n back to papers[n - 1].
    /// </summary>
    private readonly IReadOnlyList<Paper> _papers;
    private readonly Gtk.DropDown _size;
    private readonly Gtk.DropDown _paper = Popup("Paper", BlankPageOptions.Papers.Select(p => p.Item2));
    private readonly Gtk.DropDown _orientation = Popup("Orientation", BlankPageOptions.Orientations);
    private readonly Gtk.DropDown _position;
    private readonly Gtk.SpinButton _count = SheetRows.Spin<Gtk.SpinButton>(Gtk.SpinButton.NewWithRange(1, 50, 1));
    private readonly Gtk.Button _insert = Gtk.Button.NewWithLabel("Insert");

    private BlankPageSheet(
        BlankPageOptions remembered,
        IReadOnlyList<Paper> papers,
        SheetFrame here,
        string hereLabel)
    {
        _papers = papers;
        _size = Popup(
            "Size",
            new[] { BlankPageOptions.SameTitle(here) }.Concat(papers.Select(p => p.Title)));

        // Stays -1 when no paper key matches the remembered size; if keys repeat, the last match
        // wins.
        var at = -1;
        for (var i = 0; i < papers.Count; i++)
        {
            if (papers[i].Key == remembered.Size)
            {
                at = i;
            }
        }

        // Shifts past the leading same-size row: a match at index 2 selects row 3, and no match
        // selects row 0, the current sheet's size.
        _size.SetSelected((uint)(at + 1));

        // Row 1 means portrait, and Options reads it back the same way.
        _orientation.SetSelected(remembered.Portrait ? 1u : 0u);
        _position = Popup("Insert", BlankPageOptions.PositionTitles(hereLabel));

        _count.SetValue(1);
        A11y.Label(_count, "How many");
        _paper.SetSelected((uint)BlankPageOptions.PaperIndex(remembered.Paper));

        Form.Row("Paper:", _paper, FormWidth.Natural, null);
        Form.Row("Size:", _size, FormWidth.Natural, null);
        Form.Row("Orientation:", _orientation, FormWidth.Natural, null);
        Section(Form.Row("Insert:", _position, FormWidth.Natural, null), _position);
        Form.Row("Sheets:", _count, FormWidth.Natural, null);

        Build(
            "Insert Blank Page",
            "A new sheet takes the sheet scale of new documents. Grid, Lined and Dot grid are " +
            "drawn in inches, or in millimetres on A sizes. Edit ▸ Undo removes it.",
            width: 460,
            _insert);

        // Options is rebuilt from every control on each call, so OrientationEnabled sees the newly
        // chosen size.
        OnSelected(_size, () => _orientation.SetSensitive(Options.OrientationEnabled));
        // Sets the starting state, since the handler runs only on later changes.
        _orientation.SetSensitive(Options.OrientationEnabled);

        _insert.OnClicked += (_, _) => Finish(Options);
    }

    /// <summary>The chosen page, or <c>null</c> when dismissed.</summary>
    public static Task<BlankPageOptions?> AskAsync(
        Gtk.Window parent,
        BlankPageOptions remembered,
        IReadOnlyList<Paper> papers,
        SheetFrame here,
        string hereLabel) =>
        new BlankPageSheet(remembered, papers, here, hereLabel).Show(parent);

    /// <summary>
    /// Count is clamped to the spin button's 1–50 range, and the paper index to the bounds of the
    /// Papers list.
    /// </summary>
    private BlankPageOptions Options => new()
    {
        Size = Index(_size) == 0 ? "same" : _papers[Index(_size) - 1].Key,
        Portrait = Index(_orientation) == 1,
        Position = (BlankPosition)Index(_position),
        Count = int.Clamp((int)_count.GetValue(), 1, 50),
        Paper = BlankPageOptions.Papers[int.Clamp(Index(_paper), 0, BlankPageOptions.Papers.Count - 1)].Item1,
    };
}
