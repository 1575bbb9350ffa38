namespace Allelin;

/// <summary>View ▸ Split View ▸ Nudge: the second pane moved a screen pixel against the first.</summary>
internal static class SplitNudges
{
    internal sealed record Step(string Action, string Title, double Dx, double Dy);

    public static readonly IReadOnlyList<Step> All =
    [
        new("split-nudge-left", "Nudge Left", -1, 0),
        new("split-nudge-right", "Nudge Right", 1, 0),
        new("split-nudge-up", "Nudge Up", 0, -1),
        new("split-nudge-down", "Nudge Down", 0, 1),
    ];
}
