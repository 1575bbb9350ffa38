using System.Security.Cryptography;
using System.Text;

namespace Allelin;

/// <summary>
/// The signature pictures' key on Linux. A 256-bit key is generated on first
/// use and kept in the GNOME Keyring / KDE Wallet through libsecret, falling
/// back to <c>~/.config/allelin/signatures.key</c> with owner-only permissions
/// where there is no Secret Service.
/// </summary>
internal sealed class LinuxSignatureKey : ISignatureKeyProvider
{
    const string Service = "com.eldenor.Allelin.signatures";
    const string Attribute = "account";
    const string Account = "key";

    static string FilePath => Path.Combine(Xdg.ConfigFolder, "signatures.key");

    public byte[] Key()
    {
        // Reuses the sync keyring code with its own service and an "account" attribute, so the key
        // never shares an item with a token.
        bool useKeyring = SyncTokens.LibSecret.TryLookup(Account, out string? keyring, Service, Attribute);
        if (useKeyring)
        {
            // A keyring value that isn't a 32-byte key falls through to the file.
            var fromKeyring = Decode(keyring);
            if (fromKeyring != null) return fromKeyring;
        }

        // A file that holds no valid key throws rather than being replaced. A fresh key would not
        // open pictures saved under the old one.
        if (File.Exists(FilePath))
            return Decode(File.ReadAllText(FilePath).Trim())
                   ?? throw new IOException(FilePath + " doesn't hold a signature key.");

        var key = RandomNumberGenerator.GetBytes(32);
        string encoded = Convert.ToBase64String(key);
        // The file takes the key when the keyring can't be reached or refuses it.
        if (!useKeyring ||
            !SyncTokens.LibSecret.TryStore(
                Account, encoded,
                Service, Attribute,
                "Allelin PDF signature pictures"))
            Xdg.WritePrivateFile(FilePath, Encoding.UTF8.GetBytes(encoded + "\n"));
        return key;
    }

    static byte[]? Decode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            var bytes = Convert.FromBase64String(text);
            // Only exactly 32 bytes count as a key.
            return bytes is { Length: 32 } ? bytes : null;
        }
        catch (FormatException) { return null; }
    }
}
