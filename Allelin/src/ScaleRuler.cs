using System.Globalization;
using System.Text.Json;
using Gtk;

namespace Allelin;

// The Scale Ruler: a see-through ruler over the drawing that reads in the
// sheet's scale. Its switches and length are remembered in AppSettings.
internal static class ScaleRuler {
    public const string MenuItem = "Scale Ruler";
    public const string MenuTip =
        "A see-through ruler over the drawing that reads in the sheet's scale: drag it, turn and stretch it by an end, slide its marker to measure, and draw along its edge";
    public const string CommandId = "view.scaleRuler";

    public const string ConstrainItem = "Constrain to Ruler";
    public const string ConstrainTip =
        "While the Scale Ruler shows, hold Pen and line strokes parallel, square or at 45° to it, wherever you draw (Tab switches the line being drawn to free and back)";
    public const string ConstrainCommandId = "view.rulerConstrain";

    /// <summary>
    /// The &amp;&amp; guard makes these do nothing until the ruler script is loaded.
    /// </summary>
    public const string ToggleScript = "window.allelin.ruler && window.allelin.ruler.toggle()";
    public const string ConstrainScript = "window.allelin.ruler && window.allelin.ruler.constrain()";

    // The ruler's state over the bridge: on/off under "on", the constrain
    // switch under "constrain" and its set length under "length".
    public static bool ParseOn(JsonElement m)
        => m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Gives null when constrain is missing or not a bool, so Remember keeps the stored switch.
    /// </summary>
    public static bool? ParseConstrain(JsonElement m)
        => m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("constrain", out var on) && on.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? on.GetBoolean() : null;

    /// <summary>
    /// Only a finite number above zero counts, so a zero or negative length is never remembered.
    /// </summary>
    public static double? ParseLength(JsonElement m)
        => m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("length", out var n) && n.ValueKind == JsonValueKind.Number
            && n.TryGetDouble(out var v) && v > 0 && !double.IsNaN(v) && !double.IsInfinity(v)
            ? v : null;

    // What a window's ruler starts with: the remembered switch and length.
    public static string PrefsScript(bool constrain, double length)
        => "window.allelin.ruler && window.allelin.ruler.prefs({ constrain: " + (constrain ? "true" : "false")
            + ", length: " + (length > 0 && !double.IsNaN(length) && !double.IsInfinity(length)
                ? length.ToString("0.##", CultureInfo.InvariantCulture) : "null") + " })";

    /// <summary>
    /// A stored length that is not a positive number goes out as null. One of 12.345 goes out as
    /// 12.35.
    /// </summary>
    public static string CurrentPrefsScript() => PrefsScript(AppSettings.RulerConstrain, AppSettings.RulerLength);

    // Remember what the ruler reports: the switch once it is known, and the
    // length only when it is a positive number.
    public static void Remember(JsonElement m) {
        // Each setting is written only when its own field parses, so a message holding just one
        // leaves the other alone.
        if (ParseConstrain(m) is { } on) AppSettings.RulerConstrain = on;
        if (ParseLength(m) is { } len) AppSettings.RulerLength = len;
    }
}
