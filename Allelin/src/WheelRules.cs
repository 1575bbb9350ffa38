namespace Allelin;

/// What the mouse wheel does over the drawing: the preference's two modes, the settings
/// row's words for them, and the script that hands a mode to the page.
static class WheelRules
{
    public const string Zoom = "zoom";
    public const string Scroll = "scroll";

    /// The settings row's words for each mode.
    public static readonly IReadOnlyList<(string Value, string Label)> Choices =
    [
        (Zoom, "Zooms"), (Scroll, "Scrolls"),
    ];

    /// The mode a stored value means: "scroll", or else the wheel zooms.
    public static string ModeOf(string? v) => v == Scroll ? Scroll : Zoom;

    /// The settings row's index for a mode.
    public static int IndexOf(string? mode) => ModeOf(mode) == Zoom ? 0 : 1;

    /// Hands the mode to the page.
    public static string Script(string? mode) => $"window.allelin.setWheelMode(\"{ModeOf(mode)}\"); 0";
}
