using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Digital signatures with a local ID, and the checks of those a document carries. The page prepares
/// the signature field and sends the bytes to sign through the document scheme (<see cref="Answer"/>);
/// it lists the signatures it finds (byte ranges and contents) and <see cref="VerifyAll"/> checks
/// each against the file on disk.
/// </summary>
internal static class DigitalSign
{
    /// <summary>Extended key usages that sign documents: any, e-mail protection, document signing
    /// (Microsoft's and RFC 9336's) and Adobe's authentic documents.</summary>
    static readonly HashSet<string> SigningUsages =
        ["2.5.29.37.0", "1.3.6.1.5.5.7.3.4", "1.3.6.1.4.1.311.10.3.12", "1.3.6.1.5.5.7.3.36", "1.2.840.113583.1.1.5"];

    /// <summary>A PUT whose query names <c>sign</c>: the page asks for a signature, nothing is written.</summary>
    public static bool IsSignRequest(string? uri) =>
        Exports.QueryOf(uri).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Any(p => p.Split('=')[0] == "sign");

    /// <summary>The signer's CMS over the page's bytes, or the refusal the page shows.</summary>
    public static DigitalSignAnswer Answer(byte[]? body, Func<byte[], byte[]>? signer)
    {
        if (signer is null) return DigitalSignAnswer.Failed(409, "Conflict", DigitalSignText.NoCertificate);
        if (body is not { Length: > 0 }) return DigitalSignAnswer.Failed(400, "Bad Request", DigitalSignText.NothingToSign);
        try { return DigitalSignAnswer.Signed(signer(body)); }
        catch (SignFailure e) { return DigitalSignAnswer.Failed(422, "Unprocessable Content", e.Message); }
        catch (Exception e) when (e is CryptographicException or CscException or CloudException)
        {
            return DigitalSignAnswer.Failed(500, "Internal Server Error", e.Message);
        }
    }

    /// <summary>A detached CMS over data with the certificate's own private key; the chain the
    /// system can build rides along.</summary>
    public static byte[] CreateCms(byte[] data, X509Certificate2 certificate)
    {
        AsymmetricAlgorithm key = (AsymmetricAlgorithm?)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey()
            ?? throw new SignFailure(DigitalSignText.NoCertificate);
        using (key)
        using (var chain = new X509Chain())
        {
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.Build(certificate);
            var intermediates = new X509Certificate2Collection();
            foreach (var element in chain.ChainElements.Cast<X509ChainElement>().Skip(1)) intermediates.Add(element.Certificate);
            return CloudCms.Create(data, certificate, intermediates, key);
        }
    }

    /// <summary>A PKCS #12 file's certificate with its private key; a refusal in the file's own words otherwise.</summary>
    public static X509Certificate2 LoadPfx(string path, string password)
    {
        var file = Path.GetFileName(path);
        X509Certificate2 certificate;
        try { certificate = X509CertificateLoader.LoadPkcs12FromFile(path, password, X509KeyStorageFlags.Exportable); }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        {
            throw new SignFailure(DigitalSignText.PfxUnreadable(file), e);
        }
        if (!certificate.HasPrivateKey) { certificate.Dispose(); throw new SignFailure(DigitalSignText.PfxNoKey(file)); }
        if (!UsageAllowsSigning(certificate, null)) { certificate.Dispose(); throw new SignFailure(DigitalSignText.PfxCantSign(file)); }
        return certificate;
    }

