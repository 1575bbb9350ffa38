namespace Allelin;

/// <summary>When the docked Markups Table shows: asked for, and not while the list is popped out in a window of its own, which takes it.</summary>
internal static class MarkupsTableRules
{
    public static bool Showing(bool tableShown, bool listOn, bool listDetached) => tableShown && !listDetached;

    /// <summary>Popping the list out closes a docked table.</summary>
    public static bool PopOutClosesTable(bool tableShown, bool listDetached) => tableShown && listDetached;
}
