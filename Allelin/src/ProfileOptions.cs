namespace Allelin;

/// <summary>What Import Profile takes from a profile file: which groups, whether its tools
/// replace or merge with the ones here, and whether its columns, shortcuts and view settings
/// merge rather than replace.</summary>
internal sealed record ProfileOptions(
    IReadOnlySet<ProfileGroup> Groups, ToolMode Tools, bool MergeColumns, bool MergeShortcuts, bool MergeView);
