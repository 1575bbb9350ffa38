
/*
 * Keeps at most one profile library window open: Show reuses the static instance, points it at the
 * window that asked, and presents it again. The constructor builds the widgets, fills the list and
 * subscribes to settings changes, which rebuild the list. Closing unsubscribes and clears the
 * static slot. Make, duplicate, rename and delete each call the profile service, refresh the app
 * menus, then Reload, which rebuilds the rows from the library and reselects by name. A loading
 * flag mutes selection handling during rebuilds, and a closed flag stops async actions once the
 * window is gone.
 */
namespace Allelin;

/// <summary>The profile library window, serving File ▸ Profiles and Manage Profiles…. Lists the
/// library (name, firm, modified, the ✓ on the active one) and runs its lifecycle: make one from
/// the current tool sets, columns and settings, set it active, duplicate it, rename it, delete
/// it, reveal it in its folder.</summary>
internal sealed class ProfilesManagerDialog
{
    /// <summary>The open manager, if there is one. A second Show presents it again instead of
    /// opening another copy.</summary>
    private static ProfilesManagerDialog? _open;

    public static void Show(Gtk.Window owner, MainWindow window)
    {
        // Only the target window changes here; the list is not rebuilt, and the same dialog is
        // presented again.
        if (_open is { } open)
        {
            // The window that asked most recently, so a make uses the columns on its screen.
            open._window = window;
            A11y.Present(open._dialog, owner);
            return;
        }

        // The static slot is set before presenting. OnClosed clears it only while it still points
        // at this instance.
        _open = new ProfilesManagerDialog(owner, window);
        A11y.Present(_open._dialog, owner);
    }

    private readonly Gtk.Window _owner;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Gtk.ListBox _list = Gtk.ListBox.New();
    private readonly Gtk.Label _status = Gtk.Label.New("");
    private readonly Gtk.Button _new = Gtk.Button.NewWithLabel("New from Current…");
    private readonly Gtk.Button _duplicate = Gtk.Button.NewWithLabel("Duplicate");
    private readonly Gtk.Button _rename = Gtk.Button.NewWithLabel("Rename…");
    private readonly Gtk.Button _delete = Gtk.Button.NewWithLabel("Delete");
    private readonly Gtk.Button _setActive = Gtk.Button.NewWithLabel("Set Active");
    private readonly Gtk.Button _reveal = Gtk.Button.NewWithLabel(ProfileText.RevealTitle(revealsFolder: false));

    /// <summary>The window that asked most recently; see Show.</summary>
    private MainWindow _window;
    /// <summary>
    /// True while Reload removes and appends rows, so the row-selected handler doesn't repaint the
    /// buttons and standards section once per row; Reload does both once at the end.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set when the dialog closes. Async actions check it after awaiting a prompt, so a window
    /// closed mid-prompt changes nothing, and settings changes stop reloading.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Kept parallel to the list rows: row index i shows _entries[i], which Selected relies on.
    /// </summary>
    private List<ProfileEntry> _entries = [];
    /// <summary>
    /// Null until Build assigns it. Build runs before Reload and before any row exists, so the
    /// selection handlers find it set.
    /// </summary>
    private StandardsSection _standards = null!;

    private ProfilesManagerDialog(Gtk.Window owner, MainWindow window)
    {
        _owner = owner;
        _window = window;
        Build();
        Reload();
        // AppSettings.Changed is static, so the subscription outlives the window unless OnClosed
        // removes it, as it does below.
        AppSettings.Changed += OnSettingsChanged;
        _dialog.OnClosed += (_, _) =>
        {
            _closed = true;
            AppSettings.Changed -= OnSettingsChanged;
            if (ReferenceEquals(_open, this)) _open = null;
        };
    }

    private static ProfileService Service => ProfileService.Default;

