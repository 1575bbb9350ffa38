namespace Allelin;

/// <summary>
/// The rules of the panel layout: where the sheet list docks, when a narrow window lets the
/// panels overlay the drawing instead of standing beside it, which columns are open, and the
/// pin button's words.
/// </summary>
internal static class PanelLayout
{
    /// <summary>The sheet list down the left, or along the bottom (the default).</summary>
    public static string Placement(string? value) => value is "left" ? "left" : "bottom";

    /// <summary>The Panels Overlay the Drawing choices, in menu order.</summary>
    public static readonly IReadOnlyList<(string Title, string Value)> OverlayChoices =
        [("Automatically", "auto"), ("Always", "always"), ("Never", "never")];

    /// <summary>One of the choices' values; anything else is "auto".</summary>
    public static string Overlay(string? value) => value is "always" or "never" ? value : "auto";

    /// <summary>The width at or below which "auto" overlays; nothing set is 1280.</summary>
    public static int OverlayBelow(int width) => width > 0 ? width : 1280;

    /// <summary>Overlay when the choice says always, or says auto and the window is that narrow.</summary>
    public static LayoutMode ModeFor(string overlay, int width, int below) => Overlay(overlay) switch
    {
        "always" => LayoutMode.Overlay,
        "never" => LayoutMode.Docked,
        _ => width <= OverlayBelow(below) ? LayoutMode.Overlay : LayoutMode.Docked,
    };

    /// <summary>The left column holds the search results, or the sheet list when it docks there.</summary>
    public static bool LeftOpen(bool sheetsAtBottom, bool sheetsOn, bool searchOpen) => searchOpen || sheetsOn && !sheetsAtBottom;

    /// <summary>The strip along the bottom shows when the sheet list docks there.</summary>
    public static bool StripOpen(bool sheetsAtBottom, bool sheetsOn) => sheetsOn && sheetsAtBottom;

    /// <summary>The right column holds the Properties or the Markups List.</summary>
    public static bool RightOpen(bool inspector, bool list) => inspector || list;

    /// <summary>How far a floating panel slides to leave: its width (at least 120) and its divider.</summary>
    public static int SlideDistance(int width) => Math.Max(120, width) + 1;

    /// <summary>The tip of the "Automatically" choice.</summary>
    public static string AutomaticTip(int below) =>
        $"Overlay the drawing when the window is {OverlayBelow(below)} pixels wide or narrower";

    public static string PinName(bool floating) => floating ? "Dock Panel" : "Float Panel";

    public static string PinTip(bool floating) => floating
        ? "Dock the panel beside the drawing"
        : "Let the panel float over the drawing";

    /// <summary>The top alpha of the shade a floating panel casts on the drawing.</summary>
    public static double ShadeAlpha(bool dark) => dark ? 0.45 : 0.3;
}
