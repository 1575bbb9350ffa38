/*
 * Reads update feeds from a local update server the way the program's update checks do. The Linux
 * theory publishes a .deb and release notes at either the current version or one build ahead, and
 * only the second may count as newer. The Windows test signs a random zip with a fresh P-256 key.
 * Verification must pass with that key and throw with the program's built-in public key.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Allelin;
using Stubs;
using Xunit;

namespace Allelin.Tests.Stubs;

// The update-feed stand-in (stubs/Updates), read the way Check for Updates reads it.
[Collection(StandIns.Name)]
public class UpdateStubTests
{
    /// <summary>
    /// The running version, normalized by the program's own rule, so feed URLs and comparisons use
    /// the form the program uses.
    /// </summary>
    static readonly Version Current = UpdateFeed.Normalize(typeof(UpdateFeed).Assembly.GetName().Version!);

    /// <summary>Fetches over the stand-in's https port, whose certificate it made itself.</summary>
    static HttpClient Http() => new(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    public async Task Linux_check_offers_only_a_newer_release(int ahead, bool newer)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Keeps major and minor and raises the build by ahead; for a current 1.2.3, ahead 1 gives
        // "1.2.4" and ahead 0 gives "1.2.3" itself.
        var release = new Version(Current.Major, Current.Minor, Current.Build + ahead).ToString(3);
        // The package is named allelin_<version>_amd64.deb and its notes go in <version>.txt.
        File.WriteAllText(Path.Combine(folder, $"allelin_{release}_amd64.deb"), "package " + release);
        File.WriteAllText(Path.Combine(folder, release + ".txt"), "Faster.");
        await using var server = UpdateServer.Start(folder);
        // The host variable is pointed at the server's plain http address.
        using var updatehost = StandIns.Env("ALLELIN_UPDATE_HOST", server.Urls.First(u => u.StartsWith("http:")));
        using var http = Http();

        var feed = LinuxUpdateFeed.FeedUrl(Current, "free", "debian-13");
        var update = LinuxUpdateFeed.Parse(await http.GetStringAsync(feed), feed);

        Assert.Equal(newer, UpdateFeed.IsNewer(update.Version, Current));
        Assert.Equal("Faster.", update.Notes);
        // The download is chosen for a .deb on x64 and must serve the exact text written for that
        // release.
        var download = LinuxUpdateFeed.DownloadFor(update, PackageKind.Deb, Architecture.X64);
        Assert.Equal("package " + release, await http.GetStringAsync(download));
    }

    [Fact]
    public async Task Windows_release_passes_only_the_key_that_signed_it()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var zip = RandomNumberGenerator.GetBytes(4096);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllBytes(Path.Combine(folder, "Allelin-99.1.zip"), zip);
        // The signature is DER-encoded ECDSA over SHA-256, stored as base64 in a .sig file beside
        // the zip.
        File.WriteAllText(Path.Combine(folder, "Allelin-99.1.zip.sig"),
            Convert.ToBase64String(key.SignData(zip, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        await using var server = UpdateServer.Start(folder);
        using var updatehost = StandIns.Env("ALLELIN_UPDATE_HOST", server.Urls.First(u => u.StartsWith("http:")));
        using var http = Http();

        var feed = UpdateFeed.FeedUrl(Current, "free", new Version(10, 0, 26100));
        var update = UpdateFeed.Parse(await http.GetStringAsync(feed), feed);
        using var package = new MemoryStream(await http.GetByteArrayAsync(update.Download.Url));

        Assert.True(UpdateFeed.IsNewer(update.Version, Current));
        // Verifying with the signing key's SubjectPublicKeyInfo must not throw.
        UpdateFeed.Verify(package, update, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        // The program's built-in key didn't sign this zip, so Verify must throw
        // UpdateVerificationException.
        Assert.Throws<UpdateVerificationException>(() => UpdateFeed.Verify(package, update, UpdateFeed.PublicKey));
    }
}
