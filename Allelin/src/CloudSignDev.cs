using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One cloud signature from a developer's shell, for testing the signing path without the UI.
///
/// Behind --sign-cloud and the cloud-signing feature flag: the JSON after the flag names the
/// CSC service, its token, the credential, the file to sign and where the CMS goes, and the
/// result is one {"ok":...} line on the log.
/// </summary>
internal static class CloudSignDev
{
    public const string Flag = "--sign-cloud";

    /// Whether args ask for it.
    public static bool Requested(string[] args)
    {
        var at = Array.IndexOf(args, Flag);
        // The flag only counts when a value follows it.
        return at >= 0 && at + 1 < args.Length;
    }

    /// Data signed with the spec's credential and written to out; a {"ok":...} line either way
    /// so a shell can check which. Needs csc, token, credentialID, data and out; otp, totpSecret
    /// and tsa (a URL, or false for none) are optional.
    public static int Run(string[] args, TextWriter log, HttpClient? http = null)
    {
        // Every refusal is one {"ok":false,"error":...} line and exit code 1.
        int Refuse(string why) { log.WriteLine("[sign-cloud] " + Outcome(false, why).ToJsonString()); return 1; }

        if (!CloudSigningFeature.Shown)
            return Refuse("cloud signing is off (ALLELIN_CLOUD_SIGNING=1)");

        JsonObject spec;
        try
        {
            // JSON that parses but isn't an object is refused with the same "bad json" prefix.
            spec = JsonNode.Parse(args[Array.IndexOf(args, Flag) + 1]) as JsonObject ?? throw new JsonException("not an object");
        }
        catch (JsonException e)
        {
            return Refuse("bad json: " + e.Message);
        }
        // A missing key or a non-string value gives "", so absent and empty are treated alike.
        string S(string k) => spec[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

        if (S("csc").Length is 0 || S("token").Length is 0 || S("credentialID").Length is 0 || S("data").Length is 0 || S("out").Length is 0)
            return Refuse("csc, token, credentialID, data and out are needed");

        http ??= CloudHttp.Shared;
        var token = S("token");
        // The token from the spec is returned for every request, and the cancellation token is
        // ignored.
        var csc = new CscClient(http, S("csc"), _ => Task.FromResult(token)); // Standalone by design.

        try
        {
            var info = csc.CredentialsInfoAsync(S("credentialID")).ConfigureAwait(false).GetAwaiter().GetResult();
            // FromInfo gives null for a credential that can't sign documents.
            var cloud = CloudCredential.FromInfo("dev", S("credentialID"), info, csc.BaseUrl) ?? throw new SignFailure("the credential can't sign documents");

            var otp = S("otp");
            var secret = S("totpSecret");
            // A given otp is answered to every ask, so a wrong one fails all tries. A secret
            // computes the current code at each ask. With neither, null cancels.
            string? Ask(CodeRequest a) => otp.Length > 0 ? otp : secret.Length > 0 ? Totp.Code(secret, DateTimeOffset.UtcNow) : null;

            // Only an explicit false turns receipts off. A non-empty string replaces the default
            // authority, and anything else uses the default.
            var tsa = spec["tsa"] is JsonValue { } value && value.TryGetValue<bool>(out var on) && !on ? null
                : S("tsa").Length > 0 ? S("tsa") : CloudConfig.Env("ALLELIN_TIMESTAMP_HOST") ?? "http://ts.ssl.com";

            var session = new CloudSigningSession(cloud, csc, Ask, timestamp: tsa is null ? null : si => Rfc3161.Fetch(http!, tsa, si));
            var cms = session.Sign(File.ReadAllBytes(S("data")));
            File.WriteAllBytes(S("out"), cms);

            var stamped = false;
            var decoded = new System.Security.Cryptography.Pkcs.SignedCms();
            decoded.Decode(cms);
            // The written CMS is read back because CloudCms drops the receipt silently when the
            // fetch fails or it doesn't fit.
            foreach (var attribute in decoded.SignerInfos[0].UnsignedAttributes)
                stamped |= attribute.Oid.Value == Rfc3161.TokenAttribute;
            log.WriteLine("[sign-cloud] " + new JsonObject { ["ok"] = true, ["bytes"] = cms.Length, ["timestamped"] = stamped, ["signer"] = cloud.Name, ["out"] = S("out") }.ToJsonString());
            return 0;
        }
        catch (Exception e) when (e is SignFailure or CscException or System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            return Refuse(e.Message);
        }
    }

    /// <summary>
    /// The error key appears only when an error is given.
    /// </summary>
    internal static JsonObject Outcome(bool ok, string? error = null) =>
        error is null ? new() { ["ok"] = ok } : new() { ["ok"] = ok, ["error"] = error };
}
