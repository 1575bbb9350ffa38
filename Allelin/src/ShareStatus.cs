using System.Text.Json;

namespace Allelin;

/// <summary>
/// The page's verdict on Share Link for the open document.
/// </summary>
/// <remarks>
/// The page holds the capability gate (<c>cloud/src/share/gate.ts</c>); the
/// desktop never predicts an outcome — it asks, and routes or explains. Pure,
/// so the reasons a document may not be shared are verified in the terminal.
/// </remarks>
internal sealed record ShareStatus(bool Available, string Reason, string SheetLabel)
{
    /// <summary>The page reported it; anything else is refused, not assumed.</summary>
    public static ShareStatus Parse(JsonElement e)
    {
        // Covers the null StatusBody returns when the page has no share exporter, and any other
        // non-object reply. Both are refused with the sync hint and no sheet label.
        if (e.ValueKind != JsonValueKind.Object)
        {
            return new ShareStatus(false, ShareLinkWords.NotAvailable, "");
        }

        var reason = PageMessage.Str(e, "reason");
        var label = e.TryGetProperty("sheet", out var sheet) ? PageMessage.Str(sheet, "label") : "";
        // Without a label from the page, the index stands in, one-based: index 0 reads "Sheet 1".
        // With no sheet at all, the label stays empty.
        if (label.Length == 0 && e.TryGetProperty("sheet", out var sheet2))
        {
            label = "Sheet " + (PageMessage.Int(sheet2, "index") + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // An empty reason becomes NotAvailable whatever available says.
        return new ShareStatus(
            PageMessage.Bool(e, "available"),
            reason.Length > 0 ? reason : ShareLinkWords.NotAvailable,
            label);
    }
}
