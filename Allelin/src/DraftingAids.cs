using System.Text.Json;
using Gtk;

namespace Allelin;

// The drafting aids: a set square and a protractor over the drawing, both see-
// through. Their settings are remembered in AppSettings; the script owns their
// geometry.
internal static class DraftingAids {
    public const string TriangleItem = "Triangle";
    public const string TriangleTip =
        "A see-through set square over the drawing: 45° or 30°/60°, draw along its edges, and slide it along the Scale Ruler for parallel and square lines";
    public const string TriangleCommandId = "view.triangle";

    public const string ProtractorItem = "Protractor";
    public const string ProtractorTip =
        "A see-through protractor over the drawing: put its centre on a point, read or set an angle with its arm, and draw along the arm";
    public const string ProtractorCommandId = "view.protractor";

    public const string TriangleScript = "window.allelin.drafting && window.allelin.drafting.toggle('triangle')";
    public const string ProtractorScript = "window.allelin.drafting && window.allelin.drafting.toggle('protractor')";
    public const string Message = "drafting";
    public const string CopyTextMessage = "copyText";

    // Whether each tool is shown, as reported over the bridge.
    public static bool ParseTriangle(JsonElement m) => Flag(m, "triangle");
    public static bool ParseProtractor(JsonElement m) => Flag(m, "protractor");

    /// <summary>
    /// Only a literal true counts, and a missing field or any other value reads as hidden.
    /// </summary>
    private static bool Flag(JsonElement m, string name)
        => m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty(name, out var on) && on.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The prefs arrive as a JSON string and are stored as that text. Empty text or text of 2000
    /// characters or more is dropped, and the last stored prefs stay.
    /// </summary>
    public static string? ParsePrefs(JsonElement m)
        => m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("prefs", out var s) && s.ValueKind == JsonValueKind.String
            && s.GetString() is { } json && json.Length > 0 && json.Length < 2000 ? json : null;

    // The text a copyText message carries, when it is of a sensible length.
    public static string? ParseCopyText(JsonElement m)
        => m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("text", out var s) && s.ValueKind == JsonValueKind.String
            && s.GetString() is { } text && text.Length > 0 && text.Length < 10000 ? text : null;

    /// <summary>
    /// The prefs are serialized as a JS string literal, so the script receives text, not an object.
    /// Nothing stored sends "{}".
    /// </summary>
    public static string PrefsScript(string prefs)
        => "window.allelin.drafting && window.allelin.drafting.prefs(" + JsonSerializer.Serialize(
            string.IsNullOrEmpty(prefs) ? "{}" : prefs) + ")";

    public static string CurrentPrefsScript() => PrefsScript(AppSettings.DraftingPrefs);

    public static void Remember(JsonElement m)
    {
        // Prefs that fail ParsePrefs leave AppSettings as it was.
        if (ParsePrefs(m) is { } prefs) AppSettings.DraftingPrefs = prefs;
    }
}
