namespace Allelin;

/// <summary>When the sheet tools can be chosen, and which of them an older sync server
/// (one that keeps only markup changes) refuses.</summary>
internal static class PageToolsMenu
{
    public static bool Enabled(bool pro, bool pageReady, bool loaded, bool saved, int sheets) =>
        pro && pageReady && loaded && saved && sheets > 0;

    /// <summary>Why the tools are off outside the paid edition; none otherwise.</summary>
    public static string? Tooltip(bool pro) => EditOps.Tooltip(pro);

    /// <summary>A tool that changes the sheets, on a synced document whose server can't carry it.
    /// Split, sheet images and stamps leave the sheets as they are.</summary>
    public static bool RefusedWhileSynced(PageToolsItem item, SyncLink? link, SyncStatus? status) =>
        link is not null && status?.PageOps != true
        && item is not (PageToolsItem.SplitDocument or PageToolsItem.ExportImages or PageToolsItem.StampAll);
}
