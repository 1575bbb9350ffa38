/*
 * Exercises DocumentModel as the page reports it: parsing a whole model, folding in deltas tied to
 * a revision, custom columns and sequences; then how a PUT's query picks its kind, how SignedSave
 * reads a save plan and canned answers, and how TabList picks the tab that follows a close.
 */
using System.Text.Json;
using Xunit;

namespace Allelin.Tests.Docs;

// The open document as the page tells it, the PUT kinds, saving signed files, and the tabs.
public class DocumentTests
{
    /// <summary>
    /// Revision 4 with two sheets, the second with an empty label and no scales, and three markups:
    /// two on sheet 0, one on sheet 1.
    /// </summary>
    const string Whole = """
        {"rev":4,"pages":[{"label":"A-101","title":"Plan","scales":[{"r":1}]},{"label":""}],
         "markups":[{"id":"m1","page":0},{"id":"m2","page":0},{"id":"m3","page":1}]}
        """;

    [Fact]
    public void The_whole_model_reads_its_sheets_and_markups()
    {
        var model = DocumentModel.Parse(Whole);
        Assert.Equal((2, 4L), (model.PageCount, model.Rev!.Value));
        // An empty label falls back to the one-based sheet number, while RawLabelFor keeps it
        // empty.
        Assert.Equal(["A-101", "2"], [model.LabelFor(0), model.LabelFor(1)]);
        Assert.Equal("", model.RawLabelFor(1));
        Assert.Equal((false, true), (model.UsesDefaultScale(0), model.UsesDefaultScale(1)));
        Assert.Equal(new Dictionary<int, int> { [0] = 2, [1] = 1 }, model.CountsByPage());
    }

    [Fact]
    public void A_delta_against_the_revision_changes_the_markups_in_place()
    {
        var model = DocumentModel.Parse(Whole);
        // Base 4 matches the model's revision: m2 moves to sheet 1, m9 is added and m1 removed,
        // leaving m9 on sheet 0 and m2 and m3 on sheet 1; the removed id counts as changed too.
        var delta = model.ApplyDelta("""{"rev":5,"base":4,"changed":[{"id":"m2","page":1},{"id":"m9","page":0}],"removed":["m1"]}""")!;

        Assert.True(delta.InPlace);
        Assert.Equal(["m1", "m2", "m9"], delta.Changed.Order());
        Assert.Null(model.Find("m1"));
        Assert.Equal(5, model.Rev);
        Assert.Equal(new Dictionary<int, int> { [0] = 1, [1] = 2 }, model.CountsByPage());
    }

    [Fact]
    public void Custom_columns_ride_with_the_model_and_sequences_count_as_changed_only_when_they_are()
    {
        var model = DocumentModel.Parse("""{"rev":1,"columns":[{"key":"c1","name":"Cost","type":"number","unit":"$"}]}""");
        Assert.Equal(["Cost"], model.Columns.Select(c => c.Name));
        model.ApplyDelta("""{"rev":2,"base":1,"columns":[]}""");
        Assert.Empty(model.Columns);

        const string list = """[{"key":"d","name":"Doors","prefix":"D-","start":1,"next":4}]""";
        Assert.True(model.SetSequences(list));
        Assert.False(model.SetSequences(list));   // the same answer doesn't rebuild the inspector
        Assert.Equal(4, model.Sequences["d"].Next);
    }

    [Theory]
    [InlineData("""{"rev":6,"base":3,"changed":[]}""")]   // against another revision
    [InlineData("""{"whole":true}""")]                     // the page can't say what moved
    public void A_delta_that_cant_be_folded_in_leaves_the_model(string json)
    {
        var model = DocumentModel.Parse(Whole);
        Assert.Null(model.ApplyDelta(json));
        Assert.Equal((4L, 3), (model.Rev!.Value, model.Markups.Count));
        Assert.Null(DocumentModel.Empty.ApplyDelta(json));
    }

    [Fact]
    public void A_model_that_isnt_json_is_a_format_error() =>
        Assert.Throws<FormatException>(() => DocumentModel.Parse("{not json"));

    /// <summary>
    /// A missing query means Save; autosave counts by its presence whatever its value; print wins
    /// over autosave when both appear.
    /// </summary>
    [Theory]
    [InlineData(null, (int)PutKind.Save)]
    [InlineData("?autosave=0", (int)PutKind.Autosave)]
    [InlineData("?x=1&print&autosave", (int)PutKind.Print)]
    [InlineData("?file", (int)PutKind.File)]
    public void The_query_names_the_kind_of_put(string? query, int kind) =>
        Assert.Equal((PutKind)kind, Exports.KindOf(query));

    [Theory]
    [InlineData("""{"ok":true,"updates":3,"overhead":5000,"reasons":[]}""", false, false)]
    [InlineData("""{"reasons":["Signed by A. Chen"]}""", true, false)]
    [InlineData("""{"certified":1,"certifiedMessage":"No changes are allowed."}""", true, true)]
    public void A_signed_file_is_asked_about_before_it_is_saved(string plan, bool ask, bool copyOnly)
    {
        // The plan is serialized into a JSON string, so ParsePlan gets JSON text inside a string
        // element rather than an object. Any reasons or a certification mean asking first, and
        // only a certified file is limited to a copy.
        var read = SignedSave.ParsePlan(JsonDocument.Parse(JsonSerializer.Serialize(plan)).RootElement);   // JSON text, as savePlan answers
        Assert.Equal(ask, SignedSave.NeedsAsk(read));
        Assert.Equal(copyOnly, read!.CertifiedRefusal);
    }

    /// <summary>
    /// A copy: prefix carries the path to save to, and spaces around the answer are ignored.
    /// </summary>
    [Theory]
    [InlineData("copy:/tmp/x.pdf", (int)SignedChoice.SaveCopy, "/tmp/x.pdf")]
    [InlineData("anyway", (int)SignedChoice.SaveAnyway, null)]
    [InlineData(" Cancel ", (int)SignedChoice.Cancel, null)]
    public void A_canned_answer_replaces_the_question(string text, int choice, string? path) =>
        Assert.Equal(((SignedChoice)choice, path), SignedSave.Answer(text)!.Value);

    [Fact]
    public void Closing_the_current_tab_hands_over_to_the_next_or_the_one_before()
    {
        var tabs = new TabList<string>();
        foreach (var t in new[] { "a", "b", "c" }) tabs.Add(t, focus: t == "b");
        Assert.Equal("b", tabs.Selected);
        Assert.Equal("a", tabs.Step(2));              // round the end
        Assert.Equal("c", tabs.ForNumber(9));         // 9 is the last
        Assert.Null(tabs.ForNumber(4));

        // Closing the selected b selects the next tab, c; closing c, now the last, falls back to
        // the one before, a.
        Assert.Equal("c", tabs.Remove("b"));
        Assert.Equal("c", tabs.Selected);
        Assert.Equal("a", tabs.Remove("c"));
        Assert.Equal(0, tabs.Move(0, 0) + 1);         // nothing moved: -1
    }
}