    private void Build()
    {
        FormTable.Style(_list, FormStyle.Sheet);
        _list.SetSelectionMode(Gtk.SelectionMode.Single);
        _list.AddCssClass("boxed-list");
        A11y.Label(_list, "Profiles");
        _list.OnRowSelected += (_, _) =>
        {
            if (_loading) return;
            UpdateButtons();
            _standards.ShowProfile(Selected?.Path);
        };
        // Activating a row, not just selecting it, applies that profile; the task is not awaited.
        _list.OnRowActivated += (_, _) => _ = SetActiveAsync();

        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetChild(_list);
        scroll.SetVexpand(true);
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetSizeRequest(480, 220);

        _new.SetTooltipText("Save your current tool sets, columns and settings as a profile");
        _setActive.SetTooltipText("Apply this profile (your current setup is kept as Previous Settings)");
        _new.OnClicked += (_, _) => _ = NewFromCurrentAsync();
        _duplicate.OnClicked += (_, _) => Duplicate();
        _rename.OnClicked += (_, _) => _ = RenameAsync();
        _delete.OnClicked += (_, _) => _ = DeleteAsync();
        _setActive.OnClicked += (_, _) => _ = SetActiveAsync();
        _reveal.OnClicked += (_, _) => _ = RevealAsync();

        var style = FormStyle.Sheet;
        var actions = FormGrid.ButtonRow(style, [_new, _duplicate, _rename, _delete], [_reveal, _setActive]);
        // A size request of -1 in both dimensions unsets any fixed size, so these two buttons take
        // their natural size.
        foreach (var b in new[] { _reveal, _setActive }) b.SetSizeRequest(-1, -1);

        _status.AddCssClass("rs-form-note");
        _status.SetXalign(0);
        _status.SetWrap(true);
        _status.SetSelectable(true);
        // The box already spaces its children by RowSpacing. Adding SectionSpacing minus
        // RowSpacing here brings the gap before the standards section up to SectionSpacing.
        _status.SetMarginBottom(style.SectionSpacing - style.RowSpacing);

        var section = Gtk.Box.New(Gtk.Orientation.Vertical, style.RowSpacing);
        section.AddCssClass(style.CssClass);
        section.SetMarginTop(style.MarginTop);
        section.SetMarginBottom(style.MarginBottom);
        section.SetMarginStart(style.MarginStart);
        section.SetMarginEnd(style.MarginEnd);
        section.Append(scroll);
        section.Append(actions);
        section.Append(_status);
        // The section gets a getter rather than the window itself, so it follows _window after
        // Show points the dialog at another window.
        _standards = new StandardsSection(_dialog, () => _window);
        section.Append(_standards.Widget);

        var done = Gtk.Button.NewWithLabel("Done");
        done.AddCssClass("suggested-action");
        done.OnClicked += (_, _) => _dialog.Close();
        var header = Adw.HeaderBar.New();
        header.SetShowEndTitleButtons(false);
        header.SetShowStartTitleButtons(false);
        header.SetTitleWidget(Adw.WindowTitle.New("Profiles", ""));
        header.PackEnd(done);
        var toolbar = Adw.ToolbarView.New();
        toolbar.AddTopBar(header);
        toolbar.SetContent(section);
        _dialog.SetTitle("Profiles");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(toolbar);
        _dialog.SetContentWidth(760);
        _dialog.SetDefaultWidget(done);
    }

    /// <summary>A changed setting repaints the list and the status line while the window is
    /// open.</summary>
    private void OnSettingsChanged()
    {
        if (!_closed) Reload();
    }

    private ProfileEntry? Selected
    {
        get
        {
            var row = _list.GetSelectedRow();
            // No selected row gives -1. The bounds check also turns an index with no matching
            // entry into null.
            var i = row?.GetIndex() ?? -1;
            return i >= 0 && i < _entries.Count ? _entries[i] : null;
        }
    }

