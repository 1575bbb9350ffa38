using System.Text.Json;

namespace Allelin;

/// <summary>The page's "overlayProgress" message: what it is doing, and the sheets done out of how many.</summary>
internal sealed record OverlayProgressMessage(string Label, int Done, int Total)
{
    public string Text => Label.Length > 0 ? Label
        : Total > 0 ? $"Overlaying sheet {Math.Min(Done + 1, Total)} of {Total}…" : "Overlaying…";

    /// <summary>The bar's fill: done of total, or the fill it had when the message carries no total.</summary>
    public double Fraction(double previous) => Total > 0 ? Math.Clamp(Done / (double)Total, 0, 1) : previous;

    public static OverlayProgressMessage Parse(JsonElement m) => new(
        PageMessage.Str(m, "text"), Math.Max(0, PageMessage.Int(m, "done")), Math.Max(0, PageMessage.Int(m, "total")));
}
