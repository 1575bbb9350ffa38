namespace Allelin;

/// <summary>The sidebar's tabs that apply now: Sheets always, Set inside a folder set,
/// Bookmarks where the page can show them.</summary>
internal static class SidebarModes
{
    public static IReadOnlyList<SidebarMode> Available(bool inSet, bool bookmarks)
    {
        var modes = new List<SidebarMode> { SidebarMode.Sheets };
        if (inSet) modes.Add(SidebarMode.Set);
        if (bookmarks) modes.Add(SidebarMode.Bookmarks);
        return modes;
    }
}
