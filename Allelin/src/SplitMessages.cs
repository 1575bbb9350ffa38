namespace Allelin;

/// <summary>
/// How a page message is taken while Split View is open: what it means for the split, and
/// whether the window's own handling must not see it. Pane 2's messages are the split's alone,
/// but for its edits and its view, which are relayed, its answers to the window's calls, and —
/// while it has the focus and shows this document — what it says of its selection and tools.
/// </summary>
internal static class SplitMessages
{
    internal readonly record struct Routed(SplitAction Action, bool Swallow);

    /// <summary>What pane 2, focused and showing this document, reports as the primary would.</summary>
    private static readonly HashSet<string> SecondShares = new(StringComparer.Ordinal)
    {
        "selection", "context", "tool", "calibrate", "typedLength", "editing", "textSelection", "copyText",
        "editText", "formField", "view",
    };

    public static Routed Route(string type, string reason, bool dirty, bool fromSecond, SplitState split, bool shared)
    {
        if (type == "mirror") return new(SplitAction.RelayMirror, true);
        if (fromSecond)
        {
            return type switch
            {
                "ready" => new(SplitAction.SecondReady, true),
                "log" or "error" => new(SplitAction.LogSecond, true),
                "acted" => new(SplitAction.SecondActed, true),
                "shellAsync" => new(SplitAction.None, false),
                "view" => new(SplitAction.RelayView, !(split.FocusedSecond && split.OtherFile is null)),
                _ => new(SplitAction.None, !(split.FocusedSecond && split.OtherFile is null && SecondShares.Contains(type))),
            };
        }
        return type switch
        {
            "view" => new(SplitAction.RelayView, false),
            "pages" => new(SplitAction.StructureChanged, false),
            "saved" when !dirty => new(SplitAction.SavedClean, false),
            "page" when shared => new(SplitAction.PrimaryOpenedAnotherFile, false),
            "acted" => new(SplitAction.PrimaryActed, false),
            _ => new(SplitAction.None, false),
        };
    }

    /// <summary>Whether a change of the sheets gives any sheet a new number: one left out or
    /// moved (a sheet added at the end renumbers none).</summary>
    public static bool Renumbers(int? count, IReadOnlyList<int>? order)
    {
        if (order is null) return count is not null;
        for (var i = 0; i < order.Count; i++)
            if (order[i] >= 0 && order[i] != i) return true;
        return count is { } n && n < order.Count(o => o >= 0);
    }
}
