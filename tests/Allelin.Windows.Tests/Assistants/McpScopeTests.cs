using Allelin;
using Xunit;

namespace Allelin.Windows.Tests;

// The folders an assistant may read are compared as resolved paths: under Mono a linked folder
// must resolve to its target, or a file reached through the link falls outside the scope.
public class McpScopeTests
{
    [Fact]
    public void A_linked_folder_resolves_to_its_target()
    {
        var root = Path.Combine(Path.GetTempPath(), "mcpscope-" + Guid.NewGuid().ToString("N"));
        var target = Path.Combine(root, "drawings");
        Directory.CreateDirectory(target);
        try
        {
            var link = Path.Combine(root, "link");
            System.Diagnostics.Process.Start("ln", $"-s \"{target}\" \"{link}\"")!.WaitForExit();
            Assert.Equal(target, McpScope.Resolved(link + Path.DirectorySeparatorChar));
            Assert.True(McpScope.Within([link], Path.Combine(target, "a.pdf")));
        }
        finally { Directory.Delete(root, recursive: true); }
    }
}
