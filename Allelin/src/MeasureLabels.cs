using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// Putting a measurement's value back where the tool put it.
/// A measurement's value sits beside the middle of its own mark, and a drag of the value
/// moves it from there and keeps it where it landed. The page's reset puts it back in its
/// usual place.

internal static class MeasureLabels {
    public const string Title = "Reset Label Position";

    public const string Tip =
        "Put the measurement's value back in its usual place (drag the value, or its round grip, to move it)";

    public const string Why = "Select a measurement whose value you moved.";

    /// The page's function and the selection query that tells which measurement owns the
    /// moved value: both kept beside the strings above.
    public const string ResetFunction = "resetLabelPosition";
    public const string StateFunction = "labelState";

    /// Whether a markup has a moved value: its `style.labelOffset` holds the two-part
    /// vector the value sits past its usual place by.
    public static bool Moved(JsonObject m) =>
        m["style"] is JsonObject style && style["labelOffset"] is JsonArray o && o.Count == 2;

    /// Any selected markup that has one and is not locked: what enables the button.
    public static bool AnyMoved(IEnumerable<JsonObject> markups) => markups.Any(m => Moved(m) && !Markup.Locked(m));

    /// How many values the page's `labelState` reply says could be moved back, and how many
    /// have been moved. Null when there is nothing movable.
    public static LabelContext ParseContext(JsonElement m) {
        // Anything but an object carrying an object `label` reads as nothing movable, so the reset
        // stays disabled.
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("label", out var l) || l.ValueKind != JsonValueKind.Object) return null;
        int movable = PageMessage.Int(l, "movable");
        // Zero or a negative count gives null rather than an empty context; `moved` is read only
        // when something is movable.
        return movable > 0 ? new LabelContext(movable, PageMessage.Int(l, "moved")) : null;
    }
}

/// How many selected measurement values can be moved, and how many of them have been.
internal sealed record LabelContext(int Movable, int Moved) {
    /// <summary>
    /// For example (3, 0): three values could go back but none has moved, so reset stays off; (3,
    /// 1) enables it.
    /// </summary>
    public bool CanReset => Moved > 0;
}
