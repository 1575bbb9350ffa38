// Stand-in for the cloud signing account CscClient.cs, CloudSigningSession.cs, CloudSigningAccounts.cs
// and CloudSignDev.cs speak to: the Cloud Signature Consortium API (v0, as SSL.com serves it under
// /csc/v0/). At start it makes a signing key, a certificate for it issued by a CA it also makes,
// an access token and an authenticator (TOTP) secret. credentials/list lists its one credential,
// credentials/info gives the key, the chain and the OTP mode, credentials/authorize checks the
// six-digit code (RFC 6238, SHA-1, 30 s steps, as Totp.cs makes it) and answers a SAD good for
// the signatures asked, and signatures/signHash signs the hashes under it. The account sign-in
// gets a plain stand-in: /oauth2/authorize sends the browser back with a code, /oauth2/token
// trades it for the access token. TimestampServer.cs, in the same app, is the RFC 3161 authority.
// Start: dotnet run --project stubs/CloudSigning -- [port]; ALLELIN_CSC_HOST and
// ALLELIN_TIMESTAMP_HOST=http://127.0.0.1:PORT
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Stubs;

public sealed partial class CloudSigningServer
{
    public WebApplication App { get; }
    public string Url => Loopback.Urls(App)[0];
    /// <summary>The CSC service root the program is given.</summary>
    public string CscUrl => Url + "/csc/v0/";
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>The authenticator secret, base32, as a provider hands it out.</summary>
    public string TotpSecret { get; } = Base32(RandomNumberGenerator.GetBytes(20));
    public string CredentialId { get; } = Guid.NewGuid().ToString();
    /// <summary>The credential's certificate (without its key) and the CA that issued it.</summary>
    public X509Certificate2 Certificate { get; }
    public X509Certificate2 Ca { get; }

    readonly RSA _key = RSA.Create(2048);
    readonly Dictionary<string, (int Left, HashSet<string>? Hashes)> _sads = new();
    readonly HashSet<string> _codes = new();

