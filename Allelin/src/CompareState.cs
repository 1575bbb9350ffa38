using System.Text.Json;

namespace Allelin;

/// <summary>The page's "compare" message: whether a comparison with another document is shown, that
/// document's URL, the page of it in view and how many pages it has.</summary>
internal sealed record CompareState(bool Active, string Url, int Page, int Count)
{
    /// <summary>The other document's page <paramref name="delta"/> pages on, kept within its pages.</summary>
    public int Step(int delta) => Math.Clamp(Page + delta, 0, Math.Max(0, Count - 1));

    /// <summary>The status bar's note, naming the other document when its name is known.</summary>
    public string StatusText(string? name)
        => "Comparing with " + (string.IsNullOrEmpty(name) ? "another document" : name)
           + (Count > 0 ? $" · page {Math.Min(Page + 1, Count)} of {Count}" : "");

    public static CompareState Parse(JsonElement m) => new(
        PageMessage.Bool(m, "active"), PageMessage.Str(m, "url"),
        Math.Max(0, PageMessage.Int(m, "page")), Math.Max(0, PageMessage.Int(m, "count")));
}
