using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// The shortcuts catalog the program ships (the embedded shortcuts.json KeyCatalog.Shared loads),
// as the Keyboard Shortcuts page (--shortcuts-md) prints it.
public class ShortcutsCatalogTests
{
    [Fact]
    public void The_shipped_catalog_loads_and_prints_as_the_shortcuts_page()
    {
        var catalog = KeyCatalog.Shared;
        Assert.NotEmpty(catalog.Commands);
        // Every default key it names is one a key press can be matched to, and none is held twice.
        Assert.All(catalog.Commands.Where(c => c.Win.Length > 0), c => Assert.NotNull(c.DefaultKey));
        Assert.Empty(catalog.Conflicts(null));
        Assert.Equal("p", catalog.ForTool("pen")!.DefaultKey!.Spec);

        var page = ShortcutCatalog.Markdown(ShortcutCatalog.Build(catalog.Commands
            .Where(c => c.DefaultKey is not null)
            .Select(c => new MenuShortcut(c.Menu, c.Title, c.DefaultKey!.Display, c.IsTool))), "Linux");
        Assert.StartsWith("# Keyboard Shortcuts (Linux)\n\n## File\n", page);
        Assert.Contains("| Save As | Ctrl+Shift+S |", page);
        Assert.Contains("| Keyboard Shortcuts | Ctrl+/ |", page);
    }
}
