namespace Allelin;

/// <summary>The tab strip: shown once a window holds more than one document; the tabs share the
/// width evenly, each between a narrowest and a widest width.</summary>
internal static class TabStripLayout
{
    public const int MinTab = 96, MaxTab = 220, AddButton = 32;

    public static bool Shown(int count) => count > 1;

    /// <summary>Each tab's left edge and width, left to right, for a strip <paramref name="width"/> wide.</summary>
    public static IReadOnlyList<(int, int)> Tabs(int count, int width)
    {
        if (count <= 0) return [];
        var each = Math.Clamp((width - AddButton) / count, MinTab, MaxTab);
        return Enumerable.Range(0, count).Select(i => (i * each, each)).ToList();
    }
}
