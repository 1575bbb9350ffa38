using System.Text.Json;

namespace Allelin;

/// <summary>The page's "siteItemAt" message: where a site item was placed (page, point in page units), the
/// label it will carry and the sheet it is on.</summary>
internal sealed record SiteItemAt(int Page, double X, double Y, string Label, string Sheet)
{
    public static SiteItemAt Parse(JsonElement m) => new(
        PageMessage.Int(m, "page"), PageMessage.Num(m, "x"), PageMessage.Num(m, "y"),
        PageMessage.Str(m, "label"), PageMessage.Str(m, "sheet"));
}
