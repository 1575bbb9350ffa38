/*
 * Tests the shortcut catalog parsed from JSON text and the user overrides applied to it. Parse
 * keeps only entries with an id and reserved keys that parse. Clean reduces an override map to
 * real changes, and Effective and ToolKeys apply it. Check and Conflict say why a chord can't be
 * bound, and Conflicts finds clashes across a whole map. KeySpec reads one chord and writes its
 * stored, GTK accelerator, spoken and display forms, and Matches pairs a shifted symbol with the
 * chord it is typed with.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// The shortcuts catalog and the overrides kept in settings.json: what is stored, which keys a
// command may take, and which bindings collide.
public class KeyCatalogTests
{
    /// <summary>
    /// Seven entries carry an id; the entry without one and the bare string are dropped. Among the
    /// reserved keys, "bogus+" does not parse, and the one with no owner is credited to Windows.
    /// </summary>
    const string Json = """
    {
      "commands": [
        { "id": "file.save", "menu": "File", "title": "Save", "win": "ctrl+s", "fixed": false },
        { "id": "file.quit", "menu": "File", "title": "Quit Allelin PDF", "win": "ctrl+q", "fixed": true },
        { "id": "edit.align.left", "menu": "Edit ▸ Align", "title": "Align _Left…", "win": "" },
        { "id": "view.zoomIn", "menu": "View", "title": "Zoom In", "win": "ctrl++" },
        { "id": "view.detachProperties", "menu": "View", "title": "Pop Out Properties" },
        { "id": "tool.pen", "menu": "Tool", "title": "Pen", "win": "p", "tool": "pen" },
        { "id": "tool.line", "menu": "Tool", "title": "Line", "win": "l", "tool": "line" },
        { "menu": "File", "title": "No id" },
        "not an object"
      ],
      "reserved": { "win": [ { "key": "alt+f4", "owner": "The desktop" }, { "key": "ctrl+esc" }, { "key": "bogus+" } ] }
    }
    """;

    static readonly KeyCatalog Catalog = KeyCatalog.Parse(Json);
    static KeySpec K(string s) => KeySpec.Parse(s)!;

    [Fact]
    public void Parse_keeps_complete_commands_and_reads_reserved_keys()
    {
        Assert.Equal(7, Catalog.Commands.Count);
        // The JSON gives this command no win key, so the chord it reports comes from Parse, not
        // from the text.
        Assert.Equal("ctrl+alt+shift+p", Catalog.Command("view.detachProperties")!.Win);
        // DisplayTitle drops the underscore and the ellipsis, and Group keeps the menu path only
        // up to the ▸.
        Assert.Equal("Align Left", Catalog.Command("edit.align.left")!.DisplayTitle);
        Assert.Equal("Edit", Catalog.Command("edit.align.left")!.Group);
        Assert.Same(Catalog.Command("tool.pen"), Catalog.ForTool("pen"));
        Assert.Equal(new[] { "The desktop", "Windows" }, Catalog.Reserved.Select(r => r.Owner));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("[1, 2]")]
    public void Unreadable_catalogs_are_empty(string json) =>
        Assert.Empty(KeyCatalog.Parse(json).Commands);

    [Fact]
    public void Clean_keeps_only_real_changes_in_canonical_form()
    {
        var map = new Dictionary<string, string>
        {
            ["file.save"] = "Ctrl+Shift+S",        // changed: canonical spelling
            ["view.zoomIn"] = "ctrl+shift+=",       // the same chord as the default Ctrl++
            ["file.quit"] = "ctrl+e",               // fixed
            ["old.command"] = "ctrl+k",             // no longer in the catalog
            ["edit.align.left"] = "",               // already unbound
            ["tool.pen"] = "",                      // unbinds a default
            ["tool.line"] = "nonsense+",            // does not parse
        };
        // Only file.save, respelled in canonical form, and tool.pen's unbinding survive; a null
        // map gives an empty result.
        var clean = Catalog.Clean(map);
        Assert.Equal(new Dictionary<string, string> { ["file.save"] = "ctrl+shift+s", ["tool.pen"] = "" }, clean);
        Assert.Empty(Catalog.Clean(null));
    }

    [Fact]
    public void Effective_reads_the_override_except_for_fixed_commands()
    {
        var map = new Dictionary<string, string> { ["file.save"] = "ctrl+k", ["file.quit"] = "ctrl+e", ["tool.pen"] = "" };
        // The fixed file.quit keeps its default whatever the map says, and an empty override
        // unbinds, so Effective gives null. ToolKeys keys the tool overrides by tool name.
        Assert.Equal("Ctrl+K", Catalog.Effective(Catalog.Command("file.save")!, map)!.Display);
        Assert.Equal("Ctrl+Q", Catalog.Effective(Catalog.Command("file.quit")!, map)!.Display);
        Assert.Null(Catalog.Effective(Catalog.Command("tool.pen")!, map));
        Assert.Equal(new Dictionary<string, string> { ["pen"] = "" }, Catalog.ToolKeys(map));
    }

    /// <summary>
    /// Tool commands take a plain or shifted letter; a Ctrl chord, a shifted digit or a function
    /// key is refused as ToolKey. Menu commands refuse a reserved key with its owner, and a shifted
    /// letter with no Ctrl or Alt as NeedsModifier. They also refuse a chord held by a fixed
    /// command, while F5 and Delete may stand alone.
    /// </summary>
    [Theory]
    [InlineData("tool.pen", "q", null, "")]
    [InlineData("tool.pen", "shift+q", null, "")]
    [InlineData("tool.pen", "ctrl+q", "ToolKey", "")]
    [InlineData("tool.pen", "shift+3", "ToolKey", "")]
    [InlineData("tool.pen", "f5", "ToolKey", "")]
    [InlineData("file.save", "alt+f4", "Reserved", "The desktop")]
    [InlineData("file.save", "shift+a", "NeedsModifier", "")]
    [InlineData("file.save", "f5", null, "")]
    [InlineData("file.save", "delete", null, "")]
    [InlineData("file.save", "ctrl+q", "Fixed", "Quit Allelin PDF")]
    [InlineData("file.quit", "ctrl+q", "Fixed", "Quit")]
    [InlineData("file.save", "ctrl+t", "Fixed", "New Tab")]
    public void Check_says_why_a_key_cannot_be_bound(string id, string key, string? kind, string owner)
    {
        // The lambda is asked about keys held outside the catalog; it claims ctrl+t for New Tab,
        // and Check reports that as Fixed with that owner.
        var refusal = Catalog.Check(K(key), Catalog.Command(id)!, k => k.MatchKey == "ctrl+t" ? "New Tab" : null);
        Assert.Equal(kind, refusal?.Kind.ToString());
        if (kind != null) Assert.Equal(owner, refusal!.Owner);
    }

    [Fact]
    public void Conflicts_pair_every_later_holder_with_the_first_and_keep_tools_apart()
    {
        // Moving view.zoomIn and edit.align.left onto ctrl+s pairs each with file.save, the
        // default holder, and tool.line on p pairs with tool.pen. The sort makes the assertion
        // independent of the order Conflicts returns.
        var map = new Dictionary<string, string> { ["view.zoomIn"] = "ctrl+s", ["edit.align.left"] = "ctrl+s", ["tool.line"] = "p" };
        var found = Catalog.Conflicts(map);
        Assert.Equal(new[] { ("file.save", "edit.align.left"), ("file.save", "view.zoomIn"), ("tool.pen", "tool.line") },
            found.Select(f => (f.First.Id, f.Other.Id)).OrderBy(p => p.Item1).ThenBy(p => p.Item2));
        // With a null map, ctrl+s is found held by file.save's default binding.
        Assert.Equal("file.save", Catalog.Conflict(K("ctrl+s"), Catalog.Command("edit.align.left")!, null)!.Id);
        // A tool key "s" and the menu's Ctrl+S never meet; nor do tool "p" and a menu key "p".
        Assert.Null(Catalog.Conflict(K("p"), Catalog.Command("file.save")!, null));
    }

    /// <summary>
    /// Modifiers come out as ctrl, alt, shift in the spec but as Control, Shift, Alt in the
    /// accelerator and spoken forms. Parsing Display again must give an equal KeySpec.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift+P", "ctrl+shift+p", "<Control><Shift>p", "Control Shift P")]
    [InlineData("ctrl+alt+shift+p", "ctrl+alt+shift+p", "<Control><Shift><Alt>p", "Control Shift Alt P")]
    [InlineData("Ctrl++", "ctrl++", "<Control>plus", "Control Plus")]
    [InlineData("ctrl+]", "ctrl+]", "<Control>bracketright", "Control Right Bracket")]
    [InlineData("F5", "f5", "F5", "F5")]
    [InlineData("Delete", "delete", "Delete", "Delete")]
    public void Keys_read_in_either_form_and_write_every_form(string text, string spec, string accel, string spoken)
    {
        var k = K(text);
        Assert.Equal(spec, k.Spec);
        Assert.Equal(accel, k.GtkAccel);
        Assert.Equal(spoken, k.Spoken);
        Assert.Equal(k, KeySpec.Parse(k.Display));
    }

    /// <summary>
    /// Empty text, a modifier with no key, an unknown modifier and an unknown key name all give
    /// null.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("ctrl+")]
    [InlineData("hyper+x")]
    [InlineData("ctrl+nokey")]
    public void Unreadable_keys_parse_to_nothing(string text) => Assert.Null(KeySpec.Parse(text));

    /// <summary>
    /// Letters print upper case, bracketleft becomes [, plus becomes +, and Page_Down is spelled
    /// with a space.
    /// </summary>
    [Theory]
    [InlineData("A", true, false, true, "Ctrl+Shift+A")]
    [InlineData("bracketleft", true, false, false, "Ctrl+[")]
    [InlineData("Page_Down", false, false, false, "Page Down")]
    [InlineData("plus", true, false, true, "Ctrl+Shift++")]
    public void Gtk_key_names_become_chords(string name, bool ctrl, bool alt, bool shift, string display) =>
        Assert.Equal(display, KeySpec.FromGtk(name, ctrl, alt, shift)!.Display);

    [Fact]
    public void A_shifted_symbol_matches_the_chord_it_is_typed_with()
    {
        // ctrl++ matches ctrl+shift+= because + is typed as Shift+=, but a plain ctrl+= does not
        // match ctrl++. A lone modifier key gives no chord.
        Assert.True(K("ctrl++").Matches(K("ctrl+shift+=")));
        Assert.False(K("ctrl+=").Matches(K("ctrl++")));
        Assert.Null(KeySpec.FromGtk("Shift_L", false, false, true));
    }
}
