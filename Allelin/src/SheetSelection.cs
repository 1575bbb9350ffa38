namespace Allelin;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Which sheets are selected in the window's Sheets. Clicking one sheet selects just it;
/// shift-clicking selects every sheet between the anchor and the clicked one, and
/// ctrl-clicking adds or removes that sheet on its own, without losing the rest.
///
/// The GTK view turns button, modifier and key events into calls to this.
/// </summary>
sealed class SheetSelection
{
    /// <summary>
    /// How near the edge of the sheets' area, in pixels, a drag scrolls it, and the size of
    /// each scroll step.
    /// </summary>
    public const double AutoscrollZone = 28, AutoscrollStep = 16;

    /// <summary>
    /// How far the pointer must move from where it was pressed down before a click on a sheet becomes a drag
    /// that moves it: inside this, it is still a click and selects.
    /// </summary>
    public const double DragThreshold = 4;

    /// <summary>The status line while the sheets strip has keyboard focus.</summary>
    public const string StripHelp = "Left and right arrows change the sheet; Home and End go to the first and last; Shift with them selects several; Ctrl+A selects every sheet; Delete deletes the selected sheets; Ctrl+Plus and Ctrl+Minus make the thumbnails bigger or smaller";

    /// <summary>The status line while the column of sheets has keyboard focus.</summary>
    public const string ColumnStripHelp = "Up and down arrows change the sheet; Home and End go to the first and last; Shift with them selects several; Ctrl+A selects every sheet; Delete deletes the selected sheets; Ctrl+Plus and Ctrl+Minus make the thumbnails bigger or smaller";

    /// <summary>Where the selection started from, or -1.</summary>
    public int Anchor { get; private set; } = -1;

    /// <summary>The sheet the selection was last extended to, or -1.</summary>
    public int Lead { get; private set; } = -1;

    /// <summary>
    /// Every list this gives is ascending, without repeats, and inside 0 to count - 1.
    /// </summary>
    public static IReadOnlyList<int> Clean(IEnumerable<int> sheets, int count) => sheets.Where(i => i >= 0 && i < count).Distinct().OrderBy(i => i).ToList();

    /// <summary>The sheets everything here works on: the selection, or when there is none at all, the current one on its own.</summary>
    static List<int> Basis(IEnumerable<int> selected, int current, int count)
    {
        var list = Clean(selected, count).ToList();
        // The current sheet stands in only when it is a real sheet; otherwise the basis stays
        // empty.
        if (list.Count == 0 && current >= 0 && current < count) list.Add(current);
        return list;
    }

    /// <summary>The sheets from one to the other, both ends included, in order.</summary>
    static List<int> Run(int from, int to)
    {
        var lo = Math.Min(from, to);
        var hi = Math.Max(from, to);
        // Run(5, 2) gives 2, 3, 4, 5: the order of the ends doesn't matter.
        return Enumerable.Range(lo, hi - lo + 1).ToList();
    }

    /// <summary>
    /// <paramref name="toggle"/> is ctrl (cmd on a Mac); <paramref name="extend"/> is shift. The anchor and
    /// the lead are updated too.
    /// </summary>
    public IReadOnlyList<int> Click(int index, bool toggle, bool extend, IEnumerable<int> selected, int current, int count)
    {
        // A click outside the sheets leaves the selection as it was (cleaned) and the anchor
        // untouched.
        if (index < 0 || index >= count) return Basis(selected, current, count);
        if (!toggle && !extend)
        {
            Anchor = Lead = index;
            return new[] { index };
        }

        var basis = Basis(selected, current, count);
        if (extend)
        {
            // A shift-click with no anchor yet measures from the current sheet.
            var anchor = Anchor < 0 || Anchor >= count ? Math.Clamp(current, 0, count - 1) : Anchor;
            Anchor = anchor;
            Lead = index;
            var run = Run(anchor, index);
            // Ctrl+shift adds the run to the selection; shift alone replaces it.
            return toggle ? Clean(basis.Concat(run), count) : run;
        }

        Anchor = Lead = index;
        if (!basis.Remove(index)) basis.Add(index);
        // When the last selected sheet is removed, the current sheet takes its place. Toggling off
        // the only selected sheet when it is the current one therefore leaves it selected.
        if (basis.Count == 0 && current >= 0 && current < count) basis.Add(current);
        return Clean(basis, count);
    }

