/*
 * Collects the options for turning picture files into new pages and hands them back with the file
 * list. The constructor maps the remembered options onto the drop-downs. The sheet-size list holds
 * two fixed entries, the picture's own size and this sheet's, ahead of the papers, so paper i sits
 * at index i + 2. Choose awaits the caller's picker, and Refresh keeps the Insert button and the
 * orientation popup in step with the files and the sheet size. Options reads every control again
 * each time it is used, so the answer matches the controls at the moment Insert is clicked.
 */
using Gtk;

namespace Allelin;

/// <summary>
/// Imports and places pictures, one per page (Image Pages). Asks for the sheet size
/// (the picture's own at its resolution, this sheet's, or a paper size), the
/// orientation used with a paper size, the resolution for files that give none, and
/// where the new pages go. The file picker is the caller's: Choose runs it and a
/// non-empty choice replaces the list.
/// </summary>
internal sealed class ImagePagesSheet : PageToolSheet<ImagePagesSheet.Answer>
{
    public sealed record Answer(ImagePagesOptions Options, IReadOnlyList<string> Files);

    private readonly IReadOnlyList<Paper> _papers;
    private readonly DropDown _fit;
    private readonly DropDown _orientation = Popup("Orientation", ImagePagesOptions.Orientations.Select(o => o.Title));
    private readonly DropDown _position;
    private readonly SpinButton _dpi = SheetRows.Spin(SpinButton.NewWithRange(10, 4800, 1));
    private readonly Label _list = MutedValue("");
    private readonly Button _choose = Button.NewWithLabel("Choose…");
    private readonly Button _insert = Button.NewWithLabel("Insert");
    private List<string> _files;

    private ImagePagesSheet(ImagePagesOptions remembered, IReadOnlyList<Paper> papers, SheetFrame here,
        string hereLabel, IReadOnlyList<string> files, Func<Task<List<string>>> pick)
    {
        _papers = papers;
        _files = files.ToList();

        _fit = Popup("Sheet size",
            new[] { "Picture size (at its resolution)", ImagePagesOptions.CurrentTitle(here) }
                .Concat(papers.Select(p => p.Title)));
        // The loop doesn't stop at a match, so with duplicate keys the last one wins; a remembered
        // key equal to papers[3].Key gives at = 3 and entry 5.
        int at = -1;
        for (int i = 0; i < papers.Count; i++)
            if (papers[i].Key == remembered.Fit) at = i;
        // With no paper match, the key "current" selects this sheet's size and any other key falls
        // back to the picture's own size.
        _fit.SetSelected((uint)(at >= 0 ? at + 2 : remembered.Fit == "current" ? 1 : 0));
        _orientation.SetSelected((uint)remembered.OrientationIndex);
        // Clamped to the spin button's own range, so a stored value outside 10–4800 still shows as
        // a valid number.
        _dpi.SetValue(Math.Clamp(remembered.Dpi, 10, 4800));
        A11y.Label(_dpi, "Resolution when the file gives none, in dots per inch");
        _position = Popup("Insert", ImagePagesOptions.PositionTitles(hereLabel));
        // Only End maps to the second entry; every other position shows as the first, which
        // Options reads back as After.
        _position.SetSelected((uint)(remembered.Position == ImagePosition.End ? 1 : 0));

        _list.SetEllipsize(Pango.EllipsizeMode.End);
        _list.Hexpand = true;
        Form.Row("Pictures:", Line(_list, _choose), FormWidth.Full);
        Form.Row("Sheet size:", _fit, FormWidth.Natural);
        Form.Row("Orientation:", _orientation, FormWidth.Natural);
        Form.Row("Resolution:", Line(_dpi, NoteBeside("dpi, for pictures whose file doesn't say")), FormWidth.Natural);
        Form.Row("Insert:", _position, FormWidth.Natural);

        Build("Insert Image Pages",
            "One sheet per picture, named after its file. JPEGs go in as they are; a PNG's "
            + "transparency becomes white. Edit ▸ Undo removes them all.",
            width: 500, _insert);
        // Re-running Refresh on a size change lets the orientation popup turn on or off with the
        // choice.
        OnSelected(_fit, Refresh);
        _choose.OnClicked += async (_, _) =>
        {
            var chosen = await pick();
            // The picker can still be open when the sheet closes, so a late answer is dropped; an
            // empty choice keeps the earlier list.
            if (chosen.Count > 0 && !Closed) { _files = chosen; Refresh(); }
        };
        // The button is already insensitive with no files, and this check keeps Finish from
        // running with an empty list anyway.
        _insert.OnClicked += (_, _) => { if (_files.Count > 0) Finish(new Answer(Options, _files)); };
        Refresh();
    }

    private void Refresh()
    {
        _list.SetText(ImagePagesFiles.ListText(_files));
        _list.SetTooltipText(string.Join('\n', _files.Select(Path.GetFileName)));
        _insert.Sensitive = _files.Count > 0;
        _orientation.Sensitive = Options.OrientationEnabled;
        _orientation.TooltipText = Options.OrientationEnabled
            ? null : "Used with a paper size: otherwise each sheet takes the picture's shape, or this sheet's.";
    }

    public static Task<Answer> AskAsync(Window parent, ImagePagesOptions remembered,
        IReadOnlyList<Paper> papers, SheetFrame here, string hereLabel, IReadOnlyList<string> files,
        Func<Task<List<string>>> pick) => new ImagePagesSheet(
            remembered, papers, here, hereLabel, files, pick).Show(parent);

    /// <summary>
    /// This reverses the constructor's mapping: index 4 gives _papers[2].Key, index 1 gives
    /// "current", and index 0 gives "picture".
    /// </summary>
    private ImagePagesOptions Options => new()
    {
        Fit = Index(_fit) >= 2 ? _papers[Index(_fit) - 2].Key
            : Index(_fit) == 1 ? "current" : "picture",
        Orientation = ImagePagesOptions.Orientations[Index(_orientation)].Key,
        Dpi = Math.Clamp((int)_dpi.GetValue(), 10, 4800),
        Position = Index(_position) == 1 ? ImagePosition.End : ImagePosition.After,
    };
}
