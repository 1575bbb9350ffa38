/*
 * Checks HistoryEvents, which reads the page's call result into a list of events plus an optional
 * error and sorts them newest first. Also checks HistoryText, which turns each event into a title
 * and a subtitle, a spoken line, a "show all" label and joined plain text.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// A markup's history in the Properties pane: the page's answer read, newest first, and in words.
public class HistoryTests
{
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void The_pages_answer_is_read_and_sorted_newest_first()
    {
        // The events mix full entries, one with no time and a bare string. Parse keeps the three
        // objects, drops the string and keeps the top-level error.
        var answer = HistoryEvents.Parse(new PageCallResult(true, Json("""
            {"events":[
              {"at":"2025-03-01T10:00:00Z","author":"Ann","action":"created"},
              {"at":"2025-03-02T09:00:00Z","author":"Bob","action":"edited","field":"status","from":"Open","to":"Closed"},
              {"author":"Cy","action":"moved"},
              "junk"],
             "error":"timeout"}
            """), ""));
        Assert.NotNull(answer);
        Assert.Equal(3, answer!.Events.Count);
        Assert.Equal("timeout", answer.Error);
        // The later timestamp comes first, and the event with no time goes last.
        var newest = HistoryEvents.NewestFirst(answer.Events);
        Assert.Equal(["Bob", "Ann", "Cy"], newest.Select(e => e.Author));

        // A failed call or a page without history gives nothing; a bare array has no error.
        Assert.Null(HistoryEvents.Parse(PageCallResult.Failed("no page")));
        // A successful call whose value is JSON null also gives null.
        Assert.Null(HistoryEvents.Parse(new PageCallResult(true, Json("null"), "")));
        // Parse also takes a JsonElement directly; a bare array gives its events with a null
        // Error.
        Assert.Null(HistoryEvents.Parse(Json("[]"))!.Error);
        Assert.Equal("m1", (string?)HistoryEvents.Args("m1")["id"]);
    }

    [Fact]
    public void Each_change_reads_as_what_then_who_and_when()
    {
        var culture = CultureInfo.InvariantCulture;
        // Positional order: time, author, action, field, old value, new value.
        var edit = new HistoryEvent(null, "Bob", "edited", "status", "Open", "Closed");
        // The title capitalises the field and joins the values with an arrow, and the subtitle is
        // the author. The spoken form uses "to" and adds ", by" before the author.
        Assert.Equal(("Status: Open \u2192 Closed", "Bob"), HistoryText.Describe(edit, culture));
        Assert.Equal("Status: Open to Closed, by Bob", HistoryText.Spoken(edit, culture));
        // An empty author reads "Someone", and with no field the capitalised action is the title.
        Assert.Equal(("Created", "Someone"), HistoryText.Describe(new HistoryEvent(null, "", "created"), culture));
        // An empty old value leaves only the field and the new value.
        Assert.Equal("Comments: new", HistoryText.Describe(new HistoryEvent(null, "A", "edited", "comments", "", "new"), culture).Title);

        var at = new DateTimeOffset(2025, 3, 2, 9, 0, 0, TimeSpan.Zero);
        // With a time set, the subtitle starts with the author and a middle dot; only that prefix
        // is checked.
        var (_, subtitle) = HistoryText.Describe(edit with { At = at }, culture);
        Assert.StartsWith("Bob \u00b7 ", subtitle);

        Assert.Equal("Show all 11 changes\u2026", HistoryText.ShowAll(11));
        // Each event's title and subtitle are joined by a newline, and events are separated by a
        // blank line.
        Assert.Equal("Status: Open \u2192 Closed\nBob\n\nCreated\nSomeone",
            HistoryText.AllText([edit, new HistoryEvent(null, "", "created")], culture));
        // The reason's own full stop ends the sentence; no second one is added.
        Assert.Equal("The full history is unavailable: timeout.", HistoryText.ServerUnavailable("timeout."));
    }
}