    public IReadOnlyList<int> SelectAll(int current, int count)
    {
        if (count <= 0) return [];
        // The anchor is kept in range so a later shift key measures from it.
        if (Anchor < 0 || Anchor >= count) Anchor = Math.Clamp(current, 0, count - 1);
        Lead = count - 1;
        return Enumerable.Range(0, count).ToList();
    }

    /// <summary>
    /// The keyboard's shift: <paramref name="step"/> is one sheet either way, or <see cref="int.MinValue"/>/<see
    /// cref="int.MaxValue"/> for all the way to the first or last. The selection runs between where it started
    /// from and the sheet that ended up focused. An anchor or lead outside the selection is not used: the
    /// selection then starts at the current sheet.
    /// </summary>
    public IReadOnlyList<int> Extend(int step, IEnumerable<int> selected, int current, int count)
    {
        // This guard also keeps count - 1 from going below 0 in the clamps.
        if (count <= 0) return [];
        var basis = Basis(selected, current, count);
        // An anchor or lead not in the selection belongs to an earlier selection and is replaced.
        var anchor = Anchor >= 0 && Anchor < count && basis.Contains(Anchor) ? Anchor : Math.Clamp(current, 0, count - 1);
        var lead = Lead >= 0 && Lead < count && basis.Contains(Lead) ? Lead : anchor;
        // The ends are set directly rather than added, since lead + int.MaxValue would overflow.
        // For example, lead 3 with step -1 in 10 sheets gives 2.
        lead = step == int.MinValue ? 0 : step == int.MaxValue ? count - 1 : Math.Clamp(lead + step, 0, count - 1);
        Anchor = anchor;
        Lead = lead;
        return Run(anchor, lead);
    }

    public IReadOnlyList<int> Collapse(int current, int count)
    {
        Anchor = Lead = current;
        // The anchor and lead are set even when current is not a sheet; the selection is then
        // empty.
        return current >= 0 && current < count ? [current] : [];
    }

    /// <summary>The selection when it holds the current sheet; otherwise the current sheet alone.</summary>
    public IReadOnlyList<int> CurrentShown(IEnumerable<int> selected, int current, int count)
    {
        var list = Clean(selected, count);
        return list.Contains(current) ? list : Collapse(current, count);
    }

    /// <summary>Takes the anchor and lead from a selection set elsewhere: its first and last sheet.</summary>
    public void Follow(IReadOnlyList<int> selection)
    {
        if (selection.Count == 0) return;
        // Min and Max, not first and last, because the list given may not be sorted.
        Anchor = selection.Min();
        Lead = selection.Max();
    }

    /// <summary>What a context menu's action applies to: the selection, when the right-clicked sheet is part of it; otherwise just that sheet.</summary>
    public static IReadOnlyList<int> ActsOn(int index, IEnumerable<int> selected)
    {
        // A selection of one sheet counts as no selection here, so a right-click acts on the
        // clicked sheet alone.
        var sel = selected.Where(i => i >= 0).Distinct().OrderBy(i => i).ToList();
        return sel.Count > 1 && sel.Contains(index) ? sel : new[] { index };
    }

    /// <summary>Whether a sheet's tile is drawn selected: a selection of just the current sheet is not marked.</summary>
    public static bool Marked(int index, IReadOnlyCollection<int> selected, int current)
        => selected.Contains(index) && (selected.Count != 1 || index != current);

    /// <summary>At least one sheet left: a document is never down to none.</summary>
    public static bool CanDelete(int selected, int total) => selected > 0 && selected < total;

