/*
 * Shows one modeless window that lists this machine's profile library and marks the active profile
 * with a check. It has buttons to create, duplicate, rename, delete, activate and reveal profiles,
 * plus a StandardsSection for the selected profile and a status line. ShowShared keeps a single
 * instance in a static field, reuses it until it is disposed, and clears the field when that
 * window closes. Each action calls ProfileService, shows IO-type failures in a warning box, then
 * calls Reload, which rebuilds the list and restores the selection by name. Reload also runs on
 * every AppSettings.Changed event, marshalled to the UI thread when needed.
 */
namespace Allelin;

using System.Diagnostics;
using System.IO;
using Microsoft.VisualBasic.FileIO;

/// <summary>The Profile window: this machine's profile library, whatever the ribbon shows (F10.1, F10.4).</summary>
internal sealed class ProfilesManagerForm : SheetForm
{
    private static ProfilesManagerForm? _shared;   // a second Profile ▸ Manage… brings the open window forward (F10.1)
    /// <summary>
    /// Not readonly because ShowShared points it at the latest caller; StandardsSection reads it
    /// through a lambda, so it always sees the current owner.
    /// </summary>
    private MainForm _owner;

    public static void ShowShared(MainForm owner)
    {
        // A closed window is disposed, so a new instance is built; otherwise the existing one is
        // re-pointed, reloaded and brought forward.
        if (_shared is null || _shared.IsDisposed) _shared = new ProfilesManagerForm(owner);
        _shared._owner = owner;
        _shared.Reload();
        if (!_shared.Visible) _shared.Show(owner);
        _shared.Activate();
    }

    private readonly ListView _list = new()
    {
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.FixedSingle,
    };
    private readonly Label _status = new() { AutoSize = false, AutoEllipsis = true, ForeColor = SystemColors.GrayText, Dock = DockStyle.Bottom };
    private readonly StandardsSection _standards;
    private readonly Button _new = new() { Text = "New from Current…", AutoSize = true };
    private readonly Button _duplicate = new() { Text = "Duplicate", AutoSize = true };
    private readonly Button _rename = new() { Text = "Rename…", AutoSize = true };
    private readonly Button _delete = new() { Text = "Delete", AutoSize = true };
    private readonly Button _setActive = new() { Text = "Set Active", AutoSize = true };
    private readonly Button _reveal = new() { Text = ProfileText.RevealTitle(editable: true), AutoSize = true };
    /// <summary>
    /// Kept parallel to _list.Items: Reload adds one row per entry in the same order, so a row
    /// index also indexes this list.
    /// </summary>
    private List<ProfileEntry> _entries = new();

