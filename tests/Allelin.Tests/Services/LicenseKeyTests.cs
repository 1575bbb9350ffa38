using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// The licence window normalizes what was typed before it asks the server, and masks the stored key.
public class LicenseKeyTests
{
    [Theory]
    [InlineData(" ABCD-1234\n-EF56 ", "ABCD-1234-EF56")]
    [InlineData("\t \n", "")]
    [InlineData("", "")]
    public void Normalize_drops_whitespace_only(string typed, string key) =>
        Assert.Equal(key, LicenseKey.Normalize(typed));

    [Theory]
    [InlineData("AB-CD-EF", "••-CD-EF")]
    [InlineData("38B1460A-5104-4067-A91D-77B872934D51", "••••••••-••••-••••-••••-••••••••4D51")]
    [InlineData("ABC", "ABC")]
    [InlineData("A-B-C-D-E", "•-B-C-D-E")]
    public void Mask_shows_only_the_last_four_letters_or_digits(string key, string shown) =>
        Assert.Equal(shown, LicenseKey.Mask(key));
}
