namespace Allelin;

/// <summary>The palette's Recently Run list, newest first.</summary>
internal static class PaletteRecents
{
    /// <summary>How many it keeps.</summary>
    public const int Limit = 5;

    /// <summary>The list with the id moved or added to the front, and the oldest dropped past the limit.</summary>
    public static List<string> Note(IReadOnlyList<string>? recents, string id) =>
        [id, .. (recents ?? []).Where(r => r != id).Take(Limit - 1)];
}
