using Xunit;

namespace Allelin.Tests.Docs;

// The sheets strip: tiles laid out from the sheets, drops and arrows on them.
public class SheetsStripTests
{
    static IReadOnlyList<StripSheet> Sheets(params double[] aspects) =>
        aspects.Select((a, i) => new StripSheet(i, (i + 1).ToString(), "", a, 0)).ToList();

    [Fact]
    public void Tiles_advance_by_each_column_and_a_gap()
    {
        var tiles = StripGeometry.Tiles(Sheets(1, double.NaN, 3), 96);

        Assert.Equal([8.0, 8 + 108 + 2, 8 + 108 + 2 + 156 + 2], tiles.Select(t => t.X));
        Assert.Equal([96.0, 144, 211], tiles.Select(t => t.ThumbWidth));
        Assert.Equal(tiles[^1].X + tiles[^1].Width + 8, FilmstripLayout.ContentWidth(tiles));
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(70, 1)]     // past the first tile's middle
    [InlineData(1000, 3)]   // past the end
    public void A_drop_lands_before_the_first_tile_whose_middle_is_past_it(double along, int slot)
    {
        var tiles = StripGeometry.Tiles(Sheets(1, 1, 1), 96);
        Assert.Equal(slot, SheetSelection.DropSlot(tiles, along));
    }

    [Theory]
    [InlineData(5, null)]    // before the first tile
    [InlineData(8, 0)]
    [InlineData(118, 1)]     // first pixel of the second tile
    [InlineData(117, null)]  // the gap between them
    public void A_point_hits_the_tile_it_is_on(double along, int? sheet)
    {
        var tiles = StripGeometry.Tiles(Sheets(1, 1), 96);
        Assert.Equal(sheet, FilmstripLayout.HitTest(tiles, along));
    }

    [Theory]
    [InlineData(1, (int)StripKey.Left, 0)]
    [InlineData(0, (int)StripKey.Left, null)]   // nowhere further
    [InlineData(2, (int)StripKey.Right, null)]
    [InlineData(1, (int)StripKey.End, 2)]
    [InlineData(2, (int)StripKey.Home, 0)]
    public void Arrows_step_between_tiles_and_stop_at_the_ends(int current, int key, int? to)
    {
        var tiles = StripGeometry.Tiles(Sheets(1, 1, 1), 96);
        Assert.Equal(to, FilmstripLayout.Step(tiles, current, (StripKey)key));
    }

    [Fact]
    public void Showing_a_tile_scrolls_as_little_as_it_can_within_the_content()
    {
        var tile = new StripTile(5, 500, 100, 88, 0);
        Assert.Equal(440, FilmstripLayout.ScrollToShow(tile, 0, 200, 1000, 40));   // ends 40 past its far edge
        Assert.Equal(460, FilmstripLayout.ScrollToShow(tile, 600, 200, 1000, 40)); // starts 40 before it
        Assert.Equal(450, FilmstripLayout.ScrollToShow(tile, 450, 200, 1000, 0));  // already shown
        Assert.Equal(0, FilmstripLayout.ScrollToShow(new StripTile(0, 8, 100, 88, 0), 300, 200, 1000, 40));
    }

    [Theory]
    [InlineData(200, 100, 400, 100, false, 200, 50)]   // wide picture in a box, no upscale
    [InlineData(200, 100, 50, 50, false, 50, 50)]      // smaller keeps its size
    [InlineData(200, 100, 50, 50, true, 100, 100)]
    [InlineData(0, 100, 50, 50, true, 0, 0)]           // an empty box fits nothing
    public void Pictures_fit_their_box_keeping_their_shape(int bw, int bh, int w, int h, bool up, int fw, int fh)
    {
        var (_, _, width, height) = FilmstripLayout.FitPixels(bw, bh, w, h, up);
        Assert.Equal((fw, fh), (width, height));
    }
}
