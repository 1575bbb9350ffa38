/*
 * Builds a provider's consent address and runs the token endpoint's code and refresh grants,
 * turning the answers into CloudTokens or CloudExceptions; it also sends a best-effort revocation.
 * AuthorizeUrl and ExchangeAsync rely on one PKCE pair: the challenge sent to the browser must
 * match the verifier later traded with the code, and both leave the PKCE fields out for a provider
 * whose info says it doesn't use PKCE. Both grants go through PostAsync, which adds the client
 * credentials and sorts failures into signed-out and refused.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The OAuth 2.0 authorization-code exchange each provider's row describes: the consent
/// address, the code and refresh grants at the token endpoint, and the revocation.</summary>
internal static class CloudOAuth
{
    public static string AuthorizeUrl(CloudProvider provider, string clientId, string redirectUri, string state, string challenge,
        CloudPickerMode? picker = null, string? loginHint = null)
    {
        var info = CloudProviders.Info(provider);
        var query = new List<(string, string)>
        {
            ("response_type", "code"), ("client_id", clientId), ("redirect_uri", redirectUri), ("state", state),
        };
        // The scope parameter is left out altogether when the provider's scope string is empty.
        var scopes = CloudProviders.Scopes(provider);
        if (scopes.Length > 0) query.Add(("scope", scopes));
        if (info.UsesPkce) { query.Add(("code_challenge", challenge)); query.Add(("code_challenge_method", "S256")); }
        // Refresh tokens: Google gives one only offline, Dropbox only with offline access.
        if (provider == CloudProvider.GoogleDrive) { query.Add(("access_type", "offline")); query.Add(("prompt", "consent")); }
        if (provider == CloudProvider.Dropbox) query.Add(("token_access_type", "offline"));
        // A null or empty hint adds nothing.
        if (loginHint is { Length: > 0 }) query.Add(("login_hint", loginHint));
        var url = CloudProviders.AuthorizeUrl(provider);
        // Every value is percent-escaped, and the joining character depends on the provider's
        // address: a base that already carries a query gets '&' before the pairs, any other gets
        // '?'.
        return url + (url.Contains('?') ? "&" : "?") + string.Join("&", query.Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2)));
    }

    public static Task<CloudTokens> ExchangeAsync(HttpClient http, CloudProvider provider, string code, string redirectUri, string verifier, CancellationToken ct)
    {
        var form = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "authorization_code"), new("code", code), new("redirect_uri", redirectUri),
        };
        // The verifier goes only to PKCE providers, pairing with the challenge AuthorizeUrl sent,
        // and redirect_uri must be the same one the consent address carried.
        if (CloudProviders.Info(provider).UsesPkce) form.Add(new("code_verifier", verifier));
        return PostAsync(http, provider, form, null, ct);
    }

    /// <summary>
    /// The current refresh token is passed as keepRefresh, so an answer without a new one keeps the
    /// old one in the returned tokens.
    /// </summary>
    public static Task<CloudTokens> RefreshAsync(HttpClient http, CloudProvider provider, string refresh, CancellationToken ct) =>
        PostAsync(http, provider, [new("grant_type", "refresh_token"), new("refresh_token", refresh)], refresh, ct);

    /// <summary>Tells the service to forget the tokens; a service with no revocation endpoint needs nothing.</summary>
    public static async Task RevokeAsync(HttpClient http, CloudProvider provider, CloudTokens tokens)
    {
        if (CloudProviders.Info(provider).RevokeUrl is not { Length: > 0 } url) return;
        try
        {
            // When ALLELIN_CLOUD_HOST is set, only the path of the revocation address is kept and
            // put after that host; otherwise the address is used as given.
            using var request = new HttpRequestMessage(HttpMethod.Post, CloudConfig.Env("ALLELIN_CLOUD_HOST") is { } host ? host + new Uri(url).AbsolutePath : url)
            {
                // The refresh token is revoked when there is one, else the access token.
                Content = new FormUrlEncodedContent([new("token", tokens.Refresh ?? tokens.Access)]),
            };
            request.Headers.Authorization = new("Bearer", tokens.Access);
            // The answer's status is not looked at; only send failures are caught below.
            using var _ = await http.SendAsync(request).ConfigureAwait(false);
        }
        catch (HttpRequestException) { } // signing out here goes on; the service forgets unused tokens in time
        catch (TaskCanceledException) { }
    }

    static async Task<CloudTokens> PostAsync(HttpClient http, CloudProvider provider, List<KeyValuePair<string, string>> form, string? keepRefresh, CancellationToken ct)
    {
        // The client credentials are added to the caller's own list, and a secret goes in only
        // when one is configured.
        form.Add(new("client_id", CloudConfig.ClientId(provider)));
        if (CloudConfig.ClientSecret(provider) is { Length: > 0 } secret) form.Add(new("client_secret", secret));
        string text;
        int status;
        try
        {
            // The body is read whatever the status, since error answers carry their reason as
            // JSON; any failure sending or reading becomes a CloudException through From.
            using var response = await http.PostAsync(CloudProviders.TokenUrl(provider), new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
            status = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) { throw CloudException.From(e); }
        JsonObject? answer = null;
        // A body that isn't a JSON object leaves answer null, so the checks below see an empty
        // error code.
        try { answer = JsonNode.Parse(text) as JsonObject; } catch (System.Text.Json.JsonException) { }
        // A 2xx answer without an access_token surfaces as an Http error carrying the status.
        if (status is >= 200 and < 300 && answer is not null)
            try { return CloudTokens.FromResponse(answer, keepRefresh, DateTimeOffset.UtcNow); }
            catch (FormatException e) { throw new CloudException(CloudErrorKind.Http, e.Message, status); }
        var error = answer is null ? "" : CloudAccount.Str(answer, "error");
        // A refused grant means the sign-in is no longer good.
        if (error is "invalid_grant" or "unauthorized_client" || status == 401)
            throw new CloudException(CloudErrorKind.SignedOut, error, status);
        // The reason shown is error_description when non-empty, else the error code, and empty
        // when the body wasn't a JSON object.
        var why = answer is null ? "" : CloudAccount.Str(answer, "error_description") is { Length: > 0 } d ? d : error;
        throw new CloudException(CloudErrorKind.Refused, CloudWords.SignInRefused(CloudProviders.Name(provider), why), status);
    }
}