    /// <summary>Rebuilds the list off the library, keeping the selection, and repaints the line
    /// under it and the buttons.</summary>
    private void Reload()
    {
        // Selection is kept by name, not index, because a rename or delete shifts the indexes.
        var keep = Selected?.Name;
        _loading = true;
        try
        {
            _entries = Service.Library.Entries();
            while (_list.GetFirstChild() is { } child) _list.Remove(child);
            var active = AppSettings.ActiveProfile;
            Gtk.ListBoxRow? toSelect = null;
            foreach (var entry in _entries)
            {
                var row = ProfileRow(entry, isActive: entry.Name == active);
                _list.Append(row);
                // With nothing selected before the rebuild, the active profile is selected
                // instead. For example, with entries A, B and C, B active and no selection, B ends
                // up selected. A kept name that no longer exists selects nothing.
                if (entry.Name == (keep ?? active)) toSelect = row;
            }
            if (toSelect is not null) _list.SelectRow(toSelect);
            _status.SetLabel(ProfileText.ManagerStatus(
                AppSettings.ActiveProfile, AppSettings.ProfileFirm,
                AppSettings.FirmProfilePath, Service.Library.Directory));
        }
        finally { _loading = false; }
        // Runs after the finally block, so it runs once with _loading cleared.
        UpdateButtons();
        _standards.ShowProfile(Selected?.Path);
    }

    /// <summary>A row with the three columns - name, firm, modified - and the ✓ on the active
    /// one.</summary>
    private static Gtk.ListBoxRow ProfileRow(ProfileEntry entry, bool isActive)
    {
        Gtk.Label Cell(string text, int width, bool muted)
        {
            // Left aligned and ellipsized in its slot; a zero width takes what's left.
            var label = Gtk.Label.New(text);
            label.SetXalign(0);
            label.SetSingleLineMode(true);
            label.SetEllipsize(Pango.EllipsizeMode.End);
            // A one-character maximum lets the label shrink below its text, so the size request or
            // hexpand sets the width and the ellipsis applies.
            label.SetMaxWidthChars(1);
            label.SetValign(Gtk.Align.Center);
            // Name gets 170, firm 140, and the date cell takes the remaining width.
            if (width > 0) label.SetSizeRequest(width, -1); else label.SetHexpand(true);
            // The tooltip shows the full text once it is ellipsized; an empty firm gets none.
            if (text.Length > 0) label.SetTooltipText(text);
            if (muted) label.AddCssClass("rs-form-sublabel");
            return label;
        }

        // A fixed cell for the check, so every row's other cells line up.
        const int Check = 22;
        var checkCell = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        checkCell.SetSizeRequest(Check, -1);
        checkCell.SetValign(Gtk.Align.Center);
        if (isActive)
        {
            var glyph = Gtk.Image.NewFromIconName("object-select-symbolic");
            glyph.SetPixelSize(16);
            glyph.SetHexpand(true);
            glyph.SetHalign(Gtk.Align.Center);
            glyph.SetTooltipText("✓");
            A11y.Label(glyph, "Active");
            checkCell.Append(glyph);
        }

        // The date in the current culture's short form.
        var modified = entry.Modified.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        var row = Gtk.Box.New(Gtk.Orientation.Horizontal, FormStyle.Sheet.PairGap);
        row.SetMarginStart(4);
        row.SetMarginEnd(8);
        row.Append(checkCell);
        row.Append(Cell(entry.Name, 170, muted: false));
        row.Append(Cell(entry.Firm, 140, muted: true));
        row.Append(Cell(modified, 0, muted: true));
        var listRow = Gtk.ListBoxRow.New();
        listRow.SetChild(row);
        listRow.SetActivatable(true);
        // Empty fields are left out of the spoken label. A profile named Office with no firm reads
        // as "Office, <date>, active".
        A11y.Label(listRow, string.Join(", ", new[] { entry.Name, entry.Firm, modified }.Where(t => t.Length > 0))
            + (isActive ? ", active" : ""));
        return listRow;
    }

    /// <summary>Make is Pro; the rest need Pro and a selection. Reveal is always available.</summary>
    private void UpdateButtons()
    {
        // Reveal is never disabled, since RevealAsync falls back to the library folder.
        var hasSelection = Selected is not null;
        var pro = Edition.IsPro;
        _new.SetSensitive(pro);
        _duplicate.SetSensitive(pro && hasSelection);
        _rename.SetSensitive(pro && hasSelection);
        _delete.SetSensitive(pro && hasSelection);
        _setActive.SetSensitive(pro && hasSelection);
    }

    // MARK: Lifecycle

