using System.Text.Json;

namespace Allelin;

/// <summary>One composed print page as the page rendered it: a PNG, and the paper's size in
/// points.</summary>
internal sealed record PrintPageImage(byte[] Png, double PaperWidth, double PaperHeight)
{
    /// <summary>How many pages the composed copy has (the page's "pages"; 1 when it doesn't say).</summary>
    public int Pages { get; init; } = 1;

    /// <summary>Reads {png (base64 or data URL), width, height}; null when there is no picture.</summary>
    public static PrintPageImage? Parse(JsonElement value)
    {
        if (DocToolsPage.PreviewPng(value) is not { Length: > 0 } png) return null;
        var node = PageTools.Node(value);
        return new(png, PageTools.Num(node?["width"], 612), PageTools.Num(node?["height"], 792)) { Pages = PageTools.Int(node?["pages"], 1) };
    }
}
