using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>
/// The toolbar when it is too narrow: which entries retire to the More menu first (the Tool Chest,
/// then the tools from the end of the bar back; navigation never), how many must go, and which
/// separators still stand between visible entries.
/// </summary>
internal static class ToolbarOverflow
{
    public const string ChestKey = "toolChest";

    /// <summary>The order entries give way in: the Tool Chest, then the tools from the last back.</summary>
    public static IReadOnlyList<string> GiveWayOrder =>
        new[] { ChestKey }.Concat(Tools.All.Where(t => t.Group != ToolGroup.Navigate).Reverse().Select(t => t.Name)).ToList();

    /// <summary>
    /// The entries to retire, in give-way order, until the bar (<paramref name="need"/> long, plus
    /// the More button's <paramref name="reservation"/> once anything goes) fits the budget; none when it fits.
    /// </summary>
    public static IReadOnlyList<string> Fit(IReadOnlyList<string> order, Func<string, int> extent, int need, int budget, int reservation)
    {
        var give = new List<string>();
        if (need <= budget) return give;
        int length = need + reservation;
        foreach (var key in order)
        {
            if (length <= budget) break;
            int size = extent(key);
            if (size <= 0) continue;
            give.Add(key);
            length -= size;
        }
        return give;
    }

    public static bool MoreShown(IReadOnlyList<string> give) => give.Count > 0;

    /// <summary>The More menu's tools (in toolbar order) and whether the Tool Chest is in it.</summary>
    public static (IReadOnlyList<string> Tools, bool Chest) MoreMenu(IReadOnlyList<string> give) =>
        (Tools.All.Select(t => t.Name).Where(give.Contains).ToList(), give.Contains(ChestKey));

    /// <summary>For each entry, whether it shows: separators only between two visible entries, never two in a row.</summary>
    public static IReadOnlyList<bool> ShownSeparators(IReadOnlyList<(bool IsSeparator, bool Visible)> entries)
    {
        var shown = new bool[entries.Count];
        bool entryBefore = false;
        int pending = -1;
        for (int i = 0; i < entries.Count; i++)
        {
            if (entries[i].IsSeparator)
            {
                if (entryBefore && pending < 0) pending = i;
                continue;
            }
            shown[i] = entries[i].Visible;
            if (!entries[i].Visible) continue;
            if (pending >= 0) shown[pending] = true;
            pending = -1;
            entryBefore = true;
        }
        return shown;
    }
}
