namespace Allelin;

/// The one thumbnail-step command's rules, shared by the Sheets menu's pair and
/// the surface keys: what Ctrl plus Plus or Minus does in each surface.
/// Pure, so the routing is testable without the running app.
internal static class ThumbnailStep
{
    /// The pair's shared headline, beside the Plus or Minus tip.
    public const string LargerTitle = "Larger Thumbnails";
    public const string SmallerTitle = "Smaller Thumbnails";

    /// The header buttons' menu title.
    public const string SheetsMenuTitle = "Sheets";

    /// The tip under Larger/Smaller Thumbnails, spelling the platform's chord.
    public static string Tip(int direction, bool ctrlKey = true) =>
        (ctrlKey ? "Ctrl" : "Cmd") + "+" + (direction > 0 ? "Plus" : "Minus") + " while the Sheets strip or list has the keyboard";

    /// The keypress's direction: +1 for Larger, -1 for Smaller, 0 for any other
    /// combination. Plus, minus, and the keypad's own keys, exactly.
    public static int KeyStep(string keyName, bool control, bool alt)
    {
        // Control is required and Alt rules a press out; Shift is not consulted.
        if (!control || alt) return 0;

        // Names match exactly and case-sensitively; any other key gives 0.
        return keyName switch
        {
            "Oemplus" or "Add" => 1,
            "OemMinus" or "Subtract" => -1,
            _ => 0
        };
    }

    /// The step one direction names: the strip's size when the sheets sit at
    /// the bottom, the list's Small/Medium/Large size moved one in its own scale
    /// otherwise. Nil sizes mean that scale has nowhere further to go.
    public static (int? Paper, ListThumbnailSize? List) Next(bool sheetsAtBottom, int paper, ListThumbnailSize list, int direction) =>
        sheetsAtBottom
            ? (StripSizing.Step(paper, direction), null)
            : (null, ListThumbnails.Step(list, direction));

    /// Whether the route has a step to take in that direction.
    public static bool Can(bool sheetsAtBottom, int paper, ListThumbnailSize list, int direction)
    {
        // Only the route in use can give a size, so the other half is always null.
        var (paperSize, listSize) = Next(sheetsAtBottom, paper, list, direction);

        return paperSize.HasValue || listSize.HasValue;
    }
}
