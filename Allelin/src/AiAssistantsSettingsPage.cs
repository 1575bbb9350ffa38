using Adw;
using Gtk;
namespace Allelin;

/// <summary>
/// The settings' AI assistants page. It holds whether assistants may connect (Off / Read only /
/// Read and propose changes), whether they may see sheet pictures, and how their proposed changes
/// are handled. It also holds the folders of PDFs they may read, and Copy Setup, which opens the
/// client-setup window. Changes apply the moment the control moves. Without a licence, or when the
/// firm standard locks the settings, the controls are disabled and their tooltip gives the reason.
/// </summary>
internal sealed class AiAssistantsSettingsPage
{
    /// <summary>
    /// Also set as the page's name at 53, so a caller can open the settings straight to this page
    /// by name.
    /// </summary>
    public const string PageName = "ai-assistants";

    readonly Adw.PreferencesPage _page = Adw.PreferencesPage.New();
    public Adw.PreferencesPage Page => _page;

    readonly Gtk.Window _owner;

    readonly SettingsPopupRow _mode
        = new("Assistants", Allelin.McpSettingsRules.ModeTitles);

    /// <summary>How assistants work with a document that is open: ask each time, or collect their
    /// changes in a draft the user reviews and accepts. Only when assistants may propose changes at
    /// all.</summary>
    readonly SettingsPopupRow _changes
        = new("Changes from assistants", Allelin.McpSettingsRules.ChangesTitles);

    /// <summary>Let assistants look at the sheets as pictures too, not only their text and markups.</summary>
    readonly Adw.SwitchRow _pictures = Adw.SwitchRow.New();

    readonly ListBox _folders = ListBox.New();
    readonly Button _add = Button.NewWithLabel("Add…");
    readonly Button _remove = Button.NewWithLabel("Remove");
    readonly Button _setup = Button.NewWithLabel("Copy Setup…");
    readonly Label _status = Label.New("");

    //The saved folder list the rows show; a refresh repaints it.
    IReadOnlyList<string> _list = Array.Empty<string>();

    //Set while a refresh is writing the rows, so the selection it makes does not refresh again.
    bool _loading;

    public AiAssistantsSettingsPage(Gtk.Window owner)
    {
        _owner = owner;
        _page.SetTitle("AI Assistants");
        _page.SetName(PageName);
        _page.SetIconName("preferences-system-symbolic");

        var opts = Adw.PreferencesGroup.New();
        opts.SetTitle("AI Assistants");
        opts.SetDescription(GLib.Markup.EscapeText(
            "Assistants such as Claude can read the documents you have open. Nothing leaves this computer unless you connect an assistant that runs elsewhere."));
        A11y.Label(_mode.Drop, "AI assistants", "Off, Read only, or Read and propose changes");
        _pictures.SetTitle("Let assistants see sheet pictures");
        A11y.Label(_pictures, "Let assistants see sheet pictures", null);
        A11y.Label(_changes.Drop, "Changes from assistants",
            "Ask each time, or collect an assistant's markups in a draft you review and accept");
        opts.Add(_mode.Row);
        opts.Add(_pictures);
        opts.Add(_changes.Row);
        _page.Add(opts);

        var folders = Adw.PreferencesGroup.New();
        folders.SetTitle("Folders");
        folders.SetDescription(GLib.Markup.EscapeText(
            "Assistants can also read the PDFs in these folders, besides the documents and sets open in windows."));
        _folders.SetSelectionMode(SelectionMode.Multiple);
        _folders.AddCssClass("boxed-list");
        _folders.AddCssClass("rs-folder-list");
        A11y.Label(_folders, "Folders", "Folders of PDFs assistants may read");
        A11y.Label(_add, "Add folder");
        A11y.Label(_remove, "Remove folder");
        var buttons = Gtk.Box.New(Orientation.Horizontal, 6);
        buttons.SetHalign(Align.End);
        buttons.SetMarginTop(6);
        buttons.Append(_add);
        buttons.Append(_remove);
        var box = Gtk.Box.New(Orientation.Vertical, 0);
        box.Append(_folders);
        box.Append(buttons);
        folders.Add(box);
        _page.Add(folders);

        var connect = Adw.PreferencesGroup.New();
        connect.SetTitle("Connect");
        var row = Adw.ActionRow.New();
        row.SetTitle("Copy Setup…");
        row.SetSubtitle("The lines that connect Claude Code, VS Code and other assistants");
        _setup.SetValign(Align.Center);
        A11y.Label(_setup, "Copy Setup");
        row.AddSuffix(_setup);
        row.SetActivatableWidget(_setup);
        connect.Add(row);
        _status.SetWrap(true);
        _status.SetXalign(0);
        _status.AddCssClass("rs-dim");
        _status.SetMarginTop(6);
        connect.Add(_status);
        _page.Add(connect);

        _mode.Selected += () =>
        {
            // A refresh moves this control itself. Without the guard, that move would write the
            // shown value back and count a mode change nobody made.
            if (_loading) return;
            int i = (int)_mode.GetSelected();
            // The position is unsigned, so one past int.MaxValue casts to a negative int. A
            // negative or past-the-end position saves nothing.
            if (i < 0 || i >= Allelin.McpSettingsRules.Modes.Count) return;
            // Read before the write so the count below can compare old and new.
            string was = AppSettings.AiAssistants;
            AppSettings.AiAssistants = Allelin.McpSettingsRules.Modes[i];
            //Only a change between off and on is counted; a switch between read and propose is not.
            CountModeChange(was, AppSettings.AiAssistants);
        };
        // OnNotify fires for every property that changes. Only "active" is the user's choice.
        _pictures.OnNotify += (_, e) =>
        {
            if (!_loading && e.Pspec.GetName() == "active")
                AppSettings.AiAssistantsPictures = _pictures.GetActive();
        };
        _changes.Selected += () =>
        {
            if (_loading) return;
            int i = (int)_changes.GetSelected();
            if (i < 0 || i >= Allelin.McpSettingsRules.ChangesValues.Count) return;
            AppSettings.AiAssistantsChanges = Allelin.McpSettingsRules.ChangesValues[i];
        };
        // Selection drives the Remove button's state, so every selection change refreshes. The
        // rows that Refresh itself rebuilds and reselects hit its _loading guard instead.
        _folders.OnSelectedRowsChanged += (_, _) => Refresh();
        _add.OnClicked += (_, _) => AddFolderAsync();
        _remove.OnClicked += (_, _) => RemoveFolders();
        _setup.OnClicked += (_, _) => CopySetupDialog.Show(_owner);

        // Detached again in Dispose. The page repaints for a settings change, a firm-standard
        // change or a licence change, wherever it comes from.
        AppSettings.Changed += Refresh;
        Standards.Changed += Refresh;
        Edition.Changed += Refresh;
        Refresh();
    }

