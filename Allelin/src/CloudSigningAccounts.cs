/*
 * Keeps cloud signing credentials as JSON entries in the settings array and each account's tokens
 * as one document in a token store, and turns the credentials into signing identities.
 * CloudCredential converts between a settings entry and a record. It also builds one from a
 * provider info response after checking the key status, the certificate status and the leaf's
 * signing usage. CloudSigningAccounts runs its read-modify-write of both stores under one lock and
 * replaces an account's credentials as a whole. AccessTokenAsync returns the stored access token,
 * or refreshes it with a refresh-token grant and stores the result; Identities reads from Shared,
 * which stays null until Configure runs.
 */
namespace Allelin;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

/// Credentials parsed defensively: a stored entry that cannot be used
/// parses to null rather than throwing.
internal sealed record CloudCredential(
    string AccountID,
    string CredentialID,
    string Name,
    string Issuer,
    DateTime Expires,
    IReadOnlyList<byte[]> Chain,
    string KeyAlgorithm,
    string Csc,
    string Provider = "sslcom"
) {
    public const string RsaSha256 = "1.2.840.113549.1.1.11";
    public const string EcdsaSha256 = "1.2.840.10045.4.3.2";

    /// <summary>
    /// The default provider value "sslcom" gets a display name, and any other provider string is
    /// shown exactly as stored.
    /// </summary>
    public string ProviderName => Provider == "sslcom" ? "SSL.com" : Provider;
    public string Title => CloudSigningText.CertificateTitle(Name, ProviderName, Expires);
    /// <summary>
    /// Only "ec" selects the ECDSA OID; every other value, including an empty one, signs with the
    /// RSA OID.
    /// </summary>
    public string SignAlgo => KeyAlgorithm == "ec" ? EcdsaSha256 : RsaSha256;

    /// <summary>
    /// Chain[0] is the leaf, and Parse and FromInfo both reject an empty chain. Each call builds a
    /// new certificate object from the stored bytes.
    /// </summary>
    public System.Security.Cryptography.X509Certificates.X509Certificate2 Leaf() => new(Chain[0]);

    public System.Security.Cryptography.X509Certificates.X509Certificate2Collection Intermediates() {
        var collection = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
        // Every certificate after the leaf is treated as an intermediate, kept in stored order.
        foreach (var certificate in Chain.Skip(1)) collection.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate));
        return collection;
    }

    /// <summary>
    /// Expires is written as UTC with a literal Z, for example 2030-01-31T12:00:00Z, which Parse
    /// reads back with AssumeUniversal and AdjustToUniversal, so the instant survives a round trip.
    /// </summary>
    public JsonObject ToJson() => new() {
        ["provider"] = Provider,
        ["accountID"] = AccountID,
        ["credentialID"] = CredentialID,
        ["name"] = Name,
        ["issuer"] = Issuer,
        ["expires"] = Expires.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
        ["chain"] = new JsonArray([.. Chain.Select(certificate => (JsonNode?)Convert.ToBase64String(certificate))]),
        ["keyAlgorithm"] = KeyAlgorithm,
        ["csc"] = Csc,
    };

    public static CloudCredential? Parse(JsonNode? node) {
        if (node is not JsonObject o) return null;
        // S returns "" for a missing or non-string field, so the null-forgiving uses of its
        // results below never see null.
        string? S(string f) => o[f] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        var chain = new List<byte[]>();
        // A missing or non-array chain counts as empty and non-string items are skipped, but one
        // string that is not valid base64 rejects the whole entry.
        foreach (var item in o["chain"] as JsonArray ?? [])
            if (item is JsonValue v && v.TryGetValue<string>(out var text)) {
                try {
                    chain.Add(Convert.FromBase64String(text));
                } catch (FormatException) {
                    return null;
                }
            }

        if (S("accountID")!.Length == 0 || S("credentialID")!.Length == 0 || chain.Count == 0) return null;
        if (!DateTime.TryParse(S("expires"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var expires)) return null;
        var provider = S("provider") ?? "";
        // keyAlgorithm is normalised to "ec" or "rsa". An empty csc falls back to
        // SigningConfig.CscBaseUrl and an empty provider to "sslcom", so entries without those
        // fields still load.
        return new(S("accountID")!, S("credentialID")!, S("name")!, S("issuer")!, expires, chain,
            S("keyAlgorithm") == "ec" ? "ec" : "rsa",
            S("csc")!.Length > 0 ? S("csc")! : SigningConfig.CscBaseUrl,
            provider.Length > 0 ? provider : "sslcom");
    }

    /// Parse an SSL.com info resource into a usable credential, or null
    /// if unusable. Status strings are treated case-sensitively.
    public static CloudCredential? FromInfo(string accountId, string credentialId, JsonObject info, string csc, DateTime? now = null) {
        // Only a status that is present and differs from "enabled" rejects; a missing key object
        // or status passes this check.
        if (info["key"] is JsonObject key && key["status"] is JsonValue v && v.TryGetValue<string>(out var status) && status != "enabled") return null;
        if (info["cert"] is not JsonObject cert) return null;
        // As with the key, a missing certificate status passes, and only a present value other
        // than "valid" rejects.
        if (cert["status"] is JsonValue cv && cv.TryGetValue<string>(out var certStatus) && certStatus != "valid") return null;
        var chain = new List<byte[]>();
        foreach (var node in cert["certificates"] as JsonArray ?? [])
            if (node is JsonValue val && val.TryGetValue<string>(out var text)) {
                try {
                    chain.Add(Convert.FromBase64String(text));
                } catch (FormatException) {
                    return null;
                }
            }

        if (chain.Count == 0) return null;

        try {
            // The leaf object is disposed at the end of this block, while the returned record
            // keeps only the raw chain bytes.
            using var leaf = new System.Security.Cryptography.X509Certificates.X509Certificate2(chain[0]);
            if (!DigitalSign.UsageAllowsSigning(leaf, now)) return null;
            // The subject's simple name becomes Name, or "Certificate" when it is empty, and the
            // issuer's simple name becomes Issuer.
            var handle = leaf.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
            var algorithm = leaf.PublicKey.Oid.Value == "1.2.840.10045.2.1" ? "ec" : "rsa";
            return new CloudCredential(accountId, credentialId, string.IsNullOrEmpty(handle) ? "Certificate" : handle!,
                leaf.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true) ?? "",
                leaf.NotAfter.ToUniversalTime(), chain, algorithm, csc, "sslcom");
        } catch (System.Security.Cryptography.CryptographicException) {
            return null;
        }
    }
}

