using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Allelin;

/// The release a feed advertises. Nothing inside it is trusted before its ECDSA
/// signature checks out against the public key compiled into this build.
internal sealed record UpdateInfo(Version Version, string VersionText, Uri Url,
    string Sha256, string Signature, string Notes, Version MinimumOS,
    UpdatePackage? Installer = null)
{
    /// <summary>The portable update every build accepts.</summary>
    public UpdatePackage Zip => new(Url, Sha256, Signature);

    /// <summary>What this feed hands this build: the installer where the feed names
    /// one, otherwise the portable update.</summary>
    public UpdatePackage Download => Installer ?? Zip;

    public bool UsesInstaller => Installer is not null;
}

/// A signature or checksum that does not check out — never an install.
internal sealed class UpdateVerificationException : Exception
{
    public UpdateVerificationException(string message) : base(message) { }
}

/// Everything the update feed is, with no I/O of its own.
internal static class UpdateFeed
{
    /// The feed's base address.
    public static Uri BaseUrl => new(Environment.GetEnvironmentVariable("ALLELIN_UPDATE_HOST") is { Length: > 0 } u ? u : "https://updates.docreader.example/");

    /// The release-signing public key, base64 SubjectPublicKeyInfo (DER, NIST P-256) —
    /// what `openssl ec -pubout` prints. Empty means no production key yet, which makes
    /// the updater refuse every package rather than skip the signature check.
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiwd1nZe4L0xI0RDABID894bPCg8ZFgAKQMqadrHOWIspBhJxQV8WxFmvIw6Ne/PE0sU6n9q+ors8ORIVVRvE5g==";

    /// Whether this build can verify anything at all.
    public static bool Configured => PublicKey.Length > 0;

    /// https://updates.docreader.example/windows.json?v=0.4.54&edition=cog&os=10.0.26100
    public static Uri FeedUrl(Version app, string edition, Version os) => new(BaseUrl,
        "windows.json?" + string.Join("&",
            $"v={Uri.EscapeDataString(Normalize(app).ToString(3))}",
            $"edition={Uri.EscapeDataString(edition)}",
            $"os={Uri.EscapeDataString(Normalize(os).ToString(3))}"));

