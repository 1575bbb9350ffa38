/*
 * Drives TelemetrySession with explicit times so rollover and id format can be checked without a
 * real clock. Id returns the current session id for a moment. It starts a new one after 30 idle
 * minutes, when time goes backwards, or once TelemetryConfig.SessionLongest has passed since the
 * session began. Uuid7 builds an id from a time and a filler for the random bytes.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Usage statistics: every event carries a session id that rolls over by use, not by process.
public class TelemetrySessionTests
{
    static readonly DateTimeOffset Start = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(29, false)]
    [InlineData(30, true)]
    [InlineData(-1, true)]
    public void Rolls_over_after_idle_time_or_a_clock_going_back(int minutesLater, bool rolls)
    {
        var session = new TelemetrySession();
        var first = session.Id(Start);
        // This call at minute one is the last use, so the idle gap tested next is minutesLater: 29
        // keeps the session and 30 rolls it.
        Assert.Equal(first, session.Id(Start.AddMinutes(1)));
        Assert.Equal(rolls, first != session.Id(Start.AddMinutes(1 + minutesLater)));
    }

    [Fact]
    public void Rolls_over_at_the_longest_session_even_when_busy()
    {
        var session = new TelemetrySession();
        var first = session.Id(Start);
        for (var minutes = 20; minutes < TelemetryConfig.SessionLongest.TotalMinutes; minutes += 20)
            Assert.Equal(first, session.Id(Start.AddMinutes(minutes)));
        Assert.NotEqual(first, session.Id(Start + TelemetryConfig.SessionLongest));
    }

    [Fact]
    public void Ids_are_uuid7_in_time_order()
    {
        // Filling every random byte with 0xFF leaves only the fixed version 7 and variant bits
        // visible. The first 48 bits hold the Unix milliseconds, so ids sort by time, as the
        // prefix compare checks.
        var id = TelemetrySession.Uuid7(Start, b => Array.Fill(b, (byte)0xFF));
        Assert.Matches("^[0-9a-f]{8}-[0-9a-f]{4}-7fff-bfff-ffffffffffff$", id);
        Assert.Equal(Start.ToUnixTimeMilliseconds(), Convert.ToInt64(id[..8] + id[9..13], 16));
        var later = TelemetrySession.Uuid7(Start.AddMilliseconds(1), b => Array.Fill(b, (byte)0));
        Assert.True(string.CompareOrdinal(id[..13], later[..13]) < 0);
    }
}
