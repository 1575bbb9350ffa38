using System.Text.Json;

namespace Allelin;

/// <summary>The page's "compareProgress" message: the sheets compared out of how many, the changes found so
/// far, and whether the page has stopped on a cancel. With no total the bar pulses.</summary>
internal sealed record CompareProgressMessage(int Done, int Total, int Changes, bool Cancelled)
{
    public bool Determinate => Total > 0;

    public string Text => Cancelled ? "Stopped."
        : Total <= 0 ? "Comparing…"
        : $"Comparing sheet {Math.Min(Done + 1, Total)} of {Total}…"
          + (Changes > 0 ? $" ({SetText.Plural(Changes, "change")} so far)" : "");

    public static CompareProgressMessage Parse(JsonElement m) => new(
        Math.Max(0, PageMessage.Int(m, "done")),
        Math.Max(0, PageMessage.Int(m, "total")),
        Math.Max(0, PageMessage.Int(m, "changes")),
        PageMessage.Bool(m, "cancelled"));
}