    /// <summary>Read one feed item. Only `version`, the two download addresses, their
    /// SHA-256s, their signatures, notes and floor are taken; anything else rides along
    /// ignored, so the site can grow without breaking older builds.</summary>
    public static UpdateInfo Parse(string json, Uri feedUrl)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException e) { throw new FormatException("The update feed isn't valid JSON.", e); }

        // Disposed on every exit from here on, including the FormatExceptions thrown below; the
        // try only wraps the parse, so nothing is disposed before it exists.
        using var _ = document;
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new FormatException("The update feed isn't a JSON object.");

        string String(string name)
        {
            if (root.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.String &&
                value.GetString() is { Length: > 0 } text)
                return text.Trim();
            throw new FormatException($"The update feed has no \"{name}\".");
        }
        // Absent or non-string reads as null rather than an error, so optional fields never reject
        // a feed.
        string? Optional(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()?.Trim() : null;

        // The feed's own spelling, e.g. "v0.4.53", is kept as VersionText beside the parsed
        // number.
        var text = String("version");
        var version = ParseVersion(text) ?? throw new FormatException(
            $"Bad version \"{text}\" in the update feed.");

        // The portable update: every required field and all of its checks.
        var update = Package(root, feedUrl, null);

        // A missing or empty minimumOS means no floor; one that is present but doesn't parse
        // rejects the whole feed.
        Version? minimumOS = null;
        var rawMinimumOS = Optional("minimumOS");
        if (rawMinimumOS is { Length: > 0 } &&
            (minimumOS = ParseVersion(rawMinimumOS)) is null)
            throw new FormatException($"Bad minimumOS \"{rawMinimumOS}\" in the update feed.");
        var notes = Optional("notes") ?? "";

        // The installer, when the feed names one: its own URL, digest and signature,
        // held to the same checks as the portable update. "No installer" is a feed
        // that doesn't name one, not one that names it wrongly.
        UpdatePackage? installer = null;
        // An absent or null installer both mean none; any other non-object value rejects the feed.
        if (root.TryGetProperty("installer", out var block) && block.ValueKind != JsonValueKind.Null)
        {
            if (block.ValueKind != JsonValueKind.Object)
                throw new FormatException("The update feed's \"installer\" isn't a JSON object.");
            installer = Package(block, feedUrl, "installer");
        }

        return new UpdateInfo(version, text, update.Url, update.Sha256, update.Signature,
            notes, minimumOS, installer);
    }

    /// One place a package is read and checked, so the top level and the installer
    /// are held to the same rules.
    private static UpdatePackage Package(JsonElement element, Uri feedUrl, string? part)
    {
        // Names the block in error messages, e.g. "The update's installer has no \"url\"."
        var what = part is null ? "update" : $"update's {part}";
        string Required(string name)
        {
            if (element.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.String &&
                value.GetString() is { Length: > 0 } text)
                return text.Trim();
            throw new FormatException(
                part is null ? $"The update feed has no \"{name}\"." : $"The {what} has no \"{name}\".");
        }
        var url = Required("url");
        // A relative address resolves against the feed's own URL. Only https is accepted, wherever
        // the feed itself came from.
        if (!Uri.TryCreate(feedUrl, url, out var download) || download.Scheme != Uri.UriSchemeHttps)
            throw new FormatException($"The {what}'s download address isn't an https URL.");
        // Lowercased so it compares with the lowercase hex Verify computes; 64 hex characters are
        // the 32 bytes of a SHA-256.
        var sha = Required("sha256").ToLowerInvariant();
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
            throw new FormatException($"The {what}'s SHA-256 is malformed.");
        var signature = Required("signature");
        // Decoded only to reject malformed base64 at parse time; Verify decodes it again.
        try { Convert.FromBase64String(signature); }
        catch (FormatException e)
        {
            throw new FormatException($"The {what}'s signature isn't base64.", e);
        }
        return new UpdatePackage(download, sha, signature);
    }

    /// Where a per-user install puts the app's executable, under the given local
    /// app-data folder.
    public static string InstalledExe(string localAppData) =>
        Path.Combine(localAppData, "Programs", "Allelin", "AllelinPDF.exe");

    /// <summary>"0.4.53", "v0.4.53" or "1.2": one to four dot-separated numbers, the
    /// missing parts read as 0.</summary>
    public static Version? ParseVersion(string text)
    {
        // Any run of leading v or V is dropped. An empty string splits to one empty part, which
        // fails TryParse and gives null.
        var parts = text.Trim().TrimStart('v', 'V').Split('.');
        // Split always yields at least one part, so this only rejects more than four, e.g.
        // "1.2.3.4.5".
        if (parts.Length is not (>= 1 and <= 4)) return null;
        var numbers = new int[4];
        // NumberStyles.None rejects signs, spaces and separators, and values past int.MaxValue
        // fail too; each gives null.
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        // Always four components, so Build and Revision are 0 here, never the -1 of a shorter
        // Version.
        return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    /// One spelling per version: a missing build or revision counts as 0, so 0.4.49
    /// and 0.4.49.0 compare equal.
    public static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// Strictly newer, on the normalized numbers.
    public static bool IsNewer(Version candidate, Version current) =>
        Normalize(candidate) > Normalize(current);

    /// "0.4.53", but "0.4.49.1" when there is one worth saying.
    public static string Label(Version v)
    {
        v = Normalize(v);
        return v.ToString(v.Revision > 0 ? 4 : v.Build > 0 ? 3 : 2);
    }

    /// The product name with its version label.
    public static string VersionLine(Version app) => $"Allelin PDF {Label(app)}";

    /// <summary>Accept an update package only when it matches its checksum and is
    /// signed by the given release key.</summary>
    public static void Verify(Stream zip, UpdateInfo update, string publicKey) =>
        Verify(zip, update.Zip, publicKey);

    /// The same gate, for the package alone — an installer is checked exactly as
    /// strictly as a portable update, against its own digest and its own signature.
    public static void Verify(Stream zip, UpdatePackage update, string publicKey)
    {
        // The caller may have left the stream at its end after downloading; the stream must be
        // seekable.
        zip.Position = 0;

        // The checksum first: it catches an incomplete or damaged download, and refuses
        // anything the second stage was never asked to sign.
        var actual = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant();
        // A plain string comparison is enough because both sides are lowercase hex.
        if (actual != update.Sha256)
            throw new UpdateVerificationException(
                "The download is damaged (its checksum doesn't match).");

        // The signature: a feed that only matches its own checksums is no stronger
        // than that checksum.
        using var key = ECDsa.Create();
        try { key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _); }
        catch (CryptographicException e)
        {
            throw new UpdateVerificationException($"The app's update key is invalid: {e.Message}");
        }
        // Hashing consumed the stream, so it is rewound again before the signature reads it.
        zip.Position = 0;
        // The signature is expected as a DER SEQUENCE of r and s, not the raw fixed-width r||s
        // form.
        if (!key.VerifyData(zip, Convert.FromBase64String(update.Signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new UpdateVerificationException(
                "The download isn't signed with the Allelin PDF release key, so it wasn't installed.");
    }
}
