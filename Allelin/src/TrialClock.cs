namespace Allelin;

/// <summary>
/// The buy-once trial's fourteen days, as pure date math. The install date lives
/// in <see cref="TrialStore"/>; this is the arithmetic shared by everything that
/// shows or checks the trial.
/// </summary>
internal static class TrialClock
{
    public const int Days = 14;

    /// <summary>Status for <paramref name="start"/>; null means not started yet.</summary>
    public static TrialStatus Status(DateTimeOffset? start, DateTimeOffset now)
    {
        if (start is not { } s) return TrialStatus.NotStarted;
        // A start later than now, as after setting the clock back, counts as expired rather than
        // extending the trial.
        if (now < s) return TrialStatus.Expired;
        // Partial days round up. Started 13 days 2 hours ago leaves 22 hours, shown as 1 day.
        // Exactly 14 days leaves zero, which is expired.
        var left = s.AddDays(Days) - now;
        return left > TimeSpan.Zero
            ? new TrialStatus(TrialPhase.Active, (int)Math.Ceiling(left.TotalDays))
            : TrialStatus.Expired;
    }

    /// <summary>
    /// Round-tripping ISO-8601 ("o" writes offset-aware UTC), which .NET's
    /// DateTimeOffset parses back.
    /// </summary>
    public static string Format(DateTimeOffset start) =>
        start.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Unparseable text gives null, which Status treats as not started.
    /// </summary>
    public static DateTimeOffset? Parse(string text) =>
        DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;
}
