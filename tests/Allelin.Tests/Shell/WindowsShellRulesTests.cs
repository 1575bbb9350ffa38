using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// Rules the Windows program's frame leans on: its key names, where a popped-out panel first
// goes, and what a Properties section shows.
public class WindowsShellRulesTests
{
    [Theory]
    [InlineData("A", "a", "A")]
    [InlineData("D1", "1", "D1")]
    [InlineData("NumPad1", "1", "D1")]
    [InlineData("OemOpenBrackets", "[", "OemOpenBrackets")]
    [InlineData("Oem4", "[", "OemOpenBrackets")]
    [InlineData("Next", "pagedown", "PageDown")]
    [InlineData("Return", "enter", "Return")]
    [InlineData("F5", "f5", "F5")]
    [InlineData("ShiftKey", null, null)]
    public void Windows_Forms_key_names_read_and_write_as_the_catalog(string name, string? word, string? back)
    {
        var spec = KeySpec.FromWinForms(name, true, false, false);
        Assert.Equal(word, spec?.Key);
        Assert.Equal(back, spec?.WinFormsKeyName);
    }

    [Theory]
    [InlineData(false, 100, 1000, 1000, 100)]   // room to the right: beside the window
    [InlineData(true, 100, 1000, 1000, 628)]    // the list under Properties' 520
    [InlineData(false, 100, 1500, 1184, 100)]   // no room: just inside the right edge
    [InlineData(true, 700, 1500, 1184, 740)]    // kept within the work area's bottom
    public void A_popped_out_panel_first_goes_beside_the_window(bool list, int top, int width, int x, int y) =>
        Assert.Equal((x, y), DetachedPanelRules.FirstPlace(list ? ColumnSection.List : ColumnSection.Properties,
            (0, top, width, 700), (0, 0, 1600, 1040), (300, 300), 520));

    [Fact]
    public void A_section_hides_its_empty_rows_until_asked_and_all_rows_when_folded()
    {
        var organise = PropertiesSections.Find("organise")!;
        var rows = new HashSet<string> { "layer", "space" };
        List<JsonObject> selected = [new() { ["type"] = "rect", ["layer"] = "A-Notes", ["space"] = " " }];
        var shown = PropertiesSections.Evaluate(organise, rows, [], [], selected);
        Assert.Equal((1, true, "1 empty"), (shown.EmptyCount, shown.LinkVisible, shown.LinkText));
        Assert.Equal(["space"], shown.HiddenRows);
        var showing = PropertiesSections.Evaluate(organise, rows, [], ["organise"], selected);
        Assert.Empty(showing.HiddenRows);
        Assert.Equal("Hide empty", showing.LinkText);
        var folded = PropertiesSections.Evaluate(organise, rows, ["organise"], [], selected);
        Assert.Equal(2, folded.HiddenRows.Count);
        Assert.False(folded.LinkVisible);
    }
}
