using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// A link drawn on the sheet: the rectangle and the markup it was drawn over.
public class LinkDrawnMessageTests
{
    static LinkDrawnMessage? Parse(string json) => LinkDrawnMessage.Parse(JsonDocument.Parse(json).RootElement.Clone());

    [Fact]
    public void A_drawn_rectangle_keeps_its_page_numbers_and_markup()
    {
        var drawn = Parse("{\"type\":\"linkDrawn\",\"page\":2,\"rect\":[10,20,\"x\",30,40,50],\"markup\":\"m7\"}");
        Assert.NotNull(drawn);
        Assert.Equal(2, drawn!.Page);
        // Entries that are not numbers are left out; extra numbers are kept.
        Assert.Equal([10d, 20, 30, 40, 50], drawn.Rect);
        Assert.Equal("m7", drawn.MarkupId);
    }

    [Theory]
    [InlineData("{\"page\":-3,\"rect\":[1,2,3,4],\"markup\":\"\"}", 0)]
    [InlineData("{\"rect\":[1,2,3,4]}", 0)]
    public void A_negative_or_missing_page_is_the_first_and_an_empty_markup_none(string json, int page)
    {
        var drawn = Parse(json);
        Assert.Equal(page, drawn!.Page);
        Assert.Null(drawn.MarkupId);
    }

    [Theory]
    [InlineData("{\"page\":1,\"rect\":[1,2,3]}")]
    [InlineData("{\"page\":1}")]
    public void Fewer_than_four_numbers_is_no_rectangle(string json) => Assert.Null(Parse(json));
}
