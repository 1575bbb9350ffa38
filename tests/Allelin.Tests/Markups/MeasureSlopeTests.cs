/*
 * Tests MeasureSlope, which checks typed slope or rise text and applies only to measurePolylength
 * runs. Segments pairs each entry of "slopes" with the row at the same index in "slopeSegments"
 * for the table. SegmentsPatch builds the JSON written back when the table is edited.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// A length run's slope: what may be typed, the segments table and its patch.
public class MeasureSlopeTests
{
    static JsonObject M(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void A_slope_or_rise_is_checked_before_it_is_stored()
    {
        // An empty entry is valid, as are ratios, percents, degrees, feet and inches, and metric
        // lengths; an unknown unit or a bare symbol is not.
        foreach (var ok in new[] { "", "1:12", "8 %", "-2%", "4.5°", "3'-6\"", "3' 6\"", "1.2 m", "450mm", "18\"" })
            Assert.True(MeasureSlope.Valid(ok), ok);
        foreach (var bad in new[] { "steep", "1:", "%", "12 furlongs" })
            Assert.False(MeasureSlope.Valid(bad), bad);
        Assert.True(MeasureSlope.Applies("measurePolylength"));
        Assert.False(MeasureSlope.Applies("measureArea"));
    }

    [Fact]
    public void A_segmented_run_shows_a_table_and_patches_every_segment()
    {
        var run = M("""
            {"type":"measurePolylength","slopes":["1:12",""],"length3dText":"24'-1\"",
             "slopeSegments":[{"plan":"12'-0\"","length3d":"12'-1\""},{"plan":"12'-0\"","length3d":"12'-0\""}]}
            """);
        // Each Segment takes plan and length3d from slopeSegments and its slope from slopes at the
        // same index.
        var segments = MeasureSlope.Segments(run);
        Assert.Equal([new MeasureSlope.Segment("12'-0\"", "1:12", "12'-1\""), new MeasureSlope.Segment("12'-0\"", "", "12'-0\"")], segments);
        // The table is used only when a single markup is selected.
        Assert.True(MeasureSlope.UsesTable([run]));
        Assert.False(MeasureSlope.UsesTable([run, run]));
        Assert.Equal(["1:12", ""], MeasureSlope.SegmentTexts(run));
        // The line is "3D total" followed by length3dText.
        Assert.Equal("3D total 24'-1\"", MeasureSlope.TotalLine(run));

        // Each slope is trimmed, and the single slope and rise are set to null so the per-segment
        // slopes take their place.
        Assert.Equal("""{"slopes":["8 %",""],"slope":null,"rise":null}""", MeasureSlope.SegmentsPatch([" 8 % ", ""]).ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        // When every entry is blank, slopes becomes null.
        Assert.Null(MeasureSlope.SegmentsPatch(["", " "])["slopes"]);
        // Slope wins over rise when both are present.
        Assert.Equal("1:20", MeasureSlope.Text(M("""{"slope":"1:20","rise":"1'"}""")));
        Assert.Equal("1'", MeasureSlope.Text(M("""{"rise":"1'"}""")));
    }
}
