/*
 * Collects the choices for inserting one sheet per picture. The sheet size popup has three kinds
 * of entries: picture size, the current sheet's size, then each paper. The orientation, a fallback
 * resolution, the position and the list of pictures complete the form. The file list starts as a
 * copy of the one passed in and is replaced whole when the user picks again. Refresh_ runs at
 * startup, after each sheet size change and after each pick; it redraws the list, allows Insert
 * only when there is at least one file, and enables orientation according to Options.
 */
namespace Allelin;

/// <summary>
/// Insert Image Pages…: the size, placement and list of pictures. The
/// dots-per-inch box is for pictures whose file doesn't know it.
/// </summary>
internal sealed class ImagePagesDialog : PageToolDialog
{
    private readonly IReadOnlyList<Paper> _papers;
    private readonly ComboBox _fit;
    private readonly ComboBox _orientation = Popup("Orientation", ImagePagesOptions.Orientations.Select(o => o.Title), 0);
    private readonly ComboBox _position;
    private readonly NumericUpDown _dpi = new()
    {
        Minimum = 10,
        Maximum = 4800,
        Value = 150,
        AccessibleName = "Resolution when the file gives none, in dots per inch",
    };
    private readonly Label _list = Muted("");
    private readonly Button _choose = new() { Text = "Choose…", AutoSize = true };
    private readonly Button _insert = new() { Text = "Insert", AutoSize = true, DialogResult = DialogResult.OK };
    /// <summary>
    /// Not readonly: Choose… replaces the whole list rather than adding to it.
    /// </summary>
    private List<string> _files;

    /// <param name="remembered">The last choices; the pictures never resume.</param>
    /// <param name="files">Pre-filled: what the command arrived with.</param>
    public ImagePagesDialog(ImagePagesOptions remembered, IReadOnlyList<Paper> papers, SheetFrame here,
                            string hereLabel, IReadOnlyList<string> files)
        : base("Insert Image Pages", "One sheet per picture, named after its file. JPEGs go in as they are; a PNG’s transparency becomes white. Edit ▸ Undo removes them all.", 500)
    {
        _papers = papers;
        // ToList copies the incoming list, so replacing or reading _files never touches the
        // caller's list.
        _files = files.ToList();
        _fit = Popup("Sheet size", ["Picture size (at its resolution)", ImagePagesOptions.CurrentTitle(here), .. papers.Select(p => p.Title)], 0);
        var chosen = -1;
        for (var i = 0; i < papers.Count; i++)
            if (papers[i].Key == remembered.Fit)
                chosen = i;
        // Mirrors Options: a paper at papers[i] selects entry i + 2, otherwise "current" selects 1
        // and anything else selects 0. Example: with no paper key equal to "current", a remembered
        // Fit of "current" selects entry 1.
        _fit.SelectedIndex = chosen >= 0 ? chosen + 2 : remembered.Fit == "current" ? 1 : 0;
        _orientation.SelectedIndex = remembered.OrientationIndex;
        // Clamped because a NumericUpDown throws when Value is set outside its Minimum and
        // Maximum.
        _dpi.Value = Math.Clamp(remembered.Dpi, 10, 4800);
        _dpi.Width = Dp(70);
        _position = Popup("Insert", ImagePagesOptions.PositionTitles(hereLabel), 0);
        // Only End selects entry 1; every other remembered position falls back to entry 0, which
        // Options reads as After.
        _position.SelectedIndex = remembered.Position == ImagePosition.End ? 1 : 0;
        _list.MaximumSize = new Size(Dp(320), 0);

        Row("Pictures:", Line(_list, _choose));
        Row("Sheet size:", _fit);
        Row("Orientation:", _orientation);
        Row("Resolution:", Line(_dpi, Muted("dpi, for pictures whose file doesn’t say")));
        Row("Insert:", _position);
        Build(_insert);

        _fit.SelectedIndexChanged += (_, _) => Refresh_();
        _choose.Click += (_, _) =>
        {
            using var picker = Program.MakeOpenDialog();
            picker.Title = "Choose the pictures (JPEG, PNG, HEIC or TIFF): one sheet each.";
            picker.Filter = "Pictures (*.jpg; *.png; *.heic; *.tif)|*.jpg;*.jpeg;*.jpe;*.png;*.heic;*.heif;*.tif;*.tiff;*.bmp;*.gif|All files (*.*)|*.*";
            picker.Multiselect = true;
            // Cancelling the picker keeps the earlier list; OK replaces it with every chosen file.
            if (picker.ShowDialog(this) == DialogResult.OK)
            {
                _files = picker.FileNames.ToList();
                Refresh_();
            }
        };
        Refresh_();
    }

    private void Refresh_()
    {
        _list.Text = ImagePagesFiles.ListText(_files);
        // The tooltip lists only file names, one per line, without folders.
        Tips.SetToolTip(_list, string.Join("\n", _files.Select(Path.GetFileName)));
        _insert.Enabled = _files.Count > 0;
        _orientation.Enabled = Options.OrientationEnabled;
        // An empty tooltip is set when orientation is enabled, so the explanation shows only while
        // it is disabled.
        Tips.SetToolTip(_orientation, _orientation.Enabled ? "" : "Used with a paper size: otherwise each sheet takes the picture’s shape, or this sheet’s.");
    }

    public IReadOnlyList<string> Files => _files;

    /// <summary>
    /// The reverse of the constructor's mapping: entries from 2 upward are papers shifted by two,
    /// entry 1 is "current" and entry 0 is "picture".
    /// </summary>
    public ImagePagesOptions Options => new()
    {
        Fit = _fit.SelectedIndex >= 2 ? _papers[_fit.SelectedIndex - 2].Key
              : _fit.SelectedIndex == 1 ? "current" : "picture",
        Orientation = ImagePagesOptions.Orientations[Math.Max(0, _orientation.SelectedIndex)].Key,
        Dpi = (int)_dpi.Value,
        Position = _position.SelectedIndex == 1 ? ImagePosition.End : ImagePosition.After,
    };
}
