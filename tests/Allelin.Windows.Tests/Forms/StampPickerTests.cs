using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// The stamp picker's rules: [ and ] step through the library's stamps and then the user's own,
// wrapping at the ends; the recent list keeps the newest first, each once, at most six.
public class StampPickerTests
{
    static readonly ToolPreset[] Mine = new[] { "A", "B", "C" }
        .Select(n => ToolPreset.Parse($$"""{"type":"stamp","name":"{{n}}"}""")!).ToArray();

    [Theory]
    [InlineData("mine:B", 1, "C")]
    [InlineData("mine:C", 1, "A")]
    [InlineData("mine:A", -1, "C")]
    [InlineData(null, -1, "C")]
    [InlineData("mine:gone", 1, "A")]
    public void Stepping_wraps_at_the_ends(string? key, int dir, string expected)
    {
        Assert.Equal(expected, StampPicker.Step([], Mine, key, dir)!.Name);
    }

    [Fact]
    public void The_recent_list_keeps_the_newest_first_each_once()
    {
        var recent = StampPicker.Remember(["a", "b", "c", "d", "e", "f"], "c");
        Assert.Equal(new[] { "c", "a", "b", "d", "e", "f" }, recent);
        Assert.Equal(new[] { "g", "c", "a", "b", "d", "e" }, StampPicker.Remember(recent, "g"));
    }
}
