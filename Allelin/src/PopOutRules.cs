namespace Allelin;

/// <summary>
/// The right column's sections popped out into windows of their own: their names, the pop-out
/// buttons' words and keys, and the one-time hint that they can float.
/// </summary>
internal static class PopOutRules
{
    public static string Name(ColumnSection s) => s switch
    {
        ColumnSection.Properties => "Properties",
        ColumnSection.List => "Markups List",
        _ => "Layers",
    };

    /// <summary>The menu item: what it would do next.</summary>
    public static string MenuTitle(ColumnSection s, bool detached) => ButtonName(s, detached);

    public static string ButtonName(ColumnSection s, bool detached) => (detached ? "Dock " : "Pop Out ") + Name(s);

    /// <summary>The button's tip, with its keys when it has any.</summary>
    public static string Tooltip(ColumnSection s, bool detached, string? keys) =>
        (detached ? $"Put {Name(s)} back in the window's right column" : $"Float {Name(s)} in a window of its own")
        + (string.IsNullOrEmpty(keys) ? "" : $" ({keys})");

    /// <summary>The tip with the default keys.</summary>
    public static string CurrentTooltip(ColumnSection s, bool detached) =>
        Tooltip(s, detached, KeySpec.Parse(DefaultKey(s))?.Display);

    /// <summary>The catalog command that pops the section out.</summary>
    public static string CatalogId(ColumnSection s) => s switch
    {
        ColumnSection.Properties => "view.detachProperties",
        ColumnSection.List => "view.detachMarkupsList",
        _ => "view.detachLayers",
    };

    /// <summary>The default keys (the catalog's Windows and Linux column); Layers has none.</summary>
    public static string DefaultKey(ColumnSection s) => s switch
    {
        ColumnSection.Properties => "ctrl+alt+shift+p",
        ColumnSection.List => "ctrl+alt+shift+m",
        _ => "",
    };

    public static string PaletteDockTooltip() => "Put the tools back in the window";

    /// <summary>Which section the hint points at: the first in the column, or the one there is.</summary>
    public static ColumnSection? HintSection(bool listFirst, bool hasInspector, bool hasList) =>
        hasInspector && (!listFirst || !hasList) ? ColumnSection.Properties
        : hasList ? ColumnSection.List
        : null;

    /// <summary>The hint shows once (development and forced runs show it without using it up),
    /// never after it was dismissed, and not while both sections already float.</summary>
    public static bool ShowHint(bool shownBefore, bool devRun, bool forced, bool propertiesDetached, bool listDetached,
        bool room, bool ended) =>
        !ended && room && !(propertiesDetached && listDetached) && (forced || devRun || !shownBefore);
}
