/*
 * Drives CloudTransport against a fake handler that answers from a list of statuses and records
 * the bearer token of each request. The token callback returns "stale" normally and "fresh" when
 * asked to renew, and the sign-out callback records each call. Together these show when the
 * transport renews, retries, gives up or signs out. The file also covers the PKCE challenge and
 * how CloudTokens are parsed, stored and expired.
 */
using System.Net;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Every Dropbox and Google Drive call goes through CloudTransport: the bearer token, one renewal on a
// refused token, retries of transient failures, and statuses as CloudExceptions.
public class CloudTransportTests
{
    /// <summary>
    /// Answers are used in order, and the last one repeats for every later request. Every body
    /// carries an error_summary so the detail can be checked.
    /// </summary>
    sealed class Service(params HttpStatusCode[] answers) : HttpMessageHandler
    {
        public readonly List<string?> Tokens = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Tokens.Add(request.Headers.Authorization?.Parameter);
            // Tokens.Count is the request number once the token is added. Request 1 takes
            // answers[0], and request 3 of a two-answer list takes answers[1].
            var status = answers[Math.Min(Tokens.Count - 1, answers.Length - 1)];
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent("""{"error_summary":"path/not_found/.","ok":1}""") });
        }
    }

    static (CloudTransport, Service, List<bool>) Make(params HttpStatusCode[] answers)
    {
        var service = new Service(answers);
        var signedOut = new List<bool>();
        // The callback's first argument asks for a renewal; its second is not used here.
        var transport = new CloudTransport(new HttpClient(service),
            (renew, _) => Task.FromResult(renew ? "fresh" : "stale"), () => signedOut.Add(true));
        return (transport, service, signedOut);
    }

    [Fact]
    public async Task A_refused_token_is_renewed_once()
    {
        var (transport, service, signedOut) = Make(HttpStatusCode.Unauthorized, HttpStatusCode.OK);
        using var doc = await transport.GetJsonAsync("https://api.example.test/x", default);
        // The first send uses the current token and gets a 401. After one renewal the second send
        // succeeds with the new token, and there is no sign-out.
        Assert.Equal(["stale", "fresh"], service.Tokens);
        Assert.Empty(signedOut);
    }

    [Fact]
    public async Task A_token_refused_twice_signs_the_account_out()
    {
        // When the renewed token is refused too, the transport stops after two requests, signs out
        // once and throws SignedOut.
        var (transport, service, signedOut) = Make(HttpStatusCode.Unauthorized);
        var e = await Assert.ThrowsAsync<CloudException>(() => transport.GetJsonAsync("https://api.example.test/x", default));
        Assert.Equal(CloudErrorKind.SignedOut, e.Kind);
        Assert.Equal(2, service.Tokens.Count);
        Assert.Single(signedOut);
    }

    [Fact]
    public async Task A_transient_failure_is_tried_again_unless_the_send_says_not_to()
    {
        // A 503 is tried again, and the second answer succeeds, for two requests in all.
        var (transport, service, _) = Make(HttpStatusCode.ServiceUnavailable, HttpStatusCode.OK);
        using (await transport.GetJsonAsync("https://api.example.test/x", default)) { }
        Assert.Equal(2, service.Tokens.Count);

        (transport, service, _) = Make(HttpStatusCode.ServiceUnavailable, HttpStatusCode.OK);
        // With Retry off, the first 503 throws as an Http error after a single request. The
        // request comes from a factory because an HttpRequestMessage cannot be sent twice.
        var e = await Assert.ThrowsAsync<CloudException>(() => transport.JsonAsync(
            () => new HttpRequestMessage(HttpMethod.Post, "https://api.example.test/x"), default, CloudSend.Default with { Retry = false }));
        Assert.Equal(CloudErrorKind.Http, e.Kind);
        Assert.Single(service.Tokens);
    }

    /// <summary>
    /// The statuses callers act on get their own kind, and any other, such as 403, is Http. The
    /// detail is taken from the body's error_summary.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "NotFound")]
    [InlineData(HttpStatusCode.Conflict, "Conflict")]
    [InlineData(HttpStatusCode.RequestEntityTooLarge, "TooLarge")]
    [InlineData(HttpStatusCode.Forbidden, "Http")]
    public async Task Statuses_become_the_kind_the_callers_act_on(HttpStatusCode status, string kind)
    {
        var (transport, _, _) = Make(status);
        var e = await Assert.ThrowsAsync<CloudException>(() => transport.GetJsonAsync("https://api.example.test/x", default));
        Assert.Equal(kind, e.Kind.ToString());
        Assert.Equal("path/not_found/.", e.Detail);
    }

    [Fact]
    public async Task An_accepted_status_is_an_answer()
    {
        // Accept turns the 409 into an ordinary answer, so its JSON is returned instead of thrown.
        var (transport, _, _) = Make(HttpStatusCode.Conflict);
        using var doc = await transport.JsonAsync(() => new HttpRequestMessage(HttpMethod.Post, "https://api.example.test/x"), default,
            new CloudSend { Accept = s => s == HttpStatusCode.Conflict });
        Assert.Equal("path/not_found/.", CloudJson.Str(doc.RootElement, "error_summary"));
    }

    // RFC 7636 appendix B.
    [Fact]
    public void The_pkce_challenge_is_s256_of_the_verifier()
    {
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM", OAuthPkce.Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
        // A new verifier is 43 URL-safe Base64 characters without padding.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", OAuthPkce.NewVerifier());
    }

    /// <summary>
    /// Parse gives null for missing, empty or invalid JSON, and for tokens without an access_token
    /// even when a refresh token is present.
    /// </summary>
    [Theory]
    [InlineData(null, false)]
    [InlineData("", false)]
    [InlineData("not json", false)]
    [InlineData("""{"refresh_token":"r"}""", false)]
    [InlineData("""{"access_token":"a","refresh_token":"r","expires_at":100}""", true)]
    public void Stored_tokens_need_an_access_token(string? json, bool read) =>
        Assert.Equal(read, CloudTokens.Parse(json) is not null);

    [Fact]
    public void Tokens_round_trip_and_expire_a_minute_early()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        // A response without a refresh token keeps the one passed in, and the expiry is now plus
        // expires_in.
        var tokens = CloudTokens.FromResponse(JsonNode.Parse("""{"access_token":"a","expires_in":3600}""")!.AsObject(), "kept", now);
        Assert.Equal("kept", tokens.Refresh);
        Assert.Equal(tokens, CloudTokens.Parse(tokens.ToJson()));
        // With 3600 seconds the tokens end 60 minutes out but count as expired a minute early.
        // They are still good at 58 minutes and expired at 59.
        Assert.False(tokens.Expired(now.AddMinutes(58)));
        Assert.True(tokens.Expired(now.AddMinutes(59)));
    }
}
