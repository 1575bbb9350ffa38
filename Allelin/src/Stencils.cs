using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the page says once it applies a stencil.</summary>
internal static class Stencils
{
    /// <summary>The stencil tool's name, and the markup type of a placed stencil.</summary>
    public const string ToolName = "stencil";
    public const string Label = "Stencil";

    /// <summary>What the title says before one is chosen; <see cref="Tip"/>
    /// names the choice once there is one.</summary>
    public const string ChooseFirst = "Choose a stencil";

    /// <summary>The set a saved selection is filed under.</summary>
    public const string MySet = "My Stencils";

    /// <summary>How many recently-placed stencils the picker keeps.</summary>
    public const int RecentCount = 8;

    /// <summary>What a message from the palette may be called.</summary>
    public const string Message = "stencil";

    /// <summary>The picker's <c>message</c> for one saved note.</summary>
    public const string NoteMessage = "stencilNote";

    /// <summary>And for importing and exporting a whole stencil pack.</summary>
    public const string PackMessage = "stencilPack";

    public const string ChooseTitle = "Choose Stencil…";
    public const string SaveTitle = "Save Selection as Stencil…";
    public const string SaveDialogTitle = "Save as Stencil";
    public const string SaveLabel = "Name";
    public const string SaveHint = "Saved to My Stencils in the Tool Chest. Its real size comes from the sheet's scale.";

    /// <summary>The name the entry opens with when the selection has none.</summary>
    public const string DefaultName = "Stencil";

    /// <summary>The checkbox beside what a placed stencil reads out.</summary>
    public const string RealSizeLabel = "Real size";

    /// <summary>What the page reports when <c>stencils.fromSelection</c>
    /// returns nothing.</summary>
    public const string NotMade = "That selection can't be made into a stencil.";

    public const string PackExportTitle = "Export Stencil Pack";
    public const string PackImportTitle = "Import Stencil Pack";
    public const string PackExportHint = "A stencil pack, for another Allelin PDF user to import from the stencil picker or the Tool Chest.";
    public const string PackImportHint = "Choose a stencil pack (.allelin-tools.json). Its stencils join the Tool Chest under the pack's name.";
    public const string PackFilter = "Stencil packs (*.allelin-tools.json)|*.json|All files (*.*)|*.*";
    public const string PackExportFailed = "Couldn't export the stencil pack";
    public const string PackImportFailed = "Couldn't import the stencil pack";

    /// <summary>What importing a file that holds no stencils reports.</summary>
    public const string NotAPack = "That file isn't a stencil pack.";

    /// <summary>The page's stencil endpoints, as the evaluations here
    /// reach them.</summary>
    private const string Api = "window.allelin && window.allelin.stencils";

    /// <summary>What the picker's <c>script</c> button runs: open the palette
    /// again. The <c>if</c> skips a page still loading; the <c>0</c> keeps the
    /// evaluation from handing back a value.</summary>
    public const string ShowPickerScript = "if (window.allelin && window.allelin.stencils) window.allelin.stencils.showPicker(); 0";

    /// <summary>The label of the hand switch.</summary>
    public const string HandLabel = "Hand-drawn";

    /// <summary>The tooltip of the hand switch over placed stencils.</summary>
    public const string PlacedHandTip = "Draws the stencil as if by hand, from the same symbol; turn off for the clean drawing";

    /// <summary>The section above a stencil inspector's controls: the
    /// tool's name, and the symbol named once one is placed.</summary>
    public static string Tip(string name) =>
        !string.IsNullOrWhiteSpace(name)
            ? $"Stencil to place: {name}. " +
              "R turns it 90° (Shift+R 15°), F flips it, [ and ] step through its category."
            : ChooseFirst;

    /// <summary>The toast after saving one, which is all the panel tells.</summary>
    public static string Saved(string name) => $"Saved “{name}” to {MySet}.";

    /// <summary>The toast after exporting a pack.</summary>
    public static string Exported(int n, string file) =>
        $"Exported {n} {(n == 1 ? "stencil" : "stencils")} to “{file}”.";

    /// <summary>The toast after importing a pack — which says the one situation
    /// worth saying: every one of them already in the chest.</summary>
    public static string Imported(int n, string pack) =>
        n == 0
            ? "Those stencils are already in the Tool Chest."
            : $"Added {n} {(n == 1 ? "stencil" : "stencils")} to the Tool Chest under “{pack}”.";

