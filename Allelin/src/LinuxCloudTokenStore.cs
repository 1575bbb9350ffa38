namespace Allelin;

/// <summary>
/// Cloud account tokens (storage and signing accounts) through the Secret Service, as the sync
/// tokens are, with an owner-only <c>~/.config/allelin/cloud-tokens.json</c> where there is none.
/// </summary>
internal sealed class LinuxCloudTokenStore : ICloudTokenStore
{
    const string Service = "com.eldenor.Allelin.cloud";
    const string Attribute = "account";

    /// <summary>Where cloud documents are cached.</summary>
    public static string CacheRoot => Path.Combine(Xdg.CacheFolder, "cloud");

    static readonly FileTokenStore Fallback = new(
        Path.Combine(Xdg.ConfigFolder, "cloud-tokens.json"), new UnencryptedProtector(), Xdg.WritePrivateFile);

    /// <summary>The keyring's item, else the file's; "" when neither holds one.</summary>
    public string Get(string key) =>
        SyncTokens.LibSecret.TryLookup(key, out var token, Service, Attribute) && token != null ? token : Fallback.Get(key) ?? "";

    public void Set(string key, string value)
    {
        if (SyncTokens.LibSecret.TryStore(key, value, Service, Attribute, "Allelin PDF cloud account · " + key))
        {
            try { Fallback.Remove(key); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return;
        }
        Fallback.Set(key, value);
    }

    public void Remove(string key)
    {
        SyncTokens.LibSecret.TryClear(key, Service, Attribute);
        Fallback.Remove(key);
    }
}
