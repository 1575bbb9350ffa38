/*
 * Builds the grid form for copying or moving traced sheets and reads it back as a TraceCopyChoice:
 * a target dropdown, a first-page dropdown, an optional last-page dropdown and size options.
 * Choosing a target raises a "selected" notification that runs FillPages. FillPages swaps in newly
 * built page dropdowns for that target's sheets and resets which controls are enabled. Choice
 * reads the widgets each time it is read, so the form keeps no separate copy of the choice.
 */
using System.Globalization;
using Gtk;

namespace Allelin;

/// <summary>
/// "Copy to another page" / "Move to another page": the target document (this one, another open
/// one or another file), the pages to take, and how to treat a page of another size.
/// </summary>
internal sealed class TraceCopyForm
{
    /// <summary>
    /// One list of sheets per open document, looked up by the target's index and clamped to the
    /// last list.
    /// </summary>
    private readonly IReadOnlyList<IReadOnlyList<TracePageInfo>> _pages;
    private readonly DropDown source;
    /// <summary>
    /// Not readonly because FillPages replaces both dropdowns on every target change; these empty
    /// ones are removed at the first FillPages call.
    /// </summary>
    private DropDown _from = DropDown.NewFromStrings([]),
        _to = DropDown.NewFromStrings([]);
    /// <summary>
    /// _here is used as a sheet index; _docs is the count of open documents and also the index of
    /// the "Another File…" entry.
    /// </summary>
    private readonly int _here, _docs;
    private readonly bool _move;
    /// <summary>
    /// Gives the three dropdowns one shared width, so replaced dropdowns must be taken out of it
    /// and the new ones added.
    /// </summary>
    private readonly SizeGroup _popups = SizeGroup.New(SizeGroupMode.Horizontal);
    private readonly Grid _grid = Grid.New();
    private readonly CheckButton _range = CheckButton.NewWithLabel("All pages in range"),
        _keep = CheckButton.NewWithLabel("Keep size"),
        _fit = CheckButton.NewWithLabel("Fit to the page"),
        _real = CheckButton.NewWithLabel("Keep real size (by the two sheets' scales)");

    public TraceCopyForm(
        IReadOnlyList<string> documents,
        IReadOnlyList<IReadOnlyList<TracePageInfo>> pages,
        int here,
        bool move)
    {
        _pages = pages;
        _here = here;
        _move = move;
        _docs = documents.Count;

        // With documents A, B, C this lists This document, B, C, Another File…, so entry 0 stands
        // for the first document and entry 3 (equal to _docs) for another file.
        source = DropDown.NewFromStrings(["This document", ..documents.Skip(1), "Another File…"]);
        A11y.Label(source, "To");
        _popups.AddWidget(source);
        _popups.AddWidget(_from);
        _popups.AddWidget(_to);

        _grid.AddCssClass(FormStyle.Sheet.CssClass);
        _grid.SetRowSpacing((uint)FormStyle.Sheet.RowSpacing);
        _grid.SetColumnSpacing((uint)FormStyle.Sheet.Gutter);

        // Grouping makes Keep size and Fit to the page exclusive, so Choice needs only Fit's
        // state.
        _fit.SetGroup(_keep);
        _keep.SetActive(true);
        _real.SetTooltipText("A 10' line stays 10' when the two sheets are drawn to different scales");

        var sizes = Box.New(Orientation.Horizontal, FormStyle.Sheet.PairGap);
        sizes.Append(_keep);
        sizes.Append(_fit);

        Attach(0, "To:", source);
        A11y.Label(_from, "Page");
        A11y.Label(_to, "Through page");
        Attach(1, "Page:", _from);
        Attach(2, "", _range);
        Attach(3, "Through page:", _to);
        Attach(4, "On a page of another size:", sizes);
        Attach(5, "", _real);

        source.OnNotify += (_, e) =>
        {
            // Only the selected property matters; other notifications from the dropdown are
            // ignored.
            if (e.Pspec.GetName() == "selected")
            {
                FillPages();
            }
        };
        // Through page is enabled only while the range box is both checked and enabled.
        _range.OnToggled += (_, _) =>
            _to.SetSensitive(_range.GetActive() && _range.GetSensitive());

        // Runs once so the page dropdowns start filled for entry 0.
        FillPages();
    }

