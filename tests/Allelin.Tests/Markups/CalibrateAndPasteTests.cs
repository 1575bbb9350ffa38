using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// The Windows inspector's own rules: calibrating a scale from two picked points, and pasted copies.
public class CalibrateAndPasteTests
{
    static readonly Scale Quarter = new("1/4\" = 1'-0\"", 0.25, "in", 1, "ft", 16);

    [Theory]
    [InlineData(72, 10, "ft", 2.5)]      // one inch of paper reads 10 ft: 1/4" = 2.5 ft
    [InlineData(36, 10, "ft", 5)]        // half an inch reads 10 ft
    public void Calibrating_keeps_the_paper_length_and_sets_the_world(double points, double length, string unit, double world)
    {
        var scale = Measure.Calibrate(points, length, unit, Quarter);
        Assert.Equal((0.25, "in", unit, 16.0), (scale.Paper, scale.PaperUnit, scale.WorldUnit, scale.Precision));
        Assert.Equal(world, scale.World, 6);
        // In metres the same ratio holds: 1 ft is 0.3048 m.
        Assert.Equal(0.3048, Measure.ForUnit("m", Quarter).World, 6);
        Assert.Same(Quarter, Measure.ForUnit("ft", Quarter));
    }

    [Fact]
    public void Pasted_copies_move_every_point_but_not_their_bulges()
    {
        var source = JsonNode.Parse("""
            {"id":"a","type":"polyline","page":0,"author":"Ann",
             "geometry":{"points":[[10,20],[30,40]],"bulges":[0.5],"holes":[{"x":1,"y":2}]}}
            """)!.AsObject();
        var copy = Markup.CopiesForPaste([source], 3, 12, -12, "Bo", DateTimeOffset.UnixEpoch).Single();
        Assert.NotEqual("a", Markup.Id(copy));
        Assert.Equal((3, "Bo"), (Markup.Page(copy), Markup.Author(copy)));
        Assert.Equal("""{"points":[[22,8],[42,28]],"bulges":[0.5],"holes":[{"x":13,"y":-10}]}""", copy["geometry"]!.ToJsonString());
        Assert.Equal("""[[10,20],[30,40]]""", source["geometry"]!["points"]!.ToJsonString());
    }
}