    public void Dispose()
    {
        AppSettings.Changed -= Refresh;
        Standards.Changed -= Refresh;
        Edition.Changed -= Refresh;
    }

    void Refresh()
    {
        // The row and selection writes below raise this page's own handlers. This guard and the
        // flag stop them from nesting another refresh.
        if (_loading) return;
        _loading = true;
        try
        {
            var view = McpApp.Settings;
            // A mode missing from Modes gives IndexOf -1. Math.Max shows it as the first title
            // rather than casting -1 to a huge unsigned position.
            _mode.SetSelected((uint)Math.Max(0, Allelin.McpSettingsRules.Modes.ToList().IndexOf(view.Mode)));
            _pictures.SetActive(view.Pictures);
            // Assumes draft is the second of ChangesTitles and ask the first. Reordering that list
            // breaks this mapping.
            _changes.SetSelected(view.ChangesToDraft ? 1u : 0u);
            // Assigned before SelectedIndexes runs, so that loop walks up to the new count over
            // the old rows. GetRowAtIndex gives null past the old rows' end, and those are
            // skipped.
            _list = view.Folders;
            //A refresh keeps the selection: the settings refresh on outside changes, and the
            //Remove button's state is which folders are selected.
            var kept = SelectedIndexes();
            // RemoveAll drops the rows and their selection, which is why the indexes are read
            // first.
            _folders.RemoveAll();
            foreach (var folder in _list)
            {
                // Trimming the separator lets "/home/a/Plans/" show as "Plans" rather than
                // nothing. A root such as "/" trims to "", so the whole path is shown instead.
                var name = System.IO.Path.GetFileName(folder.TrimEnd('/', '\\'));
                var row = Adw.ActionRow.New();
                // The title is read as markup, so it is escaped. A folder named "A & B" then shows
                // as typed instead of failing to parse.
                row.SetTitle(GLib.Markup.EscapeText(name.Length > 0 ? name : folder));
                row.SetTooltipText(folder);
                row.SetUseMarkup(true);
                A11y.Label(row, name.Length > 0 ? name : folder, folder);
                _folders.Append(row);
            }
            foreach (var i in kept)
                if (i < _list.Count && _folders.GetRowAtIndex(i) is { } row) _folders.SelectRow(row);

            bool pro = Edition.IsPro;
            bool locked = McpSettingsView.IsLocked;
            string why = !pro
                ? "AI assistants work with a licence or during the trial"
                : locked ? Standards.LockTip : null;
            bool editable = pro && !locked;
            _mode.SetSensitive(editable);
            _pictures.SetSensitive(editable);
            _folders.SetSensitive(editable);
            _add.SetSensitive(editable);
            // Read after the rows were rebuilt and reselected, so it reflects the selection that
            // survives this refresh.
            _remove.SetSensitive(editable && SelectedIndexes().Count > 0);
            // Copy Setup needs only the licence. The firm-standard lock does not disable it.
            _setup.SetSensitive(pro);
            _mode.SetTooltipText(why
                ?? "Off: no assistant can connect. Read only: assistants read documents, sheets and markups. Read and propose changes: they may also suggest markups for you to accept.");
            _pictures.SetTooltipText(why
                ?? "Assistants may look at pictures of the sheets, not only their text and markups");
            bool write = view.Mode == "write";
            // Changes matter only when the mode lets assistants propose them, so it is disabled
            // under any other mode.
            _changes.SetSensitive(editable && write);
            _changes.SetTooltipText(why
                ?? (write
                    ? "Ask each time: every change shows the approval dialog. Collect in a draft: the dialog starts ticked to collect an assistant's markups in a draft; nothing more is asked until you Accept All or Discard."
                    : "Choose Read and propose changes first"));
            A11y.Why(_changes.Drop, editable && write, why ?? "Choose Read and propose changes first",
                "Ask each time, or collect an assistant's markups in a draft");
            _add.SetTooltipText(why ?? "Add a folder of PDFs assistants may read");
            // Uses the sensitivity set at 186, so these tooltip and accessibility lines must stay
            // after it.
            _remove.SetTooltipText(why ?? (_remove.GetSensitive()
                ? "Remove the selected folders from the list"
                : "Select a folder to remove"));
            _setup.SetTooltipText(!pro
                ? "AI assistants work with a licence or during the trial"
                : "The lines that connect Claude Code, VS Code and other assistants");
            A11y.Why(_mode.Drop, editable, why, "Off, Read only, or Read and propose changes");
            A11y.Why(_pictures, editable, why, "Assistants may look at pictures of the sheets");
            A11y.Why(_add, editable, why, "Add a folder of PDFs assistants may read");
            A11y.Why(_remove, _remove.GetSensitive(), why ?? "Select a folder to remove",
                "Remove the selected folders from the list");
            A11y.Why(_setup, pro, "AI assistants work with a licence or during the trial",
                "The lines that connect Claude Code, VS Code and other assistants");
            // One status at a time, in order: no licence, then the lock, then Off. Any other state
            // shows nothing.
            _status.SetLabel(!pro
                ? "AI assistants work with a licence or during the trial."
                : locked ? Standards.LockTip + ": these settings come from the firm standard."
                : view.Mode == "off"
                    ? "Off: assistants can't connect until you choose Read only."
                    : "");
            // Hidden when empty so the group leaves no blank gap under Copy Setup.
            _status.SetVisible(_status.GetLabel()?.Length > 0);
        }
        finally { _loading = false; }
    }

