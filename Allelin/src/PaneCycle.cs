namespace Allelin;

/// <summary>Ctrl+Tab's order: the next pane, round the ends.</summary>
internal static class PaneCycle
{
    /// <summary>The pane after (or before) <paramref name="from"/>; from none, the first (or
    /// last); −1 when there is no pane.</summary>
    public static int Next(int count, int from, bool forward)
    {
        if (count <= 0) return -1;
        if (from < 0 || from >= count) return forward ? 0 : count - 1;
        return ((from + (forward ? 1 : -1)) % count + count) % count;
    }
}
