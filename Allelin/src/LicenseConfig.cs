namespace Allelin;

/// <summary>
/// Where licences are sold and checked. The store and product ids scope the licence server to this
/// product's keys; while they are not set, activation is closed: every check answers that
/// purchasing opens soon, and no key is accepted.
/// </summary>
internal static class LicenseConfig
{
    public const int StoreId = 0;
    public const int ProductId = 0;

    public const string BuyUrl = "https://www.docsuite.example/buy";
    public const string FirmPacksUrl = "https://www.docsuite.example/firms";

    /// <summary>Keys can be activated: the licence server knows this product.</summary>
    public static bool ActivationOpen => StoreId > 0 && ProductId > 0;

    /// <summary>The buying paths show only once a bought key can be activated.</summary>
    public static bool CheckoutOpen => ActivationOpen;

    public static ILicenseVerifier CreateVerifier() =>
        ActivationOpen ? new LemonSqueezyVerifier(StoreId, ProductId) : new ClosedVerifier();

    /// <summary>The verifier while activation is closed: no verdict on any key.</summary>
    private sealed class ClosedVerifier : ILicenseVerifier
    {
        const string NotOpen = "Allelin PDF purchasing opens soon. An app update will let you activate a license.";
        static Task<LicenseResult> No() => Task.FromResult<LicenseResult>(new LicenseResult.Unavailable(NotOpen));
        public Task<LicenseResult> ActivateAsync(string key, string instanceName, CancellationToken cancellationToken) => No();
        public Task<LicenseResult> ValidateAsync(string key, string instanceId, CancellationToken cancellationToken) => No();
        public Task<LicenseResult> DeactivateAsync(string key, string instanceId, CancellationToken cancellationToken) => No();
    }
}
