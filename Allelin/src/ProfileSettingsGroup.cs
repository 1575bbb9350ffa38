using Adw;
using Gtk;

namespace Allelin;

/// <summary>Preferences' Profiles group: the active profile's name, the firm's name for
/// documents to repeat, and the firm's shared profile path. The profiles themselves live in
/// File ▸ Profiles - this group edits only what the settings file holds.</summary>
internal static class ProfileSettingsGroup
{
    /// <summary>Builds the group; onChanged receives the group's repaint so the page can call it
    /// whenever the settings change.</summary>
    public static PreferencesGroup Build(Gtk.Window owner, Action<Action> onChanged)
    {
        var group = PreferencesGroup.New();
        group.SetTitle("Profiles");
        group.SetDescription("A profile is the tool sets, columns and settings your office shares (File ▸ Profiles).");

        // Adw row chrome plus .property.
        var active = ActionRow.New();
        // This shows "Profile", with the colon trimmed off the shared label text.
        active.SetTitle(GLib.Markup.EscapeText("Profile:".TrimEnd(':')));
        active.AddCssClass("property");

        var firmName = EntryRow.New();
        firmName.SetTitle(GLib.Markup.EscapeText("Firm name"));
        // Commits on apply or when focus leaves, not on every keystroke.
        firmName.SetShowApplyButton(true);
        firmName.SetTooltipText("Your firm's name on bulletin cover letters and site report covers. Leave it empty to leave the line out.");
        firmName.SetText(AppSettings.ProfileFirm);
        // Don't yank text out from under the typist: a repaint while the name is focused
        // leaves the field alone.
        var editingFirm = false;

        // One subtitle line for the path.
        var firm = ActionRow.New();
        firm.SetTitle(GLib.Markup.EscapeText("Firm profile:".TrimEnd(':')));
        firm.AddCssClass("property");
        firm.SetSubtitleLines(1);
        var choose = Button.NewWithLabel("Choose…");
        var clear = Button.NewWithLabel("Clear");
        foreach (var button in new[] { choose, clear })
        {
            button.SetValign(Align.Center);
            firm.AddSuffix(button);
        }
        choose.SetTooltipText("A profile on a shared drive: Allelin PDF reads it again at launch whenever it has changed");

        group.Add(active);
        group.Add(firmName);
        group.Add(firm);

        // The apply button commits the name.
        firmName.OnApply += (_, _) => CommitFirm();
        var focus = EventControllerFocus.New();
        focus.OnEnter += (_, _) => editingFirm = true;
        // The flag clears before the commit, so the Refresh that follows can write the trimmed
        // name back into the field.
        focus.OnLeave += (_, _) => { editingFirm = false; CommitFirm(); };
        firmName.AddController(focus);

        choose.OnClicked += async (_, _) =>
        {
            var path = await Dialogs.OpenFileAsync(owner,
                "Choose the firm's profile on the shared drive. It is applied now and again whenever it changes.",
                folder: null, filters: [Dialogs.Filter("Allelin PDF profiles", "*.allelin-profile.json", "*.json"),
                          Dialogs.Filter("All files", "*")]);
            if (path is null) return;
            // Only an unreadable file is reported. Every other outcome stays silent and just
            // repaints.
            var result = ProfileService.Default.UseFirmProfile(path);
            // Menus refresh before the message is awaited.
            App.Current.RefreshMenus();
            if (result.Outcome == FirmOutcome.Unreadable)
                await Dialogs.InfoAsync(owner, "Couldn't read the firm profile", result.Text);
            Refresh();
        };
        clear.OnClicked += (_, _) =>
        {
            ProfileService.Default.ClearFirmProfile();
            Refresh();
        };

        void CommitFirm()
        {
            var trimmed = firmName.GetText().Trim();
            // A name equal to the stored one once trimmed writes nothing and skips the repaint, so
            // the field keeps any spaces as typed.
            if (trimmed == AppSettings.ProfileFirm) return;
            AppSettings.ProfileFirm = trimmed;
            Refresh();
        }

        void Refresh()
        {
            active.SetSubtitle(GLib.Markup.EscapeText(
                ProfileText.Description(AppSettings.ActiveProfile, AppSettings.ProfileFirm) ?? "None (File ▸ Profiles)"));
            // The repaint leaves a field being edited alone.
            if (!editingFirm && firmName.GetText() != AppSettings.ProfileFirm)
                firmName.SetText(AppSettings.ProfileFirm);
            // FirmProfilePath is "" with no profile chosen: Clear disables.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            firm.SetSubtitle(GLib.Markup.EscapeText(ProfileText.FirmPathText(AppSettings.FirmProfilePath, home, elidesParentFolder: true)));
            // With no path the tooltip is removed rather than set to empty.
            firm.SetTooltipText(AppSettings.FirmProfilePath.Length > 0 ? AppSettings.FirmProfilePath : null);
            clear.SetSensitive(AppSettings.FirmProfilePath.Length > 0);
            clear.SetTooltipText(ProfileText.ClearTip(AppSettings.FirmProfilePath));
        }
        // This hands the page the repaint, then paints once now.
        onChanged(Refresh);
        Refresh();
        return group;
    }
}
