/*
 * Checks Totp against the SHA-1 vectors of RFC 6238 and against Base32 secrets as providers write
 * them. Code takes raw key bytes or a Base32 string, a time and a digit count that defaults to
 * six. Base32 ignores case, spaces, hyphens and trailing padding, and throws FormatException on
 * characters outside its alphabet.
 */
using System.Text;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// The authenticator code a cloud signing ID asks for: RFC 6238 with SHA-1 and 30-second steps.
public class TotpTests
{
    static readonly byte[] Rfc6238Key = Encoding.ASCII.GetBytes("12345678901234567890");

    // RFC 6238 appendix B, SHA-1 column.
    [Theory]
    [InlineData(59L, "94287082")]
    [InlineData(1111111109L, "07081804")]
    [InlineData(1111111111L, "14050471")]
    [InlineData(1234567890L, "89005924")]
    [InlineData(2000000000L, "69279037")]
    [InlineData(20000000000L, "65353130")]
    public void Matches_the_rfc_vectors(long seconds, string code)
    {
        var at = DateTimeOffset.FromUnixTimeSeconds(seconds);
        Assert.Equal(code, Totp.Code(Rfc6238Key, at, digits: 8));
        // The six-digit code is the last six digits of the eight-digit one, since both reduce the
        // same truncated number by a power of ten.
        Assert.Equal(code[2..], Totp.Code(Rfc6238Key, at));
    }

    [Theory]
    [InlineData("GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ")]
    [InlineData("gezd gnbv gy3t qojq gezd gnbv gy3t qojq")]
    [InlineData("GEZD-GNBV-GY3T-QOJQ-GEZD-GNBV-GY3T-QOJQ====")]
    public void Reads_the_secret_as_a_provider_writes_it(string secret)
    {
        // Each spelling must decode to the same bytes as the ASCII key above, so grouping and
        // padding don't change the secret.
        Assert.Equal(Rfc6238Key, Totp.Base32(secret));
        Assert.Equal("287082", Totp.Code(secret, DateTimeOffset.FromUnixTimeSeconds(59)));
    }

    /// <summary>
    /// 1, 8 and the dot lie outside the Base32 letters A–Z and digits 2–7.
    /// </summary>
    [Theory]
    [InlineData("GEZD1NBV")]
    [InlineData("GEZD8")]
    [InlineData("GE.ZD")]
    public void Refuses_text_outside_the_base32_alphabet(string secret) =>
        Assert.Throws<FormatException>(() => Totp.Base32(secret));
}