    private async Task NewFromCurrentAsync()
    {
        var service = Service;
        var ask = await Dialogs.AskTextAsync(_dialog, "Save the current setup as a profile", "Name:",
            service.Library.UniqueName(service.ExportName(null)), "Save");
        var name = ask?.Trim();
        // Cancel gives null and a blank name trims to empty. Both stop here, as does a window
        // closed while the prompt was open.
        if (string.IsNullOrEmpty(name) || _closed) return;

        // The columns come from the window that most recently opened the manager.
        try { service.NewFromCurrent(name, _window.DocumentProfileColumns()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { await Dialogs.InfoAsync(_dialog, "Couldn't export the profile", e.Message); }
        // Runs after a failure too, so the menus and list show whatever was actually written.
        App.Current.RefreshMenus();
        Reload();
    }

    private void Duplicate()
    {
        if (Selected is not { } entry) return;
        // On failure the error dialog is not awaited, so Reload runs while it is showing.
        try { Service.Library.Duplicate(entry.Name); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        { _ = Dialogs.InfoAsync(_dialog, "Couldn't read the profile", e.Message); }
        App.Current.RefreshMenus();
        Reload();
    }

    private async Task RenameAsync()
    {
        if (Selected is not { } entry) return;
        var ask = await Dialogs.AskTextAsync(_dialog, ProfileText.RenamePrompt(entry.Name), "Name:", entry.Name, "Rename");
        var name = ask?.Trim();
        // An unchanged name returns without calling the service.
        if (string.IsNullOrEmpty(name) || name == entry.Name || _closed) return;

        try
        {
            // Rename returns false when the name is taken.
            if (!Service.Rename(entry.Name, name))
                await Dialogs.InfoAsync(_dialog, ProfileText.RenamePrompt(entry.Name), "There is a profile named “" + name + "” already.");
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        { await Dialogs.InfoAsync(_dialog, "Couldn't read the profile", e.Message); }
        // Runs whether the rename succeeded, was refused or threw.
        App.Current.RefreshMenus();
        Reload();
    }

    private async Task DeleteAsync()
    {
        if (Selected is not { } entry) return;
        var confirmed = await Dialogs.ConfirmAsync(_dialog, ProfileText.DeleteTitle(entry.Name),
            ProfileText.DeleteBody(withOpenNote: true), "Delete", destructive: true);
        if (!confirmed || _closed) return;

        // Trash is passed to the service as the removal step instead of a plain delete.
        try { Service.Delete(entry.Name, trash: Trash); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { await Dialogs.InfoAsync(_dialog, ProfileText.DeleteTitle(entry.Name), e.Message); }
        App.Current.RefreshMenus();
        Reload();
    }

    /// <summary>Moves the file to the Trash. Best effort: the trash unavailable, the file goes
    /// for good.</summary>
    private static void Trash(string path)
    {
        try
        {
            // If Trash returns false or throws a GException, control falls through to a permanent
            // File.Delete.
            if (Gio.FileHelper.NewForPath(path).Trash(null)) return;
        }
        catch (GLib.GException) { }
        File.Delete(path);
    }

    private async Task SetActiveAsync()
    {
        // Row activation also lands here, and it isn't gated by button sensitivity, so the Pro
        // check is repeated.
        if (!Edition.IsPro || Selected is not { } entry) return;
        await _window.ChooseProfileAsync(entry.Name);
        // Reloads to move the check mark, unless the window closed during the await.
        if (!_closed) Reload();
    }

    /// <summary>Shows the selected file in its folder; without a selection, or when that
    /// fails, the library's folder itself opens.</summary>
    private async Task RevealAsync()
    {
        try
        {
            // Tries this only when the file exists. A false result or a GException falls through
            // to opening the folder.
            if (Selected is { } entry && File.Exists(entry.Path)
                && await Gtk.FileLauncher.New(Gio.FileHelper.NewForPath(entry.Path)).OpenContainingFolderAsync(_owner))
                return;
        }
        catch (GLib.GException) { }
        // The folder is created first so there is always something to open, even before any
        // profile has been saved.
        Directory.CreateDirectory(Service.Library.Directory);
        Xdg.Open(Service.Library.Directory);
    }
}
