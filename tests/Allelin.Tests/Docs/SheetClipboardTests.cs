/*
 * Checks SheetClipboard, which turns the page's answer to a copy into a clipboard entry. It also
 * names the file that a paste into a new document gets, and builds the paste call with the copied
 * labels and the place to paste.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Docs;

// Copy and paste sheets between windows.
public class SheetClipboardTests
{
    [Fact]
    public void A_copy_reads_the_pages_answer_and_pastes_its_labels_back()
    {
        // The answer has three pages but only one string label, so the 5 becomes null and the list
        // is padded to the page count.
        var answer = JsonDocument.Parse("""{"pages":3,"labels":["A-101",5],"titles":["Plan"]}""").RootElement;
        var copy = SheetClipboard.FromAnswer(answer, "/tmp/c.pdf", "/work/jobs/Tower.pdf")!;

        Assert.Equal(["A-101", null, null], copy.Labels);
        // Source is the document's file name without its extension; Folder is its directory.
        Assert.Equal("Tower", copy.Source);
        Assert.Equal("/work/jobs", copy.Folder);
        // The new name joins the source name and the sheet count.
        Assert.Equal("Tower 3 sheets.pdf", SheetClipboard.NewName(copy));

        var args = SheetClipboard.PasteArgs("allelin-doc://doc/x", new JsonObject { ["end"] = true }, copy);
        Assert.Equal("""["A-101",null,null]""", args["opts"]!["labels"]!.ToJsonString());
    }

    /// <summary>
    /// Zero pages, no pages, or an answer that isn't an object all give null.
    /// </summary>
    [Theory]
    [InlineData("""{"pages":0}""")]
    [InlineData("""{"labels":[]}""")]
    [InlineData("[]")]
    public void An_answer_without_pages_is_no_copy(string json) =>
        Assert.Null(SheetClipboard.FromAnswer(JsonDocument.Parse(json).RootElement, "/tmp/c.pdf", null));

    [Theory]
    [InlineData((int)SheetPastePlace.After, "after", 6)]
    [InlineData((int)SheetPastePlace.Before, "before", 2)]
    [InlineData((int)SheetPastePlace.End, "end", 6)]
    public void Pasting_goes_beside_the_selection_ends(int place, string key, int first)
    {
        // The selection is [5, 2, 9] in six sheets, with the index map left as it is. Before
        // starts at 2, the smallest selected index, and the returned object carries the key named
        // for the place.
        var (at, start) = SheetClipboard.Place((SheetPastePlace)place, [5, 2, 9], 6, i => i);
        Assert.True(((JsonObject)at).ContainsKey(key));
        Assert.Equal(first, start);
    }
}