/// The enrolled SSL.com accounts (their certificates ride the settings
/// cloudSigningCredentials array) and their tokens, one document each in
/// the item store.
internal sealed class CloudSigningAccounts {
    /// <summary>
    /// Guards each read-modify-write of the settings array and each token write, so concurrent Add
    /// and Remove calls do not overwrite each other's entries.
    /// </summary>
    private readonly object _gate = new();
    private readonly ICloudTokenStore _store;
    private readonly Func<JsonArray> _load;
    private readonly Action<JsonArray> _save;

    public static CloudSigningAccounts? Shared { get; private set; }

    public static void Configure(ICloudTokenStore store) {
        Shared = new CloudSigningAccounts(
            store,
            () => AppSettings.CloudSigningCredentialsJson,
            AppSettings.SetCloudSigningCredentials);
    }

    public CloudSigningAccounts(ICloudTokenStore store, Func<JsonArray> load, Action<JsonArray> save) { _store = store; _load = load; _save = save;
    }

    public IReadOnlyList<CloudCredential> All {
        get {
            lock (_gate) return Read();
        }
    }

    /// <summary>
    /// Unparseable entries are dropped, and entries with the same account and credential ID
    /// collapse to the last one in array order, so [A/1 first, A/1 second] reads as [A/1 second].
    /// </summary>
    private List<CloudCredential> Read() => [.. _load()
        .Select(CloudCredential.Parse)
        .OfType<CloudCredential>()
        .GroupBy(c => c.AccountID + "\n" + c.CredentialID)
        .Select(g => g.Last())];

