/*
 * Checks the rules behind the document tools: how HeadersSpec forms Bates numbers, which sheets
 * its headers cover and what keeps them from applying, where a macro lands in the text, when a
 * ReduceModel lets a smaller file be written, and how ReduceOptions presets carry a resolution.
 */
using Xunit;

namespace Allelin.Tests.Docs;

// The document tools' rules: Bates numbers, header checks, reduce results.
public class DocToolsRulesTests
{
    /// <summary>
    /// Number n is the start plus n, zero-padded to the digit count: 990 + 15 = 1005 keeps all four
    /// digits though 3 were asked; an unreadable start and digit count act as 1 and 6, so n = 2
    /// gives 000003.
    /// </summary>
    [Theory]
    [InlineData("1", "6", "", "", 0, "000001")]
    [InlineData("1", "6", "", "", 11, "000012")]
    [InlineData("990", "3", "ABC-", "-X", 15, "ABC-1005-X")]    // wider than its digits
    [InlineData("x", "y", "", "", 2, "000003")]                  // unreadable fields fall back
    public void Bates_numbers_count_from_the_start_padded_to_their_digits(string start, string digits, string prefix, string suffix, int n, string text)
    {
        var spec = new HeadersSpec { BatesStart = start, BatesDigits = digits, BatesPrefix = prefix, BatesSuffix = suffix };
        Assert.Equal(text, spec.Bates(n));
    }

    [Fact]
    public void Headers_number_only_the_sheets_in_range()
    {
        // Sheets 3 to 5 of 8 come back as first 2 and last 4, and only those three sheets get
        // Bates numbers, 100 to 102 at four digits.
        var spec = new HeadersSpec { Range = true, From = "3", To = "5", BatesStart = "100", BatesDigits = "4" };
        spec.Text[3] = "<<bates>>";
        var json = spec.ToJson(8);
        Assert.Equal((2, 4), ((int)json["first"]!, (int)json["last"]!));
        Assert.Equal("""["0100","0101","0102"]""", json["bates"]!.ToJsonString());
    }

    [Theory]
    [InlineData("", false, "1", "", "Type into at least one of the boxes.")]
    [InlineData("<<page>>", true, "9", "", "The sheets run from 1 to 8.")]
    [InlineData("<<page>>", true, "6", "", "The first sheet comes after the last.")]
    [InlineData("<<bates>>", false, "1", "one", "The Bates number starts at a whole number.")]
    public void Headers_that_cant_apply_say_why(string text, bool range, string from, string start, string problem)
    {
        var spec = new HeadersSpec { Range = range, From = from, To = "5" };
        spec.Text[4] = text;
        if (start.Length > 0) spec.BatesStart = start;
        Assert.Contains(problem, spec.Problems(8));
    }

    [Fact]
    public void A_macro_goes_in_at_the_cursor()
    {
        // The returned cursor sits just past the macro, 6 + 9 = 15; a cursor of 99 inserts at the
        // end of "ab", so 2 + 8 = 10.
        Assert.Equal(("Sheet <<sheet>> of", 15), HeadersSpec.InsertMacro("Sheet  of", 6, "<<sheet>>"));
        Assert.Equal(("ab<<page>>", 10), HeadersSpec.InsertMacro("ab", 99, "<<page>>"));
    }

    [Fact]
    public void A_reduced_file_is_written_only_once_a_check_shows_it_smaller()
    {
        var model = new ReduceModel(new ReduceOptions(), 1_000_000, true);
        Assert.False(model.CanWrite);
        model.BeginCheck();
        // 400,000 of 1,000,000 bytes is 60% smaller.
        model.Succeed(new ReduceReport(400_000, 3));
        Assert.True(model.CanReplace);
        Assert.Equal("60% smaller; 3 pictures made smaller", model.Detail);
        model.Changed();
        Assert.False(model.CanWrite);
        model.Succeed(new ReduceReport(1_200_000, 0));
        Assert.False(model.CanWrite);
    }

    [Fact]
    public void A_preset_brings_its_own_resolution_and_custom_keeps_the_last()
    {
        var medium = new ReduceOptions().WithPreset(2);
        var custom = medium.WithPreset(ReduceOptions.PicturePresets.Count - 1);
        Assert.Equal((150, 75), (custom.CustomDpi, custom.CustomQuality));
        Assert.True(custom.IsCustom);
        var keep = new ReduceOptions().WithPreset(0).ForPage();
        Assert.Null(keep["dpi"]);
    }
}
