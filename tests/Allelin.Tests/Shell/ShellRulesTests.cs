/*
 * Table tests of small pure rules: panel layout modes, pin toggling, the rewording of tips with
 * shortcuts in them, the sorting of dropped paths, hex colour parsing, easing and colour blending.
 * Each case calls a static helper or a small object and compares the result directly.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// Small rules the window frame leans on: when panels overlay, how tips are reworded after a
// shortcut change, the Welcome window's sorting, and the look's colour reading.
public class ShellRulesTests
{
    /// <summary>
    /// Under "auto", a width of 1000 overlays and 1281 docks against a limit of 1280. "never"
    /// always docks, "always" always overlays, and an unknown choice docks. A limit of 0 still
    /// gives Overlay at width 1280.
    /// </summary>
    [Theory]
    [InlineData("auto", 1000, 1280, LayoutModeName.Overlay)]
    [InlineData("auto", 1281, 1280, LayoutModeName.Docked)]
    [InlineData("auto", 1280, 0, LayoutModeName.Overlay)]
    [InlineData("never", 500, 1280, LayoutModeName.Docked)]
    [InlineData("always", 3000, 1280, LayoutModeName.Overlay)]
    [InlineData("bogus", 3000, 1280, LayoutModeName.Docked)]
    public void Panels_overlay_a_narrow_window(string choice, int width, int below, LayoutModeName mode) =>
        Assert.Equal(mode.ToString(), PanelLayout.ModeFor(choice, width, below).ToString());

    /// <summary>
    /// A local mirror of the layout modes, compared by name, so InlineData can carry it.
    /// </summary>
    public enum LayoutModeName { Docked, Overlay }

    [Fact]
    public void A_pin_keeps_its_side_the_other_way_until_cleared()
    {
        // Toggling Left while it floats pins it docked in Overlay, while Right still floats.
        // Docked mode floats neither side.
        var pins = new PanelPins();
        var changes = 0;
        pins.Changed += () => changes++;
        pins.Toggle(PanelSide.Left, floatingNow: true);
        Assert.False(pins.Floats(PanelSide.Left, LayoutMode.Overlay));
        Assert.True(pins.Floats(PanelSide.Right, LayoutMode.Overlay));
        Assert.False(pins.Floats(PanelSide.Right, LayoutMode.Docked));
        pins.Clear();
        // A second Clear with nothing pinned raises no event, so Changed counts 2: the toggle and
        // the first Clear.
        pins.Clear();
        Assert.True(pins.Floats(PanelSide.Left, LayoutMode.Overlay));
        Assert.Equal(2, changes);
    }

    /// <summary>
    /// A known command's shortcut in parentheses is replaced, and an empty key removes the
    /// parentheses. Parenthesised words that are not a key stay, and tips for other commands are
    /// left unchanged.
    /// </summary>
    [Theory]
    [InlineData("Next Sheet (Ctrl+Down)", "Ctrl+J", "Next Sheet (Ctrl+J)")]
    [InlineData("Next Sheet (Ctrl+Down): go on", "", "Next Sheet: go on")]
    [InlineData("Next Sheet (every page)", "Ctrl+J", "Next Sheet (every page)")]
    [InlineData("Previous Sheet (Ctrl+Up)", "Ctrl+J", "Previous Sheet (Ctrl+Up)")]
    public void Tips_follow_the_keys_their_commands_have_now(string tip, string key, string retipped) =>
        Assert.Equal(retipped, ShortcutTips.Retip(tip, new Dictionary<string, string> { ["Next Sheet"] = key }));

    [Fact]
    public void Dropped_paths_sort_into_documents_and_sets()
    {
        // The blank path is dropped, and the predicate decides which paths count as folders.
        var (files, folders) = WelcomeText.Sort(["/a.pdf", " ", "/set", "/b.png"], p => p == "/set");
        Assert.Equal(new[] { "/a.pdf", "/b.png" }, files);
        Assert.Equal(new[] { "/set" }, folders);
        Assert.Equal((0.5, 1.0), WelcomeLayout.FadeStrengths(12, 1000, 400));
        Assert.Equal((0.0, 0.0), WelcomeLayout.FadeStrengths(0, 400, 400));
    }

    /// <summary>
    /// "fa0" is the three-digit form, with each digit doubled: ff, aa, 00. The leading # is
    /// optional.
    /// </summary>
    [Theory]
    [InlineData("#2563C9", 0x25, 0x63, 0xC9)]
    [InlineData("fa0", 0xFF, 0xAA, 0x00)]
    public void Colours_read_in_both_hex_forms(string hex, int r, int g, int b) =>
        Assert.Equal(new ThemeRgb((byte)r, (byte)g, (byte)b), Theme.Rgb(hex));

    /// <summary>
    /// A colour name, a five-digit hex string and null all give null.
    /// </summary>
    [Theory]
    [InlineData("red")]
    [InlineData("#12345")]
    [InlineData(null)]
    public void Other_colours_read_as_none(string? hex) => Assert.Null(Theme.Rgb(hex));

    [Fact]
    public void The_ease_starts_and_ends_still()
    {
        Assert.Equal(0, Theme.Ease(0), 6);
        Assert.Equal(1, Theme.Ease(1), 6);
        Assert.True(Theme.Ease(0.5) > 0.5);
        // Each channel is halved: 0xFF gives 0x80 and 0x26, which is 38, gives 0x13, which is 19.
        Assert.Equal("#801300", Look.Blend("#FF0000", "#002600", 0.5));
    }
}
