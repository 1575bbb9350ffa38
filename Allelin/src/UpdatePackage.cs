namespace Allelin;

/// <summary>A complete update package for Allelin's one runtime architecture.</summary>
internal sealed record UpdatePackage(Uri Url, string Sha256, string Signature);
