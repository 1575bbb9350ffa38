/*
 * Shows a modal sheet where the user builds and orders the files to join, and returns the outcome
 * through a task. AskAsync creates the sheet, presents it and hands back a task that resolves
 * once, either with an Answer or with null when the sheet closes. Every edit (add, remove, move,
 * drag, add an open document, use the set) changes the shared CombineList first. Fill then
 * rebuilds all rows from that list and reselects the affected indices. UpdateState derives the
 * buttons' enabled state from the selection and the list, while the _loading, _closed and _busy
 * flags gate when it runs and when awaited steps stop.
 */
using System.Threading.Tasks;
using GLib;
using Gtk;
using Object = GObject.Object;

namespace Allelin;

internal sealed class CombineSheet {
    private readonly CombineList _list;
    private readonly IReadOnlyList<string> _setFiles;
    private readonly string _folder;
    private readonly Window _parent;
    private readonly CombineOpenDocs _openDocs;

    // ---- page: the combine list with its order controls, the add/remove buttons, then options ----

    public sealed record Answer(IReadOnlyList<string> Files, CombineOptions Options, string Target);

    /// <summary>Shows the Combine Files sheet. <c>Answer</c> carries the confirmed file order, the
    /// options to keep and the absolute target path; <c>null</c> is Cancel (or closing the window).
    /// Edits made in the sheet are applied to the list it was given.</summary>
    public static Task<Answer?> AskAsync(Window parent, CombineList list,
        IReadOnlyList<string> setFiles, CombineOptions options, string folder,
        CombineOpenDocs? openDocs = null) {
        // A null openDocs becomes CombineOpenDocs.None, so later calls to Open, Dirty and Save
        // need no null checks.
        var sheet = new CombineSheet(parent, list, setFiles, options, folder,
            openDocs ?? CombineOpenDocs.None);
        A11y.Present(sheet._dialog, parent);
        sheet._combine.GrabFocus();
        // The task is resolved by Finish or by the dialog's Closed handler, and whichever calls
        // TrySetResult first wins.
        return sheet._done.Task;
    }

    private CombineSheet(Window parent, CombineList list, IReadOnlyList<string> setFiles,
        CombineOptions options, string folder, CombineOpenDocs openDocs) {
        _parent = parent;
        _list = list;
        _setFiles = setFiles;
        _folder = folder;
        _openDocs = openDocs;
        // Loads the CSS that defines the rs-drop-above and rs-drop-below classes which Mark puts
        // on rows.
        DocToolsUi.EnsureCss();
        Build(options);
        Fill();
        // Closing by any route marks the sheet closed and resolves null if Finish has not already
        // set an answer. The _closed flag then stops async steps that resume after the sheet is
        // gone.
        _dialog.OnClosed += (_, _) => {
            _closed = true;
            _done.TrySetResult(null);
        };
    }

    /// <summary>
    /// Set once the dialog has closed; async handlers check it after every await.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True while Fill rebuilds rows, so the selection changes it causes do not run UpdateState
    /// part-way through.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while CombineAsync runs; it keeps Combine disabled and blocks a second run.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Its being non-null is also how the row drop target tells an in-list drag from an outside
    /// string drag.
    /// </summary>
    private List<int>? _dragRows; // the rows being dragged, held for the drop's drag-end check

    // ---- build ----

    private readonly MenuButton _addOpen = MenuButton.New();
    private readonly Popover _openMenu = Popover.New();
    private readonly Box _openItems = Box.New(Orientation.Vertical, 0);

    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly ListBox _rows = ListBox.New();
    private readonly Button _add = Button.NewWithLabel("Add Files…");
    private readonly Button _remove = Button.NewWithLabel("Remove");
    private readonly Button _up = Button.NewWithLabel("Move Up");
    private readonly Button _down = Button.NewWithLabel("Move Down");
    private readonly Button _set = Button.NewWithLabel("Combine the Set");
    private readonly Label _count = Label.New("");

    private readonly DropDown _markups = DropDown.NewFromStrings(DocToolsText.MarkupChoices.ToArray());
    private readonly DropDown _labels = DropDown.NewFromStrings(DocToolsText.LabelChoices.ToArray());
    private readonly CheckButton _bookmarks = CheckButton.NewWithLabel("A bookmark per file (its sheets under it)");
    private readonly CheckButton _open = CheckButton.NewWithLabel("Open the combined file");
    private readonly Button _combine = Button.NewWithLabel("Combine…");
    private readonly Button _cancel = Button.NewWithLabel("Cancel");

