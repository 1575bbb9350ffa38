using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>An OAuth token pair as the token store keeps it: one JSON document per account.</summary>
internal sealed record CloudTokens(string Access, string? Refresh, DateTimeOffset? ExpiresAt)
{
    /// <summary>An access token is renewed a minute before the server would refuse it.</summary>
    public bool Expired(DateTimeOffset now) => ExpiresAt is { } at && now >= at - TimeSpan.FromMinutes(1);

    public string ToJson() => new JsonObject
    {
        ["access_token"] = Access,
        ["refresh_token"] = Refresh,
        ["expires_at"] = ExpiresAt?.ToUnixTimeSeconds(),
    }.ToJsonString();

    /// <summary>The stored document, or null when there is none or it has no access token.</summary>
    public static CloudTokens? Parse(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            string? S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
            if (S("access_token") is not { } access) return null;
            DateTimeOffset? at = o["expires_at"] is JsonValue e && e.TryGetValue<long>(out var secs) ? DateTimeOffset.FromUnixTimeSeconds(secs) : null;
            return new CloudTokens(access, S("refresh_token"), at);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>A token endpoint's answer; <paramref name="keepRefresh"/> stands when the answer brings no new refresh token.</summary>
    public static CloudTokens FromResponse(JsonObject o, string? keepRefresh, DateTimeOffset now)
    {
        string? S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
        var access = S("access_token") ?? throw new FormatException("The token answer has no access_token.");
        DateTimeOffset? at = o["expires_in"] is JsonValue e && e.TryGetValue<long>(out var secs) ? now.AddSeconds(secs) : null;
        return new CloudTokens(access, S("refresh_token") ?? keepRefresh, at);
    }
}
