namespace Allelin;

/// <summary>What the license server said: a seat (with who holds it), a refusal with its
/// sentence, or no verdict at all (offline, server trouble).</summary>
internal abstract record LicenseResult
{
    internal sealed record Valid(string Licensee, string InstanceId, string Email = "", int? ActivationLimit = null, int? ActivationUsage = null) : LicenseResult;
    internal sealed record Invalid(string Reason) : LicenseResult;
    internal sealed record Unavailable(string Reason) : LicenseResult;
}
