namespace Allelin;

/// <summary>
/// A random session id — UUIDv7, so it's unique and time-ordered without being a
/// stable identity (see telemetry-design.md §Identity). It rolls over after
/// 30 minutes idle or a four-hour ceiling. It isn't persisted: an app restart
/// starts a new session.
/// </summary>
internal sealed class TelemetrySession
{
    private string? _id;
    private DateTimeOffset _started, _last;

    public string Id(DateTimeOffset now)
    {
        // The id rolls over after idle time since the last call, after total age since the
        // rollover, or when the clock has gone backwards.
        if (_id is null || now - _last >= TelemetryConfig.SessionIdle
            || now - _started >= TelemetryConfig.SessionLongest || now < _last)
        {
            // The fill delegate lets a caller supply the random bytes, so the output can be fixed.
            _id = Uuid7(now, System.Random.Shared.NextBytes);
            _started = now;
        }
        _last = now;
        return _id;
    }

    /// <summary>A UUIDv7: 48 bits of event time, four fixed bits, 74 random bits.</summary>
    public static string Uuid7(DateTimeOffset at, Action<byte[]> fill)
    {
        var b = new byte[16];
        fill(b);
        // The timestamp is written big-endian into the first six bytes, so ids sort as text in
        // time order.
        long ms = at.ToUnixTimeMilliseconds();
        b[0] = (byte)(ms >> 40);
        b[1] = (byte)(ms >> 32);
        b[2] = (byte)(ms >> 24);
        b[3] = (byte)(ms >> 16);
        b[4] = (byte)(ms >> 8);
        b[5] = (byte)ms;
        // Version 7, and the RFC-4122 variant: the two bits that stay fixed.
        b[6] = (byte)((b[6] & 0x0F) | 0x70);
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        string hex = Convert.ToHexString(b).ToLowerInvariant();
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>
    /// The zone's IANA name when it is plain: ASCII letters, digits and
    /// <c>_+-./</c>, at most 64 characters. Null otherwise.
    /// </summary>
    public static string? TimeZone(TimeZoneInfo zone)
    {
        // Any failure in the lookup drops the property rather than the event.
        try
        {
            // BCL 8's ids are already the IANA names the receiver wants
            // ("America/Los_Angeles"); a Windows id ("Pacific Standard Time")
            // is mapped over when *this* machine knows the conversion.
            if (zone.HasIanaId) return Plain(zone.Id);
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana)
                ? Plain(iana) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// "America/Los_Angeles" passes. Anything with a space or non-ASCII character gives null.
    /// </summary>
    private static string? Plain(string id) =>
        id is { Length: > 0 and <= 64 }
        && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '+' or '-' or '.' or '/')
            ? id : null;
}
