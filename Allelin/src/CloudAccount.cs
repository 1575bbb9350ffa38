using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One signed-in cloud account as the settings keep it (its tokens live in the token store). An
/// account whose tokens were refused stays listed, signed out, until it signs in again or is removed.
/// </summary>
internal sealed record CloudAccount(CloudProvider Provider, string Id, string DisplayName, string Email, DateTimeOffset Added, bool SignedOut)
{
    /// <summary>The account's one name across providers: "dropbox:1234".</summary>
    public string Key => ProviderId + ":" + Id;

    public string ProviderId => CloudProviders.Id(Provider);
    public string ProviderName => CloudProviders.Name(Provider);

    /// <summary>Who the account is, as its row shows it: the e-mail, else the name.</summary>
    public string Who => Email.Length > 0 ? Email : DisplayName.Length > 0 ? DisplayName : Id;

    public JsonObject ToJson() => new()
    {
        ["provider"] = ProviderId,
        ["accountID"] = Id,
        ["name"] = DisplayName,
        ["email"] = Email,
        ["added"] = Added.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
        ["signedOut"] = SignedOut,
    };

    /// <summary>A stored entry, or null when it names no known provider or no account id.</summary>
    public static CloudAccount? Parse(JsonNode? node)
    {
        if (node is not JsonObject o || CloudProviders.Find(Str(o, "provider")) is not { } provider || Str(o, "accountID").Length == 0)
            return null;
        var added = DateTimeOffset.TryParse(Str(o, "added"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? at : DateTimeOffset.MinValue;
        return new CloudAccount(provider, Str(o, "accountID"), Str(o, "name"), Str(o, "email"), added,
            o["signedOut"] is JsonValue v && v.TryGetValue<bool>(out var signedOut) && signedOut);
    }

    /// <summary>A string field of a stored object; "" when absent or not a string.</summary>
    public static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
