using System.Net.Http;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests;

// A failed request's reason in the usage statistics. .NET Framework's HttpRequestException has no
// status code, only the message EnsureSuccessStatusCode gives it; the reason must still tell a
// refusal and a server fault from being offline.
public class UsageStatsTests
{
    [Theory]
    [InlineData("Response status code does not indicate success: 403 (Forbidden).", "permission")]
    [InlineData("Response status code does not indicate success: 503 (Service Unavailable).", "server")]
    [InlineData("An error occurred while sending the request.", "offline")]
    public void A_failed_request_is_told_by_its_status(string message, string reason) =>
        Assert.Equal(reason, UsageStats.Reason(new HttpRequestException(message)));
}
