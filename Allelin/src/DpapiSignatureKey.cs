using System.Security.Cryptography;

namespace Allelin;

/// <summary>
/// The signature pictures' key in the Windows program. A 256-bit key is generated on first use
/// and kept in a file, sealed to the user with DPAPI (Mono keeps its own per-user DPAPI key).
/// </summary>
internal sealed class DpapiSignatureKey(string path) : ISignatureKeyProvider
{
    public byte[] Key()
    {
        // A file that holds no key throws rather than being replaced: a fresh key would not open
        // pictures saved under the old one.
        if (File.Exists(path))
        {
            var key = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return key is { Length: 32 } ? key : throw new IOException(path + " doesn't hold a signature key.");
        }

        var fresh = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(fresh, null, DataProtectionScope.CurrentUser));
        return fresh;
    }
}
