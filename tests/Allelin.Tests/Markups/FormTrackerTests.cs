/*
 * Checks FormTracker, which folds page messages into form state. FormMessage events set the field
 * count or mark the form changed, and FormFieldMessage sets or clears the focused field. From that
 * state the tracker builds its status text and decides whether field properties show. Apply
 * returns a pair: (true, false) for a parse and (false, true) for a change.
 */
using System.Linq;
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// What the page says about a form: field count, the focused field, dirtiness and the status text.
public class FormTrackerTests
{
    /// <summary>
    /// Clone gives an element that no longer depends on the parsed JsonDocument, so each test can
    /// keep it.
    /// </summary>
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void Parsed_reads_the_form_anew_and_changed_dirties()
    {
        var form = new FormTracker();
        Assert.False(form.HasForm);
        Assert.Equal("", form.StatusText);

        // A parse sets the count from "fields"; with 12 the status text uses the plural.
        Assert.Equal((true, false), form.Apply(FormMessage.Parse(Json("""{"event":"parsed","fields":12}"""))));
        Assert.Equal(12, form.Fields);
        Assert.Equal("Form: 12 fields", form.StatusText);

        // A change keeps the count of 12 and only flips the second flag of the pair.
        Assert.Equal((false, true), form.Apply(FormMessage.Parse(Json("""{"event":"changed"}"""))));
        Assert.Equal(12, form.Fields);

        form.Reset();
        Assert.Equal(0, form.Fields);
        // A tracker fed a count of 1 through the constructor path, with no parsing, shows the
        // singular "field".
        var one = new FormTracker();
        one.Apply(new FormMessage("parsed", 1));
        Assert.Equal("Form: 1 field", one.StatusText);
    }

    [Fact]
    public void The_focused_field_shows_while_no_markup_is_selected()
    {
        var form = new FormTracker();
        form.Apply(FormFieldMessage.Parse(Json("""{"name":"Owner","kind":"choice","value":"Ann","options":["Ann","Bob"],"flags":["required"],"page":1}""")));
        Assert.True(form.FieldFocused);
        // Per the test's name the argument counts selected markups: properties show at 0 and hide
        // at 1.
        Assert.True(form.ShowsFieldProperties(0));
        Assert.False(form.ShowsFieldProperties(1));
        // Rows maps the page index through the given function, so page 1 shows as "S1". The kind
        // "choice" reads "Choice list" and the options are joined with ", ".
        var rows = form.Focused!.Rows(i => "S" + i).ToList();
        Assert.Equal(["Type", "Value", "Options", "Flags", "Sheet"], rows.Select(r => r.Label));
        Assert.Equal("Choice list", rows[0].Text);
        Assert.Equal("Ann, Bob", rows[2].Text);
        Assert.Equal("S1", rows[4].Text);

        // A message without a name: the focus left the fields. Parsing again forgets the focus too.
        form.Apply(FormFieldMessage.Parse(Json("""{"name":""}""")));
        // An empty name clears the focus. A later parse clears a focus set by a named field as
        // well.
        Assert.False(form.FieldFocused);
        form.Apply(FormFieldMessage.Parse(Json("""{"name":"A","kind":"text"}""")));
        form.Apply(new FormMessage("parsed", 3));
        Assert.Null(form.Focused);
    }
}
