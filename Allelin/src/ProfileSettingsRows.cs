/*
 * Adds two labelled rows to a caller's two-column grid. One row describes the active profile and
 * its firm; the other shows the firm-profile path with Choose and Clear buttons. A local Refresh
 * reads AppSettings and redraws both rows. It runs once when the rows are added, after each button
 * action and on every AppSettings.Changed event, and that handler is removed when the grid is
 * disposed. Choose passes the picked file to ProfileService.UseFirmProfile and shows a warning
 * only when the outcome is Unreadable.
 */
namespace Allelin;

/// <summary>The two profile assignments settings dialogs share (F10.3): the profile this
/// machine has set to follow, and the firm's profile now.</summary>
internal static class ProfileSettingsRows
{
    /// <summary>Adds both rows to a two-column form grid and keeps them current.</summary>
    public static void Add(TableLayoutPanel grid)
    {
        var active = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3), MaximumSize = new Size(260, 0) };
        // Fixed size with ellipsis so a long path cannot widen the grid; the full path goes in the
        // label's tooltip.
        var path = new Label { AutoSize = false, AutoEllipsis = true, Width = 150, Height = 20, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(3, 6, 3, 3) };
        var choose = new Button { Text = "Choose…", AutoSize = true };
        var clear = new Button { Text = "Clear", AutoSize = true };
        var tips = new ToolTip();
        tips.SetToolTip(choose, "A profile on a shared drive: Allelin PDF reads it again at launch whenever it has changed");
        var file = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        // The path label and both buttons share one flow panel so they fill a single grid cell
        // beside "Firm profile:".
        file.Controls.AddRange(new Control[] { path, choose, clear });

        void Refresh()
        {
            // Skips the update once the label is disposed, so a late Changed event touches no
            // disposed control.
            if (active.IsDisposed) return;
            // When Description returns null, the fallback text points the user to the menu where a
            // profile is chosen.
            active.Text = ProfileText.Description(AppSettings.ActiveProfile, AppSettings.ProfileFirm) ?? "None (File ▸ Profiles)";
            path.Text = ProfileText.FirmPathText(AppSettings.FirmProfilePath, "", editing: false);
            active.ForeColor = ProfileText.ReadoutMuted(ProfileText.Description(AppSettings.ActiveProfile, AppSettings.ProfileFirm))
                ? SystemColors.GrayText : SystemColors.ControlText;
            path.ForeColor = ProfileText.ReadoutMuted(AppSettings.FirmProfilePath) ? SystemColors.GrayText : SystemColors.ControlText;
            // Clear is enabled only when ReadoutMuted reports the path as not muted; the same test
            // grays the path label above.
            clear.Enabled = !ProfileText.ReadoutMuted(AppSettings.FirmProfilePath);
            tips.SetToolTip(clear, ProfileText.ClearTip(AppSettings.FirmProfilePath));
            tips.SetToolTip(path, AppSettings.FirmProfilePath);
        }

        choose.Click += (_, _) =>
        {
            using OpenFileDialog dialog = new()
            {
                Title = "Choose the firm's profile on the shared drive. It is applied now and again whenever it changes.",
                Filter = "Allelin PDF profiles (*.allelin-profile.json)|*.allelin-profile.json|JSON files (*.json)|*.json",
            };
            if (dialog.ShowDialog(grid.FindForm()) != DialogResult.OK) return;
            FirmResult result = ProfileService.Default.UseFirmProfile(dialog.FileName);
            if (result.Outcome == FirmOutcome.Unreadable)
                MessageBox.Show(grid.FindForm(), result.Text, "Couldn't read the firm profile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Refresh();
        };
        clear.Click += (_, _) => { ProfileService.Default.ClearFirmProfile(); Refresh(); };
        // Subscribes to a static event; the unsubscribe on disposal stops the settings from
        // keeping the grid and its labels alive.
        AppSettings.Changed += Refresh;
        grid.Disposed += (_, _) => { AppSettings.Changed -= Refresh; tips.Dispose(); };

        // The four adds fill the two-column grid in order: a caption, then its value, for each
        // row.
        grid.Controls.Add(new Label { Text = "Profile:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
        grid.Controls.Add(active);
        grid.Controls.Add(new Label { Text = "Firm profile:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
        grid.Controls.Add(file);
        Refresh();
    }
}
