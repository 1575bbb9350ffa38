/*
 * Tests of the shortcuts editor session, the printed shortcuts page, the overlay's columns and
 * filter, and how menu items are matched to catalog commands. Most tests share a small catalog
 * parsed from inline JSON. The editor keeps its changes in Map, which holds only keys that differ
 * from the defaults. ShortcutCatalog works on MenuShortcut lists, grouping them with Build and
 * then printing, filtering or splitting the groups.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// The shortcuts editor's session, the overlay's groups and the --shortcuts-md page, and how menu
// items find their catalog commands.
public class ShortcutsTests
{
    /// <summary>
    /// file.quit is marked fixed, two commands share the title "Left" under different menus, and
    /// tool.pen is a tool with the single key "p".
    /// </summary>
    static readonly KeyCatalog Catalog = KeyCatalog.Parse("""
    { "commands": [
        { "id": "file.save", "menu": "File", "title": "Save", "win": "ctrl+s" },
        { "id": "file.saveAs", "menu": "File", "title": "Save As…", "win": "ctrl+shift+s" },
        { "id": "file.quit", "menu": "File", "title": "Quit Allelin PDF", "win": "ctrl+q", "fixed": true },
        { "id": "view.settings", "menu": "Edit", "title": "Settings…", "win": "ctrl+," },
        { "id": "view.popOut", "menu": "View", "title": "Pop Out Properties", "win": "" },
        { "id": "markup.align", "menu": "Markups ▸ Align", "title": "Left", "win": "" },
        { "id": "view.align", "menu": "View ▸ Align", "title": "Left", "win": "" },
        { "id": "tool.pen", "menu": "Tool", "title": "Pen", "win": "p", "tool": "pen" }
      ] }
    """);

    /// <summary>
    /// The last argument reports ctrl+t as held by "File ▸ New Tab", so that key is taken from
    /// outside the catalog.
    /// </summary>
    static ShortcutsEditor Editor(Dictionary<string, string>? saved = null) =>
        new(Catalog, saved, null, k => k.MatchKey == "ctrl+t" ? "File ▸ New Tab" : null);

    [Fact]
    public void A_taken_key_waits_for_reassign_which_unbinds_the_holder()
    {
        var e = Editor();
        // ctrl+s already belongs to file.save, so the record waits and names the holder instead of
        // changing Map.
        Assert.Equal(EditResult.Waiting, e.Record("file.saveAs", KeySpec.Parse("ctrl+s")!));
        Assert.Equal("file.save", e.Row("file.saveAs").Pending!.OtherId);
        Assert.Empty(e.Map);

        e.Reassign("file.saveAs");
        // Reassign gives the holder an empty key and the new command ctrl+s, so two commands now
        // differ from their defaults.
        Assert.Equal(new Dictionary<string, string> { ["file.save"] = "", ["file.saveAs"] = "ctrl+s" }, e.Map);
        Assert.Null(e.Row("file.saveAs").Pending);
        Assert.True(e.Row("file.save").Changed);
        Assert.Equal("2 shortcuts changed", e.Summary());
        // What OK stores is what the catalog keeps.
        Assert.Equal(e.Map, Catalog.Clean(e.Map));
    }

    /// <summary>
    /// A fixed command answers Fixed. ctrl+t, held from outside, and shift+a are Refused. Recording
    /// a command's own default is Unchanged, and only a free key is Applied.
    /// </summary>
    [Theory]
    [InlineData("file.quit", "ctrl+e", EditResultName.Fixed)]
    [InlineData("file.save", "ctrl+t", EditResultName.Refused)]
    [InlineData("file.save", "shift+a", EditResultName.Refused)]
    [InlineData("file.save", "ctrl+s", EditResultName.Unchanged)]
    [InlineData("file.save", "ctrl+k", EditResultName.Applied)]
    public void Record_answers_for_every_kind_of_key(string id, string key, EditResultName expected)
    {
        var e = Editor();
        Assert.Equal(expected.ToString(), e.Record(id, KeySpec.Parse(key)!).ToString());
        // Only a refusal leaves a warning note on the row.
        Assert.Equal(expected == EditResultName.Refused, e.Row(id).Note is { Warning: true });
        Assert.Equal(expected == EditResultName.Applied ? 1 : 0, e.Map.Count);
    }

    /// <summary>
    /// A local mirror of EditResult, compared by name so InlineData can carry it.
    /// </summary>
    public enum EditResultName { Applied, Unchanged, Refused, Waiting, Fixed }

    [Fact]
    public void Clear_reset_and_restore_all_work_on_the_session_only()
    {
        // The saved "ghost" id has no command, so it is dropped from Map.
        var e = Editor(new() { ["file.save"] = "ctrl+k", ["ghost"] = "ctrl+j" });
        Assert.Equal(new Dictionary<string, string> { ["file.save"] = "ctrl+k" }, e.Map);
        e.Clear("tool.pen");
        Assert.Equal("None", e.Row("tool.pen").KeyText);
        // Reset returns file.save to its default key, which displays as Ctrl+S.
        e.Reset("file.save");
        Assert.Equal("Ctrl+S", e.Row("file.save").KeyText);
        // RestoreAll leaves Map empty, so every command is back on its default.
        e.RestoreAll();
        Assert.Empty(e.Map);
        Assert.Equal("All shortcuts are the defaults", ShortcutsEditor.Summary(0));
    }

    [Fact]
    public void Rows_group_by_menu_with_the_tools_last_and_filter_by_key()
    {
        var e = Editor();
        // "Markups ▸ Align" is grouped under Markups, and the Tool menu becomes Tools, placed
        // last.
        Assert.Equal(new[] { "File", "Edit", "View", "Markups", "Tools" }, e.Rows("").Select(g => g.Name));
        // Only Save As has a key containing both ctrl and shift.
        var hits = e.Rows("ctrl+shift");
        Assert.Equal("file.saveAs", Assert.Single(Assert.Single(hits).Rows).Command.Id);
    }

    [Fact]
    public void The_shortcuts_page_lists_each_menu_once_and_warns_of_shared_chords()
    {
        // The inputs include menu underscores, a repeated File Save, a title with a pipe, and two
        // tools sharing P.
        var menus = new[]
        {
            new MenuShortcut("_File", "_Save", "Ctrl+S", false),
            new MenuShortcut("_File", "Save _As…", "Ctrl+Shift+S", false),
            new MenuShortcut("_File", "_Save", "Ctrl+S", false),
            new MenuShortcut("_Edit", "Pipe | Test", "Ctrl+S", false),
            new MenuShortcut("_Tool", "Pen", "P", true),
            new MenuShortcut("_Tool", "Pencil", "P", true),
        };
        var groups = ShortcutCatalog.Build(menus);
        // On the page the underscores and the ellipsis are gone, the repeated Save appears once,
        // and the pipe is escaped so the table does not break.
        Assert.Equal("""
            # Keyboard Shortcuts (Linux)

            ## File

            | Command | Keys |
            |---|---|
            | Save | Ctrl+S |
            | Save As | Ctrl+Shift+S |

            ## Edit

            | Command | Keys |
            |---|---|
            | Pipe \| Test | Ctrl+S |

            ## Tool

            | Command | Keys |
            |---|---|
            | Pen | P |
            | Pencil | P |

            """.ReplaceLineEndings("\n"), ShortcutCatalog.Markdown(groups, "Linux"));
        // Ctrl+S is reported once, for its two different commands; the repeated File Save adds
        // nothing, and the tools sharing P are not listed.
        Assert.Equal(new[] { "Ctrl+S: File ▸ Save, Edit ▸ Pipe | Test" }, ShortcutCatalog.Duplicates(menus));
        Assert.Equal("Control Shift S", groups[0].Items[1].Spoken);
    }

    [Fact]
    public void The_overlay_filters_and_balances_two_columns()
    {
        // Groups A, B and C have six, two and three rows, eleven in all.
        var groups = ShortcutCatalog.Build(Enumerable.Range(0, 6).Select(i => new MenuShortcut("A", $"A{i}", "Ctrl+" + i, false))
            .Concat(Enumerable.Range(0, 2).Select(i => new MenuShortcut("B", $"B{i}", "Alt+" + i, false)))
            .Concat(Enumerable.Range(0, 3).Select(i => new MenuShortcut("C", $"C{i}", "F" + (i + 1), false))));
        // A alone takes the left column, and B and C share the right with five rows.
        var (left, right) = ShortcutCatalog.Columns(groups);
        Assert.Equal(new[] { "A" }, left.Select(g => g.Name));
        Assert.Equal(new[] { "B", "C" }, right.Select(g => g.Name));
        // "alt" matches the key text, so only group B stays.
        Assert.Equal(new[] { "B" }, ShortcutCatalog.Filter(groups, "alt").Select(g => g.Name));
        // The filter trims the query and matches the title B1.
        Assert.Equal("B1", Assert.Single(Assert.Single(ShortcutCatalog.Filter(groups, " b1 ")).Items).Title);
    }

    [Fact]
    public void Menu_items_find_their_commands_by_path_title_or_group()
    {
        var items = new List<(string, string)>
        {
            ("_File", "Save _As…"),          // path and title
            ("Edit", "Preferences…"),        // alias, title alone
            ("View ▸ Align", "Left"),        // path and title, though "Left" is shared
            ("Markups ▸ Arrange", "Left"),   // moved within its group
            ("File", "Exit"),                // alias of a fixed command
            ("Help", "Pop Out Properties"),  // title alone
            ("Tool", "Pen"),                 // tools are never menu matches
        };
        // Each item yields a command or null, in the order of the input list.
        var ids = MenuMatcher.Match(Catalog, items).Select(c => c?.Id);
        Assert.Equal(new[] { "file.saveAs", "view.settings", "view.align", "markup.align", "file.quit", "view.popOut", null }, ids);
    }
}