    public Widget Widget => _grid;

    /// <summary>The target and which sheets, against the open documents' sheets.</summary>
    public TraceCopyChoice Choice => new(DocIndex, AnotherFile,
        AnotherFile
            ? [_here]
            : TraceSheets.Range(
                (int)_from.GetSelected(), _range.GetActive() ? (int?)(int)_to.GetSelected() : null),
        _fit.GetActive(), _real.GetActive());

    /// <summary>A labeled widget on the given row.</summary>
    private void Attach(int row, string label, Widget w)
    {
        // Captions go in column 0, right-aligned at a fixed width, and widgets in column 1,
        // start-aligned, so the rows line up.
        var caption = Label.New(label);
        caption.SetXalign(1f);
        caption.AddCssClass("rs-form-label");
        caption.SetSizeRequest(FormStyle.Sheet.LabelWidth, -1);
        caption.SetValign(Align.Center);
        w.SetValign(Align.Center);
        w.SetHalign(Align.Start);

        _grid.Attach(caption, 0, row, 1, 1);
        _grid.Attach(w, 1, row, 1, 1);
    }

    private int DocIndex => (int)source.GetSelected();

    /// <summary>
    /// Any entry at or past _docs counts as another file.
    /// </summary>
    private bool AnotherFile => DocIndex >= _docs;

    /// <summary>Rebuilds the page dropdowns for the chosen document, or for "Another File…".</summary>
    private void FillPages()
    {
        // Another file has no known sheets, so its lists are empty.
        IReadOnlyList<TracePageInfo> sheets = !AnotherFile
            ? _pages[Math.Min(DocIndex, _pages.Count - 1)]
            : Array.Empty<TracePageInfo>();
        // For another file the first-page list shows only the current sheet as a one-based number,
        // e.g. _here 4 shows "5"; Choice then uses [_here] whatever is selected.
        string[] others = !AnotherFile
            ? sheets.Select(p => p.Title).ToArray()
            : [(_here + 1).ToString(CultureInfo.InvariantCulture)];
        var from = DropDown.NewFromStrings(others);
        var to = DropDown.NewFromStrings(sheets.Select(p => p.Title).ToArray());
        A11y.Label(from, "Page");
        A11y.Label(to, "Through page");

        // The dropdowns are rebuilt rather than refilled, so the old ones leave the grid and the
        // size group before the new ones take rows 1 and 3.
        _grid.Remove(_from);
        _grid.Remove(_to);
        _popups.RemoveWidget(_from);
        _popups.RemoveWidget(_to);
        _from = from;
        _to = to;
        foreach (var dropdown in new[] { _from, _to })
        {
            dropdown.SetValign(Align.Center);
            dropdown.SetHalign(Align.Start);
            _popups.AddWidget(dropdown);
        }
        A11y.Label(_from, "Page");
        A11y.Label(_to, "Through page");
        _grid.Attach(_from, 1, 1, 1, 1);
        _grid.Attach(_to, 1, 3, 1, 1);

        if (!AnotherFile && sheets.Count > 0)
        {
            // FirstOffered gets whether the target is entry 0, plus _here and the sheet count, and
            // returns the starting page.
            _from.SetSelected((uint)TraceSheets.FirstOffered(DocIndex == 0, _here, sheets.Count));
        }
        if (sheets.Count > 0)
        {
            // Through page starts at the last sheet, e.g. index 6 of 7 sheets.
            _to.SetSelected((uint)(sheets.Count - 1));
        }

        _from.SetSensitive(!AnotherFile);
        // A range is offered only when copying within a known document of two or more sheets; when
        // not offered it is also unchecked, so Choice reads a single page.
        _range.SetSensitive(!AnotherFile && !_move && sheets.Count > 1);
        if (!_range.GetSensitive())
        {
            _range.SetActive(false);
        }
        _to.SetSensitive(_range.GetActive() && _range.GetSensitive());
    }
}
