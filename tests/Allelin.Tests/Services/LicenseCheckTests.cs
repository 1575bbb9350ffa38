/*
 * Drives the licence verifier against a fake HTTP handler that records each request and always
 * answers with one fixed status and body. The tests cover activation, a product mismatch and the
 * deactivation that follows it, refusal reasons, answers that give no verdict, the
 * closed-activation configuration, and LicenseRules' grace and recheck rules. Make uses store 7
 * and product 9 to match the meta in Seat, so only a verifier built with other ids sees a
 * mismatch.
 */
using System.Net;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// The licence window's Activate, Check Again and Deactivate ask the licence server through
// LemonSqueezyVerifier; only a seat for this product's key is a licence.
public class LicenseCheckTests
{
    /// <summary>
    /// Every request gets the same status and body whatever its path, so one instance answers
    /// activate and deactivate alike. Calls keeps the requests in order.
    /// </summary>
    sealed class Server(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public readonly List<string> Calls = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The last URI segment names the endpoint, such as activate, and the form body follows
            // after a space. The assertions compare this text exactly.
            Calls.Add(request.RequestUri!.Segments[^1] + " " + await request.Content!.ReadAsStringAsync(ct));
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    /// <summary>
    /// This one body satisfies activation, validation and deactivation at once. The customer name
    /// is padded with spaces, and the verifier is expected to trim it.
    /// </summary>
    const string Seat = """{"activated":true,"valid":true,"deactivated":true,"instance":{"id":"i-1"},"license_key":{"status":"active"},"meta":{"store_id":7,"product_id":9,"customer_name":" Ada ","customer_email":"ada@example.com"}}""";

    static (LemonSqueezyVerifier, Server) Make(HttpStatusCode status, string body)
    {
        var server = new Server(status, body);
        return (new LemonSqueezyVerifier(7, 9, new HttpClient(server)), server);
    }

    [Fact]
    public async Task A_seat_for_this_product_is_a_licence()
    {
        var (verifier, server) = Make(HttpStatusCode.OK, Seat);
        var result = Assert.IsType<LicenseResult.Valid>(await verifier.ActivateAsync("KEY-1", "Box (ada, Linux)", default));
        Assert.Equal(("Ada", "i-1"), (result.Licensee, result.InstanceId));
        // The instance name is form-encoded: spaces become +, and the parentheses and comma are
        // percent-escaped.
        Assert.Equal("activate license_key=KEY-1&instance_name=Box+%28ada%2C+Linux%29", server.Calls.Single());
    }

    [Fact]
    public async Task A_key_for_another_product_is_refused_and_its_seat_given_back()
    {
        var server = new Server(HttpStatusCode.OK, Seat);
        // Product 10 differs from the body's 9, so the server accepts the activation but the
        // verifier refuses it. The second call is expected to be a deactivate that frees the seat.
        var verifier = new LemonSqueezyVerifier(7, 10, new HttpClient(server));
        var result = Assert.IsType<LicenseResult.Invalid>(await verifier.ActivateAsync("KEY-1", "Box", default));
        Assert.Equal("This license key isn't for Allelin PDF.", result.Reason);
        Assert.StartsWith("deactivate ", server.Calls[1]);
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, """{"error":"license_key not found."}""", "That license key wasn't found. Check it and try again.")]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"This license key has reached the activation limit.","license_key":{"activation_limit":3}}""", "This key is already active on 3 devices.")]
    [InlineData(HttpStatusCode.OK, """{"activated":true,"meta":{"store_id":7,"product_id":9}}""", "This license key isn't valid.")]
    [InlineData(HttpStatusCode.OK, """{"activated":true,"instance":{"id":"i"},"license_key":{"status":"disabled"},"meta":{"store_id":7,"product_id":9},"valid":false}""", "This license key has been disabled.")]
    public async Task Refusals_say_why(HttpStatusCode status, string body, string reason)
    {
        var (verifier, _) = Make(status, body);
        var result = await verifier.ActivateAsync("KEY-1", "Box", default);
        // The disabled body is checked through ValidateAsync and the other refusals through
        // ActivateAsync, and each reason is matched by prefix only.
        if (body.Contains("disabled")) result = await verifier.ValidateAsync("KEY-1", "i", default);
        Assert.StartsWith(reason, Assert.IsType<LicenseResult.Invalid>(result).Reason);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{}")]
    [InlineData(HttpStatusCode.TooManyRequests, """{"error":"slow down"}""")]
    [InlineData(HttpStatusCode.RequestTimeout, "{}")]
    [InlineData(HttpStatusCode.OK, "[true]")]
    [InlineData(HttpStatusCode.OK, "not json")]
    public async Task No_verdict_is_unavailable_never_a_licence(HttpStatusCode status, string body)
    {
        // A server error, a rate limit, a timeout, or a 200 whose body is not a JSON object must
        // give Unavailable for both validate and deactivate, never Valid or Invalid.
        var (verifier, _) = Make(status, body);
        Assert.IsType<LicenseResult.Unavailable>(await verifier.ValidateAsync("KEY-1", "i-1", default));
        Assert.IsType<LicenseResult.Unavailable>(await verifier.DeactivateAsync("KEY-1", "i-1", default));
    }

    [Fact]
    public async Task While_activation_is_closed_no_key_is_checked_or_accepted()
    {
        // With activation closed, CreateVerifier returns a verifier other than the networked one.
        // Its activation answers Unavailable, and telemetry maps that reason to not_open.
        Assert.False(LicenseConfig.ActivationOpen);
        var verifier = LicenseConfig.CreateVerifier();
        Assert.IsNotType<LemonSqueezyVerifier>(verifier);
        var result = Assert.IsType<LicenseResult.Unavailable>(await verifier.ActivateAsync("ANY-KEY", "Box", default));
        Assert.Equal("not_open", TelemetryModel.ActivationFailure(result.Reason, true));
    }

    /// <summary>
    /// Grace lasts while fewer than 30 days have passed since the last check: 29 days passes and 30
    /// fails. A missing stored licence is never within grace.
    /// </summary>
    [Theory]
    [InlineData(0, true)]
    [InlineData(29, true)]
    [InlineData(30, false)]
    public void A_licence_works_offline_for_the_grace_period(int daysSinceCheck, bool within)
    {
        var now = new DateTimeOffset(2026, 5, 1, 0, 0, 0, TimeSpan.Zero);
        Assert.Equal(within, LicenseRules.WithinGrace(new StoredLicense("K", "i", "Ada", now.AddDays(-daysSinceCheck)), now));
        Assert.False(LicenseRules.WithinGrace(null, now));
    }

    /// <summary>
    /// A confirmation two days old is due and one from today is not. An attempt made just now holds
    /// the recheck back, while one made two hours ago lets it run again. With no attempt on record,
    /// only the confirmation's age counts.
    /// </summary>
    [Theory]
    [InlineData(2, null, true)]
    [InlineData(0, null, false)]    // confirmed today
    [InlineData(2, 0, false)]       // tried just now
    [InlineData(2, 2, true)]        // tried two hours ago
    public void A_recheck_is_due_daily_and_retried_hourly(int daysSinceCheck, int? hoursSinceAttempt, bool due)
    {
        var now = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);
        var license = new StoredLicense("K", "i", "Ada", now.AddDays(-daysSinceCheck));
        Assert.Equal(due, LicenseRules.CheckDue(license, hoursSinceAttempt is { } h ? now.AddHours(-h) : null, now));
    }
}
