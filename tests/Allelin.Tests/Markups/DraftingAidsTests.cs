/*
 * Checks DraftingAids, which reads from the page's JSON the triangle and protractor state, the
 * prefs text and the text to copy. It also builds the script that sends the prefs back.
 */
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// The triangle and protractor: what the page reports of them and the prefs sent back.
public class DraftingAidsTests
{
    /// <summary>
    /// Clone gives an element that no longer depends on its JsonDocument.
    /// </summary>
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Theory]
    [InlineData("{\"triangle\":true,\"protractor\":false}", true, false)]
    [InlineData("{\"triangle\":\"true\",\"protractor\":1}", false, false)]
    [InlineData("[true]", false, false)]
    public void Only_a_literal_true_shows_an_aid(string json, bool triangle, bool protractor)
    {
        // A string "true", a 1 or an array all read as hidden.
        Assert.Equal(triangle, DraftingAids.ParseTriangle(Json(json)));
        Assert.Equal(protractor, DraftingAids.ParseProtractor(Json(json)));
    }

    [Fact]
    public void Prefs_are_kept_as_text_of_a_sensible_length_and_sent_as_a_string()
    {
        // Prefs must be a non-empty string of limited length. An empty string, 2000 characters, or
        // an object all read as null.
        Assert.Equal("{\"angle\":30}", DraftingAids.ParsePrefs(Json("{\"prefs\":\"{\\\"angle\\\":30}\"}")));
        Assert.Null(DraftingAids.ParsePrefs(Json("{\"prefs\":\"\"}")));
        Assert.Null(DraftingAids.ParsePrefs(Json($"{{\"prefs\":\"{new string('x', 2000)}\"}}")));
        Assert.Null(DraftingAids.ParsePrefs(Json("{\"prefs\":{}}")));
        Assert.Equal("window.allelin.drafting && window.allelin.drafting.prefs(\"{}\")", DraftingAids.PrefsScript(""));
        Assert.Equal("window.allelin.drafting && window.allelin.drafting.prefs(\"{\\u0022a\\u0022:1}\")", DraftingAids.PrefsScript("{\"a\":1}"));
    }

    /// <summary>
    /// Empty or missing text gives null.
    /// </summary>
    [Theory]
    [InlineData("{\"text\":\"12'-6\\\"\"}", "12'-6\"")]
    [InlineData("{\"text\":\"\"}", null)]
    [InlineData("{}", null)]
    public void Copied_text_needs_a_sensible_length(string json, string? text) =>
        Assert.Equal(text, DraftingAids.ParseCopyText(Json(json)));
}