    /// <summary>The selected rows' positions in the list, for keeping the selection across a
    /// refresh.</summary>
    List<int> SelectedIndexes()
    {
        var found = new List<int>();
        for (int i = 0; i < _list.Count; i++)
            if (_folders.GetRowAtIndex(i) is { } row && row.IsSelected()) found.Add(i);
        return found;
    }

    async Task AddFolderAsync()
    {
        var picked = await Dialogs.SelectFolderAsync(_owner, "Choose a folder of PDFs that assistants may read.");
        // Null or empty means the picker was dismissed.
        if (string.IsNullOrEmpty(picked)) return;
        var list = AppSettings.AiAssistantsFolders.ToList();
        // Stored resolved and compared with SetPaths.Comparer, so the same folder picked twice, or
        // spelled another way, is listed once.
        var resolved = Allelin.McpScope.Resolved(picked);
        if (!list.Contains(resolved, SetPaths.Comparer)) list.Add(resolved);
        AppSettings.SetAiAssistantsFolders(list);
    }

    void RemoveFolders()
    {
        var gone = SelectedIndexes().ToHashSet();
        // Reached only with nothing selected. The bell answers instead of saving an unchanged
        // list.
        if (gone.Count == 0) { _owner.ErrorBell(); return; }
        // Filters _list, the list the rows were built from, so a row's index is its folder's
        // index.
        AppSettings.SetAiAssistantsFolders(_list.Where((_, i) => !gone.Contains(i)));
    }

    /// <summary>Turning assistants on from off counts as an enable, turning them off as a disable.
    /// A switch between the two on states is not counted.</summary>
    static void CountModeChange(string was, string now)
    {
        // Example: "off" to "read" is an enable, "write" to "off" a disable, and "read" to "write"
        // records nothing.
        if (was == "off" && now != "off")
            Telemetry.Capture("ai_assistants_enabled", new Dictionary<string, object?> { ["mode"] = now });
        else if (was != "off" && now == "off")
            Telemetry.Capture("ai_assistants_disabled");
    }
}

