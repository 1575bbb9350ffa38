namespace Allelin;

/// <summary>Settings ▸ Animations as the page is told it: a markup revealed from the list glides
/// into view, or jumps there when animations are off (here or on the desktop).</summary>
internal static class AnimationsSetting
{
    /// <summary>The options object the page's reveal(ids, options) takes.</summary>
    public static string RevealOptions() => Chrome.AnimationsEnabled ? "{ \"animate\": true }" : "{ \"animate\": false }";
}
