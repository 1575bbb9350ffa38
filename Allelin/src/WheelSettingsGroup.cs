/*
 * Builds a preferences group with one popup row that picks the mouse-wheel mode and keeps it in
 * step with AppSettings.WheelMode both ways. Picking on the row writes the setting, and a change
 * of the setting moves the row, each only when the two differ, so neither side echoes the other.
 * The setting's change event is followed only while the row is realized.
 */
using Gtk;

namespace Allelin;

/// <summary>The "Mouse and touchpad" group: what the mouse wheel does, kept in step with <c>AppSettings.WheelMode</c>.</summary>
internal static class WheelSettingsGroup
{
    public static Adw.PreferencesGroup Build()
    {
        var group = Adw.PreferencesGroup.New();
        group.SetTitle("Mouse and touchpad");

        var row = new SettingsPopupRow(
            "Mouse wheel:".TrimEnd(':'),
            WheelRules.Choices.Select(c => c.Item2),
            "Zooms: each click of a mouse wheel zooms in or out about the pointer; hold Alt to scroll up and down, or Shift to scroll sideways. Ctrl + wheel and a pinch always zoom, and a touchpad always scrolls.");
        // Row positions follow WheelRules.Choices order, so the index of the current mode selects
        // its label.
        row.SetSelected((uint)WheelRules.IndexOf(AppSettings.WheelMode));

        var changed = new Action(() =>
        {
            var i = row.GetSelected();
            // Out-of-range indices are ignored, and an unchanged mode is not written again, so a
            // change made by OnChange does not write back.
            if (i < WheelRules.Choices.Count && WheelRules.Choices[(int)i].Item1 != AppSettings.WheelMode)
            {
                AppSettings.WheelMode = WheelRules.Choices[(int)i].Item1;
            }
        });

        // Brings the row back in step when the setting changes elsewhere.
        void OnChange()
        {
            var selected = (uint)WheelRules.IndexOf(AppSettings.WheelMode);
            if (row.GetSelected() != selected)
            {
                row.SetSelected(selected);
            }
        }

        GObject.SignalHandler<Widget> onRealize = (_, _) =>
        {
            // Removing before adding keeps a single subscription if the row is realized again, and
            // the OnChange call catches changes made while it was unrealized.
            AppSettings.WheelModeChanged -= OnChange;
            AppSettings.WheelModeChanged += OnChange;
            OnChange();
        };
        GObject.SignalHandler<Widget> onUnrealize = (_, _) =>
        {
            AppSettings.WheelModeChanged -= OnChange;
        };

        row.Selected += changed;
        row.Row.OnRealize += onRealize;
        row.Row.OnUnrealize += onUnrealize;
        group.Add(row.Row);
        return group;
    }
}
