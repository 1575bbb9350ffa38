/*
 * Shows a modal rename preview for a set of files and returns the user's choice as a task. Each
 * edit of the pattern entry calls Refresh, which asks RenameFiles.Plan for rows and rebuilds the
 * list, the summary and the Rename button's sensitivity from them. Rename completes the task with
 * the latest rows and the pattern in effect. Cancel, Escape or any other close completes it with
 * null.
 */
using Adw;
using Gtk;

namespace Allelin;

/// <summary>Rename Files from Sheets: a pattern, a before / new / result preview, and
/// Rename. Cancel yields nothing.</summary>
internal sealed class RenameFilesDialog
{
    private const string DefaultPattern = "{number} - {title}";

    private const string TokenHelp =
        "{number} the sheet number, {title} its title, {rev} the revision (empty without a "
        + "revision schedule), {file} the file's name now. Characters a file name can't hold "
        + "become “-”.";

    private readonly IReadOnlyList<RenameSource> _sources;
    private readonly string _setFolder;
    /// <summary>
    /// The most recently planned rows; Refresh replaces them, and Rename hands them out as they
    /// stand.
    /// </summary>
    private IReadOnlyList<RenameRow> _rows = [];

    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Entry _pattern = Entry.New();
    private readonly ListBox _list = ListBox.New();
    private readonly Label _summary = Label.New("");
    private readonly Button _apply = Button.NewWithLabel("Rename");
    private readonly Button _cancel = Button.NewWithLabel("Cancel");
    /// <summary>
    /// Completed once, either by Finish with its value or by the OnClosed handler with null,
    /// whichever comes first.
    /// </summary>
    private readonly TaskCompletionSource<(IReadOnlyList<RenameRow> Rows, string Undo)?> _done = new();

    private RenameFilesDialog(IReadOnlyList<RenameSource> sources, string setFolder)
    {
        _sources = sources;
        _setFolder = setFolder;
        // Build sets the default pattern before it hooks OnChanged, so this explicit Refresh fills
        // the first preview.
        Build();
        Refresh();
        // A close without Finish yields null; after Finish, TrySetResult here has no effect.
        _dialog.OnClosed += (_, _) => _done.TrySetResult(null);
    }

    public static Task<(IReadOnlyList<RenameRow> Rows, string Undo)?> AskAsync(Gtk.Widget parent,
        IReadOnlyList<RenameSource> sources, string setFolder)
    {
        var dialog = new RenameFilesDialog(sources, setFolder);
        A11y.Present(dialog._dialog, parent);
        dialog._pattern.GrabFocus();
        return dialog._done.Task;
    }

    /// <summary>
    /// A blank or whitespace-only pattern falls back to the default, both in the preview and in the
    /// result.
    /// </summary>
    private string Pattern => string.IsNullOrWhiteSpace(_pattern.GetText())
        ? DefaultPattern : _pattern.GetText();

    private void Build()
    {
        var tokens = SheetRows.Note(TokenHelp, 84);
        foreach (var note in new[] { _summary })
        {
            note.SetXalign(0);
            note.SetWrap(true);
            note.SetMaxWidthChars(84);
            note.AddCssClass("rs-dim");
        }
        _pattern.SetText(DefaultPattern);
        _pattern.SetHexpand(true);
        _pattern.SetTooltipText(TokenHelp);
        A11y.Label(_pattern, "Name pattern");
        _pattern.OnChanged += (_, _) => Refresh();
        var form = new FormGrid(FormStyle.Sheet);
        var patternRow = SheetRows.Under(_pattern, tokens);
        SheetRows.Top(form.Row("Pattern:", patternRow, FormWidth.Full, _pattern));
        FormTable.Style(_list, FormStyle.Sheet);
        _list.SetSelectionMode(SelectionMode.None);
        A11y.Label(_list, "Files and their new names");
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetMinContentHeight(260);
        scroll.SetVexpand(true);
        scroll.SetChild(_list);
        scroll.AddCssClass("card");
        _apply.AddCssClass("suggested-action");
        _apply.SetTooltipText("Rename the files in black; the ones in red stay as they are");
        // The second item is the pattern as Pattern resolves it, not the raw entry text.
        _apply.OnClicked += (_, _) => Finish((_rows, Pattern));
        _cancel.OnClicked += (_, _) => Finish(null);
        var buttons = FormGrid.ButtonRow(FormStyle.Sheet, [], _cancel, _apply);
        var column = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        column.SetVexpand(true);
        column.Append(scroll);
        column.Append(_summary);
        var content = FormGrid.SheetContent(
            FormGrid.Head("Rename Files from Sheets", "Each PDF of the set is named from its "
                + "first sheet's number and title (Tools ▸ Sheet Index…, Detect Sheet Numbers, "
                + "or the sheet names). Nothing moves until you click Rename; File ▸ Set ▸ "
                + "Undo Rename puts the names back.", 84),
            form.Grid, column, buttons);
        _dialog.SetTitle("Rename Files from Sheets");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(760);
        _dialog.SetContentHeight(520);
        _dialog.SetDefaultWidget(_apply);
    }

    private void Refresh()
    {
        // Recomputed from scratch on every keystroke; the list is then cleared and rebuilt row by
        // row.
        _rows = RenameFiles.Plan(_sources, Pattern, RenameFiles.Listing);
        _list.RemoveAll();
        foreach (var row in _rows)
        {
            var line = Box.New(Orientation.Horizontal, 8);
            line.SetValign(Align.Center);
            line.SetMarginStart(8);
            line.SetMarginEnd(8);
            // A row with no sheet number shows a dash instead of a target; paths are shown
            // relative to the set folder.
            var to = row.Status == RenameStatus.NoNumber
                ? "—" : SetPaths.Relative(_setFolder, row.To);
            AppendCell(line, SetPaths.Relative(_setFolder, row.From), 28, false, row.Status);
            AppendCell(line, to, 32, true, row.Status);
            AppendCell(line, RenameFiles.StatusText(row), 22, false, row.Status);
            _list.Append(line);
        }
        _summary.SetLabel(RenameFiles.Summary(_rows));
        // Rename can be clicked only if at least one row would actually be renamed.
        _apply.SetSensitive(_rows.Any(r => r.Status == RenameStatus.Rename));
    }

    private static void AppendCell(Box line, string text, int width, bool expand, RenameStatus status)
    {
        var cell = Label.New(text);
        cell.SetXalign(0);
        cell.SetWidthChars(width);
        cell.SetHexpand(expand);
        cell.SetEllipsize(Pango.EllipsizeMode.Middle);
        cell.SetTooltipText(text);
        // Conflicts take the error style and every other non-Rename status is dimmed, so only
        // Rename rows keep the normal look.
        if (status == RenameStatus.Conflict)
            cell.AddCssClass("error");
        else if (status != RenameStatus.Rename)
            cell.AddCssClass("rs-form-sublabel");
        line.Append(cell);
    }

    private void Finish((IReadOnlyList<RenameRow> Rows, string Undo)? result)
    {
        // The result is set first, so the close handler's null can't take its place.
        _done.TrySetResult(result);
        _dialog.Close();
    }
}
