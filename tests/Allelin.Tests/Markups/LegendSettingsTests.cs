/*
 * Checks that saved Insert Legend text is read with defaults, and that Legends.FromDialog turns
 * dialog picks into settings whose JSON goes to the page.
 */
using System.Linq;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// The Insert Legend choices remembered between uses, and what goes to the page.
public class LegendSettingsTests
{
    [Fact]
    public void Legend_choices_read_with_defaults_and_go_to_the_page()
    {
        // Empty text falls back to the title "Legend" with the swatch and count columns.
        var d = LegendSettings.Parse("");
        Assert.Equal("Legend", d.Title);
        Assert.True(d.Has("swatch") && d.Has("count"));
        // The title is trimmed and the unknown column is dropped. Group index 2 and scope index 1
        // are written as "author" and "document".
        var chosen = Legends.FromDialog(" Doors ", 2, 1, ["count", "area", "bogus"]);
        Assert.Equal("Doors", chosen.Title);
        Assert.Equal(2, chosen.GroupIndex);
        Assert.Equal(1, chosen.ScopeIndex);
        Assert.Equal(["count", "area"], chosen.Columns);
        Assert.Equal("""{"title":"Doors","groupBy":"author","scope":"document","columns":["count","area"]}""", chosen.ToJson());
        // Parsing the JSON and writing it again gives the same text.
        Assert.Equal(chosen.ToJson(), LegendSettings.Parse(chosen.ToJson()).ToJson());
    }
}
