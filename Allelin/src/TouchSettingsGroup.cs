/*
 * Builds a preferences group with two rows bound to app settings: a popup choosing how points are
 * placed under a finger, and a switch for showing the loupe with a pen. Each row writes to
 * AppSettings only when the user's choice differs from the stored value. While the placing row is
 * realized, a local Sync copies the stored values back into both rows whenever the touch-placing
 * setting changes.
 */
using System.Linq;
using Adw;

namespace Allelin
{
    internal static class TouchSettingsGroup
    {
        public static PreferencesGroup Build()
        {
            var group = PreferencesGroup.New();
            group.SetTitle("Touch screen");
            group.SetDescription(
                "With a finger on a touch screen, a magnified view of the point " +
                "appears above your finger while you place or drag a point, with the snap " +
                "it caught. Loupe and offset also puts the point a little above your " +
                "fingertip, so your finger never covers it: move it into place and lift to " +
                "place it. A pen's tip doesn't hide the point, so it gets the loupe only if " +
                "you turn it on.");

            var placingRow = new SettingsPopupRow(
                "Place points above the finger:".TrimEnd(':'),
                TouchRules.Choices.Select(c => c.Item2));
            placingRow.SetSelected((uint)TouchRules.IndexOf(AppSettings.TouchPlacing));
            placingRow.Selected += () =>
            {
                var i = (int)placingRow.GetSelected();
                // Selections outside the choice list are ignored, and comparing before assigning
                // skips rewriting a setting that already holds the value, as when Sync moves the
                // row.
                if (i >= 0 && i < TouchRules.Choices.Count
                           && TouchRules.Choices[i].Item1 != AppSettings.TouchPlacing)
                    AppSettings.TouchPlacing = TouchRules.Choices[i].Item1;
            };

            var penRow = SwitchRow.New();
            penRow.SetTitle("Show the loupe for a pen too");
            penRow.SetActive(AppSettings.TouchLoupePen);
            penRow.OnNotify += (_, e) =>
            {
                // Notify fires for every property change, so only "active" is handled.
                if (e.Pspec.GetName() != "active") return;
                if (penRow.GetActive() != AppSettings.TouchLoupePen)
                    AppSettings.TouchLoupePen = penRow.GetActive();
            };

            placingRow.Row.OnRealize += (_, _) =>
            {
                // Removing before adding keeps a single subscription if the row is realized more
                // than once.
                AppSettings.TouchPlacingChanged -= Sync;
                AppSettings.TouchPlacingChanged += Sync;
                Sync();
            };
            placingRow.Row.OnUnrealize += (_, _) =>
                AppSettings.TouchPlacingChanged -= Sync;

            group.Add(placingRow.Row);
            group.Add(penRow);
            return group;

            void Sync()
            {
                // Sync also refreshes the pen switch, but it only runs on realize and on
                // touch-placing changes.
                var i = (uint)TouchRules.IndexOf(AppSettings.TouchPlacing);
                if (placingRow.GetSelected() != i) placingRow.SetSelected(i);
                if (penRow.GetActive() != AppSettings.TouchLoupePen)
                    penRow.SetActive(AppSettings.TouchLoupePen);
            }
        }
    }
}
