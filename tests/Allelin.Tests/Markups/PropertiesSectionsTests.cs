using System.Linq;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// The Properties pane's sections: scrolling one into view and following the selection's kinds.
public class PropertiesSectionsTests
{
    [Fact]
    public void A_section_scrolls_only_as_far_as_it_needs()
    {
        // In view: nothing.
        Assert.Null(PropertiesSections.ScrollTarget(100, 100, 200, 0, 400, 1000, 4));
        // Below: its bottom comes to the view's bottom.
        Assert.Equal(304, PropertiesSections.ScrollTarget(600, 600, 700, 0, 400, 1000, 4));
        // Taller than the view: its header stays at the top.
        Assert.Equal(596, PropertiesSections.ScrollTarget(600, 600, 1200, 0, 400, 2000, 4));
        // Above: its header comes to the top; never past the end.
        Assert.Equal(46, PropertiesSections.ScrollTarget(50, 50, 80, 300, 400, 1000, 4));
        Assert.Equal(600, PropertiesSections.ScrollTarget(900, 900, 1000, 0, 400, 1000, 4));
    }

    [Fact]
    public void Following_reveals_a_section_only_when_the_kinds_change()
    {
        var follow = new PropertiesSections.Follow();
        Assert.Equal("measurement", follow.Next(["measureLength", "measureArea"], [], false));
        Assert.Null(follow.Next(["measureArea", "measureLength"], [], false)); // same make-up
        Assert.Equal("text", follow.Next(["text"], [], false));
        Assert.Null(follow.Next(["rect"], ["style"], false));   // folded
        Assert.Null(follow.Next(["stamp"], [], true));          // typing in the pane
        Assert.Null(follow.Next([], [], false));
        Assert.Equal("stamp", follow.Next(["stamp"], [], false));
        Assert.Equal(["organise", "style"], PropertiesSections.Ids(["organise", "nope", "style", "organise"]));
        Assert.Equal(["style"], PropertiesSections.Toggle(["organise", "style"], "organise"));
    }
}
