using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Allelin;
using Stubs;
using Xunit;

namespace Allelin.Tests.Stubs;

// The cloud signing stand-in (stubs/CloudSigning): a CSC account and an RFC 3161 authority.
public class CloudSigningStubTests
{
    static bool ChainsTo(X509Certificate2 certificate, X509Certificate2 root)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreWrongUsage;
        return chain.Build(certificate);
    }

    [Fact]
    public async Task Hash_signed_through_csc_verifies_with_the_certificate()
    {
        var server = new CloudSigningServer();
        await using var _ = server.App;
        Environment.SetEnvironmentVariable("ALLELIN_CLOUD_SIGNING", "1");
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

        Assert.True(exit == 0, log.ToString());
        var cms = new SignedCms(new ContentInfo(File.ReadAllBytes(data)), detached: true);
        cms.Decode(File.ReadAllBytes(Path.Combine(folder, "sig.p7s")));
        cms.CheckSignature(verifySignatureOnly: true);
        Assert.Equal(server.Certificate.Thumbprint, cms.SignerInfos[0].Certificate!.Thumbprint);
        Assert.True(ChainsTo(cms.SignerInfos[0].Certificate!, server.Ca));
    }

    [Fact]
    public async Task Time_stamp_token_names_the_signature_and_checks_out()
    {
        var server = new CloudSigningServer();
        await using var _ = server.App;
        using var key = RSA.Create(2048);
        using var signer = new CertificateRequest("CN=Local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var cms = new SignedCms(new ContentInfo([1, 2, 3]), detached: true);
        cms.ComputeSignature(new CmsSigner(signer));
        using var http = new HttpClient();

        var receipt = Rfc3161.Fetch(http, server.Url, cms.SignerInfos[0]);

        Assert.NotNull(receipt);
        Assert.True(Rfc3161TimestampToken.TryDecode(receipt, out var token, out _));
        Assert.True(token!.VerifySignatureForSignerInfo(cms.SignerInfos[0], out var authority));
        Assert.True(ChainsTo(authority!, server.TimestampCa));
        Assert.InRange(token.TokenInfo.Timestamp, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddMinutes(1));
    }
}