/// <summary>Copy Setup: the client lines for every supported tool, one copy button apiece, and
/// no edits to anyone's files. The lines come from <see cref="McpSetup.Snippets"/> for this
/// platform.</summary>
internal static class CopySetupDialog
{
    public static void Show(Gtk.Window owner)
    {
        var dialog = Adw.Dialog.New();
        dialog.SetTitle("Copy Setup");
        dialog.SetContentWidth(580);
        //A top of its own so the hint reads as an introduction rather than hanging against the
        //header bar, and the done button rests at the bottom like the other dialogs'.
        var body = Gtk.Box.New(Orientation.Vertical, 0);
        body.AddCssClass(FormStyle.Sheet.CssClass);
        body.SetMarginTop(FormStyle.Sheet.MarginTop);
        body.SetMarginBottom(FormStyle.Sheet.MarginBottom);
        body.SetMarginStart(FormStyle.Sheet.MarginStart);
        body.SetMarginEnd(FormStyle.Sheet.MarginEnd);

        var intro = FormGrid.Lead(string.Format(
            "Paste one of these into the assistant you use. Each starts {0} on this computer; AI assistants must be on in Options.",
            "Allelin PDF"), 60);
        body.Append(intro);

        var copies = new List<Button>();
        // tryIt is false, so the snippets are asked for in their copy-setup form.
        foreach (var snippet in McpSetup.Snippets(McpApp.ExecutablePath, tryIt: false))
        {
            var title = FormGrid.Title(snippet.Title);
            title.SetWrap(false);
            title.SetValign(Align.Baseline);
            var hint = FormGrid.NoteBeside(snippet.Hint);
            hint.SetHexpand(true);
            hint.SetEllipsize(Pango.EllipsizeMode.End);
            var copy = Button.NewWithLabel("Copy");
            copy.SetValign(Align.Baseline);
            A11y.Label(copy, "Copy " + snippet.Title);
            //A title line with its copy button at the row's end, then the lines themselves in a
            //bordered text view: a line is a path to a binary and runs long, and clipping it
            //would make the copied text subtly wrong.
            var head = FormGrid.Line(FormStyle.Sheet.SubGap, title, hint, copy);
            head.SetMarginTop(FormStyle.Sheet.SectionSpacing);
            head.SetMarginBottom(FormStyle.Sheet.CaptionSpacing);
            var view = Gtk.TextView.New();
            view.SetEditable(false);
            view.SetCursorVisible(false);
            view.SetMonospace(true);
            // Multi-line text keeps its lines and scrolls sideways. A single long line wraps at
            // any character so all of it stays visible.
            view.SetWrapMode(snippet.Text.Contains('\n') ? Gtk.WrapMode.None : Gtk.WrapMode.WordChar);
            view.SetLeftMargin(8);
            view.SetRightMargin(8);
            view.SetTopMargin(6);
            view.SetBottomMargin(6);
            view.GetBuffer().SetText(snippet.Text, -1);
            view.AddCssClass("card");
            A11y.Label(view, snippet.Title, snippet.Hint);
            var scroll = Gtk.ScrolledWindow.New();
            // Never scrolling vertically lets each snippet take its full height. The outer
            // scroller at 340 scrolls the whole dialog instead.
            scroll.SetPolicy(Gtk.PolicyType.Automatic, Gtk.PolicyType.Never);
            scroll.SetPropagateNaturalHeight(true);
            scroll.SetChild(view);
            // Every button's handler shares this one list, so it sees buttons added after it too.
            copies.Add(copy);
            copy.OnClicked += (_, _) =>
            {
                owner.GetClipboard().SetText(snippet.Text);
                // Resetting every label leaves only the last button pressed reading "Copied".
                foreach (var c in copies) c.SetLabel("Copy");
                copy.SetLabel("Copied");
            };
            body.Append(head);
            body.Append(scroll);
        }

        var done = Button.NewWithLabel("Done");
        done.AddCssClass("suggested-action");
        done.SetHalign(Align.End);
        done.SetSizeRequest(80, -1);
        done.SetMarginTop(FormStyle.Sheet.SectionSpacing);
        done.OnClicked += (_, _) => dialog.Close();
        body.Append(done);

        var scroller = Gtk.ScrolledWindow.New();
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(body);
        var toolbar = Adw.ToolbarView.New();
        toolbar.AddTopBar(Adw.HeaderBar.New());
        toolbar.SetContent(scroller);
        dialog.SetChild(toolbar);
        // Enter activates Done and closes the dialog.
        dialog.SetDefaultWidget(done);
        A11y.Present(dialog, owner);
    }
}
