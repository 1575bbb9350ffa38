// LemonSqueezyVerifier -- the one piece that knows LemonSqueezy's wire format.
// The parser degrades rather than crashes: a missing field gives a generic
// sentence, not an exception.
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Allelin;

// Hand-rolled on HttpClient: three endpoints, form-encoded POSTs, one method —
// no SDK dependency.
//
// Replies:
//   2xx and 4xx (except 408 and 429) carry a verdict and are parsed.
//   offline, 1xx/3xx, 408, 429, 5xx or a non-object body -> Unavailable.
sealed class LemonSqueezyVerifier : ILicenseVerifier
{
    /// <summary>
    /// Read on each request as a property, so a non-empty ALLELIN_LICENSE_HOST replaces the default
    /// host; "/v1/licenses/" is appended, then PostAsync adds the endpoint name such as "activate".
    /// </summary>
    private static string Base => Environment.GetEnvironmentVariable("ALLELIN_LICENSE_HOST") is { Length: > 0 } u ? u + "/v1/licenses/" : "https://api.lemonsqueezy.com/v1/licenses/";
    private const string Offline = "Couldn't reach the license server. Check your internet connection and try again.";
    private const string NotAllelinPro = "This license key isn't for Allelin PDF.";

    /// <summary>
    /// Used by every instance built through the public constructor. When the 20-second timeout
    /// fires, the cancellation is not the caller's token, so PostAsync's catch-all returns null and
    /// the caller reports Unavailable.
    /// </summary>
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Compared with meta.store_id and meta.product_id in each reply, so a key from another store
    /// or product is refused even when the server accepts it.
    /// </summary>
    private readonly int _storeId;
    private readonly int _productId;
    private readonly HttpClient _client;

    public LemonSqueezyVerifier(int storeId, int productId) : this(storeId, productId, SharedClient) { }

    internal LemonSqueezyVerifier(int storeId, int productId, HttpClient client)
    {
        _storeId = storeId;
        _productId = productId;
        _client = client;
    }

    public async Task<LicenseResult> ActivateAsync(string key, string instanceName, CancellationToken cancellationToken)
    {
        using var json = await PostAsync(
            "activate",
            new Dictionary<string, string> { ["license_key"] = key, ["instance_name"] = instanceName },
            cancellationToken);
        // Null covers every no-verdict case from PostAsync, so the user is told to retry rather
        // than that the key is bad.
        if (json is null) return new LicenseResult.Unavailable(Offline);

        var root = json.RootElement;
        string? id;
        // The id is assigned only when activated is true, because || short-circuits. A reply with
        // activated true but no string instance.id still counts as a refusal.
        if (!IsTrue(root, "activated") || (id = Str(Obj(root, "instance"), "id")) is null)
            return new LicenseResult.Invalid(Reason(root));

        // Store and product both: the meta pair is what scopes this verifier
        // to one key pool. The instance is closed again before saying no, so
        // a key for another product does not lose a seat.
        if (!IsAllelinPro(root))
        {
            await DeactivateAsync(key, id, cancellationToken); // best-effort: degrades silently when offline
            return new LicenseResult.Invalid(NotAllelinPro);
        }
        // The returned instance id is what later ValidateAsync and DeactivateAsync calls must
        // send.
        return new LicenseResult.Valid(Licensee(root), id);
    }

    public async Task<LicenseResult> ValidateAsync(string key, string instanceId, CancellationToken cancellationToken)
    {
        using var json = await PostAsync(
            "validate",
            new Dictionary<string, string> { ["license_key"] = key, ["instance_id"] = instanceId },
            cancellationToken);
        if (json is null) return new LicenseResult.Unavailable(Offline);

        var root = json.RootElement;
        // A reply with valid true but a disabled or expired key status still goes to Reason, which
        // names that status.
        if (!IsTrue(root, "valid") || !StatusOk(root))
            return new LicenseResult.Invalid(Reason(root));
        if (!IsAllelinPro(root))
            return new LicenseResult.Invalid(NotAllelinPro);
        return new LicenseResult.Valid(Licensee(root), instanceId);
    }

