using System.Windows.Forms;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// Opening and closing a side panel of a split: before the window shows (and with motion off) the
// panel goes straight to its end state, and the caller's step and Completed both run.
public class PanelSlideTests
{
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void Before_the_window_shows_a_slide_ends_at_once(bool show, bool collapsed)
    {
        using var split = new SplitContainer { Panel1Collapsed = show };
        using var slide = new PanelSlide(split, first: true);
        var steps = new List<string>();
        slide.Completed += () => steps.Add("completed");

        slide.Run(show, 200, () => steps.Add("done"));

        Assert.False(slide.Running);
        Assert.Equal(collapsed, split.Panel1Collapsed);
        Assert.False(split.Panel2Collapsed);
        Assert.Equal(new[] { "done", "completed" }, steps);
    }
}
