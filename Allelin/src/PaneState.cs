namespace Allelin;

/// <summary>What Split View's two panes show, for the tab rules: the tab in pane 1, whether the
/// split is open, the tab in pane 2 (pane 1's own when it shows the same document; none when a
/// plain file), which pane has the focus, and whether pane 2 shows a file no tab holds.</summary>
internal sealed record PaneState<T>(T First, bool Open, T? Second, bool FocusedSecond, bool SecondIsFile) where T : class
{
    /// <summary>The tab whose pane has the focus.</summary>
    public T FocusedTab => Open && FocusedSecond && Second != null ? Second : First;
}
