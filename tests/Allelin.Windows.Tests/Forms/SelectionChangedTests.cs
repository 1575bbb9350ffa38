using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// The page's "selection" message as the main form reads it: the ids, and the summary that fills
// Properties while the markups aren't in the model.
public class SelectionChangedTests
{
    [Fact]
    public void A_selection_carries_its_ids_and_the_summary_fields_the_page_sent()
    {
        using var doc = JsonDocument.Parse(
            """{"ids":["a",7,"b"],"summary":{"type":"cloud","subject":"Revision","measure":3,"style":{"color":"#f00"}}}""");

        var s = SelectionChanged.Parse(doc.RootElement);

        Assert.Equal(new[] { "a", "b" }, s.Ids);
        Assert.Equal("cloud", s.Summary!.Type);
        Assert.Equal("Revision", s.Summary.Subject);
        Assert.Null(s.Summary.Measure);
        Assert.Null(s.Summary.Contents);
        Assert.Equal("#f00", (string?)s.Summary.Style!["color"]);
    }

    [Theory]
    [InlineData("""{"ids":[]}""")]
    [InlineData("""{"ids":["a"],"summary":null}""")]
    [InlineData("""{"ids":["a"],"summary":"cloud"}""")]
    public void A_summary_that_is_not_an_object_is_none(string json)
    {
        using var doc = JsonDocument.Parse(json);
        Assert.Null(SelectionChanged.Parse(doc.RootElement).Summary);
    }
}
