/*
 * Runs the licence record, the sync-server tokens, the signature key and the cloud tokens while
 * their keyring is marked unavailable. Each test checks that the secret is written to a file only
 * its owner can read and write, and that it reads back through a new instance. Where removal is
 * tested, it also checks that the file is deleted. The constructor points settings at the test
 * folder and sets the private static flags through reflection. Dispose clears those flags so that
 * KeyringTests, in the same collection, reach the real service again.
 */
using System.Reflection;
using Allelin;
using Xunit;

namespace Allelin.Tests.Keyring;

// Where no Secret Service answers, each caller keeps its secret in an owner-only file instead. A
// caller that finds no service marks its keyring unavailable for the rest of the process; these
// tests put the callers in that state, and take them out of it afterwards.
[Collection(SecretServiceFolder.Name)]
public class KeyringFallbackTests : IDisposable
{
    /// <summary>
    /// This is the owner read-and-write mode that every fallback file is expected to carry, and
    /// nothing more.
    /// </summary>
    const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>
    /// These are the private static flags that mark a keyring unavailable for the process; they are
    /// reached by reflection because they are not public.
    /// </summary>
    static readonly FieldInfo[] Unavailable =
    [
        typeof(LicenseKeyring).GetNestedType("Keyring", BindingFlags.NonPublic)!.GetField("_unavailable", BindingFlags.NonPublic | BindingFlags.Static)!,
        typeof(SyncTokens.LibSecret).GetField("_unavailable", BindingFlags.NonPublic | BindingFlags.Static)!,
    ];

    public KeyringFallbackTests()
    {
        SecretServiceFolder.Use();
        // Static fields take null as their target object.
        foreach (var flag in Unavailable) flag.SetValue(null, true);
    }

    public void Dispose()
    {
        // The flags last for the process, so they must be reset or later tests in the collection
        // would land in the files too.
        foreach (var flag in Unavailable) flag.SetValue(null, false);
    }

    [Fact]
    public void The_licence_record_falls_back_to_its_file()
    {
        var path = Path.Combine(SecretServiceFolder.Path, "license.json");
        var record = new StoredLicense("not-a-licence-key", "instance-under-test", "Test Licensee", DateTimeOffset.UnixEpoch);
        var keyring = new LicenseKeyring(path, new UnencryptedProtector());

        keyring.Save(record);
        // File.GetUnixFileMode is not supported on Windows, so this check holds on Unix only.
        Assert.Equal(OwnerOnly, File.GetUnixFileMode(path));
        // The record is read through a second instance, so the value comes back from storage.
        Assert.Equal(record, new LicenseKeyring(path, new UnencryptedProtector()).Load());

        keyring.Delete();
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void A_sync_servers_token_falls_back_to_its_file()
    {
        var file = SecretServiceFolder.FileOf(typeof(SyncTokens));
        // The file is deleted first so that one left by an earlier run cannot satisfy the asserts.
        File.Delete(file);

        SyncTokens.Set("sync-file.example.test", "token-f");
        Assert.Equal(OwnerOnly, File.GetUnixFileMode(file));
        // Set was given a bare host and Get a full URL with scheme and trailing slash; both reach
        // the same entry.
        Assert.Equal("token-f", SyncTokens.Get("https://sync-file.example.test/"));

        SyncTokens.Remove("sync-file.example.test");
        // Removing the only token deletes the file as well.
        Assert.Null(SyncTokens.Get("sync-file.example.test"));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void The_signature_key_falls_back_to_its_file()
    {
        var path = Path.Combine(Xdg.ConfigFolder, "signatures.key");
        File.Delete(path);

        var key = new LinuxSignatureKey().Key();
        Assert.Equal(OwnerOnly, File.GetUnixFileMode(path));
        // The file holds the key as Base64 text. The second call returns the same bytes, so the
        // key is made once and then read back.
        Assert.Equal(Convert.ToBase64String(key), File.ReadAllText(path).Trim());
        Assert.Equal(key, new LinuxSignatureKey().Key());
        File.Delete(path);
    }

    [Fact]
    public void A_cloud_token_falls_back_to_its_file()
    {
        const string Key = "cloud:dropbox:account-under-test";
        var file = SecretServiceFolder.FileOf(typeof(LinuxCloudTokenStore));
        File.Delete(file);
        var store = new LinuxCloudTokenStore();

        store.Set(Key, "tokens-f");
        Assert.Equal(OwnerOnly, File.GetUnixFileMode(file));
        Assert.Equal("tokens-f", new LinuxCloudTokenStore().Get(Key));

        store.Remove(Key);
        // A missing cloud token reads as an empty string, whereas SyncTokens.Get gives null.
        Assert.Equal("", store.Get(Key));
        Assert.False(File.Exists(file));
    }
}
