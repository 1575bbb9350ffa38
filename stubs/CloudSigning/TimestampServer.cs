// Stand-in for the RFC 3161 time-stamp authority Rfc3161.cs posts to (the signing session's
// receipt for a signature, "http://ts.ssl.com" in the code). A POST of a TimeStampReq
// (application/timestamp-query) to / is answered with a TimeStampResp holding a real token: a
// TSTInfo over the request's hash and nonce, signed with a time-stamping key and certificate
// (issued by a CA) that the server makes at start, with the ESS signing-certificate attribute
// and, when asked, the certificate. Part of the cloud signing stand-in (CscServer.cs).
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Stubs;

public sealed partial class CloudSigningServer
{
    /// <summary>The authority's certificate (with its key) and the CA that issued it.</summary>
    readonly X509Certificate2 _tsa, _tsaCa;
    public X509Certificate2 TimestampCa => _tsaCa;

    void MapTimestamps(WebApplication app) => app.MapPost("/", async (HttpRequest r) =>
    {
        using var body = new MemoryStream();
        await r.Body.CopyToAsync(body);
        if (!Rfc3161TimestampRequest.TryDecode(body.ToArray(), out var request, out _))
            return Results.Bytes(Response(2, null), "application/timestamp-reply"); // rejection: badDataFormat
        var info = new Rfc3161TimestampTokenInfo(new Oid("1.3.6.1.4.1.99999.3161.1"), request!.HashAlgorithmId,
            request.GetMessageHash(), Serial(),
            DateTimeOffset.UtcNow, accuracyInMicroseconds: 1_000_000, nonce: request.GetNonce());
        var cms = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, _tsa)
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
            IncludeOption = request.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
        };
        signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", SigningCertificateV2(_tsa)));
        signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.UtcNow));
        cms.ComputeSignature(signer, silent: true);
        return Results.Bytes(Response(0, cms.Encode()), "application/timestamp-reply");
    });

    /// <summary>A positive serial number, unique in practice, in its shortest DER form.</summary>
    static byte[] Serial()
    {
        var serial = RandomNumberGenerator.GetBytes(8);
        serial[0] = (byte)(serial[0] & 0x7F | 0x40);
        return serial;
    }

    /// <summary>TimeStampResp: PKIStatusInfo, then the token when granted.</summary>
    static byte[] Response(int status, byte[]? token)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence()) writer.WriteInteger(status);
            if (token != null) writer.WriteEncodedValue(token);
        }
        return writer.Encode();
    }

    /// <summary>SigningCertificateV2 naming the certificate by its SHA-256 (the default algorithm, left out).</summary>
    static byte[] SigningCertificateV2(X509Certificate2 certificate)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        using (writer.PushSequence())
        using (writer.PushSequence())
            writer.WriteOctetString(SHA256.HashData(certificate.RawData));
        return writer.Encode();
    }

    static (X509Certificate2 Ca, X509Certificate2 Tsa) MakeTsa()
    {
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Stand-in Time-Stamp CA, O=Allelin stubs", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        var key = RSA.Create(2048); // kept: the authority's certificate signs with it
        var request = new CertificateRequest("CN=Stand-in Time-Stamp Authority, O=Allelin stubs", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.8")], true));
        using var issued = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(8));
        return (X509CertificateLoader.LoadCertificate(ca.RawData), issued.CopyWithPrivateKey(key));
    }
}
