/*
 * Exercises MarkupClipboard. It builds the paste options and script for a PasteAt spot or for
 * several sheets, and decides whether clipboard text is a markups set. It reads the page's paste
 * reply into a PasteResult and turns that into a status note. It also reads a snapshot copy's clip
 * and PNG bytes from a data URL.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// Cut, copy and paste of markups: where a paste lands, which clipboard text counts as markups,
// and what the page's reply means.
public class MarkupClipboardTests
{
    [Theory]
    [InlineData(0, "{\"at\":\"pointer\"}")]
    [InlineData(1, "{\"at\":\"context\"}")]
    [InlineData(2, "{\"inPlace\":true}")]
    public void A_paste_lands_at_the_pointer_the_menu_point_or_in_place(int place, string options)
    {
        // The enum values 0, 1 and 2 stand for pointer, context and in place. The script holds
        // both PasteFunction and the exact options JSON.
        var at = (PasteAt)place;
        Assert.Equal(options, MarkupClipboard.Options(at).ToJsonString());
        string script = MarkupClipboard.PasteScript("{\"markups\":[]}", at);
        Assert.Contains(MarkupClipboard.PasteFunction, script);
        Assert.Contains(options, script);
    }

    [Fact]
    public void Paste_on_sheets_goes_in_place_on_every_sheet_chosen_in_one_call()
    {
        // The pages array follows inPlace in the options, and the whole list goes in one call.
        Assert.Equal("{\"inPlace\":true,\"pages\":[0,2,5]}", MarkupClipboard.OnSheetsOptions([0, 2, 5]).ToJsonString());
        string script = MarkupClipboard.PasteOnSheetsScript("{}", [1, 3]);
        Assert.Contains("{\"inPlace\":true,\"pages\":[1,3]}", script);
    }

    /// <summary>
    /// Text counts only if "kind" is the string "allelin-markups" or "allelinMarkups" is present
    /// and not null, and "markups" has at least one entry. Leading spaces are allowed; broken or
    /// empty text is rejected.
    /// </summary>
    [Theory]
    [InlineData("{\"kind\":\"allelin-markups\",\"markups\":[{}]}", true)]
    [InlineData("  {\"allelinMarkups\":1,\"markups\":[{}]}", true)]
    [InlineData("{\"kind\":\"allelin-markups\",\"markups\":[]}", false)]
    [InlineData("{\"kind\":\"other\",\"markups\":[{}]}", false)]
    [InlineData("{\"kind\":7,\"markups\":[{}]}", false)]
    [InlineData("{\"allelinMarkups\":null,\"markups\":[{}]}", false)]
    [InlineData("plain text", false)]
    [InlineData("{broken", false)]
    [InlineData("", false)]
    public void Only_a_markups_set_offers_a_paste(string text, bool markups) =>
        Assert.Equal(markups, MarkupClipboard.IsMarkups(text));

    /// <summary>
    /// A field is read only when its JSON type matches, so the strings "true" and "3" count as
    /// absent. A reply that is not an object gives all defaults. No note is made for a plain
    /// success, or for a failure without a reason.
    /// </summary>
    [Theory]
    [InlineData("{\"ok\":true,\"n\":2}", true, 2, 0, "", 0, null)]
    [InlineData("{\"ok\":true,\"n\":2,\"skipped\":1}", true, 2, 1, "", 0, "Pasted 2 markups; 1 placed PDF left out (a placed PDF pastes only into the document it was placed in)")]
    [InlineData("{\"ok\":false,\"reason\":\"nothing to paste\"}", false, 0, 0, "nothing to paste", 0, "Couldn't paste: nothing to paste")]
    [InlineData("{\"ok\":\"true\",\"n\":\"3\",\"reason\":5}", false, 0, 0, "", 0, null)]
    [InlineData("[1]", false, 0, 0, "", 0, null)]
    [InlineData("not json", false, 0, 0, "", 0, null)]
    [InlineData("", false, 0, 0, "", 0, null)]
    public void The_paste_reply_is_read_and_noted(string json, bool ok, int n, int skipped, string reason, int sheets, string? note)
    {
        var result = MarkupClipboard.ReadResult(json);
        Assert.Equal(new PasteResult(ok, n, skipped, reason, sheets), result);
        Assert.Equal(note, MarkupClipboard.Note(result));
    }

    /// <summary>
    /// One markup on one sheet uses the singular, skipped PDFs are said to be left out "on each"
    /// sheet, a negative skip count is ignored, and a failure gives no note.
    /// </summary>
    [Theory]
    [InlineData("{\"ok\":true,\"n\":1,\"sheets\":1}", "Pasted 1 markup on 1 sheet")]
    [InlineData("{\"ok\":true,\"n\":2,\"sheets\":3,\"skipped\":2}", "Pasted 2 markups on 3 sheets; 2 placed PDFs left out on each (a placed PDF pastes only into the document it was placed in)")]
    [InlineData("{\"ok\":true,\"n\":2,\"sheets\":3,\"skipped\":-1}", "Pasted 2 markups on 3 sheets")]
    [InlineData("{\"ok\":false}", null)]
    public void A_paste_on_sheets_says_how_many_on_how_many_sheets(string json, string? note) =>
        Assert.Equal(note, MarkupClipboard.OnSheetsNote(MarkupClipboard.ReadResult(json)));

    [Fact]
    public void A_snapshot_copy_keeps_a_markups_clip_and_its_picture()
    {
        string clip = "{\"kind\":\"allelin-markups\",\"markups\":[{\"id\":\"a\"}]}";
        // The clip is kept because it is a markups set, and the base64 part of the data URL
        // becomes Png.
        var copy = MarkupClipboard.ReadSnapshot(JsonSerializer.SerializeToElement(new JsonObject
        {
            ["clip"] = clip,
            ["png"] = "data:image/png;base64,AAEC",
        }));
        Assert.Equal((false, clip), (copy.Failed, copy.Clip));
        Assert.Equal(new byte[] { 0, 1, 2 }, copy.Png);

        // A clip that isn't markups is dropped; a failure wins over anything else.
        var plain = MarkupClipboard.ReadSnapshot(JsonSerializer.SerializeToElement(new { clip = "hello", png = "data:image/png;base64,@@" }));
        // The base64 "@@" cannot be read, so Png is null as well.
        Assert.Equal(("", null), (plain.Clip, plain.Png));
        Assert.True(MarkupClipboard.ReadSnapshot(JsonSerializer.SerializeToElement(new { failed = true, clip })).Failed);
        // A JSON value that is not an object gives SnapshotCopy.None.
        Assert.Equal(SnapshotCopy.None, MarkupClipboard.ReadSnapshot(JsonSerializer.SerializeToElement(3)));
    }

    [Theory]
    [InlineData("data:text/plain,hi")]
    [InlineData("DATA:image/png;base64,AAEC")]
    [InlineData("data:image/png;base64")]
    [InlineData(null)]
    public void Only_a_base64_data_url_gives_bytes(string? url) => Assert.Null(MarkupClipboard.DataUrlBytes(url));
}
