using System.Globalization;
using System.Security.Cryptography;

namespace Allelin;

/// <summary>
/// Six-digit authenticator codes: RFC 6238, SHA-1, thirty-second steps, from the secret
/// a provider hands out as base32 text.
/// </summary>
internal static class Totp
{
    /// key's code for the step that holds at, of digits digits.
    public static string Code(byte[] key, DateTimeOffset at, int digits = 6, int step = 30)
    {
        var counter = at.ToUnixTimeSeconds() / step;
        Span<byte> moving = stackalloc byte[8];
        // The counter is big-endian in 8 bytes. At 59 seconds the counter is 1, giving 00 00 00 00
        // 00 00 00 01.
        for (var i = 7; i >= 0; i--) { moving[i] = (byte)counter; counter >>= 8; }

        var hash = HMACSHA1.HashData(key, moving);
        // The low nibble picks offset 0–15. offset+3 is at most 18, inside SHA-1's 20 bytes.
        var offset = hash[^1] & 0x0F;
        // Masking the top bit keeps the value a non-negative 31-bit number.
        var truncated = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];

        var modulus = 1;
        // The modulus is 10^digits: 6 digits gives 1,000,000.
        for (var i = 0; i < digits; i++) modulus *= 10;
        // Padding keeps leading zeros: 42 becomes "000042".
        return (truncated % modulus).ToString(CultureInfo.InvariantCulture).PadLeft(digits, '0');
    }

    /// base32Secret's code for the step that holds at.
    public static string Code(string base32Secret, DateTimeOffset at) => Code(Base32(base32Secret), at);

    /// RFC 4648 base32, the alphabet a provider speaks a secret in. Spaces and
    /// dashes are wrapping, not alphabet, and padding is skipped.
    public static byte[] Base32(string text)
    {
        var bytes = new List<byte>();
        var buffer = 0;
        var bits = 0;

        foreach (var character in text.ToUpperInvariant())
        {
            if (character is ' ' or '-' or '=') continue; // Wrapping, and padding a provider may send anyway.
            var value = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(character);
            if (value < 0) throw new FormatException("not base32: " + character);

            buffer = (buffer << 5) | value;
            bits += 5;
            // Each character adds 5 bits, and a byte is taken once 8 are held. Leftover bits are
            // dropped: 8 characters give 40 bits, which is 5 bytes.
            if (bits >= 8) { bits -= 8; bytes.Add((byte)(buffer >> bits)); }
        }

        return [.. bytes];
    }
}
