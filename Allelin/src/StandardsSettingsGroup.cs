using Adw;

namespace Allelin;

/// <summary>
/// The Standards card: a readout of the active standards over a
/// remembered setting for author naming. Locks from the standards make
/// the author row, and an optional scale row, insensitive with the
/// lock tip.
/// </summary>
internal static class StandardsSettingsGroup
{
    /// <summary>
    /// scale is optional; when null, only the author row follows the locks. scaleSubtitle is put
    /// back on the scale row whenever its item is unlocked.
    /// </summary>
    public static PreferencesGroup Build(SettingsPopupRow scale = null,
                                         string scaleSubtitle = "")
    {
        var group = PreferencesGroup.New();
        group.SetTitle("Standards");
        // The label's colon is dropped for the row title.
        var rule = new SettingsPopupRow("Author shown as:".TrimEnd(':'),
            new[] { "Full name", "Initials" }, null);
        var readout = Adw.ActionRow.New();
        readout.SetTitle(GLib.Markup.EscapeText("Standards:".TrimEnd(':')));
        readout.AddCssClass("property");
        group.Add(rule.Row);
        group.Add(readout);

        // Set while Changed pushes the stored rule into the row, so a Selected event raised by
        // that call does not write the same value back.
        bool loading = false;
        void Changed()
        {
            loading = true;
            rule.SetSelected(Standards.AuthorRule == "initials" ? 1u : 0u);
            loading = false;
            // Locked items show insensitive with the lock tip.
            bool locked = Standards.IsLocked(StandardItem.Author);
            rule.SetSensitive(!locked);
            rule.SetSubtitle(locked
                ? Standards.LockTip
                : "How your name is written into new markups and replies");
            if (scale != null)
            {
                bool scaleLocked = Standards.IsLocked(StandardItem.Scale);
                scale.SetSensitive(!scaleLocked);
                scale.SetSubtitle(scaleLocked
                    ? Standards.LockTip
                    : scaleSubtitle);
            }
            readout.SetSubtitle(GLib.Markup.EscapeText(
                StandardsText.SettingsValue(Standards.Current,
                                            Standards.SourceName)));
            // No tooltip when no standards are loaded.
            readout.SetTooltipText(Standards.Current == null
                ? null
                : "Locked items show insensitive, “" + Standards.LockTip + "”");
        }
        void ChangeRule()
        {
            if (!loading)
            {
                // Any index other than 1 is stored as "fullName".
                Standards.SetAuthorRule(rule.GetSelected() == 1u
                    ? "initials" : "fullName");
            }
        }
        rule.Selected += ChangeRule;
        Standards.Changed += Changed;
        // Standards.Changed is static, so the handler must be removed here or it keeps updating
        // widgets of a group that is gone.
        group.OnUnrealize += (_, _) =>
            Standards.Changed -= Changed;
        // Runs once up front so the rows show the current rule and locks before any change
        // arrives.
        Changed();
        return group;
    }
}
