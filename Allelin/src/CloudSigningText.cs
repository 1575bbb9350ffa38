/*
 * Holds the text the cloud-signing flow shows, as constants or small builders that format numbers
 * and dates with the invariant culture so the wording is the same under any locale. CodeRequest
 * and CloudSigningSession read their prompts and failures from here, and ForKind turns a
 * CscErrorKind into one of these lines.
 */
using System.Globalization;

namespace Allelin;

/// <summary>
/// The words the cloud-signing feature puts in front of people, kept in one place.
/// </summary>
internal static class CloudSigningText
{
    // The cloud menu.
    public const string ConnectCloud = "Connect Cloud Certificate…";
    public const string GetCertificate = "Get a Certificate…";
    public const string Disconnect = "Disconnect";
    public const string NoCertificateYet = "No certificate yet";
    public const string KeyInCloud = "The certificate's private key is kept in the cloud.";

    // A cloud certificate's line in the certificate list.
    public static string CertificateTitle(string name, string provider, DateTime expires) =>
        $"{name} — {provider} (cloud), until {expires.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}";

    public static string NoDocumentSigningCertificate(string provider) =>
        "This " + provider + " account has no document signing certificate yet.";

    // The code dialogue.
    public const string CodeTitle = "Authenticator Code";
    /// <summary>
    /// This is the first-try prompt. CodeRequest.Text shows it until a retry, then switches to the
    /// wrong-code sentence.
    /// </summary>
    public static string CodePrompt(string certificate) => "Enter the 6-digit code from your authenticator app for " + certificate + ".";
    /// <summary>
    /// CodeRequest.Text spells out this same sentence for its retry, so a change here needs the
    /// same change there. AuthorizeBatch throws it once all Tries codes have been refused.
    /// </summary>
    public const string WrongCode = "That code didn't work. Codes change every 30 seconds — try the new one.";
    /// <summary>
    /// Digits are invariant, so FileOf(2, 5) gives "File 2 of 5". CodeRequest.FileLine calls it
    /// only when a batch holds more than one file.
    /// </summary>
    public static string FileOf(int file, int files) => "File " + file.ToString(CultureInfo.InvariantCulture) + " of " + files.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// AuthorizeBatch raises this when ask returns null instead of a code.
    /// </summary>
    public const string Cancelled = "Signing was cancelled.";
    public const string SignButton = "Sign";
    public const string CancelButton = "Cancel";
    public const string NotSetUp = "Cloud certificates aren't set up in this build.";

    public const string CodeFieldName = "Authenticator code";
    /// <summary>
    /// The message quotes ConnectCloud, so renaming that menu item changes this message too.
    /// </summary>
    public static string ConnectAgain(string provider) => $"The {provider} account needs connecting again: choose {ConnectCloud}.";
    public const string ConnectFailedTitle = "Couldn't connect the cloud certificate";

    // The account's errors, through ForKind.
    public static string Refused(string provider, string why) =>
        provider + " refused: " + (why.Trim().Length == 0 ? "no reason given" : why.Trim().TrimEnd('.')) + ".";
    public static string Unreachable(string provider) => $"{provider} couldn't be reached. Check the internet connection and try again.";
    /// <summary>
    /// Used when the leaf certificate yields no RSA or ECDsa public key for the credential's key
    /// algorithm.
    /// </summary>
    public static string CertificateUnreadable(string provider) => provider + " sent a certificate Allelin PDF can't read.";

    /// <summary>
    /// Http reports the status instead of why, so 503 gives "provider refused: HTTP 503.". Any kind
    /// not listed falls through to why.
    /// </summary>
    public static string ForKind(CscErrorKind kind, string provider, string why, int status) => kind switch
    {
        CscErrorKind.Network    => Unreachable(provider),
        CscErrorKind.WrongCode  => WrongCode,
        CscErrorKind.SignedOut  => ConnectAgain(provider),
        CscErrorKind.Cancelled  => Cancelled,
        CscErrorKind.Http       => Refused(provider, "HTTP " + status.ToString(CultureInfo.InvariantCulture)),
        _                       => Refused(provider, why),
    };

    // The browser page shown once the account is connected.
    public static readonly string BrowserConnected =
        "Your " + "SSL.com" + " account is connected. You can close this tab and go back to Allelin PDF.";
}
