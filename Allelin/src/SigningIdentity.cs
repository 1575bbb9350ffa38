using System.Security.Cryptography.X509Certificates;

namespace Allelin;

/// <summary>
/// A digital ID a document can be signed with: a certificate (with its private key when it is a
/// local ID), the name and issuer shown for it, and, for an ID held by a cloud signing account,
/// that account's credential.
/// </summary>
internal sealed record SigningIdentity(
    X509Certificate2 Certificate, string Name, string? Email, string Issuer, DateTime Expires,
    string? FileName = null, CloudCredential? CloudSigner = null)
{
    /// <summary>The cloud credential that signs for this ID; null for a local ID.</summary>
    public CloudCredential? Cloud => CloudSigner;

    /// <summary>How the ID is listed: a cloud ID with its provider, a local one with its expiry.</summary>
    public string Title => Cloud is { } c ? c.Title
        : $"{Name} ({Issuer}, until {Expires.ToLocalTime():d MMM yyyy})";

    /// <summary>The ID a certificate stands for: its subject's name, e-mail and issuer.</summary>
    public static SigningIdentity Of(X509Certificate2 certificate, string? fileName = null)
    {
        var name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        var mail = certificate.GetNameInfo(X509NameType.EmailName, false);
        return new SigningIdentity(certificate, string.IsNullOrEmpty(name) ? "Certificate" : name,
            string.IsNullOrEmpty(mail) ? null : mail, certificate.GetNameInfo(X509NameType.SimpleName, true) ?? "",
            certificate.NotAfter.ToUniversalTime(), fileName);
    }
}
