/*
 * Runs the same secret holders against the live Secret Service. Each value is stored, read back
 * through a fresh instance and cleared, with no fallback file appearing along the way. Each test
 * clears its entry before starting, because the keyring outlives the test process. Sharing the
 * collection with KeyringFallbackTests keeps them from running at the same time as tests that set
 * the static unavailable flags.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Keyring;

// The secrets go into the real Secret Service: gnome-keyring, unlocked, in the D-Bus session that
// the test command starts. Nothing reaches the fallback files while it answers.
[Collection(SecretServiceFolder.Name)]
public class KeyringTests
{
    /// <summary>
    /// This is the service name the signature key is stored under; the test clears that entry
    /// directly through LibSecret.
    /// </summary>
    const string SignatureService = "com.eldenor.Allelin.signatures";

    static readonly StoredLicense Record = new("not-a-licence-key", "instance-under-test", "Test Licensee", DateTimeOffset.UnixEpoch);

    readonly string _licenseFile = Path.Combine(SecretServiceFolder.Path, "license.json");

    /// <summary>
    /// xUnit builds a new instance for each test, so every test points the settings folder at the
    /// per-process temp folder.
    /// </summary>
    public KeyringTests() => SecretServiceFolder.Use();

    [Fact]
    public void The_licence_record_is_stored_looked_up_and_cleared_in_the_keyring()
    {
        var keyring = new LicenseKeyring(_licenseFile, new UnencryptedProtector());
        keyring.Delete();

        keyring.Save(Record);
        // While the keyring answers, license.json is never written.
        Assert.False(File.Exists(_licenseFile));
        Assert.Equal(Record, new LicenseKeyring(_licenseFile, new UnencryptedProtector()).Load());

        keyring.Delete();
        Assert.Null(keyring.Load());
    }

    [Fact]
    public void A_licence_left_in_the_file_moves_into_the_keyring()
    {
        var keyring = new LicenseKeyring(_licenseFile, new UnencryptedProtector());
        keyring.Delete();
        // LicenseStore writes the record straight into the file, so at first the keyring can find
        // it only there.
        new LicenseStore(_licenseFile, new UnencryptedProtector()).Save(Record);

        // The first Load moves the record across and deletes the file. The second Load then finds
        // it in the keyring alone.
        Assert.Equal(Record, keyring.Load());
        Assert.False(File.Exists(_licenseFile));
        Assert.Equal(Record, keyring.Load());
        keyring.Delete();
    }

    [Fact]
    public void A_sync_servers_token_is_stored_looked_up_and_cleared_in_the_keyring()
    {
        // Both entries are cleared first in case a failed run left them behind.
        SyncTokens.Remove("sync-a.example.test");
        SyncTokens.Remove("sync-b.example.test");

        // Scheme and trailing slash vary across Set, Get and Remove, yet each form reaches the
        // same entry for the host.
        SyncTokens.Set("sync-a.example.test/", "token-a");
        SyncTokens.Set("https://sync-b.example.test", "token-b");
        Assert.Equal("token-a", SyncTokens.Get("https://sync-a.example.test"));
        Assert.Equal("token-b", SyncTokens.Get("sync-b.example.test/"));
        Assert.False(File.Exists(SecretServiceFolder.FileOf(typeof(SyncTokens))));

        // Removing one server leaves the other server's token in place.
        SyncTokens.Remove("https://sync-a.example.test/");
        Assert.Null(SyncTokens.Get("sync-a.example.test"));
        Assert.Equal("token-b", SyncTokens.Get("sync-b.example.test"));
        SyncTokens.Remove("sync-b.example.test");
    }

    [Fact]
    public void The_signature_key_is_made_once_and_kept_in_the_keyring()
    {
        // TryClear removes any stored key, so Key() has to make a new one.
        SyncTokens.LibSecret.TryClear("key", SignatureService, "account");
        var keyFile = Path.Combine(Xdg.ConfigFolder, "signatures.key");
        File.Delete(keyFile);

        var key = new LinuxSignatureKey().Key();
        Assert.Equal(32, key.Length);
        // A second instance returns the same 32 bytes, so the key is made once and is not written
        // to the file.
        Assert.Equal(key, new LinuxSignatureKey().Key());
        Assert.False(File.Exists(keyFile));

        SyncTokens.LibSecret.TryClear("key", SignatureService, "account");
        // A lookup that returns true with a null value means the service answered but holds no
        // entry.
        Assert.True(SyncTokens.LibSecret.TryLookup("key", out var left, SignatureService, "account"));
        Assert.Null(left);
    }

    [Fact]
    public void A_cloud_token_is_stored_looked_up_and_cleared_in_the_keyring()
    {
        const string Key = "cloud:dropbox:account-under-test";
        var store = new LinuxCloudTokenStore();
        store.Remove(Key);
        // The store keeps the token set as the JSON string produced by CloudTokens.ToJson.
        var tokens = new CloudTokens("access-1", "refresh-1", null).ToJson();

        store.Set(Key, tokens);
        Assert.Equal(tokens, new LinuxCloudTokenStore().Get(Key));
        Assert.False(File.Exists(SecretServiceFolder.FileOf(typeof(LinuxCloudTokenStore))));

        store.Remove(Key);
        // Once removed, the token reads as an empty string.
        Assert.Equal("", store.Get(Key));
    }
}
