using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Cloud Signature Consortium API a cloud signing account speaks: read a credential, authorize
/// signatures with the person's one-time code (the answer is a SAD), and have hashes signed under
/// that SAD. Every call is a JSON POST under the account's bearer token; a refusal is a
/// <see cref="CscException"/> of the kind the caller acts on.
/// </summary>
internal sealed class CscClient(HttpClient http, string baseUrl, Func<CancellationToken, Task<string>> token)
{
    /// <summary>The service root, always with its trailing slash so endpoint names append.</summary>
    public string BaseUrl { get; } = baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/";

    /// <summary>credentials/info with the whole chain: what <see cref="CloudCredential.FromInfo"/> reads.</summary>
    public Task<JsonObject> CredentialsInfoAsync(string credentialId, CancellationToken ct = default) =>
        PostAsync("credentials/info", new JsonObject
        {
            ["credentialID"] = credentialId,
            ["certificates"] = "chain",
            ["certInfo"] = true,
            ["authInfo"] = true,
        }, ct);

    /// <summary>credentials/list: the account's credential ids.</summary>
    public async Task<IReadOnlyList<string>> CredentialsListAsync(CancellationToken ct = default)
    {
        var answer = await PostAsync("credentials/list", new JsonObject { ["maxResults"] = 100 }, ct).ConfigureAwait(false);
        return [.. (answer["credentialIDs"] as JsonArray ?? []).Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>()];
    }

    /// <summary>credentials/authorize: the SAD for <paramref name="signatures"/> signatures under
    /// <paramref name="otp"/>; <paramref name="hashes"/> names them when they are known.</summary>
    public async Task<string> AuthorizeAsync(string credentialId, int signatures, IReadOnlyList<byte[]>? hashes, string otp, CancellationToken ct = default)
    {
        var body = new JsonObject { ["credentialID"] = credentialId, ["numSignatures"] = signatures, ["OTP"] = otp };
        if (hashes is { Count: > 0 })
            body["hash"] = new JsonArray([.. hashes.Select(h => (JsonNode?)Convert.ToBase64String(h))]);
        var answer = await PostAsync("credentials/authorize", body, ct).ConfigureAwait(false);
        return answer["SAD"] is JsonValue v && v.TryGetValue<string>(out var sad) && sad.Length > 0
            ? sad : throw new CscException(CscErrorKind.Refused, code: "no_sad");
    }

    /// <summary>signatures/signHash: one SHA-256 hash signed with <paramref name="signAlgo"/> (an OID).</summary>
    public async Task<byte[]> SignHashAsync(string credentialId, string sad, byte[] hash, string signAlgo, CancellationToken ct = default)
    {
        var answer = await PostAsync("signatures/signHash", new JsonObject
        {
            ["credentialID"] = credentialId,
            ["SAD"] = sad,
            ["hash"] = new JsonArray(Convert.ToBase64String(hash)),
            ["hashAlgo"] = "2.16.840.1.101.3.4.2.1",
            ["signAlgo"] = signAlgo,
        }, ct).ConfigureAwait(false);
        if (answer["signatures"] is JsonArray { Count: > 0 } list && list[0] is JsonValue v && v.TryGetValue<string>(out var text))
            try { return Convert.FromBase64String(text); } catch (FormatException) { }
        throw new CscException(CscErrorKind.Refused, code: "no_signature");
    }

    async Task<JsonObject> PostAsync(string endpoint, JsonObject body, CancellationToken ct)
    {
        HttpResponseMessage response;
        string text;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + endpoint)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await token(ct).ConfigureAwait(false));
            response = await http.SendAsync(request, ct).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw new CscException(CscErrorKind.Cancelled); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { throw new CscException(CscErrorKind.Network, inner: e); }

        using (response)
        {
            JsonObject? answer = null;
            try { answer = JsonNode.Parse(text) as JsonObject; } catch (System.Text.Json.JsonException) { }
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
                return answer ?? throw new CscException(CscErrorKind.Http, status: status);
            throw Refusal(response.StatusCode, answer);
        }
    }

    /// <summary>What a refusal means: a signed-out token, a wrong code, or the service saying no.</summary>
    internal static CscException Refusal(HttpStatusCode status, JsonObject? answer)
    {
        string S(string k) => answer?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        var code = S("error");
        var why = S("error_description");
        var n = (int)status;
        if (status == HttpStatusCode.Unauthorized || code is "invalid_token" or "expired_token")
            return new CscException(CscErrorKind.SignedOut, code: code, status: n);
        if (code.Contains("otp", StringComparison.OrdinalIgnoreCase) || why.Contains("OTP", StringComparison.OrdinalIgnoreCase))
            return new CscException(CscErrorKind.WrongCode, code: code, status: n);
        if (answer is null || n >= 500)
            return new CscException(CscErrorKind.Http, code: code, status: n);
        return new CscException(CscErrorKind.Refused, CloudSigningText.Refused("SSL.com", why.Length > 0 ? why : code), code, n);
    }
}
