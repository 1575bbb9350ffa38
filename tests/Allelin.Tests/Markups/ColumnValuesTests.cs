/*
 * Checks ColumnValues, which reads a markup's custom column as stored in "columns" and as shown in
 * "columnText". It also covers MarkupTable rows, the rules for choice, checkbox and number
 * columns, the tips that describe them, and the title given to a form alert.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// Custom column values in the Properties pane, and a form's alert.
public class ColumnValuesTests
{
    static JsonObject M(string json) => JsonNode.Parse(json)!.AsObject();

    [Fact]
    public void Column_values_read_as_stored_and_as_shown()
    {
        var m = M("""{"columns":{"cost":12.5,"trade":"Elec","done":true},"columnText":{"cost":"$12.50","total":"#ERR"}}""");
        // Stored turns a number into its invariant text, true into Yes, and a missing key into an
        // empty string.
        Assert.Equal("12.5", ColumnValues.Stored(m, "cost"));
        Assert.Equal("Elec", ColumnValues.Stored(m, "trade"));
        Assert.Equal("Yes", ColumnValues.Stored(m, "done"));
        Assert.Equal("", ColumnValues.Stored(m, "none"));
        // Shown prefers columnText, even when it holds a formula error, and falls back to the
        // stored value.
        Assert.Equal("$12.50", ColumnValues.Shown(m, "cost"));
        Assert.Equal("#ERR", ColumnValues.Shown(m, "total"));
        Assert.Equal("Elec", ColumnValues.Shown(m, "trade"));
        // Columns keeps the keys in the order the JSON gives them.
        Assert.Equal(["cost", "trade", "done"], Markup.Columns(m).Keys);
    }

    [Fact]
    public void The_list_row_shows_a_formula_result_and_the_space_the_markup_lies_in()
    {
        var model = DocumentModel.Parse("""{"pages":[{"index":0}],"markups":[]}""");
        var row = MarkupTable.Row(M("""{"id":"a","type":"rect","page":0,"space":"OFFICE","columns":{"cost":"5"},"columnText":{"cost":"$5.00","total":"42"}}"""), model);
        // The row reads space from the markup, gives the stored cost rather than its $5.00 text,
        // and reads a col: key from columnText alone.
        Assert.Equal(("OFFICE", "5", "42"), (row.Text("space", CultureInfo.InvariantCulture), row.StoredText("cost"), row.Text("col:total", CultureInfo.InvariantCulture)));
    }

    [Fact]
    public void Choice_check_and_number_rules()
    {
        var def = new ColumnDef("t", "Trade", "choice", ["Elec", "Mech"], "", "", null);
        // The choices start with a blank. A current value that isn't among the options is added at
        // the end so it can still be shown.
        Assert.Equal(["", "Elec", "Mech"], ColumnValues.ChoiceItems(def, "Mech"));
        Assert.Equal(["", "Elec", "Mech", "Plumb"], ColumnValues.ChoiceItems(def, "Plumb"));
        // Spaces around the value are ignored.
        Assert.True(ColumnValues.IsChecked(" yes "));
        Assert.False(ColumnValues.IsChecked("no"));

        // Spaces, thousands separators and a trailing unit are stripped. A blank parses too,
        // storing an empty value that clears the column.
        Assert.True(ColumnValues.TryParseNumber(" 1,234.5 ft ", out var stored));
        Assert.Equal("1234.5", stored);
        Assert.True(ColumnValues.TryParseNumber("", out stored));
        Assert.Equal("", stored);
        Assert.False(ColumnValues.TryParseNumber("abc", out _));
        Assert.Equal("A number in ft, shown to 2 places; blank clears it",
            ColumnValues.NumberTip(new ColumnDef("n", "N", "number", null, "", "ft", 2)));
        Assert.Equal("= [Length] * 2 (ft)", ColumnValues.FormulaTipFor(new ColumnDef("f", "F", "formula", null, "[Length] * 2", "ft", null)));
    }

    [Fact]
    public void A_forms_alert_has_a_title()
    {
        var alert = FormAlertMessage.Parse(JsonDocument.Parse("""{"message":"Fill in the date"}""").RootElement);
        Assert.Equal(("Form", "Fill in the date"), (alert.Title, alert.Body));
    }
}
