/*
 * Tests MeasureLabels, which decides whether Reset Label Position applies, either from markup JSON
 * or from the page's label context. Also tests PictureScale.Scalable, which decides whether Set
 * Picture Scale applies to the selection.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// Reset Label Position and Set Picture Scale: when each applies to the selection.
public class MeasureLabelsTests
{
    static JsonObject M(string json) => JsonNode.Parse(json)!.AsObject();

    /// <summary>
    /// The offset must be an array under style.labelOffset; an array with only one entry does not
    /// count.
    /// </summary>
    [Theory]
    [InlineData("{\"style\":{\"labelOffset\":[4,-2]}}", true)]
    [InlineData("{\"style\":{\"labelOffset\":[4]}}", false)]
    [InlineData("{\"style\":{}}", false)]
    [InlineData("{}", false)]
    public void A_value_is_moved_when_it_carries_a_two_part_offset(string json, bool moved) =>
        Assert.Equal(moved, MeasureLabels.Moved(M(json)));

    [Fact]
    public void A_locked_measurement_does_not_enable_the_reset()
    {
        // AnyMoved skips locked markups and is true as soon as one unlocked markup has moved.
        Assert.False(MeasureLabels.AnyMoved([M("{\"locked\":true,\"style\":{\"labelOffset\":[1,1]}}"), M("{}")]));
        Assert.True(MeasureLabels.AnyMoved([M("{}"), M("{\"style\":{\"labelOffset\":[1,1]}}")]));
    }

    [Theory]
    [InlineData("{\"label\":{\"movable\":3,\"moved\":1}}", 3, 1, true)]
    [InlineData("{\"label\":{\"movable\":3,\"moved\":0}}", 3, 0, false)]
    public void The_label_state_says_whether_reset_applies(string json, int movable, int moved, bool canReset)
    {
        // label.movable and label.moved are read into LabelContext, and CanReset needs moved to be
        // above zero.
        var context = MeasureLabels.ParseContext(JsonDocument.Parse(json).RootElement);
        Assert.Equal(new LabelContext(movable, moved), context);
        Assert.Equal(canReset, context.CanReset);
    }

    /// <summary>
    /// Null when nothing is movable, even with moved at 2, when label is not an object, or when the
    /// root is not an object.
    /// </summary>
    [Theory]
    [InlineData("{\"label\":{\"movable\":0,\"moved\":2}}")]
    [InlineData("{\"label\":3}")]
    [InlineData("[]")]
    public void Nothing_movable_gives_no_context(string json) =>
        Assert.Null(MeasureLabels.ParseContext(JsonDocument.Parse(json).RootElement));

    [Theory]
    [InlineData("{\"type\":\"placed\"}", true)]
    [InlineData("{\"type\":\"snapshot\"}", true)]
    [InlineData("{\"type\":\"snapshot\",\"signature\":{}}", false)]
    [InlineData("{\"type\":\"placed\",\"locked\":true}", false)]
    [InlineData("{\"type\":\"rect\"}", false)]
    public void Picture_scale_takes_one_unlocked_picture(string json, bool scalable)
    {
        // Only a single markup of type placed or snapshot, unlocked, and for a snapshot without a
        // signature, counts; the same markup selected twice does not.
        Assert.Equal(scalable, PictureScale.Scalable([M(json)]));
        Assert.False(PictureScale.Scalable([M(json), M(json)]));
    }
}
