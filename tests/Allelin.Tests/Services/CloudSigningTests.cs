/*
 * Exercises cloud signing without a network. Self-signed certificates supply the keys, and the
 * delegates given to CscRsa and CscECDsa act as the remote account that signs a hash. Each CMS
 * that CloudCms.Create returns is decoded as detached over the same bytes and its signature is
 * checked. Further tests cover turning a DER ECDSA signature into fixed-width r and s, when a
 * time-stamp token is attached, and the RFC 3161 request, nonce and failed fetch.
 */
using System.Formats.Asn1;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Sign Digitally with a cloud ID: the account signs the hash (CscRsa/CscECDsa), CloudCms builds the
// detached CMS, and Rfc3161 asks a time stamp for that signature.
public class CloudSigningTests
{
    /// <summary>
    /// Creates a self-signed RSA 2048 certificate valid from a day back. Its private key is handed
    /// out so the test can play the account.
    /// </summary>
    static X509Certificate2 Rsa(out RSA key)
    {
        key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Ada Architect", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>
    /// Creates the same kind of certificate on the P-256 curve.
    /// </summary>
    static X509Certificate2 Ec(out ECDsa key)
    {
        key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Ben Builder", key, HashAlgorithmName.SHA256);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>
    /// Decodes the CMS against the given bytes as detached content and checks only the signature
    /// value; the certificate chain is not built.
    /// </summary>
    static void Verifies(byte[] cms, byte[] data)
    {
        var decoded = new SignedCms(new ContentInfo(data), detached: true);
        decoded.Decode(cms);
        decoded.CheckSignature(verifySignatureOnly: true);
    }

    [Fact]
    public void An_account_signed_rsa_hash_makes_a_valid_detached_cms()
    {
        using var cert = Rsa(out var key);
        var data = "%PDF byte ranges"u8.ToArray();
        var asked = new List<byte[]>();
        // The account answers with PKCS#1 v1.5 over the hash it was sent, as CSC's signHash does.
        using var remote = new CscRsa(cert.GetRSAPublicKey()!, hash =>
        {
            asked.Add(hash);
            return key.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        });
        var cms = CloudCms.Create(data, cert, [], remote);
        Verifies(cms, data);
        // The account is asked exactly once, with a 32-byte hash rather than the data itself.
        Assert.Single(asked);
        Assert.Equal(32, asked[0].Length);
        // The wrapper holds only the public key, so exporting private parameters throws.
        Assert.Throws<CryptographicException>(() => remote.ExportParameters(true));
    }

    [Fact]
    public void An_account_signed_ecdsa_hash_in_der_makes_a_valid_detached_cms()
    {
        using var cert = Ec(out var key);
        var data = "%PDF byte ranges"u8.ToArray();
        // The delegate answers in DER (Rfc3279DerSequence), so the wrapper has to handle that
        // format.
        using var remote = new CscECDsa(cert.GetECDsaPublicKey()!,
            hash => key.SignHash(hash, DSASignatureFormat.Rfc3279DerSequence));
        Verifies(CloudCms.Create(data, cert, [], remote), data);
    }

    [Fact]
    public void A_der_signature_becomes_fixed_width_r_and_s()
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteInteger(new byte[] { 0x00, 0x80, 0x01 }); // positive, with its sign byte
            writer.WriteInteger(new byte[] { 0x05 });
        }
        // With a width of 4 per integer, r drops its 0x00 sign byte and 80 01 is padded on the
        // left to four bytes. s pads 05 to four bytes, giving eight bytes in all.
        var ieee = CscECDsa.Ieee(writer.Encode(), 4);
        Assert.Equal(new byte[] { 0, 0, 0x80, 0x01, 0, 0, 0, 0x05 }, ieee);
        // Assert.Same checks that the input comes back as the very same array, not a re-encoded
        // copy.
        Assert.Same(ieee, CscECDsa.Ieee(ieee, 4)); // already r‖s
    }

