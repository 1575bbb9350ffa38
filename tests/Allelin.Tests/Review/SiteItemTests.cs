/*
 * Checks how a siteItemAt message, together with the typed note, status and photos, becomes the
 * JSON options for creating a site item. It also checks which file paths count as pictures, and
 * how SearchProgressMessage clamps the numbers of a malformed message.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Review;

// Site items: the page's "siteItemAt" message becomes the options siteItem.create takes; photos are
// taken only from pictures the page can read.
public class SiteItemTests
{
    [Fact]
    public void A_placed_item_is_created_with_its_note_status_and_photos()
    {
        using var m = JsonDocument.Parse("""{ "type": "siteItemAt", "page": 3, "x": 120.5, "y": 40, "label": "7", "sheet": "A-101" }""");
        var at = SiteItemAt.Parse(m.RootElement);
        var photos = new JsonArray("p1");

        // The note is trimmed and its CRLF becomes LF. A blank status falls back to Open.
        var o = SitePhotos.CreateArgs(at, "  Crack at\r\nbeam  ", "  ", photos);

        Assert.Equal(3, o["page"]!.GetValue<int>());
        // The point is written as a two-number array of x and y.
        Assert.Equal("[120.5,40]", o["at"]!.ToJsonString());
        Assert.Equal("Crack at\nbeam", o["note"]!.GetValue<string>());
        Assert.Equal("Open", o["status"]!.GetValue<string>());
        Assert.Equal("[\"p1\"]", o["photos"]!.ToJsonString());
        // The caller's array is copied, not moved.
        Assert.Null(photos.Parent);
        // An empty photo array leaves the photos key out altogether.
        Assert.False(SitePhotos.CreateArgs(at, "", "Closed", new JsonArray()).ContainsKey("photos"));
    }

    /// <summary>
    /// Pictures are recognised by extension regardless of case. A file merely named jpg, with no
    /// dot, is not a picture.
    /// </summary>
    [Theory]
    [InlineData("/photos/IMG_1.JPG", true)]
    [InlineData("/photos/scan.webp", true)]
    [InlineData("/photos/notes.txt", false)]
    [InlineData("/photos/jpg", false)]
    public void Only_pictures_are_taken_as_photos(string path, bool picture)
        => Assert.Equal(picture, SitePhotos.IsPicture(path));

    [Fact]
    public void Search_progress_clamps_what_a_bad_message_sends()
    {
        using var m = JsonDocument.Parse("""{ "query": "door", "done": -3, "total": 12.7, "finished": 1, "ms": -1 }""");
        var p = SearchProgressMessage.Parse(m.RootElement);
        // Negative counts become 0 and the fractional total is cut to 12. A finished value of 1
        // rather than true reads as false.
        Assert.Equal(("door", 0, 12, false, 0), (p.Query, p.Done, p.Total, p.Finished, p.Ms));
    }
}