    private readonly TaskCompletionSource<Answer?> _done = new();

    private void Build(CombineOptions options) {
        // The list itself: inset rows in a framed scroller that grows with the dialog.
        FormTable.Style(_rows, FormStyle.Sheet);
        // Multiple selection lets Remove, Move Up/Down and dragging act on several rows at once.
        _rows.SelectionMode = SelectionMode.Multiple;
        _rows.AddCssClass("rs-combine-list");
        A11y.Label(_rows, "Files to combine, in order");
        var scroller = ScrolledWindow.New();
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetMinContentHeight(200);
        scroller.Vexpand = true;
        scroller.SetChild(_rows);
        scroller.AddCssClass("card");

        // The set button appears only when there are set files to use.
        _set.SetVisible(_setFiles.Count > 0);
        _set.TooltipText = "Every file of the folder set open in this window, in the set's order";

        _count.AddCssClass("rs-form-sublabel");
        _count.Hexpand = true;
        _count.Xalign = 1;
        _count.Valign = Align.Center;
        var buttons = Box.New(Orientation.Horizontal, FormStyle.Sheet.ButtonSpacing);
        _addOpen.Label = "Add Open Document";
        _addOpen.TooltipText = "Add a document that is open in a tab or window";
        A11y.Label(_addOpen, "Add Open Document");
        _openMenu.SetChild(_openItems);
        // The menu is rebuilt on every show, so its entries reflect the current open documents and
        // list contents.
        _openMenu.OnShow += (_, _) => FillOpenMenu();
        _addOpen.SetPopover(_openMenu);
        // The count label goes last and expands, which pushes it to the right end of the button
        // row.
        foreach (var w in (Widget[])[_add, _addOpen, _remove, _up, _down, _set, _count])
            buttons.Append(w);

        // Options: markups and page labels, then two toggles.
        _markups.SetSelected(options.Flatten ? 1u : 0u);
        _labels.SetSelected(options.LabelsFromFiles ? 1u : 0u);
        A11y.Label(_markups, "Markups");
        A11y.Label(_labels, "Page labels");
        _bookmarks.SetActive(options.Bookmarks);
        _open.SetActive(options.OpenAfter);
        var options_ = new FormGrid(FormStyle.Sheet);
        options_.Row("Markups:", _markups, FormWidth.Natural);
        options_.Row("Page labels:", _labels, FormWidth.Natural);
        options_.Value(_bookmarks, FormWidth.Natural);
        options_.Value(_open, FormWidth.Natural);

        _combine.AddCssClass("suggested-action");
        // The task is discarded; CombineAsync handles its own outcomes and resets _busy in
        // finally.
        _combine.OnClicked += (_, _) => _ = CombineAsync();
        _cancel.OnClicked += (_, _) => Finish(null);

        _add.OnClicked += (_, _) => _ = AddFilesAsync();
        _remove.OnClicked += (_, _) => RemoveSelected();
        _up.OnClicked += (_, _) => Nudge(-1);
        _down.OnClicked += (_, _) => Nudge(1);
        // After the list takes the set, the rows are rebuilt with no selection.
        _set.OnClicked += (_, _) => { _list.UseSet(_setFiles); Fill(); };
        _rows.OnSelectedRowsChanged += (_, _) => UpdateState();
        InstallDragAndDrop();

        var content = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        content.Vexpand = true; // the list owns the dialog's height
        content.Append(scroller);
        content.Append(buttons);
        var box = FormGrid.SheetContent([
            FormGrid.Head("Combine Files", "The files are joined in this order into one PDF. Drag to reorder; drop PDFs from the file manager to add them, or add the documents already open. Markups, page labels, bookmarks, layers and form fields come along.", 70),
            content,
            options_.Grid,
            FormGrid.ButtonRow(FormStyle.Sheet, [], [_cancel, _combine])
        ]);

        _dialog.SetTitle("Combine Files");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(box);
        _dialog.SetContentWidth(600);
        _dialog.SetContentHeight(540);
        _dialog.SetDefaultWidget(_combine);
    }

    // ---- rows ----