    /// <summary>Valid now, and (where it says) for digital signatures and for documents.</summary>
    public static bool UsageAllowsSigning(X509Certificate2 certificate, DateTime? now)
    {
        var at = (now ?? DateTime.UtcNow).ToUniversalTime();
        if (at < certificate.NotBefore.ToUniversalTime() || at > certificate.NotAfter.ToUniversalTime()) return false;
        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509KeyUsageExtension usage
                && (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) == 0)
                return false;
            if (extension is X509EnhancedKeyUsageExtension enhanced
                && !enhanced.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value is { } v && SigningUsages.Contains(v)))
                return false;
        }
        return true;
    }

    /// <summary>The IDs Sign Digitally offers: those opened from files here, then the cloud ones.</summary>
    public static List<SigningIdentity> Identities(IReadOnlyList<SigningIdentity>? opened) =>
        [.. opened ?? [], .. CloudSigningFeature.Shown ? CloudSigningAccounts.Identities() : []];

    /// <summary>The page's answer as an object: it answers JSON text or an object; anything else is empty.</summary>
    public static JsonObject Parse(JsonElement value)
    {
        try
        {
            return (value.ValueKind == JsonValueKind.String ? JsonNode.Parse(value.GetString()!) : JsonNode.Parse(value.GetRawText())) as JsonObject ?? [];
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Each listed signature checked against the file: its byte ranges hashed by its CMS (valid), its
    /// certificate's chain on this computer (trusted, or why not), and the updates saved after it.
    /// </summary>
    public static JsonObject VerifyAll(byte[] file, JsonObject listed)
    {
        var rows = new JsonArray();
        foreach (var node in listed["signatures"] as JsonArray ?? [])
            if (node is JsonObject signature) rows.Add(Verify(file, signature));
        var result = new JsonObject { ["signatures"] = rows, ["docMDP"] = listed["docMDP"]?.DeepClone() };
        if (listed["error"] is JsonValue error) result["error"] = error.DeepClone();
        return result;
    }

    static JsonObject Verify(byte[] file, JsonObject signature)
    {
        string S(string k) => signature[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        var row = new JsonObject { ["name"] = S("name"), ["reason"] = S("reason"), ["location"] = S("location"), ["signedAt"] = S("signedAt") };
        // Read through the number's text, so a value built in C# and one parsed from the page read alike.
        var range = (signature["byteRange"] as JsonArray ?? []).Select(n => n is JsonValue v
            && long.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : -1).ToArray();
        if (range.Length != 4 || range.Any(n => n < 0) || range[0] + range[1] > range[2] || range[2] + range[3] > file.Length)
            return Invalid(row, "Its byte range doesn't fit the file.");
        byte[] contents;
        try { contents = Convert.FromHexString(S("contents").Trim()); }
        catch (FormatException) { return Invalid(row, "Its signature value isn't readable."); }

        var signed = new byte[range[1] + range[3]];
        Array.Copy(file, range[0], signed, 0, range[1]);
        Array.Copy(file, range[2], signed, range[1], range[3]);
        var cms = new SignedCms(new ContentInfo(signed), detached: true);
        try
        {
            cms.Decode(TrimPadding(contents));
            cms.CheckSignature(verifySignatureOnly: true);
        }
        catch (CryptographicException e) { return Invalid(row, e.Message); }

        var signer = cms.SignerInfos[0];
        var certificate = signer.Certificate;
        row["valid"] = true;
        row["who"] = certificate?.GetNameInfo(X509NameType.SimpleName, false) is { Length: > 0 } who ? who : S("name");
        row["timestamped"] = signer.UnsignedAttributes.Cast<CryptographicAttributeObject>().Any(a => a.Oid.Value == Rfc3161.TokenAttribute);
        var (trusted, why) = Trust(certificate, cms.Certificates);
        row["trusted"] = trusted;
        if (why is not null) row["why"] = why;
        row["later"] = Updates(file, range[2] + range[3]);
        return row;
    }

    static JsonObject Invalid(JsonObject row, string why)
    {
        row["valid"] = false;
        row["trusted"] = false;
        row["why"] = why;
        row["later"] = 0;
        return row;
    }

    /// <summary>A signature's contents are zero-padded to the space reserved for them: the CMS is
    /// the one encoded value at their start.</summary>
    static byte[] TrimPadding(byte[] contents)
    {
        try
        {
            System.Formats.Asn1.AsnDecoder.ReadEncodedValue(contents, System.Formats.Asn1.AsnEncodingRules.BER, out _, out _, out var length);
            return contents[..length];
        }
        catch (System.Formats.Asn1.AsnContentException) { return contents; }
    }

    static (bool Trusted, string? Why) Trust(X509Certificate2? certificate, X509Certificate2Collection extra)
    {
        if (certificate is null) return (false, "the signature carries no certificate");
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.ExtraStore.AddRange(extra);
        if (chain.Build(certificate)) return (true, null);
        var status = chain.ChainStatus.FirstOrDefault(s => s.Status != X509ChainStatusFlags.NoError);
        return (false, status.StatusInformation.Trim() is { Length: > 0 } info ? info.TrimEnd('.') : status.Status.ToString());
    }

    /// <summary>How many updates were saved after the signed bytes (whose range ends with their own
    /// %%EOF): the %%EOF markers after them.</summary>
    static int Updates(byte[] file, long signedEnd)
    {
        var marker = "%%EOF"u8;
        var count = 0;
        for (var at = file.AsSpan((int)signedEnd); at.IndexOf(marker) is var i and >= 0; at = at[(i + marker.Length)..])
            count++;
        return count;
    }
}
