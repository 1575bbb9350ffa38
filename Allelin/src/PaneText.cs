namespace Allelin;

/// <summary>Split View's pane words: the badge over each pane and what a tab says of its pane.</summary>
internal static class PaneText
{
    /// <summary>The badge's markup: the document's title, the second pane's marked read-only;
    /// null (no badge) while Split View is closed or the pane is empty.</summary>
    public static string? Badge(string? title, bool second, bool open)
    {
        if (!open || title is null) return null;
        var name = GLib.Markup.EscapeText(title);
        return second ? $"{name}  <span alpha=\"60%\">read-only</span>" : name;
    }

    /// <summary>How a tab shown in a pane is announced.</summary>
    public static string Spoken(PaneMarker marker) => marker switch
    {
        PaneMarker.Focused => "in the focused pane",
        PaneMarker.Other => "in the other pane",
        _ => "",
    };
}
