using System.Net.Http;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Connects an SSL.com signing account: the browser consent (through the relay, or straight back to
/// the loopback address), the code traded for tokens, and the account's credentials read through
/// CSC; only those that can sign documents are kept.
/// </summary>
internal static class CloudSigningSignIn
{
    /// <summary>The credentials added; empty when the account holds none that can sign documents.</summary>
    public static async Task<IReadOnlyList<CloudCredential>> RunAsync(CloudSigningAccounts accounts, Action<string> openBrowser,
        CancellationToken ct, HttpClient? http = null)
    {
        if (!SigningConfig.IsConfigured) throw new CloudException(CloudErrorKind.NotConfigured);
        http ??= CloudHttp.Shared;
        using var receiver = LoopbackReceiver.Start(SigningConfig.RedirectPorts, SigningConfig.RedirectPath);
        receiver.SignedInText = CloudSigningText.BrowserConnected;
        var verifier = OAuthPkce.NewVerifier();
        var state = SigningConfig.DesktopState(receiver.Port, OAuthPkce.NewState());
        var redirect = SigningConfig.DesktopRedirect(receiver.Port);
        openBrowser(SigningConfig.AuthorizeUrl + "?" + string.Join("&", new[]
        {
            ("response_type", "code"), ("client_id", SigningConfig.ClientId), ("redirect_uri", redirect), ("scope", SigningConfig.Scope),
            ("state", state), ("code_challenge", OAuthPkce.Challenge(verifier)), ("code_challenge_method", "S256"),
        }.Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2))));

        var answer = await receiver.WaitAsync(state, SigningConfig.ProviderName, ct).ConfigureAwait(false);
        if (answer.Code is not { } code)
        {
            if (answer.Error is "access_denied" or "user_cancelled" or "consent_required") throw new CloudException(CloudErrorKind.Cancelled);
            throw new CloudException(CloudErrorKind.Refused,
                CloudWords.SignInRefused(SigningConfig.ProviderName, answer.Description is { Length: > 0 } d ? d : answer.Error ?? ""));
        }
        var form = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "authorization_code"), new("code", code), new("redirect_uri", redirect),
            new("code_verifier", verifier), new("client_id", SigningConfig.ClientId),
        };
        if (SigningConfig.ClientSecret.Length > 0) form.Add(new("client_secret", SigningConfig.ClientSecret));
        var tokens = await PostTokenAsync(http, form, null, ct).ConfigureAwait(false);

        var csc = new CscClient(http, SigningConfig.CscBaseUrl, _ => Task.FromResult(tokens.Access));
        // CSC gives no account id: the account is known by its credential ids.
        var ids = await csc.CredentialsListAsync(ct).ConfigureAwait(false);
        var accountId = ids.Count > 0 ? string.Join(",", ids.Order(StringComparer.Ordinal)) : state;
        var credentials = new List<CloudCredential>();
        foreach (var id in ids)
            if (CloudCredential.FromInfo(accountId, id, await csc.CredentialsInfoAsync(id, ct).ConfigureAwait(false), csc.BaseUrl) is { } credential)
                credentials.Add(credential);
        if (credentials.Count > 0) accounts.Add(accountId, tokens, credentials);
        return credentials;
    }

    /// <summary>Forgets the credential's account here (its tokens and every credential it holds).</summary>
    public static Task DisconnectAsync(CloudSigningAccounts accounts, CloudCredential credential)
    {
        accounts.Remove(credential.AccountID);
        return Task.CompletedTask;
    }

    /// <summary>The sentence a failure is shown as.</summary>
    public static string Reason(Exception e) =>
        e is CloudException { Kind: CloudErrorKind.Cancelled } or CscException { Kind: CscErrorKind.Cancelled } ? CloudSigningText.Cancelled : e.Message;

    /// <summary>A token request (code or refresh grant); a refused grant is a signed-out account.</summary>
    public static async Task<CloudTokens> PostTokenAsync(HttpClient http, List<KeyValuePair<string, string>> form, string? keepRefresh, CancellationToken ct)
    {
        HttpResponseMessage response;
        string text;
        try
        {
            response = await http.PostAsync(SigningConfig.TokenUrl, new FormUrlEncodedContent(form), ct).ConfigureAwait(false);
            text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw new CscException(CscErrorKind.Cancelled); }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { throw new CscException(CscErrorKind.Network, inner: e); }
        using (response)
        {
            JsonObject? answer = null;
            try { answer = JsonNode.Parse(text) as JsonObject; } catch (System.Text.Json.JsonException) { }
            if (response.IsSuccessStatusCode && answer is not null)
                try { return CloudTokens.FromResponse(answer, keepRefresh, DateTimeOffset.UtcNow); }
                catch (FormatException) { }
            if (answer?["error"] is JsonValue v && v.TryGetValue<string>(out var error) && error == "invalid_grant")
                throw new CscException(CscErrorKind.SignedOut, code: error, status: (int)response.StatusCode);
            throw CscClient.Refusal(response.StatusCode, answer);
        }
    }
}
