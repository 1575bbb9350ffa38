using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// The rules behind tool options the page is told about: the Dynamic Fill gap, the perspective
// guides, text styling, touch placing and reshaping.
public class ToolRulesTests
{
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Theory]
    [InlineData(4.25, 4.5, "4.5 pt", 9)]
    [InlineData(20, 12, "12 pt", 24)]
    [InlineData(-3, 0, "0 pt", 0)]
    [InlineData(double.NaN, 4, "4 pt", 8)]
    public void The_fill_gap_is_clamped_to_half_points(double gap, double clamped, string title, int step)
    {
        Assert.Equal(clamped, DynamicFillRules.Clamp(gap));
        Assert.Equal(title, DynamicFillRules.Title(gap));
        Assert.Equal(step, DynamicFillRules.ToStep(gap));
        Assert.Equal(clamped, DynamicFillRules.FromStep(step));
    }

    [Fact]
    public void Only_a_gap_other_than_the_default_is_sent()
    {
        Assert.False(DynamicFillRules.NeedsSending(4));
        Assert.True(DynamicFillRules.NeedsSending(2.5));
        Assert.Equal("window.allelin.setFillGap(2.5); 0", DynamicFillRules.Script(2.5));
    }

    [Theory]
    [InlineData("{\"ok\":false,\"reason\":\" no closed room here \"}", false, null, "Dynamic Fill: no closed room here")]
    [InlineData("{\"ok\":false,\"reason\":\"  \"}", false, null, null)]
    [InlineData("{\"ok\":true,\"id\":\"m1\"}", true, "m1", null)]
    [InlineData("[]", false, null, null)]
    public void A_fill_answer_notes_only_a_failure_with_a_reason(string json, bool ok, string? id, string? note)
    {
        var result = DynamicFillRules.Parse(Json(json));
        Assert.Equal((ok, id), (result.Ok, result.Id));
        Assert.Equal(note, DynamicFillRules.Note(result));
    }

    [Theory]
    [InlineData("{\"on\":true,\"kind\":\"2pt\"}", "2pt", true, true)]
    [InlineData("{\"on\":false,\"kind\":\"iso\",\"hold\":false}", null, false, true)]
    [InlineData("{\"on\":true,\"kind\":\"5pt\"}", null, true, false)]
    [InlineData("7", null, true, false)]
    public void Guides_state_keeps_only_known_kinds(string json, string? shown, bool hold, bool any) =>
        Assert.Equal(new PerspectiveGuides.State(shown, hold, any), PerspectiveGuides.Parse(Json(json)));

    [Fact]
    public void Guides_kind_is_sent_as_a_quoted_string() =>
        Assert.Equal("window.allelin.guides && window.allelin.guides.set(\"it\\u0027s\")", PerspectiveGuides.SetScript("it's"));

    [Fact]
    public void Text_style_state_keeps_known_keys_and_reads_only_literal_true()
    {
        var state = TextStyleState.Parse(Json("""
            {"enabled":true,"keys":["bold","shadow",3,"strike"],"bold":true,"italic":"true","hint":"  ","note":" Bold on "}
            """));
        Assert.Equal(["bold", "strike"], state.Keys);
        Assert.True(state.Can("bold"));
        Assert.False(state.Can("italic"));
        Assert.True(state.On("bold"));
        Assert.False(state.On("italic"));
        Assert.Equal("Bold on", TextStyles.Band(state, state.Note));
        Assert.Equal(TextStyleState.None, TextStyleState.Parse(Json("[]")));
        Assert.False(TextStyleState.None.Can("bold"));
    }

    [Theory]
    [InlineData("bold", "Bold (Ctrl+B)")]
    [InlineData("strike", "Strikethrough")]
    [InlineData("shadow", "shadow")]
    public void Text_style_tips_name_the_shortcut(string key, string tip) => Assert.Equal(tip, TextStyles.Tip(key));

    [Theory]
    [InlineData("off", 0, "off")]
    [InlineData("offset", 2, "offset")]
    [InlineData("sideways", 1, "loupe")]
    [InlineData(null, 1, "loupe")]
    public void Touch_placing_falls_back_to_the_loupe(string? stored, int index, string mode)
    {
        Assert.Equal(mode, TouchRules.ModeOf(stored));
        Assert.Equal(index, TouchRules.IndexOf(stored!));
        Assert.Equal($"window.allelin.setTouchPlacing({{ mode: \"{mode}\", pen: true }}); 0", TouchRules.Script(stored!, true));
    }

    [Theory]
    [InlineData("{\"ok\":true}", "")]
    [InlineData("{\"ok\":\"true\"}", "Select pen strokes or lines first.")]
    [InlineData("{\"reason\":\"only lines can be reshaped\"}", "Only lines can be reshaped.")]
    public void A_refused_reshape_says_why(string json, string text) =>
        Assert.Equal(text, WarpResult.Parse(Json(json)).RefusedText);
}
