/*
 * Asks for export settings in a dialog sheet and completes a task with the chosen options, or with
 * null when the user backs out. Every control starts from a given options record, and the result
 * is a copy of that record with the choices applied. Page size and response threads are only shown
 * for a PDF. For other formats they carry over unchanged from the starting record.
 */
using Adw;
using Gtk;
using Task = System.Threading.Tasks.Task;
using TaskCompletionSource = System.Threading.Tasks.TaskCompletionSource;

namespace Allelin;

/// <summary>The export options, asked of the user: which sub-log, whether the closed ones go, and for a PDF the page size
/// and the response threads.</summary>
sealed class RfiExportSheet
{
    readonly DropDown _include = DropDown.NewFromStrings(RfiText.Includes.Select(i => i.Label).ToArray());
    readonly DropDown _page = DropDown.NewFromStrings(RfiText.PageSizes.Select(p => p.Label).ToArray());
    readonly CheckButton _closed = CheckButton.NewWithLabel("Include closed and void");
    readonly CheckButton _thread = CheckButton.NewWithLabel("Response threads");
    readonly Button _export = Button.NewWithLabel("Export…");
    readonly Button _cancel = Button.NewWithLabel("Cancel");
    readonly bool _pdf;
    readonly TaskCompletionSource<RfiExportOptions?> _done = new();
    // Set once the dialog has closed, so a late Export click does not answer again.
    bool _isClosed;

    RfiExportSheet(bool pdf, RfiExportOptions start)
    {
        _pdf = pdf;
        _start = start;
        // A starting kind or page size that is not in the lists gives FindIndex -1, so the first
        // entry is selected.
        _include.SetSelected((uint)Math.Max(0, RfiText.Includes.ToList().FindIndex(i => i.Kind == start.Kind)));
        _page.SetSelected((uint)Math.Max(0, RfiText.PageSizes.ToList().FindIndex(p => p.Size == start.PageSize)));
        _closed.SetActive(start.IncludeClosed);
        _thread.SetActive(start.Thread);
        _thread.SetTooltipText("Each RFI with replies, its question and every reply with who and when, after the table");
        A11y.Label(_include, "Include"); A11y.Label(_page, "Page size");
        A11y.Label(_closed, "Include closed and void"); A11y.Label(_thread, "Response threads");
        var style = FormStyle.Sheet;
        var fg = new FormGrid(style);
        fg.Row("Include:", _include, FormWidth.Wide);
        fg.Value(_closed);
        // The page and thread controls are always built, but they are only placed on the grid for
        // a PDF.
        if (pdf)
        {
            fg.Row("Page size:", _page, FormWidth.Short);
            fg.Value(_thread);
        }
        _export.AddCssClass("suggested-action");
        // Completing the task before Close means the closed handler's TrySetResult(null) cannot
        // replace the chosen options.
        _export.OnClicked += (_, _) => { if (!_isClosed) { _done.TrySetResult(Options); _dialog.Close(); } };
        _cancel.OnClicked += (_, _) => _dialog.Close();
        var title = pdf ? "Export RFI Log as PDF" : "Export RFI Log to Excel";
        var content = FormGrid.SheetContent(FormGrid.Title(title), fg.Grid,
            FormGrid.ButtonRow(style, Array.Empty<Widget>(), _cancel, _export));
        _dialog.SetTitle(title);
        _dialog.AddCssClass(style.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(420);
        _dialog.SetFollowsContentSize(true);
        _dialog.SetDefaultWidget(_export);
        _dialog.OnClosed += (_, _) => { _isClosed = true; _done.TrySetResult(null); }; // Esc and the window-close decoration: no file asked for
    }

    /// <summary>
    /// For an Excel export, PageSize and Thread are taken from _start, whatever the hidden controls
    /// hold. A kind position outside the list falls back to "rfi".
    /// </summary>
    RfiExportOptions Options
    {
        get
        {
            // The rest of the options are the caller's and survive as they were.
            return _start with
            {
                Kind = _include.GetSelected() is var i && i < (uint)RfiText.Includes.Count ? RfiText.Includes[(int)i].Kind : "rfi",
                IncludeClosed = _closed.GetActive(),
                PageSize = _pdf && _page.GetSelected() is var p && p < (uint)RfiText.PageSizes.Count ? RfiText.PageSizes[(int)p].Size : _start.PageSize,
                Thread = _pdf ? _thread.GetActive() : _start.Thread,
            };
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so the dialog already exists when the
    /// constructor uses it.
    /// </summary>
    readonly Adw.Dialog _dialog = Adw.Dialog.New();
    readonly RfiExportOptions _start;

    public static Task<RfiExportOptions?> AskAsync(Gtk.Window parent, bool pdf, RfiExportOptions start)
    {
        var sheet = new RfiExportSheet(pdf, start);
        A11y.Present(sheet._dialog, parent);
        // Export gets the focus, so Enter accepts the starting options straight away.
        sheet._export.GrabFocus();
        return sheet._done.Task;
    }
}
