/*
 * Checks PageMessage, which reads the page's JSON messages into typed records and fills defaults
 * for missing fields. Alongside it is Js, which writes values back as JavaScript literals and as
 * calls on window.allelin. The readers skip entries of the wrong type instead of failing, as the
 * ids, layers and rect cases show. Js.DecodeString reads a JSON string result back and gives null
 * for anything else.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// What the window reads from the page's messages, and how it writes values back into scripts.
public class PageMessageTests
{
    /// <summary>
    /// Clone gives an element that no longer depends on the parsed document.
    /// </summary>
    static JsonElement M(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void A_right_click_carries_its_point_hits_and_what_it_landed_on()
    {
        var c = PageMessage.Context(M("""
            { "type": "context", "x": 10.5, "y": 20, "ids": ["a", 3, "b"], "text": "Note",
              "callout": { "id": "c1", "leader": 0, "leaders": 2, "locked": false },
              "count": { "id": "n1", "locked": true } }
            """));
        Assert.Equal((10.5, 20.0), (c.X, c.Y));
        // The number among the ids is dropped. The unlocked callout reports CanDelete and the
        // locked count refuses CanAdd, while a message without count gives a null Count.
        Assert.Equal(new[] { "a", "b" }, c.Ids);
        Assert.Equal("Note", c.Text);
        Assert.True(c.Callout!.CanDelete);
        Assert.False(c.Count!.CanAdd);
        Assert.Null(PageMessage.Context(M("""{ "x": 1, "y": 2 }""")).Count);
    }

    [Fact]
    public void Layers_read_with_their_defaults_and_skip_what_has_no_id()
    {
        var layers = PageMessage.Layers(M("""
            { "layers": [ { "id": "L1", "name": "Base", "kind": "pdf", "depth": 0 },
                          { "id": "L2", "name": "Notes", "visible": false, "folder": "F", "hiddenBy": "F", "shown": false },
                          { "name": "no id" }, 7 ] }
            """));
        // The entry without an id and the bare 7 are skipped. Missing visible and shown read as
        // true, kind pdf sets IsPdf, and hiddenBy sets HiddenByFolder. A layers value that is not
        // an array gives an empty list.
        Assert.Equal(2, layers.Count);
        Assert.True(layers[0].Visible && layers[0].IsPdf && layers[0].Shown && layers[0].Folder is null);
        Assert.True(!layers[1].Visible && layers[1].HiddenByFolder && !layers[1].Shown);
        Assert.Empty(PageMessage.Layers(M("""{ "layers": "none" }""")));
    }

    /// <summary>
    /// ShouldBeep holds only when ok is the boolean false; a missing or non-boolean ok does not
    /// beep.
    /// </summary>
    [Theory]
    [InlineData("""{ "ok": false, "text": "12x" }""", true)]
    [InlineData("""{ "ok": true, "text": "12 ft", "metres": 3.6576 }""", false)]
    [InlineData("""{ "text": "1" }""", false)]
    [InlineData("""{ "ok": "no" }""", false)]
    public void Only_a_refused_typed_length_beeps(string json, bool beeps) =>
        Assert.Equal(beeps, PageMessage.TypedLength(M(json)).ShouldBeep);

    /// <summary>
    /// A string among the four numbers, or a missing page, makes the rect invalid.
    /// </summary>
    [Theory]
    [InlineData("""{ "page": 2, "rect": [0, 0, 10, 10] }""", true)]
    [InlineData("""{ "page": 2, "rect": [0, 0, "10", 10] }""", false)]
    [InlineData("""{ "rect": [0, 0, 10, 10] }""", false)]
    public void An_overview_rect_needs_a_page_and_four_numbers(string json, bool valid) =>
        Assert.Equal(valid, PageMessage.Viewport(M(json)).Valid);

    [Fact]
    public void Sheets_markups_and_links_read_their_fields()
    {
        Assert.Equal(new PageShown(3, 9, "A-201"), PageMessage.Page(M("""{ "index": 3, "count": 9, "label": "A-201" }""")));
        // Delta is the delta object's raw text with its spacing kept, and an empty string when the
        // message has none.
        var changed = PageMessage.Markups(M("""{ "reason": "edit", "dirty": true, "delta": { "add": [] } }"""));
        Assert.Equal(("edit", true, """{ "add": [] }"""), (changed.Reason, changed.Dirty, changed.Delta));
        Assert.Equal("", PageMessage.Markups(M("""{ "reason": "load" }""")).Delta);
        // Without href the link carries an empty one, and without page its Page is null.
        Assert.Equal(new LinkTarget("", 4, "A-301.pdf", 2), PageMessage.Link(M("""{ "page": 4, "file": "A-301.pdf", "filePage": 2 }""")));
        Assert.Null(PageMessage.Link(M("""{ "href": "https://x" }""")).Page);
    }

    [Theory]
    [InlineData(null, "null")]
    [InlineData("say \"hi\"\n", "\"say \\u0022hi\\u0022\\n\"")]
    [InlineData(true, "true")]
    [InlineData(2.5, "2.5")]
    [InlineData(1e21, "1E+21")]
    [InlineData(double.NaN, "null")]
    public void Values_become_javascript_literals(object? value, string literal) => Assert.Equal(literal, Js.Arg(value));

    [Fact]
    public void Calls_and_answers_round_trip_through_javascript_text()
    {
        // Call writes each argument as a literal, separates them with commas, and wraps them in a
        // call on window.allelin. Statement adds the closing semicolon.
        Assert.Equal("window.allelin.moveToLayer(\"A\", 2, {\"x\":1})", Js.Call("moveToLayer", "A", 2, new JsonObject { ["x"] = 1 }));
        Assert.Equal("window.allelin.select([]);", Js.Statement("select", new JsonArray()));
        Assert.Equal("a \"b\"", Js.DecodeString("\"a \\\"b\\\"\""));
        Assert.Null(Js.DecodeString("{\"ok\":true}"));
        Assert.Null(Js.DecodeString("\"broken"));
    }
}
