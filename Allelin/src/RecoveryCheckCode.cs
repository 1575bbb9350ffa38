using System.Security.Cryptography;

namespace Allelin;

/// <summary>The check code of an autosaved copy opened as the document itself: the SHA-256 of the
/// copy as it was when recovery began, which the page compares with what it reads, so a copy
/// the autosave rewrote meanwhile isn't taken for the one offered.</summary>
internal static class RecoveryCheckCode
{
    /// <summary>Whether the copy was written at a known time, and so can be checked.</summary>
    public static bool Has(DateTime written) => written != default;

    /// <summary>The code of the file's bytes, in lower-case hex.</summary>
    public static string Of(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant();
}
