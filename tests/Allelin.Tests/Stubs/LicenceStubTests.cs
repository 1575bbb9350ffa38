/*
 * Points the program's licence verifier at a local server. Activating and validating a key must
 * both come back Invalid, and activation must carry the exact message the user sees.
 */
using Allelin;
using Stubs;
using Xunit;

namespace Allelin.Tests.Stubs;

// The licence stand-in (stubs/Licence), through the program's own verifier.
[Collection(StandIns.Name)]
public class LicenceStubTests
{
    [Fact]
    public async Task Activation_and_recheck_are_refused()
    {
        await using var server = LicenceServer.Start();
        using var licensehost = StandIns.Env("ALLELIN_LICENSE_HOST", server.Urls.First());
        var verifier = new LemonSqueezyVerifier(1, 2);

        // The same key is used for both calls; validation passes an instance id where activation
        // passed a machine name.
        var activated = await verifier.ActivateAsync("AAAA-BBBB-CCCC", "test machine", CancellationToken.None);
        var validated = await verifier.ValidateAsync("AAAA-BBBB-CCCC", "instance", CancellationToken.None);

        Assert.Equal("That license key wasn't found. Check it and try again.", Assert.IsType<LicenseResult.Invalid>(activated).Reason);
        Assert.IsType<LicenseResult.Invalid>(validated);
    }
}
