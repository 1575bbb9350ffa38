/*
 * Checks seal presets, saved Seal Set choices, the sheet list rule, the report text for a run and
 * the menu's enabled state, all through static helpers with no state shared between tests.
 */
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Seal Set and Seal Presets: the stored presets and choices, the sheet rule, and the run's report.
public class SealTests
{
    /// <summary>
    /// Inches become points at 72 per inch, so 0.5 gives 36 and 1,25 gives 90. A comma or a point
    /// may be the decimal separator, and spaces are trimmed. Non-numeric, negative or NaN text
    /// falls back to the given 18.
    /// </summary>
    [Theory]
    [InlineData("0.5", 36)]
    [InlineData("1,25", 90)]
    [InlineData(" 2 ", 144)]
    [InlineData("half", 18)]
    [InlineData("-1", 18)]
    [InlineData("NaN", 18)]
    public void Inches_typed_become_points(string typed, double points) =>
        Assert.Equal(points, SealPreset.Points(typed, 18));

    [Fact]
    public void Presets_round_trip_through_the_settings_and_a_broken_store_is_none()
    {
        // The preset is expected to be named from its number, so 2 gives Seal 2.
        var preset = SealPreset.New("Ada Architect", 2);
        preset.SealName = "Ada seal";
        preset.Dx = SealPreset.Points("0.75", 36);
        preset.SignOn = true;
        // 0.75 inch is 54 points, and Inches turns 54 back into 0.75.
        var read = SealPreset.Load(SealPreset.Save([preset])).Single();
        Assert.Equal(("Seal 2", "Ada Architect", "Ada seal", 54.0, true), (read.Name, read.LicenseeName, read.SealName, read.Dx, read.SignOn));
        Assert.Equal("0.75", SealPreset.Inches(read.Dx));
        // Unparsable or null stored text loads as an empty list rather than throwing.
        Assert.Empty(SealPreset.Load("{not json"));
        Assert.Empty(SealPreset.Load(null));

        // Clone must copy, so renaming the copy leaves the original's name unchanged.
        var copy = preset.Clone();
        copy.Name = "Other";
        Assert.Equal("Seal 2", preset.Name);
    }

    [Fact]
    public void Choices_remember_what_was_asked_and_fall_back_field_by_field()
    {
        var choices = new SealSetChoices("Seal 2", true, "list", "A-101, A-102", true, false, true, true);
        Assert.Equal(choices, SealSetChoices.From(choices.ToJson()));
        // Each field falls back on its own. The preset string is kept, while set given as a string
        // and sheets given as a number both fall back to their defaults.
        var partial = SealSetChoices.From(JsonNode.Parse("""{"preset":"P","set":"yes","sheets":7}""")!.AsObject());
        Assert.Equal(SealSetChoices.Default with { Preset = "P" }, partial);
        Assert.Equal(SealSetChoices.Default, SealSetChoices.From(null));
    }

    /// <summary>
    /// all is complete without names. A list is split on commas, semicolons and spaces and needs at
    /// least one name, giving three here and none for a bare comma. discipline with no text is
    /// incomplete.
    /// </summary>
    [Theory]
    [InlineData("all", "", true, 0)]
    [InlineData("list", " A-101,A-102  S-201;", true, 3)]
    [InlineData("list", " , ", false, 0)]
    [InlineData("discipline", "", false, 0)]
    public void A_list_mode_needs_something_listed(string mode, string text, bool complete, int names)
    {
        var sheets = new SealSheets(mode, text, false);
        Assert.Equal(complete, sheets.Complete);
        Assert.Equal(names, sheets.Names.Count);
    }

    [Fact]
    public void The_set_report_says_what_was_sealed_and_what_not()
    {
        var results = new List<BatchResult>
        {
            new("a", "A-101.pdf", true, true, false, null, null),
            new("b", "A-102.pdf", false, false, false, "It is password protected.", null),
        };
        // One success and one failure give the counts in the title and a line naming the failed
        // file with its reason. A verification object adds a note about the verification page.
        var (title, body) = SealPage.SetReport(results, new JsonObject { ["verification"] = new JsonObject() }, "Ada Architect", "the set");
        Assert.Equal("Sealed 1 file, 1 not", title);
        Assert.Contains("1 file sealed and signed as Ada Architect in the set.", body);
        Assert.Contains("“A-102.pdf”: It is password protected.", body);
        Assert.Contains("verification page is beside the files", body);
        // With the other arguments the same, the menu is enabled when the first flag is true and
        // disabled when it is false.
        Assert.True(SealMenu.Enabled(true, true, true, 3, false));
        Assert.False(SealMenu.Enabled(false, true, true, 3, false));
    }
}