    [Fact]
    public void The_time_stamp_rides_as_an_unsigned_attribute_only_when_it_fits()
    {
        using var cert = Rsa(out var key);
        var data = "%PDF"u8.ToArray();
        SignerInfo? seen = null;
        // Builds a DER OCTET STRING of size zero bytes, so the encoded token is a few bytes longer
        // than size.
        byte[] Token(int size)
        {
            var w = new AsnWriter(AsnEncodingRules.DER);
            w.WriteOctetString(new byte[size]);
            return w.Encode();
        }
        // The callback receives the SignerInfo to stamp and returns the token bytes.
        var small = CloudCms.Create(data, cert, [], key, timestamp: info => { seen = info; return Token(16); });
        var decoded = new SignedCms(new ContentInfo(data), true);
        decoded.Decode(small);
        // A small token is added as the RFC 3161 token unsigned attribute.
        Assert.Contains(decoded.SignerInfos[0].UnsignedAttributes.Cast<CryptographicAttributeObject>(), a => a.Oid.Value == Rfc3161.TokenAttribute);
        Assert.NotNull(seen);

        // The OCTET STRING header makes this token longer than ContentsBudget, so it is left off
        // and the CMS still verifies.
        var big = CloudCms.Create(data, cert, [], key, timestamp: _ => Token(CloudCms.ContentsBudget));
        decoded = new SignedCms(new ContentInfo(data), true);
        decoded.Decode(big);
        Assert.Empty(decoded.SignerInfos[0].UnsignedAttributes);
        Verifies(big, data);
    }

    [Fact]
    public void The_time_stamp_request_names_this_signature()
    {
        using var cert = Rsa(out var key);
        SignerInfo? signer = null;
        // The callback only captures the SignerInfo. Returning null means no token, and Create
        // still completes.
        CloudCms.Create("%PDF"u8.ToArray(), cert, [], key, timestamp: info => { signer = info; return null!; });
        var nonce = new byte[] { 0x12, 0x34, 0x56, 0x78 };

        var request = Rfc3161.Request(signer!, nonce);
        Assert.True(Rfc3161TimestampRequest.TryDecode(request.Encode(), out var decoded, out _));
        // This is the SHA-256 OID. The message hash is taken over the signature value, not the
        // document, which binds the stamp to this signature.
        Assert.Equal("2.16.840.1.101.3.4.2.1", decoded!.HashAlgorithmId.Value);
        Assert.Equal(SHA256.HashData(signer!.GetSignature()), decoded.GetMessageHash().ToArray());
        Assert.Equal(nonce, decoded.GetNonce()!.Value.ToArray());
        // The request asks the authority to include its certificate in the reply.
        Assert.True(decoded.RequestSignerCertificate);
    }

    [Fact]
    public void Nonces_are_positive_and_never_zero()
    {
        // The check is repeated because each call yields a new value.
        for (var i = 0; i < 200; i++)
        {
            var nonce = Rfc3161.NewNonce();
            Assert.Equal(8, nonce.Length);
            // The lowest bit of the first byte is set, so the eight bytes are never all zero.
            Assert.Equal(1, nonce[0] & 1);
            // The top bit is clear, so as a big-endian DER INTEGER the value reads as positive
            // without an added sign byte.
            Assert.Equal(0, nonce[0] & 0x80);
        }
    }

    /// <summary>
    /// Answers every request with the given status and three bytes that are not a time-stamp
    /// response, and records the request's media type.
    /// </summary>
    sealed class Answer(HttpStatusCode status) : HttpMessageHandler
    {
        public string? ContentType;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            ContentType = request.Content?.Headers.ContentType?.MediaType;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new ByteArrayContent([1, 2, 3]) });
        }
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError)]
    [InlineData(HttpStatusCode.OK)] // an answer that isn't a receipt
    public void A_failed_time_stamp_is_no_receipt(HttpStatusCode status)
    {
        using var cert = Rsa(out var key);
        var handler = new Answer(status);
        using var http = new HttpClient(handler);
        // Fetch posts to the authority. Both a server error and an unparsable OK reply give no
        // token, and signing carries on without one.
        var cms = CloudCms.Create("%PDF"u8.ToArray(), cert, [], key,
            timestamp: info => Rfc3161.Fetch(http, "https://tsa.example.test/", info));
        var decoded = new SignedCms(new ContentInfo("%PDF"u8.ToArray()), true);
        decoded.Decode(cms);
        Assert.Empty(decoded.SignerInfos[0].UnsignedAttributes);
        // The request was sent with the RFC 3161 query media type.
        Assert.Equal("application/timestamp-query", handler.ContentType);
    }
}
