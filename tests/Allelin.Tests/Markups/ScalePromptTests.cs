/*
 * Checks when the measuring flow asks for a sheet's scale and whether a Scale survives its own
 * JSON. ScalePrompt.ShouldAsk takes a tool name, a page index, the parsed model and a Pro flag.
 * After it says yes for a sheet it says no again until Reset clears it.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// Asking for a sheet's scale before measuring: Pro, a scale-bound tool, a sheet without one, once.
public class ScalePromptTests
{
    /// <summary>
    /// Page 0 has no scales and page 1 holds one 1:100 scale, so only page 0 can prompt.
    /// </summary>
    static readonly DocumentModel Model = DocumentModel.Parse("""
        {"pages":[{"label":"A-1"},{"label":"A-2","scales":[{"name":"1:100","paper":1,"paperUnit":"mm","world":100,"worldUnit":"mm","precision":1}]}],"markups":[]}
        """);

    [Fact]
    public void Asks_once_per_unscaled_sheet_for_measuring_tools_in_pro()
    {
        var prompt = new ScalePrompt();
        // Each false case fails one condition: not Pro, measureCount, a plain shape tool, a sheet
        // with its own scale, or an index past the two pages.
        Assert.False(prompt.ShouldAsk("measureLength", 0, Model, pro: false));
        Assert.False(prompt.ShouldAsk("measureCount", 0, Model, true));
        Assert.False(prompt.ShouldAsk("rect", 0, Model, true));
        Assert.False(prompt.ShouldAsk("measureLength", 1, Model, true)); // has its own scale
        Assert.False(prompt.ShouldAsk("measureLength", 7, Model, true)); // no such sheet
        // This first yes is also what marks sheet 0 as asked for the next call.
        Assert.True(prompt.ShouldAsk("measureArea", 0, Model, true));
        Assert.False(prompt.ShouldAsk("measureLength", 0, Model, true)); // asked already
        prompt.Reset();
        Assert.True(prompt.ShouldAsk("measureLength", 0, Model, true));
    }

    [Fact]
    public void A_scale_reads_back_from_the_json_it_writes()
    {
        // The name holds quotes and foot marks, so the round trip also covers escaping in the JSON
        // text.
        var scale = new Scale("1/4\" = 1'-0\"", 0.25, "in", 1, "ft", 16);
        Assert.Equal(scale, Scale.FromJson(scale.ToJson()));
        // A paper length of zero makes FromJson give null rather than a scale.
        Assert.Null(Scale.FromJson(System.Text.Json.Nodes.JsonNode.Parse("""{"name":"x","paper":0,"world":1}""")));
    }
}
