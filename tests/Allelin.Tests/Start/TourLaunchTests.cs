using Xunit;

namespace Allelin.Tests.Start;

/// <summary>--tour: the walkthrough on the file given, run by the page's tour (it reports each
/// step it shows).</summary>
public partial class ProgramStartTests
{
    [Fact]
    public async Task TourRunsTheWalkthroughOnTheFileGiven()
    {
        using var run = new Run("--tour", Drawing(2));
        await run.WaitForAsync(() => run.Err.Contains("[tour] step 1: sheets"));
    }
}