    private void Fill(IReadOnlyCollection<int>? select = null) {
        // Rows are removed and re-created from the list, so row index i always matches
        // _list.Files[i].
        _loading = true;
        while (_rows.GetRowAtIndex(0) is { } stale) _rows.Remove(stale);
        for (var i = 0; i < _list.Count; i++) {
            var path = _list.Files[i];
            var title = Label.New(CombineList.RowText(i, path));
            title.Xalign = 0;
            title.Hexpand = true;
            title.Ellipsize = Pango.EllipsizeMode.Middle;
            var folder = Label.New(CombineList.FolderText(path));
            folder.Xalign = 0;
            // The width and the maximum width are both 16 characters, which gives the folder
            // column a fixed width.
            folder.SetWidthChars(folder.MaxWidthChars = 16);
            folder.Ellipsize = Pango.EllipsizeMode.End;
            folder.AddCssClass("rs-form-sublabel");
            var row = Box.New(Orientation.Horizontal, 8);
            row.Valign = Align.Center;
            row.MarginStart = 8;
            row.MarginEnd = 8;
            row.TooltipText = path;
            row.Append(title);
            row.Append(folder);
            _rows.Append(row);
        }
        // Indices with no row are skipped by the pattern check, so an out-of-range index cannot
        // select anything.
        if (select != null) foreach (var index in select) if (_rows.GetRowAtIndex(index) is { } picked) _rows.SelectRow(picked);
        _loading = false;
        UpdateState();
    }

    /// <summary>
    /// Collects the selected row indices in ascending order; these are also list positions because
    /// Fill builds one row per file.
    /// </summary>
    private List<int> SelectedRows {
        get {
            var selected = new List<int>();
            for (var i = 0; i < _list.Count; i++)
                if (_rows.GetRowAtIndex(i) is { } row && row.IsSelected()) selected.Add(i);
            return selected;
        }
    }

    private void UpdateState() {
        if (_loading || _closed) return;
        var selected = SelectedRows;
        _count.SetLabel(_list.Summary);
        _remove.SetSensitive(selected.Count > 0);
        // Move Up is disabled when the topmost selected row is first. For example, a selection of
        // {0, 2} disables it.
        _up.SetSensitive(selected.Count > 0 && selected.Min() > 0);
        _down.SetSensitive(selected.Count > 0 && selected.Max() < _list.Count - 1);
        _combine.SetSensitive(_list.CanCombine && !_busy);
        // When the list reports no problem, the tooltip is cleared.
        _combine.TooltipText = _list.Problem ?? "";
    }

    private async Task AddFilesAsync() {
        // The picker opens in the folder of the last listed file, or in the sheet's folder when
        // the list is empty.
        var folder = _list.Count > 0 ? Path.GetDirectoryName(_list.Files[^1])! : _folder;
        var picked = await Dialogs.OpenFilesAsync(_parent, "Add PDFs to combine", folder,
            [Dialogs.PdfFilter(), Dialogs.Filter("All files", "*")]);
        // The sheet may have closed while the picker was open, and then nothing is added.
        if (picked.Count == 0 || _closed) return;
        var selected = SelectedRows;
        // New files go after the last selected row, or at the end when nothing is selected. For
        // example, with five files and rows {1, 3} selected, they are inserted at 4.
        var at = selected.Count > 0 ? selected.Max() + 1 : _list.Count;
        var count = _list.Insert(picked, at);
        // The inserted rows are selected, using the count Insert reports.
        Fill(Enumerable.Range(at, count).ToList());
    }

    /// <summary>The "Add Open Document" menu: the documents open right now. Rebuilt every time it
    /// shows — open lists change and entries are checked once their file is in the combine rows.</summary>
    private void FillOpenMenu() {
        while (_openItems.GetFirstChild() is { } stale) _openItems.Remove(stale);
        var candidates = CombineOpen.Candidates(_openDocs.Open(), null);
        if (candidates.Count == 0) {
            // With no candidates, the menu shows a single disabled note.
            OpenItem("No other documents are open", false, []);
            return;
        }
        var titles = CombineOpen.Titles(candidates);
        // The "All" entry is enabled while at least one candidate is not yet in the list.
        OpenItem("All Open Documents", candidates.Any(path => !_list.Contains(path)), candidates);
        _openItems.Append(Separator.New(Orientation.Horizontal));
        for (var i = 0; i < candidates.Count; i++) {
            var added = _list.Contains(candidates[i]);
            // Entries already in the list get a check mark and are disabled; the tooltip shows the
            // full path.
            OpenItem(added ? "✓ " + titles[i] : titles[i], !added, [candidates[i]], candidates[i]);
        }
    }

    private void RemoveSelected() {
        var selected = SelectedRows;
        if (selected.Count == 0) return;
        _list.Remove(selected);
        Fill();
    }

    private void Nudge(int delta) {
        // The rows are rebuilt only when the list reports a move, reselecting the moved rows at
        // their new indices.
        if (_list.Nudge(SelectedRows, delta) is { } moved) Fill(moved);
    }

