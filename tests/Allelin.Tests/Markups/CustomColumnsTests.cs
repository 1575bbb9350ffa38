/*
 * Checks CustomColumns and FormulaInserts, which back the column editor. They read and write
 * choice lists and decimal places, and pick a new column's key and name. They also merge the
 * document's columns with keys that markups hold, and write the JSON the page gets. Last, they
 * read the page's formula check and build formula text from inserts.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// Custom columns: the editor's choices, the columns a markup shows, their JSON and formula inserts.
public class CustomColumnsTests
{
    /// <summary>
    /// A column of the given type with no options, formula, unit or decimals.
    /// </summary>
    static ColumnDef Col(string key, string name, string type = "text") => new(key, name, type, null, "", "", null);

    [Fact]
    public void Editor_choices_read_and_write_back()
    {
        // Items are trimmed, and blanks and repeats are dropped, keeping first order; a list left
        // empty is null.
        Assert.Equal(["A", "B", "C"], CustomColumns.ParseChoices(" A, B,,A , C "));
        Assert.Null(CustomColumns.ParseChoices(" , "));
        Assert.Equal("A, B", CustomColumns.ChoicesText(Col("k", "K", "choice") with { Options = ["A", "B"] }));

        // Index 0 is "Auto" (null); 1 is no decimals.
        Assert.Equal(0, CustomColumns.DecimalsIndex(null));
        // After Auto the index is decimals + 1, so 2 decimals is index 3.
        Assert.Equal(3, CustomColumns.DecimalsIndex(2));
        Assert.Null(CustomColumns.DecimalsFromIndex(0));
        Assert.Equal(2, CustomColumns.DecimalsFromIndex(3));
        // A count of decimals past the list lands on the last choice.
        Assert.Equal(CustomColumns.DecimalsChoices.Count - 1, CustomColumns.DecimalsIndex(99));

        Assert.True(CustomColumns.UsesOptions("choice"));
        Assert.True(CustomColumns.UsesFormula("formula"));
        Assert.True(CustomColumns.UsesUnit("number") && CustomColumns.UsesUnit("formula"));
        Assert.False(CustomColumns.UsesUnit("text"));
        Assert.Equal("Checkbox", CustomColumns.TypeTitle("checkbox"));
        // A blank name is listed as Untitled.
        Assert.Equal("Untitled", CustomColumns.ListName(Col("k", "  ")));
    }

    [Fact]
    public void A_new_column_takes_a_free_key_and_name()
    {
        var defs = new[] { Col("c1", "Column 1"), Col("c3", "Cost") };
        // Two columns exist, so counting starts at 3; c3 is taken, so the new column is number 4.
        var added = CustomColumns.NewColumn(defs);
        // Counting on from the columns there are, past a key or name already taken (c3 is).
        Assert.Equal("Column 4", added.Name);
        Assert.Equal("c4", added.Key);
        Assert.Equal("Column 1", CustomColumns.NewColumn([]).Name);
        Assert.Equal("text", added.Type);
    }

    [Fact]
    public void The_columns_shown_are_the_documents_then_any_a_markup_holds()
    {
        var defs = new[] { Col("cost", "Cost", "number"), Col("trade", "Trade", "choice") };
        // The document's columns come first, then keys that markups hold but that aren't defined.
        // Each appears once, and the blank key is skipped.
        var shown = CustomColumns.Effective(defs, ["trade", "note", "note", ""]);
        Assert.Equal(["cost", "trade", "note"], shown.Select(d => d.Key));
        // An added key uses its key as its name and gets the text type.
        Assert.Equal("note", shown[2].Name);
        Assert.Equal("text", shown[2].Type);
        // Equal definitions compare equal, options item by item, so the inspector keeps its rows.
        Assert.Equal(Col("k", "K") with { Options = ["A"] }, Col("k", "K") with { Options = ["A"] });
    }

    [Fact]
    public void Columns_go_to_the_page_as_json_and_come_back()
    {
        var defs = new[]
        {
            new ColumnDef("cost", "Cost", "number", ["ignored"], "ignored", "$", 2),
            new ColumnDef("trade", "Trade", "choice", ["Elec", "Mech"], "", "", null),
            new ColumnDef("total", "Total", "formula", null, "[Length] * [Cost]", "$", null),
        };
        // Each type writes only its own fields. The number column drops its options and formula,
        // and the choice column has no unit. Empty units and null decimals are left out.
        var json = CustomColumns.ToJson(defs);
        Assert.Equal(
            """[{"key":"cost","name":"Cost","type":"number","unit":"$","decimals":2},{"key":"trade","name":"Trade","type":"choice","options":["Elec","Mech"]},{"key":"total","name":"Total","type":"formula","formula":"[Length] * [Cost]","unit":"$"}]""",
            json.ToJsonString());
        var back = CustomColumns.FromJson(JsonNode.Parse(json.ToJsonString()));
        Assert.Equal(3, back.Count);
        // The ignored fields were never written, so the number column comes back without them.
        Assert.Equal(defs[0] with { Options = null, Formula = "" }, back[0]);
        Assert.Equal(defs[1], back[1]);
        Assert.Equal(defs[2], back[2]);
        // No key: skipped; an unknown type reads as text.
        var odd = CustomColumns.FromJson(JsonNode.Parse("""[{"name":"x"},{"key":"y","type":"weird"}]"""));
        Assert.Single(odd);
        Assert.Equal("text", odd[0].Type);
        // The name falls back to the key.
        Assert.Equal("y", odd[0].Name);
    }

    [Fact]
    public void A_formula_check_reads_the_pages_answer()
    {
        // A blank formula gets no message whatever the answer, and a null answer isn't an error.
        Assert.Equal(("", false), CustomColumns.Check("  ", "anything"));
        Assert.False(CustomColumns.Check("[Length]", null).IsError);
        // An empty answer gives the reads message; any other answer is shown as the error.
        Assert.Equal(("The formula reads.", false), CustomColumns.Check("[Length]", ""));
        Assert.Equal(("Unknown name: Lenght", true), CustomColumns.Check("[Lenght]", "Unknown name: Lenght"));
        // The script calls checkFormula with the formula text and an array of columns.
        Assert.Contains("checkFormula(\"[Length]\", [", CustomColumns.CheckScript("[Length]", [Col("a", "A")], "a"));
    }

    [Fact]
    public void Inserts_offer_measures_then_the_other_columns()
    {
        var defs = new[] { Col("a", "Cost"), Col("b", "Total", "formula"), Col("c", " ") };
        // The column being edited (b) and the column with a blank name are left out of the
        // inserts.
        var items = FormulaInserts.Items(defs, "b");
        Assert.Equal(["Length", "Area", "Volume", "Count", "Cost"], items.Select(i => i.Title));
        // Group 0 holds the measures and group 1 the columns.
        Assert.Equal([0, 0, 0, 0, 1], items.Select(i => i.Group));
        Assert.Equal("[Cost]", items[^1].Insert);

        // Append adds a space only after text that doesn't already end in a space or an opening
        // bracket.
        Assert.Equal("[Area]", FormulaInserts.Append("", "[Area]"));
        Assert.Equal("[Area] [Cost]", FormulaInserts.Append("[Area]", "[Cost]"));
        Assert.Equal("[Area] * [Cost]", FormulaInserts.Append("[Area] * ", "[Cost]"));
        Assert.Equal("([Cost]", FormulaInserts.Append("(", "[Cost]"));
    }
}
