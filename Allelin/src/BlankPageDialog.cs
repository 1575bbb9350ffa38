/*
 * Builds the form for inserting blank sheets: a size popup whose first entry is the current
 * sheet's size followed by every paper title, an orientation, a position and a count from 1 to 50.
 * The constructor preselects the controls from the remembered options. Options builds a new
 * BlankPageOptions from the controls each time it is read, and the constructor uses it to decide
 * whether orientation applies.
 */
namespace Allelin;

/// <summary>
/// Insert Blank Page…: the size, where it goes and how many.
/// </summary>
internal sealed class BlankPageDialog : PageToolDialog
{
    private readonly IReadOnlyList<Paper> _papers;
    private readonly ComboBox _size;
    private readonly ComboBox _orientation = Popup("Orientation", BlankPageOptions.Orientations, 0);
    private readonly ComboBox _position;
    private readonly NumericUpDown _count = new()
    {
        Minimum = 1,
        Maximum = 50,
        Value = 1,
        AccessibleName = "How many",
    };
    private readonly Button _insert = new() { Text = "Insert", AutoSize = true, DialogResult = DialogResult.OK };

    public BlankPageDialog(BlankPageOptions remembered, IReadOnlyList<Paper> papers, SheetFrame here, string hereLabel)
        : base("Insert Blank Page", "A blank sheet takes the sheet scale of new documents. Edit ▸ Undo removes it.", 460)
    {
        _papers = papers;
        _size = Popup("Size", [BlankPageOptions.SameTitle(here), .. papers.Select(p => p.Title)], 0);
        // chosen stays -1 when no paper key equals remembered.Size, so the +1 below selects entry
        // 0, the same-size entry; if several keys match, the last one wins. Example: a match at
        // papers[2] selects entry 3.
        var chosen = -1;
        for (var i = 0; i < papers.Count; i++)
            if (papers[i].Key == remembered.Size)
                chosen = i;
        _size.SelectedIndex = chosen + 1;
        // Only a Portrait value of false selects entry 0; any other value selects entry 1, which
        // Options reads back as portrait.
        _orientation.SelectedIndex = remembered.Portrait == false ? 0 : 1;
        _position = Popup("Insert", BlankPageOptions.PositionTitles(hereLabel), 0);
        _position.SelectedIndex = 0;
        _count.Width = Dp(60);

        Row("Size:", _size);
        Row("Orientation:", _orientation);
        Row("Insert:", _position);
        Row("Sheets:", _count);
        Build(_insert);
        // Orientation's enabled state comes from a fresh Options, so it is recomputed on every
        // size change and once below for the initial selection.
        _size.SelectedIndexChanged += (_, _) => _orientation.Enabled = Options.OrientationEnabled;
        _orientation.Enabled = Options.OrientationEnabled;
    }

    /// <summary>
    /// Entry 0 of the size popup maps to "same", and every later entry maps to the paper one place
    /// earlier; Math.Max turns a missing position selection (-1) into 0.
    /// </summary>
    public BlankPageOptions Options => new()
    {
        Size = _size.SelectedIndex > 0 ? _papers[_size.SelectedIndex - 1].Key : "same",
        Portrait = _orientation.SelectedIndex == 1,
        Position = (BlankPosition)Math.Max(0, _position.SelectedIndex),
        Count = (int)_count.Value,
    };
}
