using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Allelin;

/// <summary>
/// The detached CMS for a cloud signature. SignedCms signs through whatever RSA or ECDsa it is
/// given, so a key that hands its hash to a remote account fits here unchanged.
///
/// One SignerInfo carrying the leaf certificate, the chain's other certificates, and an optional
/// RFC 3161 receipt as an unsigned attribute.
/// </summary>
internal static class CloudCms
{
    /// The most the signature's reserved space holds.
    public const int ContentsBudget = 16 * 1024;

    /// Builds a detached CMS over data. Throws whatever key raised — an exception out of key's
    /// SignHash, or out of leaf and chain, is the caller's answer.
    public static byte[] Create(
        byte[] data,
        X509Certificate2 leaf,
        X509Certificate2Collection chain,
        AsymmetricAlgorithm key,
        DateTime? signingTime = null,
        Func<SignerInfo, byte[]>? timestamp = null)
    {
        // Detached, so the data itself is left out of the encoding and only its signature goes
        // into the reserved space.
        var cms = new SignedCms(new ContentInfo(data), detached: true);
        // EndCertOnly embeds just the leaf. The chain's other certificates are added by hand
        // below.
#if NETFRAMEWORK // net462's CmsSigner signs with the leaf's own key: the Windows program signs with local IDs only
        var info = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, leaf)
#else
        var info = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, leaf, key)
#endif
        {
            DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"), // SHA-256
            IncludeOption = X509IncludeOption.EndCertOnly,
        };
        foreach (var extra in chain)
        {
            // Compared by thumbprint, so a chain that already holds the leaf doesn't embed it
            // twice.
            if (extra.Thumbprint != leaf.Thumbprint)
                info.Certificates.Add(extra);
        }
        info.SignedAttributes.Add(new Pkcs9SigningTime(signingTime ?? DateTime.UtcNow));

        // The key's SignHash runs here. For a cloud key, that is where the remote account is
        // called.
        cms.ComputeSignature(info, silent: true);
        var bare = cms.Encode();

#if NETFRAMEWORK // nor can it add an unsigned attribute after signing
        return bare;
#else
        if (timestamp is null)
            return bare;

        // The one signer. Its receipt covers this signature value, so it can only be asked for
        // after ComputeSignature.
        var signer = cms.SignerInfos[0];
        var token = timestamp(signer);
        if (token is null || token.Length == 0)
            return bare; // A receipt never stands between someone and their pdf.

        // The attribute is unsigned, so it can be added after signing without touching the
        // signature.
        signer.AddUnsignedAttribute(new AsnEncodedData(new Oid(Rfc3161.TokenAttribute), token));
        var timestamped = cms.Encode();

        // A receipt that doesn't fit the reserved space is dropped: sign without it.
        return timestamped.Length <= ContentsBudget ? timestamped : bare;
#endif
    }
}
