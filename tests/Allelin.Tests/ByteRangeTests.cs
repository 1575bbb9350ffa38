/*
 * Checks ByteRange.TryParse against Range headers for a 100-byte body: whether the header counts
 * as a range, whether it can be served, and the inclusive byte bounds served.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests;

// The document scheme answers the page's ranged reads through ByteRange.
public class ByteRangeTests
{
    /// <summary>
    /// A suffix longer than the body clamps to all of it, 0 to 99; a reversed range or a list of
    /// ranges is not taken as a range but is still served whole.
    /// </summary>
    [Theory]
    [InlineData("bytes=10-19", 100, true, true, 10, 19)]
    [InlineData("bytes=90-", 100, true, true, 90, 99)]
    [InlineData("bytes=-500", 100, true, true, 0, 99)]
    [InlineData("bytes=50-10", 100, false, true, 0, 99)]
    [InlineData("bytes=0-1,5-6", 100, false, true, 0, 99)]
    [InlineData("bytes=-0", 100, true, false, 0, 99)]
    [InlineData("bytes=200-", 100, true, false, 0, 99)]
    public void Parses_ranges_as_the_scheme_serves_them(string header, long size, bool ranged, bool satisfiable, long start, long end)
    {
        Assert.Equal(ranged, ByteRange.TryParse(header, size, out var s, out var e, out var ok));
        Assert.Equal(satisfiable, ok);
        if (satisfiable) { Assert.Equal(start, s); Assert.Equal(end, e); }
    }
}
