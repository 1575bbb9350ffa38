namespace Allelin;

/// <summary>
/// How tabs and Split View's panes answer each other. Pane 1 holds the tab in front; pane 2 shows
/// another tab, the same document again, or a file. With the split closed a tab click just brings
/// the tab forward; with it open, the tab in either pane takes the focus, and any other tab takes
/// pane 1 with the split moving along.
/// </summary>
internal static class SplitPanes
{
    public static PanePlan<T> Click<T>(PaneState<T> s, T tab) where T : class
    {
        if (!s.Open) return new(PaneMove.Plain, tab, null, false);
        if (ReferenceEquals(tab, s.First))
            return s.FocusedSecond && ReferenceEquals(s.Second, s.First)
                ? new(PaneMove.ShowSecond, s.First, s.First, false)
                : new(PaneMove.Plain, tab, null, false);
        if (ReferenceEquals(tab, s.Second)) return new(PaneMove.ShowSecond, s.First, tab, true);
        // Pane 2 keeps what it showed (a file is carried as one); showing pane 1's own
        // document, it shows the new tab's.
        if (s.SecondIsFile) return new(PaneMove.MoveFront, tab, null, false);
        return new(PaneMove.MoveFront, tab, ReferenceEquals(s.Second, s.First) ? tab : s.Second, false);
    }

    /// <summary>Shows the tab in pane 2, opening the split if it is closed.</summary>
    public static PanePlan<T> OpenInOther<T>(PaneState<T> s, T tab) where T : class =>
        ReferenceEquals(tab, s.Second) && s.Open ? new(PaneMove.ShowSecond, s.First, tab, true)
        : new(PaneMove.ShowSecond, s.First, tab, false);

    /// <summary>The tab in pane 2 comes to pane 1, and pane 1's goes to pane 2.</summary>
    public static PanePlan<T> Swap<T>(PaneState<T> s) where T : class =>
        CanSwap(s) ? new(PaneMove.MoveFront, s.Second, s.First, !s.FocusedSecond) : PanePlan<T>.None;

    /// <summary>Only two different tabs can swap; a file no tab holds can't come to pane 1.</summary>
    public static bool CanSwap<T>(PaneState<T> s) where T : class =>
        s.Open && s.Second != null && !ReferenceEquals(s.Second, s.First) && !s.SecondIsFile;

    /// <summary>The tab Open in Other Pane shows next: the one after pane 2's (or pane 1's),
    /// round the ends, never pane 1's or pane 2's own; null with none.</summary>
    public static T? NextForOther<T>(PaneState<T> s, IReadOnlyList<T> tabs) where T : class
    {
        var start = tabs.ToList().FindIndex(t => ReferenceEquals(t, s.Open && s.Second != null ? s.Second : s.First));
        for (var i = 1; i <= tabs.Count; i++)
        {
            var t = tabs[((start < 0 ? 0 : start) + i) % tabs.Count];
            if (!ReferenceEquals(t, s.First) && !(s.Open && ReferenceEquals(t, s.Second))) return t;
        }
        return null;
    }

    /// <summary>When pane 1's tab closes, the tab in pane 2 takes the split over.</summary>
    public static PanePlan<T> Closed<T>(PaneState<T> s, T closing) where T : class =>
        s.Open && ReferenceEquals(closing, s.First) && s.Second != null && !ReferenceEquals(s.Second, s.First)
            ? new(PaneMove.MoveFront, s.Second, null, false)
            : PanePlan<T>.None;

    /// <summary>Where each pane's view comes from after a plan: the pane that showed the tab before, or its own.</summary>
    public static (PaneViewSource First, PaneViewSource Second) CarryViews<T>(PaneState<T> before, PanePlan<T> plan) where T : class
    {
        PaneViewSource From(T? tab) =>
            tab is null ? PaneViewSource.Own
            : ReferenceEquals(tab, before.First) ? PaneViewSource.FromFirst
            : before.Open && ReferenceEquals(tab, before.Second) ? PaneViewSource.FromSecond
            : PaneViewSource.Own;
        return (From(plan.Front), plan.Second is null && before.SecondIsFile ? PaneViewSource.FromSecond : From(plan.Second));
    }

    /// <summary>How a tab is marked: in the focused pane, in the other one, or neither.</summary>
    public static PaneMarker Marker<T>(PaneState<T> s, T tab) where T : class =>
        ReferenceEquals(tab, s.FocusedTab) ? PaneMarker.Focused
        : s.Open && (ReferenceEquals(tab, s.First) || ReferenceEquals(tab, s.Second)) ? PaneMarker.Other
        : PaneMarker.None;
}
