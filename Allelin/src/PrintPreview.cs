using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>When the print dialog's preview is redrawn, and what the page is asked for it.</summary>
internal static class PrintPreview
{
    /// <summary>After a click.</summary>
    public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(150);

    /// <summary>After typing, so a range being typed isn't drawn at every key.</summary>
    public static readonly TimeSpan TypingDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>The page's options, and the preview's longest side in pixels.</summary>
    public static JsonObject Args(JsonObject options, int maxPx) => new()
    {
        ["options"] = options.DeepClone(),
        ["maxPx"] = maxPx,
    };
}