    /// <summary>Drag rows to reorder: a <see cref="DragSource"/> payload carries the dragged rows and
    /// a <see cref="DropTarget"/> decides where they land. An indicator line marks the would-be gap —
    /// a row is addressed by its middle — and <see cref="CombineList.Move"/> places them there.
    /// Dragging PDFs into the list adds them instead, at the dropped spot.</summary>
    private void InstallDragAndDrop() {
        var source = DragSource.New();
        source.SetActions(Gdk.DragAction.Move);
        source.OnPrepare += (s, e) => {
            // Returning null cancels the drag when the pointer is not over a row.
            if (_rows.GetRowAtY((int)e.Y) is not { } row) return null;
            var dragged = row.GetIndex();
            // Dragging a selected row carries the whole selection, while an unselected row drags
            // alone. The drop reads _dragRows, not the string payload.
            _dragRows = SelectedRows.Contains(dragged) ? SelectedRows : [dragged];
            return Gdk.ContentProvider.NewForValue(new GObject.Value(string.Join(",", _dragRows)));
        };
        // Runs however the drag ends, clearing the held rows and any drop mark.
        source.OnDragEnd += (_, _) => { _dragRows = null; Mark(-1, false); };
        _rows.AddController(source);

        // Accepts strings only while one of this list's own drags is in progress; otherwise
        // OnEnter and OnMotion refuse with 0.
        var rows = DropTarget.New(GObject.Type.String, Gdk.DragAction.Move);
        rows.OnMotion += (_, e) => {
            if (_dragRows == null) return 0;
            ShowMark(e.Y);
            return Gdk.DragAction.Move;
        };
        rows.OnEnter += (_, _) => _dragRows != null ? Gdk.DragAction.Move : 0;
        rows.OnLeave += (_, _) => Mark(-1, false);
        rows.OnDrop += (_, e) => {
            if (_dragRows is not { Count: > 0 } moved) return false;
            var row = DropRow(e.Y);
            Mark(-1, false);
            // The rebuild is deferred to an idle callback so the rows are not replaced while the
            // drop signal is still being handled.
            GLib.Functions.IdleAdd(0, () => {
                Fill(_list.Move(moved, row));
                // Returning false removes the idle callback after one run.
                return false;
            });
            return true;
        };
        _rows.AddController(rows);

        // A second target takes file lists from outside as a Copy, inserting the PDFs where they
        // are dropped.
        var files = DropTarget.New(Gdk.FileList.GetGType(), Gdk.DragAction.Copy);
        files.OnEnter += (_, _) => Gdk.DragAction.Copy;
        files.OnMotion += (_, e) => {
            ShowMark(e.Y);
            return Gdk.DragAction.Copy;
        };
        files.OnLeave += (_, _) => Mark(-1, false);
        files.OnDrop += (_, e) => {
            var dropped = WelcomeWindow.FileListPaths(e.Value.GetBoxed())
                .Where(CombineList.IsPdf).ToList();
            var row = DropRow(e.Y);
            Mark(-1, false);
            if (dropped.Count == 0) return false;
            GLib.Functions.IdleAdd(0, () => {
                // The index is clamped to the list's current size before inserting.
                var at = Math.Clamp(row, 0, _list.Count);
                var count = _list.Insert(dropped, at);
                Fill(Enumerable.Range(at, count).ToList());
                return false;
            });
            return true;
        };
        _rows.AddController(files);
    }

    /// <summary>The insertion index a pointer position implies — a row is addressed by its
    /// middle, an empty list or the area below the last row by the end.</summary>
    private int DropRow(double y) {
        // An empty list always inserts at 0.
        if (_list.Count == 0) return 0;
        // With no row under the pointer, a position above the top inserts at 0 and anything else
        // appends.
        if (_rows.GetRowAtY((int)y) is not { } row) return y < 0 ? 0 : _list.Count;
        double rowY = 0;
        // If the translation fails, rowY stays 0.
        if (row.TranslateCoordinates(_rows, 0, 0, out _, out var translatedY)) rowY = translatedY;
        // A row at y 100 with height 40 has its middle at 120. A pointer at 125 gives index + 1,
        // and a pointer at 110 gives the row's own index.
        return row.GetIndex() + (y > rowY + row.GetHeight() / 2d ? 1 : 0);
    }

    private void ShowMark(double y) {
        var row = DropRow(y);
        // An index equal to Count means after the last row, which is shown as a line under that
        // row.
        if (row < _list.Count) Mark(row, false);
        else Mark(_list.Count - 1, true); // below the last row
    }

