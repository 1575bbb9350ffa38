using System.Collections.Generic;

namespace Allelin;

/// How a screen's tool gestures treat the few pixels under a finger: the preference, its
/// three modes (off, loupe only, loupe and offset), the preferences window's words for them,
/// and the script that hands a mode to the page.
static class TouchRules
{
    /// The preference's key.
    public const string Key = "touchPlacing";

    /// A pen's tip is the marker itself, so the loupe (which exists to show what a finger
    /// covers) defaults off — but a preference can turn it back on.
    public const string PenKey = "touchLoupePen";

    public const string Off = "off";
    public const string Loupe = "loupe";
    public const string Offset = "offset";

    /// The picker's own words for each mode.
    public const string SettingLabel = "Place points above the finger:";

    public static readonly IReadOnlyList<(string Value, string Label)> Choices =
    [
        (Off, "Off"), (Loupe, "Loupe only"), (Offset, "Loupe and offset"),
    ];

    /// The preferences window's own words for its touch screen rows.
    public const string GroupTitle = "Touch screen";
    public const string PenLabel = "Show the loupe for a pen too";
    public const string Help = "With a finger on a touch screen, a magnified view of the point appears above your finger while you place or drag a point, with the snap it caught. Loupe and offset also puts the point a little above your fingertip, so your finger never covers it: move it into place and lift to place it. A pen's tip doesn't hide the point, so it gets the loupe only if you turn it on.";

    /// The mode a stored value means: the canonical vocabulary only, anything else (a
    /// corrupted file, a future build's own word) falls back to the loupe.
    public static string ModeOf(string? v) => v switch { Off => Off, Offset => Offset, _ => Loupe };

    /// The picker row's own index for a stored mode, so the window never re-derives a
    /// label-to-value mapping of its own.
    public static int IndexOf(string mode) => ModeOf(mode) switch { Off => 0, Loupe => 1, _ => 2 };

    /// Every setter path's one mapping: a canonical mode (anything unknown counts as the
    /// loupe) and the pen flag, in one web call.
    public static string Script(string mode, bool pen)
    {
        var v = ModeOf(mode);
        return $"window.allelin.setTouchPlacing({{ mode: \"{v}\", pen: {(pen ? "true" : "false")} }}); 0";
    }
}