    private ProfilesManagerForm(MainForm owner)
    {
        _owner = owner;
        Text = "Profiles";
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(LogicalToDeviceUnits(760), LogicalToDeviceUnits(720));
        MinimumSize = SizeFromClientSize(new Size(LogicalToDeviceUnits(720), LogicalToDeviceUnits(600)));
        _standards = new StandardsSection(() => _owner) { Dock = DockStyle.Bottom };
        Padding = new Padding(LogicalToDeviceUnits(14));

        // The unnamed first column holds the check mark for the active profile.
        _list.Columns.Add("", LogicalToDeviceUnits(24), HorizontalAlignment.Center);
        _list.Columns.Add("Profile", LogicalToDeviceUnits(170));
        _list.Columns.Add("Firm", LogicalToDeviceUnits(140));
        _list.Columns.Add("Modified", LogicalToDeviceUnits(150));
        _list.AccessibleName = "Profiles";
        _list.SelectedIndexChanged += (_, _) => { UpdateButtons(); _standards.ShowProfile(Selected?.Path); };
        _list.DoubleClick += (_, _) => SetActive();

        var tips = new ToolTip();
        tips.SetToolTip(_new, "Save your current tool sets, columns and settings as a profile");
        tips.SetToolTip(_setActive, "Apply this profile (your current setup is kept as Previous Settings)");
        Disposed += (_, _) => tips.Dispose();

        _new.Click += (_, _) => NewFromCurrent();
        _duplicate.Click += (_, _) => Duplicate();
        _rename.Click += (_, _) => Rename();
        _delete.Click += (_, _) => Delete();
        _setActive.Click += (_, _) => SetActive();
        _reveal.Click += (_, _) => Reveal();

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Bottom,
            WrapContents = true,
            Padding = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(4)),
        };
        buttons.Controls.AddRange(new Control[] { _new, _duplicate, _rename, _delete, _setActive, _reveal });
        _status.Height = LogicalToDeviceUnits(20);
        Controls.Add(_list);       // docks fill first, so Fill claims the space left by the bottom docks
        Controls.Add(buttons);
        Controls.Add(_standards);
        Controls.Add(_status);

        AppSettings.Changed += OnSettingsChanged;
        FormClosed += (_, _) =>
        {
            AppSettings.Changed -= OnSettingsChanged;
            // Clears the static field only if it still points to this window, so a newer instance
            // is not forgotten.
            if (ReferenceEquals(_shared, this)) _shared = null;
        };
    }

    private void OnSettingsChanged()
    {
        if (IsDisposed) return;
        // Changed may be raised off the UI thread; BeginInvoke then queues Reload on the thread
        // that owns the controls.
        if (InvokeRequired) BeginInvoke(Reload); else Reload();
    }

    private static ProfileService Service => ProfileService.Default;

    /// <summary>
    /// The bounds check returns null rather than throwing when the selected row index is past the
    /// end of _entries.
    /// </summary>
    private ProfileEntry? Selected => _list.SelectedIndices.Count > 0 && _list.SelectedIndices[0] < _entries.Count
        ? _entries[_list.SelectedIndices[0]] : null;

    private void Reload()
    {
        // The selection is remembered by name, not index, because the rebuilt list may have a
        // different order or length.
        string? keep = Selected?.Name;
        _entries = Service.Library.Entries();
        string? active = AppSettings.ActiveProfile;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var entry in _entries)
        {
            var item = new ListViewItem(entry.Name == active ? "✓" : "");
            item.SubItems.Add(entry.Name);
            item.SubItems.Add(entry.Firm);
            item.SubItems.Add(entry.Modified.ToString("g", System.Globalization.CultureInfo.CurrentCulture));
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        // Example: with no prior selection and "Office" active, the "Office" row is selected; if
        // neither name is found, nothing is selected and Selected is null.
        int index = _entries.FindIndex(e => e.Name == (keep ?? active));
        if (index >= 0) _list.Items[index].Selected = true;

        _status.Text = ProfileText.ManagerStatus(AppSettings.ActiveProfile, AppSettings.ProfileFirm,
            AppSettings.FirmProfilePath, Service.Library.Directory);
        UpdateButtons();
        _standards.ShowProfile(Selected?.Path);
    }

    private void UpdateButtons()
    {
        // Edition.IsPro gates every editing action, and all but New also need a selection; Reveal
        // stays enabled because it falls back to the library folder.
        bool any = Selected is not null, pro = Edition.IsPro;
        _new.Enabled = pro;
        foreach (var button in new[] { _duplicate, _rename, _delete, _setActive })
            button.Enabled = pro && any;
        _reveal.Enabled = true;
    }

    private void NewFromCurrent()
    {
        var service = Service;
        // The suggested name comes from ExportName, made unique within the library; the user may
        // edit it.
        string name = service.Library.UniqueName(service.ExportName(null));
        // Cancelling, or entering a name that is blank after trimming, leaves without exporting.
        if (InputDialog.Ask(this, "Save the current setup as a profile", "Name:", name, false)?.Trim() is not { Length: > 0 } chosen) return;
        // F10.1: also export what the Profile Manager defines for the open drawing (F8.6)
        try { service.NewFromCurrent(chosen, _owner.IsDisposed ? null : _owner.DocumentProfileColumns()); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Fail("Couldn't export the profile", exception.Message); }
        // Reload runs even after a failure, so the list shows whatever actually reached the
        // library.
        Reload();
    }

    private void Duplicate()
    {
        if (Selected is not { } entry) return;
        // A null result from Duplicate is signalled only by a beep.
        try { if (Service.Library.Duplicate(entry.Name) is null) System.Media.SystemSounds.Beep.Play(); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { Fail("Couldn't read the profile", exception.Message); }
        Reload();
    }

    private void Rename()
    {
        if (Selected is not { } entry) return;
        // An unchanged name is treated the same as cancelling.
        if (InputDialog.Ask(this, ProfileText.RenamePrompt(entry.Name), "Name:", entry.Name, false)?.Trim() is not { Length: > 0 } name || name == entry.Name) return;
        try { if (!Service.Rename(entry.Name, name)) System.Media.SystemSounds.Beep.Play(); }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) { Fail("Couldn't read the profile", exception.Message); }
        Reload();
    }

    private void Delete()
    {
        if (Selected is not { } entry) return;
        // The default button is Cancel (Button2), so pressing Enter does not delete.
        if (MessageBox.Show(this, ProfileText.DeleteBody(true), ProfileText.DeleteTitle(entry.Name),
            MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        // Service.Delete is handed the removal step; here it sends the file to the Recycle Bin and
        // lets Windows show only error dialogs.
        try { Service.Delete(entry.Name, path => FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Fail(ProfileText.DeleteTitle(entry.Name), exception.Message); }
        Reload();
    }

    private void SetActive()
    {
        // Double-clicking a row also reaches here and bypasses the disabled button, so the Pro
        // check is repeated.
        if (!Edition.IsPro || Selected is not { } entry) return;
        _owner.ChooseProfile(entry.Name);   // the one path a profile comes on (E/F6)
        Reload();
    }

    private void Reveal()
    {
        try
        {
            // When the file exists, Explorer opens its folder with it selected; the path is quoted
            // so spaces survive.
            if (Selected is { } entry && File.Exists(entry.Path))
                Process.Start("explorer.exe", "/select,\"" + entry.Path + "\"");
            else
            {
                // Otherwise the library folder is created if missing and opened through the shell.
                Directory.CreateDirectory(Service.Library.Directory);
                Process.Start(new ProcessStartInfo(Service.Library.Directory) { UseShellExecute = true });
            }
        }
        catch (Exception exception) when (exception is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Shows a warning box owned by this window, shared by every action that fails.
    /// </summary>
    private void Fail(string title, string message)
        => MessageBox.Show(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
