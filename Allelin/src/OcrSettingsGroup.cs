/*
 * Builds a preferences group with one switch kept in step with AppSettings.OcrAutomatic both ways:
 * toggling the switch writes the setting, and changes to the setting update the switch while the
 * row is realized.
 */
namespace Allelin;

using Adw;
using Gtk;
using GObject;

/// The Scanned sheets group on the Preferences page: the switch that decides whether
/// scanned sheets are read automatically.
internal static class OcrSettingsGroup {

    /// The group. The switch follows the application-wide value.
    public static PreferencesGroup Build() {
        var group = PreferencesGroup.New();
        group.SetTitle("Scanned sheets");

        var row = SwitchRow.New();
        row.SetTitle("Recognize text on scanned sheets automatically"
            + (Edition.IsPro ? "" : "  (Buy Allelin PDF to use this)"));
        row.SetSubtitle(
            "Allelin PDF reads the title block of a scanned sheet that has no text, to find "
            + "its sheet number.");
        row.SetActive(AppSettings.OcrAutomatic);
        row.SetSensitive(Edition.IsPro);
        row.OnNotify += (_, e) => {
            // The inequality check skips the write when refresh has just set the switch to the
            // stored value, so the update does not echo back.
            if (e.Pspec.GetName() == "active" && row.GetActive() != AppSettings.OcrAutomatic) {
                AppSettings.OcrAutomatic = row.GetActive();
            }
        };
        void refresh() {
            if (row.GetActive() != AppSettings.OcrAutomatic) { row.SetActive(AppSettings.OcrAutomatic); }
        }
        row.OnRealize += (_, _) => {
            // Removing the handler before adding it means a second realization does not subscribe
            // refresh twice.
            AppSettings.OcrAutomaticChanged -= refresh; AppSettings.OcrAutomaticChanged += refresh;
            refresh();
        };
        // Detaching here stops the application-wide event from calling into an unrealized row.
        row.OnUnrealize += (_, _) => AppSettings.OcrAutomaticChanged -= refresh;
        group.Add(row);
        return group;
    }
}
