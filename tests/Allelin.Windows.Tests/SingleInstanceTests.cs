using Allelin;
using Xunit;

namespace Allelin.Windows.Tests;

// A second launch while the program runs hands its files to the running copy over the named pipe
// and ends; with nobody listening it carries on by itself.
public class SingleInstanceTests
{
    [Fact]
    public void A_second_launch_forwards_its_files_to_the_first()
    {
        var pipe = "allelin-test-" + Guid.NewGuid().ToString("N");
        using var first = SingleInstance.Claim();
        Assert.NotNull(first);
        Assert.Null(SingleInstance.Claim()); // the instance is held

        var received = new TaskCompletionSource<IReadOnlyList<string>>();
        first!.Received += files => received.TrySetResult(files);
        first.Listen(pipe);

        Assert.True(SingleInstance.Forward(pipe, ["/drawings/A-101.pdf", "/drawings/A 102.pdf"]));
        Assert.True(received.Task.Wait(10_000));
        Assert.Equal(["/drawings/A-101.pdf", "/drawings/A 102.pdf"], received.Task.Result);

        Assert.False(SingleInstance.Forward(pipe + "-nobody", ["/drawings/A-101.pdf"]));
    }
}
