/*
 * Signs three bytes with a fresh self-signed RSA key, then asks the local server's RFC 3161
 * authority for a timestamp on that signature through Rfc3161.Fetch. The token must decode, match
 * the signer info and chain to the server's timestamp CA. Its time must fall within a minute of
 * now.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Allelin;
using Stubs;
using Xunit;

namespace Allelin.Tests.Stubs;

// The cloud signing stand-in's RFC 3161 authority (stubs/CloudSigning), asked through Rfc3161.
[Collection(StandIns.Name)]
public class TimestampStubTests
{
    [Fact]
    public async Task Time_stamp_token_names_the_signature_and_checks_out()
    {
        var server = new CloudSigningServer();
        await using var app = server.App;
        using var key = RSA.Create(2048);
        // The certificate is valid from a day before to a day after now, so it is valid at signing
        // time.
        using var signer = new CertificateRequest("CN=Local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var cms = new SignedCms(new ContentInfo([1, 2, 3]), detached: true);
        cms.ComputeSignature(new CmsSigner(signer));
        using var http = new HttpClient();

        var receipt = Rfc3161.Fetch(http, server.Url, cms.SignerInfos[0]);

        Assert.NotNull(receipt);
        Assert.True(Rfc3161TimestampToken.TryDecode(receipt, out var token, out _));
        // VerifySignatureForSignerInfo ties the token to this signature's value and gives back the
        // authority's certificate for the chain check.
        Assert.True(token!.VerifySignatureForSignerInfo(cms.SignerInfos[0], out var authority));
        Assert.True(StandIns.ChainsTo(authority!, server.TimestampCa));
        Assert.InRange(token.TokenInfo.Timestamp, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddMinutes(1));
    }
}
