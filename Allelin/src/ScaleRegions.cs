using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// Scale regions (viewports): a rectangle of a sheet whose measurements use a scale of their own,
/// as the page's addViewport and removeViewports keep them.
/// </summary>
internal static class ScaleRegions
{
    /// <summary>Gives the drawn region its scale.</summary>
    public static string Add(ViewportRequest region, Scale scale) =>
        $"window.allelin.addViewport({region.PageIndex.ToString(CultureInfo.InvariantCulture)}, " +
        $"{JsonSerializer.Serialize(region.Rect.ToArray())}, {scale.ToJson().ToJsonString()});";

    /// <summary>Takes every region off the sheet, which goes back to its own scale.</summary>
    public static string Remove(int page) => $"window.allelin.removeViewports({page.ToString(CultureInfo.InvariantCulture)});";
}