    /// <summary>Whether moving the sheets as one block to slot <paramref name="to"/> among the others changes the order.</summary>
    public static bool MoveChangesOrder(IReadOnlyCollection<int> moved, int to, int count)
    {
        var block = moved.Where(i => i >= 0 && i < count).Distinct().OrderBy(i => i).ToList();
        if (block.Count == 0) return false;
        // to counts slots among the unmoved sheets. With 5 sheets and moved {1, 2}, the rest is
        // [0, 3, 4]. Slot 2 gives 0, 3, 1, 2, 4, a change; slot 1 gives 0, 1, 2, 3, 4, no change.
        var rest = Enumerable.Range(0, count).Where(i => !block.Contains(i)).ToList();
        var at = Math.Clamp(to, 0, rest.Count);
        return !rest.Take(at).Concat(block).Concat(rest.Skip(at)).SequenceEqual(Enumerable.Range(0, count));
    }

    /// <summary>The slot a drop at <paramref name="along"/> goes into: before the first tile whose middle is past it, or at the end.</summary>
    public static int DropSlot(IReadOnlyList<StripTile> tiles, double along)
    {
        for (var i = 0; i < tiles.Count; i++)
            if (along < tiles[i].X + tiles[i].Width / 2) return i;
        return tiles.Count;
    }

    /// <summary>
    /// Where the drop mark runs along the strip: just before the first tile, just after the last,
    /// or in the middle of the gap between two.
    /// </summary>
    public static double DropMarkerAlong(IReadOnlyList<StripTile> tiles, int slot)
    {
        if (tiles.Count == 0) return 8;
        if (slot <= 0) return tiles[0].X - 1;
        if (slot >= tiles.Count) return tiles[^1].X + tiles[^1].Width + 1;
        // For example, a tile ending at 100 and the next starting at 110 put the mark at 105.
        return (tiles[slot - 1].X + tiles[slot - 1].Width + tiles[slot].X) / 2;
    }

    /// <summary>Which way a drag at <paramref name="inView"/> scrolls the sheets' area: -1 back, 1 on, 0 not at all.</summary>
    public static int Autoscroll(double inView, double length)
    {
        // A view of no length never scrolls. In a view shorter than two zones, scrolling back
        // wins.
        if (length <= 0) return 0;
        if (inView < AutoscrollZone) return -1;
        if (inView > length - AutoscrollZone) return 1;
        return 0;
    }

    /// <summary>
    /// What a key does to the selection. Left and right work in a row of sheets, up and down in a column;
    /// <paramref name="column"/> lets both pairs work.
    /// </summary>
    public static SheetSelectionKey Key(string key, bool ctrl, bool shift, bool alt, bool vertical = false, bool column = false)
    {
        // Only Ctrl+A is taken with ctrl, and only without shift. Key names are compared exactly.
        if (alt) return SheetSelectionKey.None;
        if (ctrl && !shift) return key == "A" ? SheetSelectionKey.SelectAll : SheetSelectionKey.None;
        if (ctrl) return SheetSelectionKey.None;
        // Without shift, arrows, Home and End change nothing here.
        if (!shift)
            return key switch
            {
                "Escape" => SheetSelectionKey.Collapse,
                "Delete" or "Back" => SheetSelectionKey.Delete,
                _ => SheetSelectionKey.None
            };

        // vertical swaps left and right for up and down; column turns both pairs on.
        var across = !vertical || column;
        var down = vertical || column;
        return key switch
        {
            "Left" when across => SheetSelectionKey.ExtendPrevious,
            "Right" when across => SheetSelectionKey.ExtendNext,
            "Up" when down => SheetSelectionKey.ExtendPrevious,
            "Down" when down => SheetSelectionKey.ExtendNext,
            "Home" => SheetSelectionKey.ExtendFirst,
            "End" => SheetSelectionKey.ExtendLast,
            _ => SheetSelectionKey.None
        };
    }

    /// <summary>The step <see cref="Extend"/> takes for a key.</summary>
    public static int StepFor(SheetSelectionKey key) => key switch
    {
        SheetSelectionKey.ExtendPrevious => -1,
        SheetSelectionKey.ExtendNext => 1,
        SheetSelectionKey.ExtendFirst => int.MinValue,
        SheetSelectionKey.ExtendLast => int.MaxValue,
        _ => 0
    };
}
