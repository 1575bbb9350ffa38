using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>A redaction mark's style as the inspector shows it: the text painted over it and which of
/// <see cref="Redaction.Colours"/> fills it (-1 for a colour not in the list).</summary>
internal sealed record RedactionProperties(string OverlayText, int ColourIndex)
{
    public static RedactionProperties From(JsonObject? style)
    {
        var fill = PageTools.Str(style?["fill"]);
        return new(PageTools.Str(style?["overlayText"]),
            fill.Length == 0 ? 0 : Redaction.Colours.ToList().FindIndex(c => string.Equals(c.Hex, fill, StringComparison.OrdinalIgnoreCase)));
    }

    public static JsonObject OverlayPatch(string text) => new() { ["overlayText"] = text.Trim() };

    public static JsonObject ColourPatch(int index) => new() { ["fill"] = Redaction.Colours[Math.Clamp(index, 0, Redaction.Colours.Count - 1)].Hex };
}
