using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// Stepping through the Markups List by keyboard: to the first or last markup of an ungrouped
/// list, or to the group before or after the one the selection is in. The items are given as
/// their group number for a header and null for a markup's row.
/// </summary>
internal static class ListKeys
{
    /// <summary>The first (step &lt; 0) or last markup row; −1 when there is none.</summary>
    public static int EdgeRow(IReadOnlyList<int?> items, int step)
    {
        if (step < 0)
        {
            for (int i = 0; i < items.Count; i++) if (items[i] is null) return i;
        }
        else
        {
            for (int i = items.Count - 1; i >= 0; i--) if (items[i] is null) return i;
        }
        return -1;
    }

    /// <summary>
    /// The group <paramref name="step"/> away from the one holding the item at
    /// <paramref name="cursor"/>; with nothing selected, the first (or the last, stepping back).
    /// −1 past either end.
    /// </summary>
    public static int GroupStepTarget(IReadOnlyList<int?> items, int cursor, int groupCount, int step)
    {
        if (groupCount <= 0) return -1;
        if (cursor < 0 || cursor >= items.Count) return step >= 0 ? 0 : groupCount - 1;
        int current = -1;
        for (int i = cursor; i >= 0 && current < 0; i--) if (items[i] is int g) current = g;
        if (current < 0) return step >= 0 ? 0 : -1;
        int target = current + (step >= 0 ? 1 : -1);
        return target >= 0 && target < groupCount ? target : -1;
    }
}