    /// <summary>
    /// The whole settings array is replaced, never patched.
    /// </summary>
    private void Write(IEnumerable<CloudCredential> list) {
        var array = new JsonArray();
        foreach (var credential in list) array.Add(credential.ToJson());
        _save(array);
    }

    public void Add(string accountId, CloudTokens tokens, IReadOnlyList<CloudCredential> credentials) {
        lock (_gate) {
            _store.Set(SigningConfig.TokenKey(accountId), tokens.ToJson());
            // All of the account's earlier credentials are replaced: stored A/1, A/2, B/1 followed
            // by Add(A, [A/3]) leaves B/1, A/3.
            Write([.. Read().Where(c => c.AccountID != accountId), .. credentials]);
        }
    }

    public void Remove(string accountId) {
        lock (_gate) {
            // I/O and access errors while deleting the token are swallowed, so the account's
            // credentials are still removed from settings.
            try {
                _store.Remove(SigningConfig.TokenKey(accountId));
            } catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) {
            }

            Write(Read().Where(c => c.AccountID != accountId));
        }
    }

    public CloudTokens? Tokens(string accountId) => CloudTokens.Parse(_store.Get(SigningConfig.TokenKey(accountId)));

    public async Task<string> AccessTokenAsync(string accountId, HttpClient http, CancellationToken ct) {
        var tokenJson = Tokens(accountId) ?? throw new CscException(CscErrorKind.SignedOut);
        // An unexpired token is returned as is, and so is an expired one when no refresh token is
        // stored.
        if (!tokenJson.Expired(DateTimeOffset.UtcNow) || tokenJson.Refresh is not { } refresh) return tokenJson.Access;
        var pairs = new List<KeyValuePair<string, string>> {
            new("grant_type", "refresh_token"),
            new("refresh_token", refresh),
            new("client_id", SigningConfig.ClientId),
        };
        // client_secret is sent only when a non-empty one is configured.
        if (SigningConfig.ClientSecret.Length > 0) pairs.Add(new("client_secret", SigningConfig.ClientSecret));
        var refreshed = await CloudSigningSignIn.PostTokenAsync(http, pairs, refresh, ct).ConfigureAwait(false);
        // Only the store write is locked; the network call runs outside the lock, since C# forbids
        // await inside a lock block.
        lock (_gate) _store.Set(SigningConfig.TokenKey(accountId), refreshed.ToJson());
        return refreshed.Access;
    }

    /// Certificates usable right now: not past notAfter in UTC.
    public static IEnumerable<SigningIdentity> Identities(DateTime? now = null) {
        if (Shared is null) yield break;
        // Stored Expires values are already UTC, so the cut-off is converted to UTC before
        // comparing.
        var at = (now ?? DateTime.UtcNow).ToUniversalTime();

        foreach (var credential in Shared.All) {
            // The comparison is strict, so a credential expiring exactly at the cut-off is still
            // yielded.
            if (credential.Expires < at) continue;
            System.Security.Cryptography.X509Certificates.X509Certificate2 leaf;
            // A credential whose leaf cannot be decoded is skipped instead of ending the
            // enumeration.
            try {
                leaf = credential.Leaf();
            } catch (System.Security.Cryptography.CryptographicException) {
                continue;
            }

            var mail = leaf.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.EmailName, false);
            // An empty email name becomes null in the identity.
            yield return new(leaf, credential.Name, string.IsNullOrEmpty(mail) ? null : mail, credential.Issuer, credential.Expires, null, CloudSigner: credential);
        }
    }
}

/// Identity list and sign call errors. code is the CSC error code or ""
/// when unknown.
internal sealed class CscException : Exception {
    public CscErrorKind Kind { get; }
    public string Code { get; }
    public int Status { get; }

    /// <summary>
    /// When no message is given, the text comes from CloudSigningText.ForKind, built from the kind
    /// and the HTTP status.
    /// </summary>
    public CscException(CscErrorKind kind, string message = "", string code = "", int status = 0, Exception? inner = null)
        : base(message.Length > 0 ? message : CloudSigningText.ForKind(kind, "SSL.com", "", status), inner) {
        Kind = kind;
        Code = code;
        Status = status;
    }
}
