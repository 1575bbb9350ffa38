using System.Globalization;

namespace Allelin;

/// <summary>Puts the page tools' progress (split, sheets as images) in the document tools'
/// terms: a count without a line of its own reads "Sheet 3 of 12".</summary>
internal static class PageToolsProgress
{
    public static DocToolsProgressMessage Adapt(DocToolsProgressMessage p) =>
        p.Text.Length == 0 && p.Item.Length == 0 && p is { Done: { } done, Total: > 0 }
            ? p with { Text = string.Create(CultureInfo.InvariantCulture, $"Sheet {Math.Min(done + 1, p.Total.Value)} of {p.Total}") }
            : p;
}