    private int _markRow = -1;

    /// <summary>
    /// Only one row carries a mark at a time: the previous row's classes are cleared first, and row
    /// -1 only clears.
    /// </summary>
    private void Mark(int row, bool below) {
        if (_markRow >= 0 && _rows.GetRowAtIndex(_markRow) is { } before) {
            before.RemoveCssClass("rs-drop-above");
            before.RemoveCssClass("rs-drop-below");
        }
        _markRow = row;
        if (row >= 0 && _rows.GetRowAtIndex(row) is { } after)
            after.AddCssClass(below ? "rs-drop-below" : "rs-drop-above");
    }

    private async Task CombineAsync() {
        // Guards against a second click while a combine is already in progress.
        if (!_list.CanCombine || _busy) return;
        // A missing file stops the combine with a message, and the sheet stays open.
        if (_list.MissingProblem(File.Exists) is { } missing) {
            await Dialogs.InfoAsync(_parent, "Couldn't combine the files", missing);
            return;
        }
        // Setting _busy before UpdateState disables Combine for the rest of the async flow.
        _busy = true;
        UpdateState();
        try {
            // When an included document has unsaved changes, ask first: Cancel, combine what is
            // on disk, or save each changed document and then combine. A save that fails or is
            // cancelled leaves nothing combined.
            if (_list.Unsaved(_openDocs.Dirty()) is { Count: > 0 } unsaved) {
                var answer = await Dialogs.ChooseAsync(_parent, CombineOpen.SaveHeading(unsaved),
                    CombineOpen.SaveBody(unsaved),
                    [("cancel", "Cancel"), ("saved", "Combine As Saved"), ("save", "Save and Combine")],
                    "save");
                if (_closed || answer == "cancel") return; // the sheet is open again for another answer
                // If the save fails or is cancelled, or the sheet closes meanwhile, nothing is
                // combined.
                if (answer == "save" && (!await _openDocs.Save(unsaved) || _closed)) return;
            }
            // The save dialog opens on the suggested folder and name.
            var folder = _list.SuggestedFolder;
            var picked = await Dialogs.SaveFileAsync(_parent, "Combine Files", folder,
                _list.SuggestedName, [Dialogs.PdfFilter()]);
            if (picked == null || _closed) return; // cancelled: back to the sheet, still open
            var target = CombineList.WithPdfExtension(picked); // a typed name arrives extensionless
            // && binds tighter than ||, so the replace question is asked only when an extension
            // was added, but a closed sheet returns in every case.
            if (target != picked && !await Dialogs.ReplaceAddedAsync(_parent, target) || _closed) return;
            // A name the list rejects sends the user back to the sheet with the reason.
            if (_list.NameProblem(target) is { } problem) {
                await Dialogs.InfoAsync(_parent, "Choose another name", problem);
                return;
            }
            var options = new CombineOptions(_bookmarks.GetActive(), _markups.GetSelected() == 1,
                _labels.GetSelected() == 1, _open.GetActive());
            // The chosen options are stored as the shared Combine settings before the answer is
            // returned.
            DocToolsSettings.Shared.Combine = options;
            // The files are copied into a new list so the answer does not follow later changes to
            // the CombineList.
            Finish(new Answer([.. _list.Files], options, target));
        }
        finally {
            // Runs on every return path, including cancels, so Combine is enabled again while the
            // sheet stays open.
            _busy = false;
            if (!_closed) UpdateState();
        }
    }

    private void Finish(Answer? answer) {
        // The result is set before Close, so the Closed handler's null is ignored.
        _done.TrySetResult(answer);
        if (!_closed) _dialog.Close();
    }

    // ---- small builders ----

    private Button OpenItem(string label, bool enabled, IReadOnlyList<string> paths,
        string? tip = null) {
        var button = Button.NewWithLabel(label);
        button.AddCssClass("flat");
        // Left-aligns the button's label so the menu entries line up as a list.
        if (button.GetChild() is Label text) text.Xalign = 0;
        button.SetSensitive(enabled);
        if (tip != null) button.TooltipText = tip;
        button.OnClicked += (_, _) => {
            _openMenu.Popdown();
            // Open documents are added relative to the current selection; the rows are rebuilt,
            // selecting the added ones, only if something was added.
            var added = _list.AddOpen(paths, SelectedRows);
            if (added.Count > 0) Fill(added);
        };
        _openItems.Append(button);
        return button;
    }
}