    /// <summary>The pack a page message reports — what it did, what it was
    /// called, where it sent it — or null when the action is one of neither.</summary>
    public static Pack? ParsePack(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return null;
        var action = PageMessage.Str(m, "action");
        // Any other action, or none, is not a pack message.
        if (action is not ("export" or "import")) return null;
        // A missing, non-numeric, fractional or out-of-range count reads as 0.
        var count = m.TryGetProperty("count", out var c) && c.ValueKind == JsonValueKind.Number
            && c.TryGetInt32(out var n) ? n : 0;
        var file = PageMessage.Str(m, "file");
        return new Pack(action, PageMessage.Str(m, "name"),
            file.Length > 0 ? file : $"{DefaultName} Pack.allelin-tools.json", count, PageMessage.Str(m, "text"));
    }

    /// <summary>The page expression reading a pack file — or null when the page
    /// has nothing to read it with yet.</summary>
    public static string ReadPackExpression(string text) =>
        $"({Api}) && window.allelin.stencils.readPack ? window.allelin.stencils.readPack({JsonSerializer.Serialize(text)}) : null";

    /// <summary>The pack read from one the page parsed: its name and each
    /// stencil, set aside.</summary>
    public static (string? Error, string Name, List<string> Entries) ParseReadPack(string? json)
    {
        var entries = new List<string>();
        if (string.IsNullOrWhiteSpace(json)) return (NotAPack, "", entries);

        try
        {
            // A top-level array or scalar is not a pack.
            if (JsonNode.Parse(json) is not JsonObject pack) return (NotAPack, "", entries);
            var name = Markup.Text(pack, "name");
            var error = Markup.Text(pack, "error");
            // The page's error wins over any entries it sent, and the pack's name travels with it.
            if (error is { Length: > 0 }) return (error, name, entries);
            // Entries that are not objects, or whose type is not the stencil tool, are dropped
            // without a word. A pack left empty by that is reported as not a pack, still with its
            // name.
            if (pack["entries"] is JsonArray all)
                foreach (var entry in all)
                    if (entry is JsonObject { } stencil && Markup.Text(stencil, "type") == ToolName)
                        entries.Add(stencil.ToJsonString());
            return entries.Count == 0
                ? (NotAPack, name, entries)
                : (null, name, entries);
        }
        catch (JsonException)
        {
            // Malformed JSON loses the name too, since nothing was read.
            return (NotAPack, "", entries);
        }
    }

    /// <summary>The stencils that are not already in the chest: a pack imported
    /// twice adds nothing the second time.</summary>
    public static List<string> FreshEntries(IEnumerable<string> chest, IEnumerable<string> incoming)
    {
        // Compare on minified JSON with sorted keys: neither whitespace nor key order
        // is a reason to call two equal stencils new.
        static string Norm(string json)
        {
            // A value that doesn't parse, or that parses to JSON null, compares on its raw text,
            // so it only matches an identical string.
            try { return JsonNode.Parse(json) is { } node ? SortKeys(node).ToJsonString() : json; }
            catch (JsonException) { return json; }
        }

        // The set starts from the chest and grows with each incoming entry, so a stencil repeated
        // inside the same pack is also added only once, and the first copy wins.
        var have = new HashSet<string>(chest.Select(Norm), StringComparer.Ordinal);
        var fresh = new List<string>();
        foreach (var entry in incoming)
            if (have.Add(Norm(entry))) fresh.Add(entry);
        return fresh;
    }

    public sealed record Pack(string Action, string Name, string File, int Count, string Text);

    /// <summary>What <c>allelin.stencils</c> chose: enough to redraw the button.
    /// <see cref="Hand"/> is null when the page did not say.</summary>
    public sealed record Chosen(
        string Key,
        string Name,
        string Category,
        string Thumb,
        IReadOnlyList<string> Recent,
        bool? Hand = null);

    /// <summary>A page message's stencil, or null when there is no valid
    /// one.</summary>
    public static Chosen? Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return null;
        var recent = new List<string>();
        // Non-string and empty items are dropped here. Remember then drops blanks and repeats,
        // keeps first occurrences in order, and stops at RecentCount, so ten distinct keys keep
        // the first eight.
        if (m.TryGetProperty("recent", out var array) && array.ValueKind == JsonValueKind.Array)
            foreach (var item in array.EnumerateArray())
                if (item.ValueKind == JsonValueKind.String &&
                    item.GetString() is { Length: > 0 } k)
                    recent.Add(k);

