namespace Allelin;

/// <summary>What a tab click or a pane command does: bring a tab forward (Plain), show a tab in
/// pane 2 (ShowSecond), or move the split to another tab (MoveFront), and which pane then has
/// the focus.</summary>
internal sealed record PanePlan<T>(PaneMove Move, T? Front, T? Second, bool FocusSecond) where T : class
{
    public static readonly PanePlan<T> None = new(PaneMove.None, null, null, false);
}
