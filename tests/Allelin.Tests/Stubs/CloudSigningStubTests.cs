/*
 * Calls the program's --sign-cloud entry point in process against a local CSC signing server and
 * checks the detached signature it writes. The spec gives the server's URL, token, credential and
 * TOTP secret, with timestamping off, and the data is 5000 random bytes. The written file must
 * decode as CMS over those bytes, verify, and carry the server's certificate chained to its CA.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text.Json.Nodes;
using Allelin;
using Stubs;
using Xunit;

namespace Allelin.Tests.Stubs;

// The cloud signing stand-in (stubs/CloudSigning): the CSC account, through the --sign-cloud path.
[Collection(StandIns.Name)]
public class CloudSigningStubTests
{
    [Fact]
    public async Task Hash_signed_through_csc_verifies_with_the_certificate()
    {
        var server = new CloudSigningServer();
        await using var app = server.App;
        // The signing path is refused unless ALLELIN_CLOUD_SIGNING is "1".
        using var cloudsigning = StandIns.Env("ALLELIN_CLOUD_SIGNING", "1");
        var folder = Directory.CreateTempSubdirectory().FullName;
        var data = Path.Combine(folder, "range.bin");
        File.WriteAllBytes(data, RandomNumberGenerator.GetBytes(5000));
        var spec = new JsonObject
        {
            ["csc"] = server.CscUrl, ["token"] = server.Token, ["credentialID"] = server.CredentialId,
            ["data"] = data, ["out"] = Path.Combine(folder, "sig.p7s"), ["totpSecret"] = server.TotpSecret, ["tsa"] = false,
        };
        var log = new StringWriter();

        var exit = CloudSignDev.Run([CloudSignDev.Flag, spec.ToJsonString()], log);

        // The log becomes the failure message, so a non-zero exit shows why it failed.
        Assert.True(exit == 0, log.ToString());
        var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(data)), detached: true);
        cms.Decode(File.ReadAllBytes(Path.Combine(folder, "sig.p7s")));
        // verifySignatureOnly checks the signature itself without judging trust; trust is checked
        // separately below, against the server's own CA.
        cms.CheckSignature(verifySignatureOnly: true);
        Assert.Equal(server.Certificate.Thumbprint, cms.SignerInfos[0].Certificate!.Thumbprint);
        Assert.True(StandIns.ChainsTo(cms.SignerInfos[0].Certificate!, server.Ca));
    }
}
