using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page calls of Sign Digitally: the arguments sent, and the answers read back.</summary>
internal static class DigitalSignPage
{
    /// <summary>A cloud signature may wait on the authenticator code, so sign() is given long.</summary>
    public static readonly TimeSpan SignTimeout = TimeSpan.FromMinutes(10);

    /// <summary>The selected markups, so the page can offer a selected signature picture to sign over.</summary>
    public static JsonObject PrepareArgs(IEnumerable<string> selection) =>
        new() { ["ids"] = new JsonArray([.. selection.Select(id => (JsonNode?)id)]) };

    /// <summary>[canSign, selectedPicture]: whether (and why not) the page can sign, and the selected picture.</summary>
    public static (JsonObject Reply, JsonObject? Picture) ParsePrepare(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() == 0) return (new JsonObject(), null);
        var picture = value.GetArrayLength() > 1 ? DigitalSign.Parse(value[1]) : null;
        return (DigitalSign.Parse(value[0]), picture is { Count: > 0 } ? picture : null);
    }

    public static bool Ok(JsonObject? reply) => reply?["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && ok;

    public static string Reason(JsonObject? reply, string fallback) =>
        reply?["reason"] is JsonValue v && v.TryGetValue<string>(out var reason) && reason.Length > 0 ? reason : fallback;

    public static JsonObject SignArgs(SignOptions options, string signer) => new()
    {
        ["options"] = new JsonObject
        {
            ["name"] = signer,
            ["reason"] = options.Reason,
            ["location"] = options.Location,
            ["contact"] = options.Contact,
            ["lock"] = options.Lock,
            ["appearance"] = options.Appearance,
            ["page"] = options.Page,
            ["picture"] = options.ExistingPicture,
            ["boxPicture"] = options.BoxPicture,
        },
    };

    /// <summary>sign()'s answer: signed, or the reason it wasn't.</summary>
    public static (bool Signed, string Message) ParseSign(PageCallResult result)
    {
        if (!result.Ok) return (false, result.Error);
        var reply = DigitalSign.Parse(result.Value);
        return Ok(reply) ? (true, "") : (false, Reason(reply, "The drawing view couldn't make the signature."));
    }
}