        var name = PageMessage.Str(m, "name");
        // Without a name the message yields nothing, even when a key arrived, and the recents read
        // above are discarded with it.
        if (name.Length == 0) return null;
        // Anything but a JSON boolean, including a missing property, leaves Hand null so a caller
        // can tell "not said" from false.
        var hand = m.TryGetProperty("hand", out var h) && h.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? h.GetBoolean()
            : (bool?)null;
        return new Chosen(
            PageMessage.Str(m, "key"),
            name,
            PageMessage.Str(m, "category"),
            PageMessage.Str(m, "thumb"),
            Remember(recent),
            hand);
    }

    /// <summary>The text a saved note reads, trimmed.
    /// Empty means there is nothing to place.</summary>
    public static string ParseNote(JsonElement m) => PageMessage.Str(m, "text").Trim();

    /// <summary>The recents trimmed to what the picker shows: blanks and
    /// repeats dropped, at most <see cref="RecentCount"/>.</summary>
    public static List<string> Remember(IEnumerable<string>? recent) =>
        (recent ?? Array.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k))
              .Distinct(StringComparer.Ordinal)
              .Take(RecentCount)
              .ToList();

    /// <summary>Whether <c>stencil</c> reserves the printable key: one of
    /// <see cref="PageKeys"/>, with Shift when it was held.</summary>
    public static bool KeyTaken(string tool, char key, bool shift) =>
        tool == ToolName &&
        PageKeys.Contains((shift ? "shift+" : "") + char.ToLowerInvariant(key), StringComparer.Ordinal);

    /// <summary>Whether <c>stencil</c> reserves a forwarded key: one that the
    /// page's key map gives for any of <see cref="PageKeys"/>.</summary>
    public static bool ForwardedTaken(string tool, string forwarded, IReadOnlyDictionary<string, string> pageKeyMap) =>
        tool == ToolName &&
        PageKeys.Any(k => pageKeyMap.TryGetValue(k, out var mapped) && mapped == forwarded);

    /// <summary>The keys the page handles for the stencil tool: R and Shift+R
    /// turn it, F flips it, [ and ] step through its category.</summary>
    public static readonly IReadOnlyList<string> PageKeys =
        new[] { "r", "shift+r", "f", "[", "]" };

    /// <summary>How long a note action may keep an explanation.</summary>
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(6);

    /// <summary>One JSON value with every object's keys sorted, so that two
    /// stencils differing only in key order compare equal.</summary>
    internal static JsonNode SortKeys(JsonNode n) =>
        n is JsonObject o
            ? new JsonObject(o.OrderBy(p => p.Key, StringComparer.Ordinal)
                  .Select(p => KeyValuePair.Create(p.Key, p.Value is null ? null : SortKeys(p.Value))))
            : n is JsonArray a
                ? new JsonArray(a.Select(x => x is null ? null : SortKeys(x)).ToArray())
                : JsonNode.Parse(n.ToJsonString())!;

    /// <summary>The stored stencils as one JSON array for the picker; entries
    /// that don't parse or aren't stencils are left out.</summary>
    public static string MineJson(IReadOnlyList<string> stored)
    {
        var mine = new JsonArray();
        foreach (var s in stored)
        {
            try
            {
                // A freshly parsed root has no parent, so it can be added to the array as it is. A
                // stored value of another type is left out, like one that fails to parse.
                if (JsonNode.Parse(s) is JsonObject o && Markup.Text(o, "type") == ToolName)
                    mine.Add(o);
            }
            catch (JsonException)
            {
                // a stored value that no longer parses is skipped
            }
        }

        return mine.ToJsonString();
    }

    /// <summary>The expression replaying the picker's recents.</summary>
    public static string SetRecentScript(IEnumerable<string> recent) =>
        $"if ({Api}) window.allelin.stencils.setRecent({JsonSerializer.Serialize(Remember(recent))}); 0";

    /// <summary>The palette's hand switch: to <c>true</c> every stencil placed
    /// after is drawn as if by hand; to <c>false</c>, as drawn.</summary>
    public static string SetHandScript(bool hand) =>
        $"if (({Api}) && window.allelin.stencils.setHand) window.allelin.stencils.setHand({(hand ? "true" : "false")}); 0";

    /// <summary>
    /// The JSON is spliced into the script as a literal, not quoted, so it must be an array such as
    /// MineJson returns; with no stored stencils that is "[]".
    /// </summary>
    public static string SetMineScript(string mineJson) =>
        $"if ({Api}) window.allelin.stencils.setMine({mineJson}); 0";

    /// <summary>The page expression making the current selection a stencil,
    /// resolved by name. The wrapper guards the whole call: a page still
    /// loading has no stencils object, and the call would throw rather
    /// than return null.</summary>
    public static string FromSelectionExpression(string name) =>
        $"({Api}) ? window.allelin.stencils.fromSelection({JsonSerializer.Serialize(name)}) : null";

    /// <summary>What <c>allelin.stencils.fromSelection</c> said — the saved
    /// stencil, ready for the picker — or why it said nothing. The page's
    /// <c>error</c> wins; a reply that parses but is not a stencil is the
    /// same as none.</summary>
    public static (string? Error, string? Json) ParseSaved(string? json, string name)
    {
        // Null, empty or whitespace means the page sent nothing back.
        if (string.IsNullOrWhiteSpace(json)) return (NotMade, null);
        try
        {
            if (JsonNode.Parse(json) is not JsonObject saved) return (NotMade, null);
            var error = Markup.Text(saved, "error");
            if (error is { Length: > 0 }) return (error, null);
            // A reply without the stencil type is treated like no reply and gets the generic
            // message.
            if (Markup.Text(saved, "type") != ToolName) return (NotMade, null);

            // sorted into My Stencils; the chosen name follows
            saved["set"] = MySet;
            // A blank name keeps whatever name the page gave; otherwise the trimmed name replaces
            // it.
            if (!string.IsNullOrWhiteSpace(name)) saved["name"] = name.Trim();
            return (null, saved.ToJsonString());
        }
        catch (JsonException) { return (NotMade, null); }
    }

    /// <summary>The name the entry opens with: the given subject when there
    /// is one, the generic one when there isn't.</summary>
    public static string DefaultNameFor(string? subject) =>
        string.IsNullOrWhiteSpace(subject) ? DefaultName : subject.Trim();

    /// <summary>What a placed stencil reads out as: its <c>stencilText</c>,
    /// and <c>""</c> for anything else.</summary>
    public static string RealSize(JsonObject? markup)
    {
        // A null markup or any other type reads out as "", never null.
        if (markup is null || Markup.Type(markup) != ToolName) return "";
        return Markup.Text(markup, "stencilText");
    }

    /// <summary>The hand switch over a page selection: whether to show it, how
    /// many placed stencils it holds, how many of those are drawn as if by hand,
    /// and whether any of them is unlocked.</summary>
    public readonly record struct HandState(bool Show, int Count, int Hand, bool Unlocked)
    {
        /// <summary>Every placed stencil drawn as if by hand.</summary>
        public bool All => Count > 0 && Hand == Count;

        /// <summary>Some drawn as if by hand, others not.</summary>
        public bool Mixed => Hand > 0 && Hand < Count;
    }

    /// <summary>A page selection's hand state read from the markup it already
    /// holds; anything but a placed stencil with art hides the switch.</summary>
    public static HandState PlacedHand(IReadOnlyList<JsonObject> selection)
    {
        var count = 0;
        var hand = 0;
        var unlocked = false;
        foreach (var shape in selection)
        {
            // One shape that is not a placed stencil with string art hides the switch for the
            // whole selection, not just for that shape. The default has Show false and both counts
            // at zero.
            if (Markup.Type(shape) != ToolName ||
                shape["stencil"] is not JsonObject state ||
                state["art"] is not JsonValue { } art || art.GetValueKind() != JsonValueKind.String)
                return default;
            count++;
            // Only a JSON true counts as hand-drawn; a missing flag, false, or the string "true"
            // leaves the stencil as drawn.
            if (state["hand"] is JsonValue { } h && h.GetValueKind() == JsonValueKind.True) hand++;
            if (!Markup.Locked(shape)) unlocked = true;
        }

        // An empty selection gives Show false, so the switch never appears with nothing to act on.
        return new HandState(count > 0, count, hand, unlocked);
    }

    /// <summary>The expression flipping the hand switch over the given placed
    /// stencils: drawn as if by hand, or as drawn.</summary>
    public static string SetPlacedHandScript(bool on, IEnumerable<string> ids) =>
        "window.allelin.stencils && window.allelin.stencils.setPlacedHand(" +
        (on ? "true" : "false") + ", " +
        JsonSerializer.Serialize(ids.ToArray()) + ")";

    /// <summary>The PNG bytes of a <c>data:image/png;base64,</c> URL: null when
    /// there is none, it is not a PNG data URL, or its base64 is broken.</summary>
    public static byte[]? ThumbBytes(string? dataUrl)
    {
        const string Head = "data:image/png;base64,";
        // The prefix check is ordinal and case-sensitive, so an upper-case "DATA:" or another
        // image type returns null.
        if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith(Head, StringComparison.Ordinal)) return null;
        // A bare head with no payload decodes to an empty array, not null.
        try { return Convert.FromBase64String(dataUrl[Head.Length..]); }
        catch (FormatException) { return null; }
    }
}
