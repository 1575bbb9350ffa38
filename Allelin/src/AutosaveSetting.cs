namespace Allelin;

/// <summary>How often an open document is saved for recovery: the Settings row's choices, and
/// the interval the page is given.</summary>
internal static class AutosaveSetting
{
    /// <summary>The choices in minutes; 0 is off.</summary>
    public static readonly IReadOnlyList<int> Choices = [0, 1, 2, 5, 10];

    public static readonly IReadOnlyList<string> Labels =
        Choices.Select(m => m switch { 0 => "Off", 1 => "Every minute", _ => $"Every {m} minutes" }).ToList();

    /// <summary>The row for a stored interval: its own, or else the nearest shorter one.</summary>
    public static int IndexOf(int minutes) => Math.Max(0, Choices.ToList().FindLastIndex(m => m <= minutes));

    /// <summary>The page's interval in seconds; 0 (off) without an edition that saves.</summary>
    public static int Seconds(int minutes, bool pro) => pro ? Math.Max(0, minutes) * 60 : 0;
}
