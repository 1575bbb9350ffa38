using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Signature pictures in the Tool Chest are kept sealed in the settings file: each entry that
/// carries a signature is stored as <c>sealed:v1:</c> and its JSON encrypted (AES) and authenticated (HMAC-SHA256), with the
/// key the platform's <see cref="Provider"/> keeps (the keyring on Linux). Other entries stay plain.
/// </summary>
internal static class SignatureVault
{
    const string Prefix = "sealed:v1:";

    /// <summary>Where the key comes from; set at launch before any entry is opened.</summary>
    public static ISignatureKeyProvider? Provider { get; set; }

    static byte[]? _key;

    static byte[]? Key()
    {
        if (_key != null || Provider == null) return _key;
        try { return _key = Provider.Key(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
    }

    static bool IsSignature(string entry)
    {
        try { return JsonNode.Parse(entry) is JsonObject o && ProfileFile.IsSignature(o); }
        catch (JsonException) { return false; }
    }

    /// <summary>The entries in working form. <paramref name="missed"/> tells that a signature was
    /// stored plain, so the caller seals the chest again.</summary>
    public static List<string> OpenAll(IEnumerable<string> stored, out bool missed)
    {
        missed = false;
        var open = new List<string>();
        foreach (var entry in stored)
        {
            if (!entry.StartsWith(Prefix, StringComparison.Ordinal))
            {
                missed |= IsSignature(entry) && Key() != null;
                open.Add(entry);
                continue;
            }
            // A sealing this key can't open stays as it is, so it isn't lost.
            open.Add(Open(entry) ?? entry);
        }
        return open;
    }

    /// <summary>The entries as stored: signatures sealed when there is a key.</summary>
    public static List<string> SealAll(IEnumerable<string> entries) =>
        entries.Select(e => !e.StartsWith(Prefix, StringComparison.Ordinal) && IsSignature(e) && Seal(e) is { } s ? s : e).ToList();

    // The key gives two: one encrypts (AES-CBC), the other authenticates what was encrypted (HMAC-SHA256).
    static (byte[] Encrypt, byte[] Mac) Keys(byte[] key)
    {
        using var derive = new HMACSHA256(key);
        return (derive.ComputeHash(Encoding.ASCII.GetBytes("encrypt")), derive.ComputeHash(Encoding.ASCII.GetBytes("mac")));
    }

    static string? Seal(string entry)
    {
        if (Key() is not { } key) return null;
        var (encrypt, mac) = Keys(key);
        using var aes = Aes.Create();
        aes.Key = encrypt;
        aes.GenerateIV();
        byte[] cipher;
        using (var encryptor = aes.CreateEncryptor())
        {
            var plain = Encoding.UTF8.GetBytes(entry);
            cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
        }
        byte[] body = [.. aes.IV, .. cipher];
        using var hmac = new HMACSHA256(mac);
        return Prefix + Convert.ToBase64String([.. hmac.ComputeHash(body), .. body]);
    }

    static string? Open(string sealedEntry)
    {
        if (Key() is not { } key) return null;
        try
        {
            var all = Convert.FromBase64String(sealedEntry.Substring(Prefix.Length));
            if (all.Length < 32 + 16 + 16) return null;
            var (encrypt, mac) = Keys(key);
            var body = all.Skip(32).ToArray();
            using (var hmac = new HMACSHA256(mac))
            {
                if (!Same(hmac.ComputeHash(body), all.Take(32).ToArray())) return null;
            }
            using var aes = Aes.Create();
            aes.Key = encrypt;
            aes.IV = body.Take(16).ToArray();
            using var decryptor = aes.CreateDecryptor();
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, 16, body.Length - 16));
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException) { return null; }
    }

    // Compares in the same time whatever bytes differ.
    static bool Same(byte[] a, byte[] b)
    {
        var differ = a.Length ^ b.Length;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++) differ |= a[i] ^ b[i];
        return differ == 0;
    }

    /// <summary>The question asked before entries leave this computer with their signature pictures, or null when none has one.</summary>
    public static string? ExportWarning(IEnumerable<JsonObject> entries) =>
        entries.Count(ProfileFile.IsSignature) is var n and > 0
            ? $"{n} of these tools carr{(n == 1 ? "ies a signature picture" : "y signature pictures")}. Anyone with the exported file can place the signature{(n == 1 ? "" : "s")}."
            : null;
}
