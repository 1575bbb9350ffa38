namespace Allelin;

/// <summary>
/// One key chord as the shortcuts catalog writes it: lower-case words joined by "+", modifiers
/// first ("ctrl+alt+shift+p", "f5", "delete", "q"). Parse also reads the menus' display form
/// ("Ctrl+Shift+P"); FromGtk takes a GDK key name and the held modifiers.
/// </summary>
internal sealed record KeySpec(string Key, bool Ctrl, bool Alt, bool Shift)
{
    // Other spellings of a key, folded to the catalog's word.
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["del"] = "delete", ["esc"] = "escape", ["return"] = "enter", ["backspace"] = "backspace",
        ["back_space"] = "backspace", ["page_up"] = "pageup", ["prior"] = "pageup", ["pgup"] = "pageup",
        ["page_down"] = "pagedown", ["next"] = "pagedown", ["pgdn"] = "pagedown", ["spacebar"] = "space",
        ["plus"] = "+", ["minus"] = "-", ["equal"] = "=", ["comma"] = ",", ["period"] = ".",
        ["slash"] = "/", ["backslash"] = "\\", ["semicolon"] = ";", ["apostrophe"] = "'", ["grave"] = "`",
        ["bracketleft"] = "[", ["bracketright"] = "]", ["braceleft"] = "{", ["braceright"] = "}",
        ["underscore"] = "_", ["colon"] = ":", ["question"] = "?", ["less"] = "<", ["greater"] = ">",
        ["bar"] = "|", ["asciitilde"] = "~", ["quotedbl"] = "\"", ["kp_add"] = "+", ["kp_subtract"] = "-",
        ["kp_enter"] = "enter", ["iso_left_tab"] = "tab", ["kp_delete"] = "delete",
    };

    // Named keys: the catalog word, how the menus show it, and GTK's name for it.
    private static readonly Dictionary<string, (string Display, string Gtk)> Named = new(StringComparer.Ordinal)
    {
        ["delete"] = ("Delete", "Delete"), ["forwarddelete"] = ("Delete", "Delete"),
        ["backspace"] = ("Backspace", "BackSpace"), ["escape"] = ("Esc", "Escape"), ["tab"] = ("Tab", "Tab"),
        ["enter"] = ("Enter", "Return"), ["space"] = ("Space", "space"), ["home"] = ("Home", "Home"),
        ["end"] = ("End", "End"), ["pageup"] = ("Page Up", "Page_Up"), ["pagedown"] = ("Page Down", "Page_Down"),
        ["left"] = ("Left", "Left"), ["right"] = ("Right", "Right"), ["up"] = ("Up", "Up"),
        ["down"] = ("Down", "Down"), ["insert"] = ("Insert", "Insert"),
    };

    // Punctuation: GTK's name and the word a screen reader says.
    private static readonly Dictionary<string, (string Gtk, string Spoken)> Symbols = new(StringComparer.Ordinal)
    {
        ["+"] = ("plus", "Plus"), ["-"] = ("minus", "Minus"), ["="] = ("equal", "Equals"), [","] = ("comma", "Comma"),
        ["."] = ("period", "Period"), ["/"] = ("slash", "Slash"), ["\\"] = ("backslash", "Backslash"),
        [";"] = ("semicolon", "Semicolon"), ["'"] = ("apostrophe", "Apostrophe"), ["`"] = ("grave", "Grave"),
        ["["] = ("bracketleft", "Left Bracket"), ["]"] = ("bracketright", "Right Bracket"),
        ["{"] = ("braceleft", "Left Brace"), ["}"] = ("braceright", "Right Brace"), ["_"] = ("underscore", "Underscore"),
        [":"] = ("colon", "Colon"), ["?"] = ("question", "Question Mark"), ["<"] = ("less", "Less Than"),
        [">"] = ("greater", "Greater Than"), ["|"] = ("bar", "Bar"), ["~"] = ("asciitilde", "Tilde"),
        ["\""] = ("quotedbl", "Quote"),
    };

    // A shifted symbol and the key it is typed with (US layout), so Ctrl++ and Ctrl+Shift+= match.
    private static readonly Dictionary<string, string> Unshifted = new(StringComparer.Ordinal)
    {
        ["+"] = "=", ["_"] = "-", ["{"] = "[", ["}"] = "]", [":"] = ";", ["\""] = "'", ["<"] = ",",
        [">"] = ".", ["?"] = "/", ["|"] = "\\", ["~"] = "`",
    };

    // Windows Forms' names (of its Keys) that differ from the catalog's word, the name it takes first;
    // letters, digits ("D1", "NumPad1"), F-keys and the other named keys are the word itself.
    private static readonly (string Word, string[] Names)[] WinForms =
    [
        ("backspace", ["Back"]), ("enter", ["Return", "Enter"]), ("pageup", ["PageUp", "Prior"]),
        ("pagedown", ["PageDown", "Next"]), ("=", ["Oemplus"]), ("-", ["OemMinus", "Subtract"]), ("+", ["Add"]),
        (",", ["Oemcomma"]), (".", ["OemPeriod", "Decimal"]), ("/", ["OemQuestion", "Oem2", "Divide"]),
        ("\\", ["OemPipe", "Oem5", "OemBackslash", "Oem102"]), (";", ["OemSemicolon", "Oem1"]),
        ("'", ["OemQuotes", "Oem7"]), ("`", ["Oemtilde", "Oem3"]), ("[", ["OemOpenBrackets", "Oem4"]),
        ("]", ["OemCloseBrackets", "Oem6"]),
    ];

    /// <summary>A Windows Forms key name ("A", "D1", "OemOpenBrackets", "F5") with its modifiers; null
    /// for a key the catalog cannot name (a modifier alone…).</summary>
    public static KeySpec? FromWinForms(string name, bool ctrl, bool alt, bool shift)
    {
        var word = WinForms.FirstOrDefault(w => w.Names.Contains(name)).Word
            ?? (name.Length == 2 && name[0] == 'D' && char.IsAsciiDigit(name[1]) ? name[1..]
            : name.StartsWith("NumPad", StringComparison.Ordinal) ? name[6..] : Word(name));
        return word is { Length: > 0 } ? new KeySpec(word, ctrl, alt, shift) : null;
    }

    /// <summary>The key's name in Windows Forms' Keys ("A", "D1", "Oemplus", "PageUp"); a key it has
    /// no name for gives a name Keys doesn't parse.</summary>
    public string WinFormsKeyName =>
        WinForms.FirstOrDefault(w => w.Word == Key).Names?[0]
        ?? (IsDigit ? "D" + Key : char.ToUpperInvariant(Key[0]) + Key[1..]);

    /// <summary>The chord or null: "" and anything with an unknown key give null.</summary>
    public static KeySpec? Parse(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        var text = spec.Trim();
        bool ctrl = false, alt = false, shift = false;
        // A trailing "+" after a separator is the plus key itself: "Ctrl++".
        string key;
        if (text.EndsWith("++", StringComparison.Ordinal)) { key = "+"; text = text[..^2]; }
        else if (text == "+") return new KeySpec("+", false, false, false);
        else { var at = text.LastIndexOf('+'); key = text[(at + 1)..]; text = at < 0 ? "" : text[..at]; }
        foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries))
            switch (part.Trim().ToLowerInvariant())
            {
                case "ctrl" or "control" or "cmd" or "primary": ctrl = true; break;
                case "alt" or "option" or "opt": alt = true; break;
                case "shift": shift = true; break;
                default: return null;
            }
        return Word(key.Trim()) is { } k ? new KeySpec(k, ctrl, alt, shift) : null;
    }

    /// <summary>A GDK key name with its modifiers; null for a key the catalog cannot name
    /// (a modifier alone, a dead key, a keypad digit's twin…).</summary>
    public static KeySpec? FromGtk(string gtkName, bool ctrl, bool alt, bool shift) =>
        Word(gtkName) is { } k ? new KeySpec(k, ctrl, alt, shift) : null;

    // The catalog word for a written key, or null.
    private static string? Word(string name)
    {
        if (name.Length == 0) return null;
        if (name.Length == 1)
        {
            var c = name[0];
            if (char.IsAsciiLetterOrDigit(c)) return char.ToLowerInvariant(c).ToString();
            return Symbols.ContainsKey(name) || Unshifted.ContainsValue(name) || "!@#$%^&*()".Contains(c) ? name : null;
        }
        var lower = name.ToLowerInvariant();
        if (Aliases.TryGetValue(lower, out var alias)) return alias;
        if (Named.ContainsKey(lower)) return lower;
        if (lower.Length is 2 or 3 && lower[0] == 'f' && int.TryParse(lower[1..], out var n) && n is >= 1 and <= 24)
            return lower;
        return null;
    }

    public bool IsDigit => Key.Length == 1 && char.IsAsciiDigit(Key[0]);
    public bool IsAlphanumeric => Key.Length == 1 && char.IsAsciiLetterOrDigit(Key[0]);
    public bool IsFunctionKey => Key.Length > 1 && Key[0] == 'f' && char.IsAsciiDigit(Key[1]);

    /// <summary>The catalog form: "ctrl+alt+shift+p".</summary>
    public string Spec => (Ctrl ? "ctrl+" : "") + (Alt ? "alt+" : "") + (Shift ? "shift+" : "") + Key;

    /// <summary>The chord as typed: a shifted symbol becomes Shift and its own key.</summary>
    public KeySpec Base => Unshifted.TryGetValue(Key, out var plain) ? this with { Key = plain, Shift = true } : this;

    /// <summary>Two chords typed alike share this.</summary>
    public string MatchKey => Base.Spec;

    public bool Matches(KeySpec other) => MatchKey == other.MatchKey;

    /// <summary>How the menus show it, modifiers in Ctrl, Shift, Alt order: "Ctrl+Shift+P".</summary>
    public string Display => (Ctrl ? "Ctrl+" : "") + (Shift ? "Shift+" : "") + (Alt ? "Alt+" : "") + KeyDisplay;

    /// <summary>What a screen reader says: "Control Shift P".</summary>
    public string Spoken => string.Join(" ", new[] { Ctrl ? "Control" : null, Shift ? "Shift" : null, Alt ? "Alt" : null,
        Symbols.TryGetValue(Key, out var s) ? s.Spoken : KeyDisplay }.OfType<string>());

    /// <summary>The GTK accelerator: "&lt;Control&gt;&lt;Shift&gt;p".</summary>
    public string GtkAccel => (Ctrl ? "<Control>" : "") + (Shift ? "<Shift>" : "") + (Alt ? "<Alt>" : "") +
        (Named.TryGetValue(Key, out var n) ? n.Gtk : Symbols.TryGetValue(Key, out var s) ? s.Gtk
            : IsFunctionKey ? Key.ToUpperInvariant() : Key);

    /// <summary>A tool's single key as the tools take it: its catalog form.</summary>
    public string ToolText => Spec;

    private string KeyDisplay => Named.TryGetValue(Key, out var n) ? n.Display : Key.ToUpperInvariant();
}
