namespace Allelin;

/// <summary>
/// How the Tools menu files the drawing tools: a submenu a category, each a list of tool names
/// where "-" starts a section and "+…" stands for a fixed entry (Stamps, Set Scale…); the tools
/// that stand loose under the submenus; and the Layout menu's overlay titles.
/// </summary>
internal static class MenuLayout
{
    public static readonly IReadOnlyList<(string Category, IReadOnlyList<string> Items)> ToolMenus =
    [
        ("Shapes", ["line", "arrow", "polyline", "-", "rect", "ellipse", "polygon", "-", "cloud", "revcloud"]),
        ("Pen & Highlight", ["pen", "highlight", "-", "eraser"]),
        ("Text", ["text", "callout"]),
        ("Stamps & Symbols", ["stamp", "+stamps", "-", "stencil", "+chooseStencil", "-", "measureCount", "+sequence", "-", "+signatures"]),
        ("Measure", ["calibrate", "+setScale", "-", "measureLength", "measurePolylength", "measurePerimeter", "measureArea",
            "measureVolume", "measureAngle", "measureRadius", "measureCount", "-", "+removeScaleRegions"]),
    ];

    /// <summary>The tools listed straight in the Tools menu.</summary>
    public static readonly IReadOnlyList<string> ToolMenuLoose = ["link", "space", "redact"];

    /// <summary>The Layout menu's words for an overlay choice.</summary>
    public static string OverlayTitle(string choice) => choice switch
    {
        "Always" => "Always Overlay the Drawing",
        "Never" => "Never Overlay the Drawing",
        _ => "Overlay the Drawing When Narrow",
    };
}
