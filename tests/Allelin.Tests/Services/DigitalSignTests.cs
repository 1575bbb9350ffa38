/*
 * Builds a self-signed RSA certificate and a small signed-revision byte layout, then checks
 * DigitalSign's verification rows, its signing answer, and its request and certificate-usage
 * checks, plus SignaturePixels' sizing and trimming. SignedFile signs only the bytes outside a
 * reserved hex window and lists a byteRange that skips that window, so VerifyAll must hash exactly
 * those two spans. The verification results come back as JSON rows, which SignatureRow then turns
 * into glyphs and notes. Each test builds its own certificate and disposes it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Sign Digitally (the document scheme's signing answer) and Signatures (each one checked against the
// file on disk over its byte ranges).
public class DigitalSignTests
{
    /// <summary>
    /// Makes a fresh 2048-bit key on each call and self-signs with SHA-256. Key usage is added as
    /// non-critical, and extended usage is added only when an OID is given. Validity starts two
    /// days back so the default certificate is current, while a validDays of -1 ends it a day ago,
    /// which the expired case relies on.
    /// </summary>
    static X509Certificate2 Certificate(X509KeyUsageFlags usage = X509KeyUsageFlags.DigitalSignature, string? eku = null, int validDays = 365)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Ada Architect", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(usage, false));
        if (eku != null) request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(eku)], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddDays(validDays));
    }

    // A signed revision: [before][<hex contents>][after, ending %%EOF], as a PDF lays it out.
    static (byte[] File, JsonObject Listed) SignedFile(X509Certificate2 certificate)
    {
        var before = Encoding.ASCII.GetBytes("%PDF-1.7\n1 0 obj << /Type /Sig /Contents <");
        var after = Encoding.ASCII.GetBytes("> >> endobj\ntrailer <<>>\n%%EOF\n");
        // The window holds 8192 hex characters and the CMS hex is right-padded with '0' to fill
        // it, so the second range starts at before.Length + 8192 whatever the CMS length is.
        const int reserved = 8192;
        // The signed bytes are before and after joined without the window, matching the two spans
        // that byteRange lists.
        var signed = before.Concat(after).ToArray();
        var cms = DigitalSign.CreateCms(signed, certificate);
        var hex = Encoding.ASCII.GetBytes(Convert.ToHexString(cms).PadRight(reserved, '0'));
        var file = before.Concat(hex).Concat(after).ToArray();
        // byteRange is [start, length, start, length]: bytes 0 to before.Length, then after.Length
        // bytes from just past the window. docMDP 1 marks the file as certified, which the
        // Certified note below depends on.
        var listed = new JsonObject
        {
            ["signatures"] = new JsonArray(new JsonObject
            {
                ["name"] = "Signature1",
                ["byteRange"] = new JsonArray(0, before.Length, before.Length + reserved, after.Length),
                ["contents"] = Encoding.ASCII.GetString(hex),
                ["reason"] = "Approved",
            }),
            ["docMDP"] = 1,
        };
        return (file, listed);
    }

    [Fact]
    public void A_signature_over_its_byte_ranges_checks_out_and_later_updates_are_counted()
    {
        using var certificate = Certificate();
        var (file, listed) = SignedFile(certificate);

        // VerifyAll answers an object whose signatures array holds one row per listed signature.
        // When valid is false, the row's why text serves as the assertion message.
        var row = (JsonObject)DigitalSign.VerifyAll(file, listed)["signatures"]![0]!;
        Assert.True((bool)row["valid"]!, (string?)row["why"]);
        Assert.False((bool)row["trusted"]!); // self-signed: not trusted on this computer
        Assert.Equal("Ada Architect", (string?)row["who"]);
        // later counts revisions appended after the signed range, and the untouched file has none.
        Assert.Equal(0, (int)row["later"]!);

        // Appending an object and a second %%EOF adds one later revision, which is expected to
        // count as 1.
        var updated = file.Concat(Encoding.ASCII.GetBytes("1 0 obj <<>> endobj\n%%EOF\n")).ToArray();
        Assert.Equal(1, (int)DigitalSign.VerifyAll(updated, listed)["signatures"]![0]!["later"]!);

        var rows = SignatureRow.All(DigitalSign.VerifyAll(updated, listed));
        // With a later revision the row is expected to show the '!' glyph, while the unchanged
        // certified file is expected to yield the Certified note.
        Assert.Equal("!", rows.Single().Glyph);
        Assert.Contains(DigitalSignText.Certified, SignatureRow.Notes(DigitalSign.VerifyAll(file, listed)));
    }

    [Fact]
    public void A_changed_signed_byte_or_a_range_off_the_file_is_invalid()
    {
        using var certificate = Certificate();
        var (file, listed) = SignedFile(certificate);
        // Offset 10 lies in the header before the window, inside the first signed span, so
        // flipping one bit breaks the hash.
        file[10] ^= 1;
        Assert.False((bool)DigitalSign.VerifyAll(file, listed)["signatures"]![0]!["valid"]!);
        Assert.Equal("✗", SignatureRow.All(DigitalSign.VerifyAll(file, listed)).Single().Glyph);

        // A second span starting at 5 overlaps the first span of 0 to 10, and such a range is
        // expected to make the row invalid.
        listed["signatures"]![0]!["byteRange"] = new JsonArray(0, 10, 5, 10);
        Assert.False((bool)DigitalSign.VerifyAll(file, listed)["signatures"]![0]!["valid"]!);
        // An object with no signatures array yields only the NoSignatures note.
        Assert.Equal([DigitalSignText.NoSignatures], SignatureRow.Notes(new JsonObject()));
    }

    [Fact]
    public void The_signing_answer_needs_a_signer_and_bytes()
    {
        // Answer takes the bytes and a signer function. A null signer gives 409 with
        // NoCertificate, and empty bytes give 400. A SignFailure thrown by the signer becomes 422
        // carrying its text. On success the signer's output is returned as a PKCS#7 signature
        // body.
        var no = DigitalSign.Answer([1], null);
        Assert.Equal((false, 409, DigitalSignText.NoCertificate), (no.Ok, no.Status, no.Text));
        Assert.Equal(400, DigitalSign.Answer([], _ => [1]).Status);
        var refused = DigitalSign.Answer([1], _ => throw new SignFailure(CloudSigningText.WrongCode));
        Assert.Equal((422, CloudSigningText.WrongCode), (refused.Status, refused.Text));
        var signed = DigitalSign.Answer([1, 2], data => [.. data, 3]);
        Assert.Equal((true, "application/pkcs7-signature"), (signed.Ok, signed.ContentType));
        Assert.Equal(new byte[] { 1, 2, 3 }, signed.Body);
    }

    /// <summary>
    /// The flag must be a query parameter named exactly sign, with or without a value and among
    /// other parameters. A parameter named signed, or the word inside the path, does not count.
    /// </summary>
    [Theory]
    [InlineData("allelin-doc://d/1.pdf?sign", true)]
    [InlineData("allelin-doc://d/1.pdf?autosave&sign=1#p2", true)]
    [InlineData("allelin-doc://d/1.pdf?signed", false)]
    [InlineData("allelin-doc://d/sign.pdf", false)]
    public void Only_a_put_naming_sign_asks_for_a_signature(string uri, bool sign) =>
        Assert.Equal(sign, DigitalSign.IsSignRequest(uri));

    /// <summary>
    /// Each row pairs a key usage, an optional extended usage OID and a validity with whether
    /// UsageAllowsSigning accepts the certificate when given null as its second argument. Key
    /// encipherment alone, server-authentication-only usage and an expired certificate are all
    /// refused.
    /// </summary>
    [Theory]
    [InlineData(X509KeyUsageFlags.DigitalSignature, null, 365, true)]
    [InlineData(X509KeyUsageFlags.NonRepudiation, "1.3.6.1.4.1.311.10.3.12", 365, true)]
    [InlineData(X509KeyUsageFlags.KeyEncipherment, null, 365, false)]
    [InlineData(X509KeyUsageFlags.DigitalSignature, "1.3.6.1.5.5.7.3.1", 365, false)] // server authentication only
    [InlineData(X509KeyUsageFlags.DigitalSignature, null, -1, false)]                 // expired
    public void Only_a_current_certificate_for_signing_signs(X509KeyUsageFlags usage, string? eku, int validDays, bool signs)
    {
        using var certificate = Certificate(usage, eku, validDays);
        Assert.Equal(signs, DigitalSign.UsageAllowsSigning(certificate, null));
    }

    /// <summary>
    /// Fit keeps the aspect ratio: 600×300 is doubled to 1200×600, 1500×900 is kept, and 4800×1200
    /// is halved to 2400×600.
    /// </summary>
    [Theory]
    [InlineData(600, 300, 1200, 600)]
    [InlineData(1500, 900, 1500, 900)]
    [InlineData(4800, 1200, 2400, 600)]
    public void Scans_are_sized_for_a_clean_stamp(int width, int height, int fitWidth, int fitHeight) =>
        Assert.Equal((fitWidth, fitHeight), SignaturePixels.Fit(width, height));

    [Fact]
    public void Paper_goes_and_the_picture_is_cut_to_its_ink()
    {
        // 3 × 2 pixels, white paper but one dark pixel at (1, 1); rows padded to 16 bytes.
        var pixels = new byte[16 * 2];
        // Each pixel is 4 bytes and each row has a 16-byte stride, so 3 pixels use 12 bytes and
        // leave 4 of padding. Every real pixel starts out white.
        for (var y = 0; y < 2; y++)
            for (var x = 0; x < 3; x++)
                pixels.AsSpan(y * 16 + x * 4, 4).Fill(255);
        // Offset 16 + 4 is row 1, pixel 1. Only its first three channels are set to 20, so its
        // alpha stays 255.
        pixels.AsSpan(16 + 4, 3).Fill(20);
        // At threshold 200 the white pixels are expected to be removed as paper, leaving the dark
        // pixel, which Trim crops to a 1×1 picture.
        SignaturePixels.RemovePaper(pixels, 200);
        var picture = SignaturePixels.Trim(pixels, 3, 2, 16)!;
        Assert.Equal((1, 1), (picture.Width, picture.Height));
        Assert.Equal(new byte[] { 20, 20, 20, 255 }, picture.Pixels);
        // At threshold 0 the dark pixel is expected to go as well, and with no ink left Trim
        // returns null.
        SignaturePixels.RemovePaper(pixels, 0);
        Assert.Null(SignaturePixels.Trim(pixels, 3, 2, 16));
    }
}
