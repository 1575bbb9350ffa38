namespace Allelin;

/// <summary>
/// When a stored licence still grants Pro, and when it is due to be checked again. A licence keeps
/// working offline for <see cref="Edition.GraceDays"/> after the server last confirmed it.
/// </summary>
internal static class LicenseRules
{
    /// <summary>A confirmed licence is checked again once a day.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    /// <summary>A failed check is not tried again sooner than this.</summary>
    public static readonly TimeSpan RetryEvery = TimeSpan.FromHours(1);

    public static bool WithinGrace(StoredLicense? license, DateTimeOffset now) =>
        license is { } l && now - l.CheckedAt < TimeSpan.FromDays(Edition.GraceDays);

    public static bool CheckDue(StoredLicense license, DateTimeOffset? lastAttempt, DateTimeOffset now) =>
        (now - license.CheckedAt >= CheckEvery || now < license.CheckedAt)
        && (lastAttempt is not { } last || now - last >= RetryEvery || now < last);
}
