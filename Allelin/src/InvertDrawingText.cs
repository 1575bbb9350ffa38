namespace Allelin;

/// <summary>The page call that draws the sheets inverted (light lines on dark) or as printed.</summary>
internal static class InvertDrawingText
{
    /// <summary>One statement in braces, so a caller can make it the body of an if.</summary>
    public static string Script(bool invert) =>
        "{ window.allelin.setInvertDrawing(" + (invert ? "true" : "false") + "); }";
}
