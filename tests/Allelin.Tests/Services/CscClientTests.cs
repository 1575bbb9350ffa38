/*
 * Tests CscClient and CloudSigningSession against a fake account that records each request's path,
 * bearer token and JSON body, and replies from a list of answers. The client posts to paths under
 * its base URL with the token from its callback. The session gets the authenticator code from a
 * callback and authorizes all its files in one request, asking again after a wrong code up to a
 * limit.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Sign Digitally with a cloud ID asks the account through the CSC API, with the authenticator code.
public class CscClientTests
{
    sealed class Account(params (HttpStatusCode Status, string Body)[] answers) : HttpMessageHandler
    {
        public readonly List<(string Path, string? Bearer, JsonObject Body)> Requests = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A request without JSON content would fail here, so every call is expected to send a
            // body.
            Requests.Add((request.RequestUri!.AbsolutePath, request.Headers.Authorization?.Parameter,
                JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsObject()));
            // Answers repeat the last one. With no answers the index is -1 and any request would
            // throw, so an empty Account also shows that no request is sent.
            var (status, body) = answers[Math.Min(Requests.Count - 1, answers.Length - 1)];
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    /// <summary>
    /// The base URL has no trailing slash, and the token callback always returns tok.
    /// </summary>
    static CscClient Client(Account account) => new(new HttpClient(account), "https://cs.example.test/csc/v0", _ => Task.FromResult("tok"));

    [Fact]
    public async Task Authorize_and_sign_send_the_csc_shapes()
    {
        var account = new Account((HttpStatusCode.OK, """{"SAD":"sad-1"}"""), (HttpStatusCode.OK, """{"signatures":["AQID"]}"""));
        var csc = Client(account);
        var hash = new byte[32];
        // Authorize returns the SAD from the reply, and signHash decodes the first Base64
        // signature into bytes.
        Assert.Equal("sad-1", await csc.AuthorizeAsync("cred-1", 1, [hash], "123456"));
        Assert.Equal(new byte[] { 1, 2, 3 }, await csc.SignHashAsync("cred-1", "sad-1", hash, CloudCredential.RsaSha256));

        var (path, bearer, body) = account.Requests[0];
        Assert.Equal(("/csc/v0/credentials/authorize", "tok"), (path, bearer));
        // Pins the exact body: credentialID, numSignatures and OTP, followed by the hashes
        // Base64-encoded in an array.
        Assert.Equal("""{"credentialID":"cred-1","numSignatures":1,"OTP":"123456","hash":["AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA="]}""", body.ToJsonString());
        (path, _, body) = account.Requests[1];
        Assert.Equal("/csc/v0/signatures/signHash", path);
        Assert.Equal("sad-1", (string?)body["SAD"]);
        // signAlgo carries the RSA-with-SHA-256 OID and hashAlgo carries the SHA-256 OID.
        Assert.Equal("1.2.840.113549.1.1.11", (string?)body["signAlgo"]);
        Assert.Equal("2.16.840.1.101.3.4.2.1", (string?)body["hashAlgo"]);
    }

    /// <summary>
    /// A 401 means signed out and invalid_otp means a wrong code. Other error codes, and an OK
    /// reply without a SAD, are Refused, while a failure with a non-JSON body is Http.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, """{"error":"invalid_token"}""", "SignedOut")]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"invalid_otp","error_description":"The OTP is invalid"}""", "WrongCode")]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"invalid_request","error_description":"Credential is disabled."}""", "Refused")]
    [InlineData(HttpStatusCode.BadGateway, "<html>", "Http")]
    [InlineData(HttpStatusCode.OK, """{"nothing":1}""", "Refused")]
    public async Task Refusals_are_typed_for_the_signing_run(HttpStatusCode status, string body, string kind)
    {
        var csc = Client(new Account((status, body)));
        // A null hash list is accepted by AuthorizeAsync.
        var e = await Assert.ThrowsAsync<CscException>(() => csc.AuthorizeAsync("cred-1", 1, null, "000000"));
        Assert.Equal(kind, e.Kind.ToString());
    }

    static CloudCredential Credential() =>
        new("acct", "cred-1", "Ada Architect", "SSL.com", DateTime.UtcNow.AddYears(1), [[0]], "rsa", "https://cs.example.test/csc/v0/");

    [Fact]
    public void A_batch_asks_for_the_code_until_the_account_takes_one()
    {
        var account = new Account((HttpStatusCode.BadRequest, """{"error":"invalid_otp"}"""), (HttpStatusCode.OK, """{"SAD":"batch"}"""));
        var asked = new List<CodeRequest>();
        // The code callback returns the digits padded with spaces, and the session trims them
        // before sending.
        var session = new CloudSigningSession(Credential(), Client(account), r => { asked.Add(r); return " 123456 "; }, files: 3);
        Assert.True(session.AuthorizeBatch());
        // The first request is not marked as a retry; the one after the rejected code is.
        Assert.Equal([false, true], asked.Select(a => a.Retry));
        // A single authorization covers all three files.
        Assert.Equal(3, (int)account.Requests[1].Body["numSignatures"]!);
        Assert.Equal("123456", (string?)account.Requests[1].Body["OTP"]);
    }

    [Fact]
    public void Three_wrong_codes_or_a_cancel_end_the_run()
    {
        var wrong = new Account((HttpStatusCode.BadRequest, """{"error":"invalid_otp"}"""));
        var session = new CloudSigningSession(Credential(), Client(wrong), _ => "111111", files: 2);
        // The account rejects every code, so after Tries requests the run fails with the
        // wrong-code message.
        Assert.Equal(CloudSigningText.WrongCode, Assert.Throws<SignFailure>(() => session.AuthorizeBatch()).Message);
        Assert.Equal(CloudSigningSession.Tries, wrong.Requests.Count);

        // A null from the callback counts as a cancel and ends the run with the cancelled message.
        var cancelled = new CloudSigningSession(Credential(), Client(new Account()), _ => null, files: 2);
        Assert.Equal(CloudSigningText.Cancelled, Assert.Throws<SignFailure>(() => cancelled.AuthorizeBatch()).Message);
        // A one-file run gets false from AuthorizeBatch rather than an exception.
        Assert.False(new CloudSigningSession(Credential(), Client(new Account()), _ => "1", files: 1).AuthorizeBatch());
    }
}
