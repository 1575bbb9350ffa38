namespace Allelin;

/// <summary>
/// The buy-once trial's state: what the recorded install date reduces to, and
/// what the panel, the window titles and every purchase surface read.
/// </summary>
internal readonly record struct TrialStatus(TrialPhase Phase, int DaysLeft)
{
    /// <summary>Shown only while the trial is <see cref="TrialPhase.Active"/>.</summary>
    public string Label => DaysLeft == 1 ? "Trial · 1 day left" : $"Trial · {DaysLeft} days left";

    /// <summary>
    /// DaysLeft is zero outside Active. An Active status always has at least 1.
    /// </summary>
    public static readonly TrialStatus NotStarted = new(TrialPhase.NotStarted, 0);
    public static readonly TrialStatus Expired = new(TrialPhase.Expired, 0);
}
