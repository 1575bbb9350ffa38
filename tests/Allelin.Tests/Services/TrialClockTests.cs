using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// The trial countdown and trial-ended notice read TrialClock's arithmetic.
public class TrialClockTests
{
    static readonly DateTimeOffset Start = new(2026, 1, 10, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(0, "Active", 14)]
    [InlineData(1, "Active", 14)]       // one hour in: partial days round up
    [InlineData(13 * 24 + 2, "Active", 1)]
    [InlineData(14 * 24, "Expired", 0)]  // exactly fourteen days is over
    [InlineData(-1, "Expired", 0)]       // a clock set back doesn't extend it
    public void Counts_down_fourteen_days(int hoursLater, string phase, int daysLeft)
    {
        var status = TrialClock.Status(Start, Start.AddHours(hoursLater));
        Assert.Equal(phase, status.Phase.ToString());
        Assert.Equal(daysLeft, status.DaysLeft);
    }

    [Fact]
    public void No_record_is_not_started_and_a_bad_record_reads_as_none()
    {
        Assert.Equal(TrialStatus.NotStarted, TrialClock.Status(null, Start));
        Assert.Null(TrialClock.Parse("next tuesday"));
        Assert.Equal(Start, TrialClock.Parse(TrialClock.Format(Start.ToOffset(TimeSpan.FromHours(-5)))));
        Assert.Equal("Trial · 1 day left", new TrialStatus(TrialPhase.Active, 1).Label);
    }
}
