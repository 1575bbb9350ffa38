using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// Text styling: keyboard shortcuts and the tools' bold, italic, underline and strikethrough.
/// They style a text markup (`style.bold`, `.italic`, `.underline`, `.strike`): a whole text
/// box or callout at once, or a range while typing into one. The page's single entry point,
/// `toggleTextStyle`, drives both; this type is just its string helpers, its shortcut
/// accelerators, and the selection query its buttons read.

internal static class TextStyles {
    /// The menu's name and the page's toggle, kept beside the strings that name them.
    public const string Menu = "Text Style";

    public const string Function = "toggleTextStyle";

    /// <summary>
    /// Parse keeps only the keys this accepts, so only keys listed in Items can ever be flipped.
    /// </summary>
    public static bool IsKey(string key) => Items.Any(i => i.Key == key);

    /// The shortcut band's one line: a note once a shortcut or a button has applied a
    /// styling, else the selection's hint.
    public static string Band(TextStyleState state, string note) =>
        note.Length > 0 ? note : state.Hint;

    /// A toggle button's tip: its name and its shortcut, so the toolbar teaches the keyboard.
    public static string Tip(string key) {
        // An unknown key gives the default tuple, whose Name is null.
        var item = Items.FirstOrDefault(i => i.Key == key);
        // For example, "bold" gives "Bold (Ctrl+B)", "strike" gives plain "Strikethrough", and an
        // unknown key shows as itself.
        return item.Name == null ? key : item.Shortcut.Length == 0 ? item.Name : $"{item.Name} ({item.Shortcut})";
    }

    /// The styling patch for one flag: `{bold: true}`.
    public static JsonObject Patch(string key, bool on) => new() { [key] = on };

    /// The toggles, in the order their buttons run and their menu entries are added, with
    /// the shortcut printed on each and its accelerator. Strikethrough has no shortcut.
    public static readonly IReadOnlyList<(string Key, string Name, string Shortcut, string Chord)> Items = [
        ("bold", "Bold", "Ctrl+B", "<Control>b"),
        ("italic", "Italic", "Ctrl+I", "<Control>i"),
        ("underline", "Underline", "Ctrl+U", "<Control>u"),
        ("strike", "Strikethrough", "", ""),
    ];

    /// How long the band names what a shortcut or a button applied before it goes back to
    /// the selection's hint.
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(6);

    /// The query's string keys.
    public const string UnderlineKey = "underline";
    /// <summary>
    /// This must match the key spelled in Items, since IsKey and On compare these exact strings.
    /// </summary>
    public const string StrikeKey = "strike";

    /// Why the styling actions are disabled.
    public const string Why = "Select a text box or callout, or type in one.";
}

/// What the styling actions act on right now: whether they are enabled, whether a box is
/// being typed into, which style keys apply, which styles are on, and the page's hint and
/// note for the shortcut band.
internal sealed record TextStyleState(
    bool Enabled,
    bool Editing,
    IReadOnlyList<string> Keys,
    bool Bold,
    bool Italic,
    bool Underline,
    bool Strike,
    string Hint,
    string Note
) {
    /// The reading with everything false, for when the selection cannot be read: what
    /// disables the styling everywhere.
    public static readonly TextStyleState None = new(false, false, [], false, false, false, false, "", "");

    public static TextStyleState Parse(JsonElement m) {
        // Only a literal JSON true turns a flag on; false, a missing flag or a string "true" read
        // as off.
        bool B(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        // Trimmed, so a hint or note of only spaces reads as empty.
        string S(string k) => m.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim() : "";
        // This check has to come before any read, because TryGetProperty throws on an element that
        // is not an object.
        if (m.ValueKind != JsonValueKind.Object) return None;
        // Non-string entries and keys that Items doesn't list are dropped. A missing or non-array
        // `keys` leaves the list empty, so Can refuses every key even when enabled.
        var keys = m.TryGetProperty("keys", out var ks) && ks.ValueKind == JsonValueKind.Array
            ? ks.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "").Where(TextStyles.IsKey).ToList()
            : [];
        // Flags are read apart from `keys`, so On can show a button pressed that Can still
        // refuses.
        return new(B("enabled"), B("editing"), keys,
            B("bold"), B("italic"), B("underline"), B("strike"),
            S("hint"), S("note"));
    }

    /// Whether the key means anything the buttons, shortcuts and menu entries can flip, here.
    public bool Can(string key) => Enabled && Keys.Contains(key);

    /// Whether the key's toggle buttons read as pressed; false for a key the buttons never
    /// know.
    public bool On(string key) => key switch {
        "bold" => Bold,
        "italic" => Italic,
        "underline" => Underline,
        "strike" => Strike,
        _ => false,
    };
}
