using System.Collections.Generic;
using System.Linq;
using Gtk;

namespace Allelin;

/// <summary>
/// A picker over the loaded standards' presets. Choosing runs the
/// caller's action with the chosen preset, or null for none.
/// </summary>
internal static class StandardsPresets
{
    /// <summary>
    /// Builds the preset picker; null when there are no presets.
    /// locked = the standards lock this choice: the control offers only
    /// the presets, applies the first one and shows Standards.LockTip.
    /// lockOthers: widgets beside it that are locked along with it.
    /// </summary>
    public static DropDown Make(List<System.Text.Json.Nodes.JsonObject> presets,
                                bool locked,
                                System.Action<System.Text.Json.Nodes.JsonObject> choose,
                                bool legends, params IEnumerable<Widget> lockOthers)
    {
        // No picker and no call to choose; the caller must cope with a null control.
        if (presets.Count == 0)
        {
            return null;
        }
        // Unlocked, a leading "Custom" item stands for no preset; locked,
        // only the presets are offered.
        string[] names = locked
            ? presets.Select(p => Markup.Text(p, "name")).ToArray()
            : new[] { "Custom" }.Concat(
                presets.Select(p => Markup.Text(p, "name"))).ToArray();
        var drop = DropDown.NewFromStrings(names);
        drop.SetTooltipText(locked
            ? Standards.LockTip
            : legends
                ? StandardsText.TemplatesTip(Standards.SourceName)
                : StandardsText.PresetsTip(Standards.SourceName));
        A11y.Label(drop, legends ? "Template" : "Preset");
        drop.OnNotify += (_, e) =>
        {
            // Other property notifications are ignored.
            if (e.Pspec.GetName() != "selected")
            {
                return;
            }
            // Maps list position to preset. Unlocked, item 3 gives presets[2] and item 0
            // ("Custom") gives -1. Locked, item 0 gives presets[0].
            int choice = (int)drop.GetSelected() - (locked ? 0 : 1);
            // Index 0 is "Custom" when unlocked, not a preset.
            choose(choice >= 0 && choice < presets.Count
                ? presets[choice] : null);
        };
        drop.SetSelected(0u);
        if (locked)
        {
            // Item 0 is a preset when locked: apply it now.
            ApplyFallback();
            // The widgets beside it go insensitive too, with the same tip.
            foreach (var row in lockOthers)
            {
                row.SetSensitive(false);
                row.SetTooltipText(Standards.LockTip);
            }
        }
        return drop;

        // Uses the same mapping as the notify handler. Locked, the selection was just set to 0, so
        // this always chooses presets[0].
        void ApplyFallback()
        {
            int choice = (int)drop.GetSelected() - (locked ? 0 : 1);
            choose(choice >= 0 && choice < presets.Count
                ? presets[choice] : null);
        }
    }
}
