namespace Allelin;

/// <summary>View ▸ Appearance and the Settings row: follow the desktop, or always light or dark.</summary>
internal static class AppearanceChoice
{
    /// <summary>The stored key and the title shown, in menu order.</summary>
    public static readonly IReadOnlyList<(string Key, string Title)> Choices =
        [("auto", "Match System"), ("light", "Light"), ("dark", "Dark")];

    public static readonly IReadOnlyList<string> Titles = Choices.Select(c => c.Title).ToList();

    /// <summary>The choice a stored key means; anything unknown matches the system.</summary>
    public static int IndexOf(string? key) => Math.Max(0, Choices.ToList().FindIndex(c => c.Key == key));

    /// <summary>The key of a choice; an index out of range is "auto".</summary>
    public static string KeyAt(int index) => index >= 0 && index < Choices.Count ? Choices[index].Key : "auto";
}