    public async Task<LicenseResult> DeactivateAsync(string key, string instanceId, CancellationToken cancellationToken)
    {
        using var json = await PostAsync(
            "deactivate",
            new Dictionary<string, string> { ["license_key"] = key, ["instance_id"] = instanceId },
            cancellationToken);
        if (json is null) return new LicenseResult.Unavailable(Offline);
        if (!IsTrue(json.RootElement, "deactivated"))
            return new LicenseResult.Invalid(Reason(json.RootElement));
        // The seat is freed.
        return new LicenseResult.Valid("", instanceId);
    }

    private bool IsAllelinPro(JsonElement root)
    {
        var meta = Obj(root, "meta");
        // Int gives null for a missing meta, a missing field or a non-integer value, and null
        // never equals an int, so the key then counts as foreign. Example: store_id 7 and
        // product_id 9 against _storeId 7 and _productId 8 gives false.
        return Int(meta, "store_id") == _storeId && Int(meta, "product_id") == _productId;
    }

    private async Task<JsonDocument?> PostAsync(string endpoint, Dictionary<string, string> form,
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Base + endpoint)
            {
                Content = new FormUrlEncodedContent(form),
            };
            request.Headers.Accept.ParseAdd("application/json");
            using var response = await _client.SendAsync(request, cancellationToken);
            var status = (int)response.StatusCode;
            // The empty branches fall through to parsing, because 2xx and most 4xx replies carry a
            // JSON verdict. A 404 is parsed, while 408, 429 and 500 give null.
            if (200 <= status && status < 300) { }
            else if (400 <= status && status < 500 && status != 408 && status != 429) { }
            else return null; // 1xx, 3xx, 408, 429, 5xx — never a verdict

            var doc = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(cancellationToken));
            // IsTrue calls TryGetProperty on the root, which throws on a non-object. A non-object
            // root is therefore rejected here, and the document is disposed first.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) { doc.Dispose(); return null; }
            return doc;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // cancelled by the caller, not offline
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Obj, Str and Int take a nullable element so calls chain. For example, Str(Obj(root,
    /// "instance"), "id") is null when instance is absent, is not an object, or lacks a string id,
    /// and no exception is thrown.
    /// </summary>
    private static JsonElement? Obj(JsonElement? e, string name) =>
        e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;
    private static string? Str(JsonElement? e, string name) =>
        e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A fractional number, or one outside the long range, fails TryGetInt64 and reads as missing.
    /// </summary>
    private static long? Int(JsonElement? e, string name) =>
        e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    /// <summary>
    /// Only JSON true passes; a string "true" or the number 1 reads as false.
    /// </summary>
    private static bool IsTrue(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    // The key's own status is authoritative: a disabled or expired key is
    // refused even when `valid` says otherwise.
    private static bool StatusOk(JsonElement root)
    {
        var status = Str(Obj(root, "license_key"), "status");
        // An absent status gives null, which passes, so a reply without a license_key object is
        // not refused here.
        return status != "disabled" && status != "expired";
    }

    private static string Licensee(JsonElement root)
    {
        var meta = Obj(root, "meta");
        // A name that is empty or only whitespace falls back to the email, then to an empty
        // string. For example, customer_name "  " with no email gives "".
        return Str(meta, "customer_name")?.Trim() is { Length: > 0 } name ? name : Str(meta, "customer_email") ?? "";
    }

    private static string Reason(JsonElement root)
    {
        var key = Obj(root, "license_key");
        // The status is checked before the error text, so an expired key reports expiry whatever
        // the error says.
        switch (Str(key, "status"))
        {
            case "disabled": return "This license key has been disabled.";
            case "expired": return "This license key has expired.";
        }
        // Lowercased so the substring tests ignore case. The tests run in order, so an error that
        // mentions both "activation limit" and "instance" gets the limit message.
        var error = (Str(root, "error") ?? "").ToLowerInvariant();
        // The count comes from license_key.activation_limit and is shown as 5 when that value is
        // absent or not an integer.
        if (error.Contains("activation limit"))
            return $"This key is already active on {Int(key, "activation_limit") ?? 5} devices. Deactivate it on one of them " +
                   $"(Deactivate This Device…), then try again.";
        if (error.Contains("instance"))
            return "This device's activation was removed. Enter your license key again.";
        if (error.Contains("not found"))
            return "That license key wasn't found. Check it and try again.";
        return "This license key isn't valid.";
    }
}
