using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Signature pictures in the Tool Chest are kept sealed in the settings file: each entry that
/// carries a signature is stored as <c>sealed:v1:</c> and the AES-GCM sealing of its JSON, with the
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

    static string? Seal(string entry)
    {
        if (Key() is not { } key) return null;
        var plain = Encoding.UTF8.GetBytes(entry);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[plain.Length];
        using var aes = new AesGcm(key, tag.Length);
        aes.Encrypt(nonce, plain, cipher, tag);
        return Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    static string? Open(string sealedEntry)
    {
        if (Key() is not { } key) return null;
        try
        {
            var all = Convert.FromBase64String(sealedEntry[Prefix.Length..]);
            int n = AesGcm.NonceByteSizes.MaxSize, t = AesGcm.TagByteSizes.MaxSize;
            if (all.Length < n + t) return null;
            var plain = new byte[all.Length - n - t];
            using var aes = new AesGcm(key, t);
            aes.Decrypt(all.AsSpan(0, n), all.AsSpan(n + t), all.AsSpan(n, t), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>The question asked before entries leave this computer with their signature pictures, or null when none has one.</summary>
    public static string? ExportWarning(IEnumerable<JsonObject> entries) =>
        entries.Count(ProfileFile.IsSignature) is var n and > 0
            ? $"{n} of these tools carr{(n == 1 ? "ies a signature picture" : "y signature pictures")}. Anyone with the exported file can place the signature{(n == 1 ? "" : "s")}."
            : null;
}
