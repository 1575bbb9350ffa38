using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Allelin;

/// Giving a picture a scale from two points the user marks, so the parts can be measured
/// against a design's dimensions.
/// The page's function asks for two picks on the picture and then the real distance
/// between them, and the picture takes on the sheet's scale. The button below opens the
/// flow on the selected picture.

internal static class PictureScale {
    /// <summary>
    /// The trailing ellipsis marks an action that asks for more input before it acts.
    /// </summary>
    public const string Title = "Set Picture Scale…";

    public const string Tip =
        "Click two points on the picture and type the real distance between them: the picture takes the sheet's scale";

    public const string Why = "Select one picture: a placed photo, scan or PDF.";

    /// The page's function, kept beside the strings that name it.
    public const string Function = "beginPictureScale";

    /// What the selection must be: exactly one unlocked picture. A snapshot counts too,
    /// but a signature does not.
    public static bool Scalable(JsonObject m) =>
        !Markup.Locked(m) && (Markup.Type(m) == "placed" || Markup.Type(m) == "snapshot" && m["signature"] == null);

    /// <summary>
    /// Two pictures, or none, disable the flow even when each alone would qualify, since the flow
    /// scales a single picture.
    /// </summary>
    public static bool Scalable(IReadOnlyList<JsonObject> selection) => selection.Count == 1 && Scalable(selection[0]);
}
