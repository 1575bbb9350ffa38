namespace Allelin;

/// <summary>
/// Where a script meant for the document goes while Split View is open: settings reach both
/// panes, working on the drawing reaches the focused pane, and everything else the primary.
/// </summary>
internal static class SplitRouting
{
    private static readonly HashSet<string> Both = new(StringComparer.Ordinal)
    {
        "setAuthor", "setSnap", "setInvert", "setWheelMode", "setTouchPlacing", "setToolOptions",
        "setPresenceVisible", "setDefaultScale", "setVolumeDepth", "setStandards",
    };

    private static readonly HashSet<string> Focused = new(StringComparer.Ordinal)
    {
        "setTool", "setStyle", "select", "fit", "zoomIn", "zoomOut", "zoomAt", "setZoom", "goTo",
        "nextPage", "previousPage",
    };

    internal readonly record struct Delivery(bool Primary, bool Second);

    public static Delivery Deliver(string js, SplitState split)
    {
        var second = split.IsOpen && split.SecondReady && split.Seeded;
        var target = Target(js);
        return target switch
        {
            SplitTarget.Both => new(true, second),
            SplitTarget.Focused when second && split.FocusedSecond => new(false, true),
            _ => new(true, false),
        };
    }

    /// <summary>The function a script calls first on <c>window.allelin</c>.</summary>
    internal static SplitTarget Target(string js)
    {
        const string prefix = "window.allelin.";
        var at = js.IndexOf(prefix, StringComparison.Ordinal);
        if (at < 0) return SplitTarget.Primary;
        var name = new string(js[(at + prefix.Length)..].TakeWhile(char.IsLetterOrDigit).ToArray());
        return Both.Contains(name) ? SplitTarget.Both : Focused.Contains(name) ? SplitTarget.Focused : SplitTarget.Primary;
    }
}
