/*
 * Builds the JavaScript calls that drive the page's drawing guides and reads the guides' state
 * back from page messages. Each script string guards on window.allelin.guides, so it does nothing
 * when the page lacks it. Parse checks every reported kind against Kinds before using it.
 */
using System.Text.Json;
using Gtk;

namespace Allelin;

// Perspective and grid guides over the sheet, on screen only: one shown kind
// at a time, or none; the script owns its members and geometry.
internal static class PerspectiveGuides {
    public const string Menu = "Drawing Guides";
    public const string MenuTip =
        "Perspective and grid guides over the sheet, on screen only: drag the vanishing points and the horizon, and the Pen and Line keep to the guide's lines";
    public const string Message = "guides";

    public const string KeepItem = "Keep to Guides";
    public const string KeepTip =
        "The Pen and Line keep to the guide's lines (toward a vanishing point, or along the grid); hold Shift as you start to draw freely";
    public const string KeepCommandId = "view.guidesKeep";
    public const string ResetItem = "Reset Guides";
    public const string ResetCommandId = "view.guidesReset";
    public const string AddMarkupsItem = "Add Guides as Markups";
    public const string AddMarkupsTip =
        "Copies the guide lines in view onto the sheet as thin lines on a Drawing Guides layer, so they print and save";
    public const string AddMarkupsCommandId = "view.guidesAddMarkups";

    /// <summary>
    /// Page is the name the script knows. SetScript sends it, and Parse accepts only these names.
    /// </summary>
    public static readonly Kind[] Kinds = {
        new("1pt", "One-Point Perspective", "view.guidesOnePoint"),
        new("2pt", "Two-Point Perspective", "view.guidesTwoPoint"),
        new("3pt", "Three-Point Perspective", "view.guidesThreePoint"),
        new("iso", "Isometric Grid", "view.guidesIsometric"),
        new("tri", "Triangle Grid", "view.guidesTriangle"),
    };

    public sealed record Kind(string Page, string Title, string Id);

    // The guides' state: the kind shown, whether strokes hold to it, and
    // whether a known kind was reported.
    public readonly record struct State(string? Shown, bool Hold, bool Any);

    /// <summary>
    /// Hold is true here to match Parse, which treats a missing "hold" as holding.
    /// </summary>
    public static readonly State Off = new(null, true, false);

    public const string KeepScript = "window.allelin.guides && window.allelin.guides.hold()";
    public const string ResetScript = "window.allelin.guides && window.allelin.guides.reset()";
    public const string AddMarkupsScript = "window.allelin.guides && window.allelin.guides.addAsMarkups()";

    /// <summary>
    /// Serialize quotes and escapes the kind into a JS string literal, so "2pt" becomes set("2pt").
    /// </summary>
    public static string SetScript(string kind)
        => "window.allelin.guides && window.allelin.guides.set(" + JsonSerializer.Serialize(kind) + ")";

    // {"on","kind","hold"} back from the page.
    public static State Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return Off;
        var on = m.TryGetProperty("on", out var a) && a.ValueKind == JsonValueKind.True;
        var kind = m.TryGetProperty("kind", out var b) && b.ValueKind == JsonValueKind.String
            ? b.GetString() : null;
        // An unknown name is dropped, which also makes Any false.
        if (kind != null && Array.FindIndex(Kinds, x => x.Page == kind) < 0) kind = null;
        // Only an explicit false turns holding off, so a missing or non-boolean "hold" reads as
        // true.
        var hold = !m.TryGetProperty("hold", out var c) || c.ValueKind != JsonValueKind.False;
        // Shown needs "on", but Any reports a known kind even when off: {"on":false,"kind":"iso"}
        // gives (null, true, true).
        return new(on ? kind : null, hold, kind != null);
    }
}
