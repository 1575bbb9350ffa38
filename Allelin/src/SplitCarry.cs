namespace Allelin;

/// <summary>What Split View takes along when it moves to another tab: its settings, each pane's
/// view (as the page's JSON), which pane has the focus, and a plain file pane 2 showed.</summary>
internal sealed record SplitCarry(SplitOrientation Orientation, bool Sync, bool SyncSheets, string? FirstView,
    string? SecondView, bool FocusSecond, string? SecondFile);
