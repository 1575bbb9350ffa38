namespace Allelin;

/// <summary>Which tips have been offered: each is shown once, until Settings ▸ Reset Tips.</summary>
internal static class TipsState
{
    public static void MarkSeen(string id) => AppSettings.MarkTipSeen(id);

    /// <summary>Every tip and the tour's offer come back.</summary>
    public static void Reset() => AppSettings.ResetTips();
}
