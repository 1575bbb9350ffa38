namespace Allelin;

/// <summary>The Split Views a session left open: recorded at quit, and each taken back by the
/// window that reopens its front document.</summary>
internal static class SessionSplits
{
    /// <summary>The record of a split; null without a front document.</summary>
    public static AppSettings.SessionSplit? Make(string? front, string? second, SplitOrientation? orientation) =>
        front is null ? null
        : new AppSettings.SessionSplit { Front = front, Second = second ?? front, Orientation = SplitSetting.Key(orientation ?? SplitOrientation.Vertical) };

    /// <summary>The split left on this document, taken off the pending list (so it is restored once).</summary>
    public static AppSettings.SessionSplit? Take(List<AppSettings.SessionSplit> pending, string? front)
    {
        if (front is null) return null;
        var at = pending.FindIndex(s => AppSettings.SamePath(s.Front, front));
        if (at < 0) return null;
        var found = pending[at];
        pending.RemoveAt(at);
        return found;
    }
}