    public CloudSigningServer(int port = 0)
    {
        (Ca, Certificate) = MakeChain();
        (_tsaCa, _tsa) = MakeTsa();
        App = Loopback.Start(port, app =>
        {
            app.MapPost("/csc/v0/{**endpoint}", async (string endpoint, HttpRequest r) =>
            {
                if (r.Headers.Authorization.ToString() != "Bearer " + Token)
                    return Error(401, "invalid_token", "The access token is not valid");
                if (await JsonNode.ParseAsync(r.Body) is not JsonObject body) return Error(400, "invalid_request", "The body isn't JSON");
                if (endpoint != "credentials/list" && body["credentialID"]?.ToString() != CredentialId)
                    return Error(400, "invalid_request", "Invalid parameter credentialID");
                lock (_sads) return endpoint switch
                {
                    "credentials/list" => Results.Json(new JsonObject { ["credentialIDs"] = new JsonArray(CredentialId) }),
                    "credentials/info" => Results.Json(Info(body)),
                    "credentials/authorize" => Authorize(body),
                    "signatures/signHash" => SignHash(body),
                    _ => Error(404, "invalid_request", "No such endpoint"),
                };
            });
            app.MapGet("/oauth2/authorize", (HttpRequest r) =>
            {
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
                lock (_sads) _codes.Add(code);
                var back = r.Query["redirect_uri"].ToString();
                return Results.Redirect(back + (back.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(r.Query["state"].ToString()));
            });
            app.MapPost("/oauth2/token", async (HttpRequest r) =>
            {
                var form = await r.ReadFormAsync();
                lock (_sads)
                    if (form["grant_type"] == "refresh_token" ? form["refresh_token"] != "refresh-" + Token : !_codes.Remove(form["code"].ToString()))
                        return Error(400, "invalid_grant", "The code is not valid");
                return Results.Json(new { access_token = Token, token_type = "Bearer", expires_in = 3600, refresh_token = "refresh-" + Token });
            });
            MapTimestamps(app);
        });
    }

    static IResult Error(int status, string error, string why) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = why }, statusCode: status);

    JsonObject Info(JsonObject body)
    {
        var chain = new JsonArray(Convert.ToBase64String(Certificate.RawData));
        if (body["certificates"]?.ToString() == "chain") chain.Add(Convert.ToBase64String(Ca.RawData));
        return new JsonObject
        {
            ["key"] = new JsonObject { ["status"] = "enabled", ["algo"] = new JsonArray("1.2.840.113549.1.1.11"), ["len"] = 2048 },
            ["cert"] = new JsonObject
            {
                ["status"] = "valid", ["certificates"] = chain, ["issuerDN"] = Certificate.Issuer, ["subjectDN"] = Certificate.Subject,
                ["serialNumber"] = Certificate.SerialNumber, ["validFrom"] = Certificate.NotBefore.ToUniversalTime().ToString("yyyyMMddHHmmss'Z'"),
                ["validTo"] = Certificate.NotAfter.ToUniversalTime().ToString("yyyyMMddHHmmss'Z'"),
            },
            ["authMode"] = "explicit",
            ["OTP"] = new JsonObject { ["presence"] = "true", ["type"] = "totp", ["format"] = "N", ["label"] = "Authenticator code", ["ID"] = "totp" },
            ["multisign"] = 100,
        };
    }

    IResult Authorize(JsonObject body)
    {
        var otp = body["OTP"]?.ToString() ?? "";
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        // The step before and after are taken too, for a clock a little off.
        if (otp.Length != 6 || !new[] { now - 1, now, now + 1 }.Any(step => Code(step) == otp))
            return Error(400, "invalid_otp", "The OTP is invalid");
        var count = body["numSignatures"] is JsonValue n && n.TryGetValue<int>(out var c) && c > 0 ? c : 1;
        var hashes = body["hash"] is JsonArray list ? list.Select(h => h!.ToString()).ToHashSet() : null;
        if (hashes != null && hashes.Count != count) return Error(400, "invalid_request", "numSignatures doesn't match the hashes");
        var sad = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        _sads[sad] = (count, hashes);
        return Results.Json(new JsonObject { ["SAD"] = sad, ["expiresIn"] = 300 });
    }

    IResult SignHash(JsonObject body)
    {
        var sad = body["SAD"]?.ToString() ?? "";
        if (!_sads.TryGetValue(sad, out var grant)) return Error(400, "invalid_request", "Invalid SAD");
        if (body["hashAlgo"]?.ToString() != "2.16.840.1.101.3.4.2.1" || body["signAlgo"]?.ToString() != "1.2.840.113549.1.1.11")
            return Error(400, "invalid_request", "Only RSA with SHA-256 is signed here");
        var hashes = (body["hash"] as JsonArray ?? []).Select(h => h!.ToString()).ToList();
        if (hashes.Count == 0 || hashes.Count > grant.Left) return Error(400, "invalid_request", "The SAD doesn't cover these signatures");
        if (grant.Hashes != null && hashes.Any(h => !grant.Hashes.Contains(h))) return Error(400, "invalid_request", "The hash wasn't authorized");
        var signatures = new JsonArray();
        foreach (var h in hashes)
        {
            var hash = Convert.FromBase64String(h);
            if (hash.Length != 32) return Error(400, "invalid_request", "Invalid hash length");
            signatures.Add(Convert.ToBase64String(_key.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
        }
        if ((grant.Left -= hashes.Count) == 0) _sads.Remove(sad); else _sads[sad] = grant;
        return Results.Json(new JsonObject { ["signatures"] = signatures });
    }

    /// <summary>RFC 6238 with HMAC-SHA-1: the code for one 30-second step.</summary>
    string Code(long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(Unbase32(TotpSecret), counter);
        var at = hash[^1] & 0x0F;
        var value = ((hash[at] & 0x7F) << 24) | (hash[at + 1] << 16) | (hash[at + 2] << 8) | hash[at + 3];
        return (value % 1_000_000).ToString("D6");
    }

    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    static string Base32(byte[] data)
    {
        var text = new System.Text.StringBuilder();
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            int value = 0;
            for (int i = 0; i < 5; i++)
                value = (value << 1) | (bit + i < data.Length * 8 ? (data[(bit + i) / 8] >> (7 - (bit + i) % 8)) & 1 : 0);
            text.Append(Alphabet[value]);
        }
        return text.ToString();
    }

    static byte[] Unbase32(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text)
        {
            buffer = (buffer << 5) | Alphabet.IndexOf(c);
            if ((bits += 5) >= 8) bytes.Add((byte)(buffer >> (bits -= 8)));
        }
        return [.. bytes];
    }

    /// <summary>A CA, and the signer's certificate it issues for the key: fit for document signing.</summary>
    (X509Certificate2 Ca, X509Certificate2 Leaf) MakeChain()
    {
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Stand-in Signing CA, O=Allelin stubs", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        using var ca = caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        var request = new CertificateRequest("CN=Stand-in Signer, E=signer@stubs.invalid, O=Allelin stubs", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.4"), new Oid("1.3.6.1.5.5.7.3.36"), new Oid("1.3.6.1.4.1.311.10.3.12")], false));
        var leaf = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(8));
        return (X509CertificateLoader.LoadCertificate(ca.RawData), leaf);
    }

    public static Task Main(string[] args)
    {
        var server = new CloudSigningServer(Loopback.Port(args));
        return Loopback.RunAsync("Cloud signing stand-in (CSC under /csc/v0/, time stamps at /)", server.App,
            $"token {server.Token}, credential {server.CredentialId}, authenticator secret {server.TotpSecret}");
    }
}
