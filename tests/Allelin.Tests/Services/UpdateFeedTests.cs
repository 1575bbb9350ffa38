/*
 * Tests UpdateFeed, which reads one JSON feed item into update info and later checks a downloaded
 * package before it is installed. Parse resolves the package url against the feed address,
 * lowercases the hash, trims the notes and reads the versions; any field that fails makes it throw
 * FormatException. IsNewer and Label compare and print versions as four parts. Verify checks a
 * stream's SHA-256 against the package hash and its ECDSA signature against a base64 public key,
 * and throws UpdateVerificationException when either fails.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Check for Updates: read the feed, compare versions, and install only a package that checks out.
public class UpdateFeedTests
{
    static readonly Uri Feed = new("https://updates.example.test/linux.json");
    static readonly string Sha = new('a', 64);
    static readonly string Sig = Convert.ToBase64String(new byte[] { 1, 2, 3 });

    /// <summary>
    /// Builds an item that parses cleanly, with an uppercase hash, padded notes and an unknown
    /// extra field. The change callback breaks one field before the item is serialized.
    /// </summary>
    static string Item(Action<JsonObject>? change = null)
    {
        var o = new JsonObject
        {
            ["version"] = "v0.5.2", ["url"] = "files/allelin-0.5.2.zip", ["sha256"] = Sha.ToUpperInvariant(),
            ["signature"] = Sig, ["notes"] = " Faster. ", ["minimumOS"] = "10.0.19041", ["extra"] = 1,
        };
        change?.Invoke(o);
        return o.ToJsonString();
    }

    [Fact]
    public void Parses_a_feed_item()
    {
        var info = UpdateFeed.Parse(Item(), Feed);
        Assert.Equal(new Version(0, 5, 2, 0), info.Version);
        Assert.Equal("v0.5.2", info.VersionText);
        // The relative url replaces the last segment of the feed address.
        Assert.Equal(new Uri("https://updates.example.test/files/allelin-0.5.2.zip"), info.Url);
        Assert.Equal(Sha, info.Sha256);
        Assert.Equal("Faster.", info.Notes);
        Assert.Equal(new Version(10, 0, 19041, 0), info.MinimumOS);
        // With no installer object, the zip package is also the download.
        Assert.False(info.UsesInstaller);
        Assert.Equal(info.Zip, info.Download);

        // An installer object makes Download the installer package, whose absolute url is kept as
        // given.
        var withInstaller = UpdateFeed.Parse(Item(o => o["installer"] = new JsonObject
        {
            ["url"] = "https://cdn.example.test/setup.exe", ["sha256"] = new string('b', 64), ["signature"] = Sig,
        }), Feed);
        Assert.True(withInstaller.UsesInstaller);
        Assert.Equal(new Uri("https://cdn.example.test/setup.exe"), withInstaller.Download.Url);
    }

    /// <summary>
    /// An array, broken JSON and an object lacking the required fields are all refused.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{not json")]
    [InlineData("""{"url":"a.zip"}""")]
    public void Refuses_a_feed_that_is_not_an_item(string json) =>
        Assert.Throws<FormatException>(() => UpdateFeed.Parse(json, Feed));

    /// <summary>
    /// Each row breaks one field of an otherwise good item: a non-numeric version, plain http, a
    /// short hash, bad base64, a non-numeric OS version, or installer as a string instead of an
    /// object.
    /// </summary>
    [Theory]
    [InlineData("version", "0.5.x")]
    [InlineData("url", "http://updates.example.test/a.zip")]
    [InlineData("sha256", "abc")]
    [InlineData("signature", "not base64!")]
    [InlineData("minimumOS", "ten")]
    [InlineData("installer", "setup.exe")]
    public void Refuses_a_field_that_does_not_check_out(string field, string value) =>
        Assert.Throws<FormatException>(() => UpdateFeed.Parse(Item(o => o[field] = value), Feed));

    [Theory]
    [InlineData("0.4.53", 0, 4, 53, 0)]
    [InlineData("v1.2", 1, 2, 0, 0)]
    [InlineData(" V2.0.1.7 ", 2, 0, 1, 7)]
    public void Reads_versions(string text, int a, int b, int c, int d) =>
        Assert.Equal(new Version(a, b, c, d), UpdateFeed.ParseVersion(text));

    /// <summary>
    /// Five parts, a negative or space-padded part, and a part too large for Int32 each give null
    /// rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("1.2.3.4.5")]
    [InlineData("1.-2")]
    [InlineData("1. 2")]
    [InlineData("99999999999")]
    public void Refuses_versions_that_are_not_numbers(string text) =>
        Assert.Null(UpdateFeed.ParseVersion(text));

    [Theory]
    [InlineData("0.4.50", "0.4.49", true)]
    [InlineData("0.4.49.0", "0.4.49", false)]
    [InlineData("0.4.49.1", "0.4.49", true)]
    [InlineData("0.10", "0.9.99", true)]
    [InlineData("0.4.48", "0.4.49", false)]
    public void Newer_is_strictly_newer_on_normalized_numbers(string candidate, string current, bool newer) =>
        Assert.Equal(newer, UpdateFeed.IsNewer(Version.Parse(candidate), Version.Parse(current)));

    /// <summary>
    /// Label drops a zero revision and zero build down to major.minor but keeps any part that is
    /// not zero.
    /// </summary>
    [Theory]
    [InlineData("0.4.53", "0.4.53")]
    [InlineData("0.4.49.1", "0.4.49.1")]
    [InlineData("1.0.0.0", "1.0")]
    public void Labels_say_only_what_is_worth_saying(string version, string label) =>
        Assert.Equal(label, UpdateFeed.Label(Version.Parse(version)));

    [Fact]
    public void Installs_only_a_package_with_its_checksum_and_the_release_signature()
    {
        // The release key signs the test bytes; the other key's signature must not verify against
        // the release public key.
        using var release = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = Convert.ToBase64String(release.ExportSubjectPublicKeyInfo());
        var bytes = Encoding.UTF8.GetBytes("the update");
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        string Sign(ECDsa key) => Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        var url = new Uri("https://updates.example.test/a.zip");

        using var zip = new MemoryStream(bytes);
        // The first Verify passes with the position at the end, so Verify reads the whole stream
        // wherever it stands; the later calls reuse the same stream.
        zip.Position = zip.Length; // left at its end by the download
        UpdateFeed.Verify(zip, new UpdatePackage(url, sha, Sign(release)), publicKey);

        // A wrong hash, a signature from the other key and a public key that is not a valid key
        // each throw.
        Assert.Throws<UpdateVerificationException>(() => UpdateFeed.Verify(zip, new UpdatePackage(url, Sha, Sign(release)), publicKey));
        Assert.Throws<UpdateVerificationException>(() => UpdateFeed.Verify(zip, new UpdatePackage(url, sha, Sign(other)), publicKey));
        Assert.Throws<UpdateVerificationException>(() => UpdateFeed.Verify(zip, new UpdatePackage(url, sha, Sign(release)), "AAAA"));
    }
}
