namespace Allelin;

/// <summary>When the document tools can be chosen: Combine needs only the page; the others a
/// loaded document, and all but Remove Headers a file.</summary>
internal static class DocToolsMenu
{
    public static bool Enabled(DocToolsItem item, bool pro, bool pageReady, bool loaded, bool saved) =>
        pro && pageReady && item switch
        {
            DocToolsItem.Combine => true,
            DocToolsItem.RemoveHeaders => loaded,
            _ => loaded && saved,
        };

    /// <summary>Why the tools are off outside the paid edition; none otherwise.</summary>
    public static string? Tooltip(bool pro) => EditOps.Tooltip(pro);
}
