using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed class KeyCatalog
{
    public IReadOnlyList<CatalogCommand> Commands { get; }

    public IReadOnlyList<(KeySpec Key, string Owner)> Reserved { get; }

    private readonly Dictionary<string, CatalogCommand> _byId;
    private readonly Dictionary<string, CatalogCommand> _byTool;

    public KeyCatalog(IEnumerable<CatalogCommand> commands, IEnumerable<(KeySpec Key, string Owner)> reserved)
    {
        Commands = commands.ToList();
        Reserved = reserved.ToList();
        // Duplicate ids keep the first command; later entries with the same id are reachable only
        // through Commands.
        _byId    = Commands.GroupBy(c => c.Id)    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Only tool commands are indexed by Tool, and a repeated tool name keeps its first
        // command.
        _byTool  = Commands.Where(c => c.IsTool)  .GroupBy(c => c.Tool).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Quit on q is refused by Check as fixed even though no catalog command declares it.
        _extraFixed.Add((new KeySpec("q", true, false, false), "Quit"));
    }

    private static readonly Dictionary<string, string> WinFallbacks = new(StringComparer.Ordinal)
    {
        ["view.detachProperties"]  = "ctrl+alt+shift+p",
        ["view.detachMarkupsList"] = "ctrl+alt+shift+m",
    };

    /// <summary>
    /// Malformed JSON or a non-object root yields Empty rather than throwing.
    /// </summary>
    public static KeyCatalog Parse(string json)
    {
        try
        {
            var root = JsonNode.Parse(json) as JsonObject;
            if (root is null) return Empty;

            var commands = new List<CatalogCommand>();
            foreach (var node in root["commands"] as JsonArray ?? new JsonArray())
            {
                if (node is not JsonObject o) continue;
                string Text(string name) => (o[name] as JsonValue)?.TryGetValue<string>(out var v) == true ? v : "";
                var id = Text("id");
                // An entry missing id, menu or title is skipped silently, so the catalog never
                // holds a command without them.
                if (id.Length == 0 || Text("menu").Length == 0 || Text("title").Length == 0) continue;
                commands.Add(new CatalogCommand(id, Text("menu"), Text("title"), Text("mac"), WinDefault(id, Text("win")),
                    Text("tool") is { Length: > 0 } t ? t : null,
                    (o["fixed"] as JsonValue)?.TryGetValue<bool>(out var f) == true && f));
            }

            var reserved = new List<(KeySpec Key, string Owner)>();
            // Only the Windows list of reserved keys is read; an entry whose key fails
            // KeySpec.Parse is dropped, and a missing owner becomes "Windows".
            if (root["reserved"] is JsonObject r && r["win"] is JsonArray arr)
                foreach (var node in arr)
                {
                    if (node is not JsonObject o) continue;
                    if ((o["key"] as JsonValue)?.TryGetValue<string>(out var spec) == true &&
                        KeySpec.Parse(spec) is { } key)
                        reserved.Add((key, (o["owner"] as JsonValue)?.TryGetValue<string>(out var owner) == true ? owner : "Windows"));
                }

            return new KeyCatalog(commands, reserved);
        }
        catch (JsonException) { return Empty; }
    }

    // A command without a Windows key of its own falls back to WinFallbacks.
    private static string WinDefault(string id, string win) =>
        win.Length == 0 && WinFallbacks.TryGetValue(id, out var d) ? d : win;

    /// <summary>
    /// Lazily loaded and not locked, so two threads racing on first use may each parse the catalog;
    /// both results are equivalent.
    /// </summary>
    public static KeyCatalog Shared => _shared ??= LoadShared();
    public static KeyCatalog Empty { get; } = new(Array.Empty<CatalogCommand>(), Array.Empty<(KeySpec, string)>());

    private static KeyCatalog? _shared;

    /// <summary>
    /// Lookup order is the embedded resource, then the ALLELIN_SHORTCUTS_CATALOG file, then
    /// Resources/shortcuts.json in the base directory or any parent; the first found wins.
    /// </summary>
    private static KeyCatalog LoadShared()
    {
        try
        {
            using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("shortcuts.json");
            if (res != null)
            {
                using var reader = new StreamReader(res, Encoding.UTF8);
                return Parse(reader.ReadToEnd());
            }
            // The resource is embedded at build, but fall back to the file next to the
            // project so a catalog edit does not need a rebuild while iterating.
            if (Environment.GetEnvironmentVariable("ALLELIN_SHORTCUTS_CATALOG") is { Length: > 0 } env && File.Exists(env))
                return Parse(File.ReadAllText(env));
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                var candidate = Path.Combine(d.FullName, "Resources", "shortcuts.json");
                if (File.Exists(candidate)) return Parse(File.ReadAllText(candidate));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // I/O and access failures, and finding nothing at all, leave the app with an empty catalog
        // instead of failing startup.
        return Empty;
    }

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public CatalogCommand? Command(string id) => _byId.GetValueOrDefault(id);
    public CatalogCommand? ForTool(string toolName) => _byTool.GetValueOrDefault(toolName);

    /// Effective takes a command and returns the KeySpec it is bound to now, or null when unbound.
    public KeySpec? Effective(CatalogCommand c, IReadOnlyDictionary<string, string>? map) =>
        c.Fixed || map is null || !map.TryGetValue(c.Id, out var raw) ? c.DefaultKey : KeySpec.Parse(raw);

    // Clean drops an entry that simply restates the default.
    public Dictionary<string, string> Clean(IReadOnlyDictionary<string, string>? map)
    {
        // Ordinal keys, so ids differing only in case stay separate.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (map is null) return result;
        foreach (var (id, spec) in map)
        {
            // Unknown ids, fixed commands and null values are dropped, so stale overrides from an
            // older catalog do not survive.
            if (!_byId.TryGetValue(id, out var c) || c.Fixed || spec is null) continue;
            // An empty override means unbound, and is kept only when there is a Windows default to
            // remove; unbinding an already unbound command restates the default.
            if (spec.Length == 0) { if (c.Win.Length > 0) result[id] = ""; continue; }
            if (KeySpec.Parse(spec) is not { } k) continue;
            // An override equal to the default is dropped, so a key set back to its default leaves
            // no entry.
            if (c.DefaultKey is { } d && d.Matches(k)) continue;
            // Stored in canonical form, so differently written specs for the same key compare
            // equal later.
            result[id] = k.Base.Spec;
        }
        return result;
    }

    /// Check reports why a key cannot be bound to a command, or null when it can.
    /// external reports a fixed key owned outside the catalog.
    public Refusal? Check(KeySpec k, CatalogCommand c, Func<KeySpec, string?>? external = null)
    {
        // Tool keys are single keys: alphanumeric, no Ctrl, and a digit may not take Shift or Alt;
        // Shift or Alt on a letter is allowed.
        if (c.IsTool)
        {
            if (!(k.IsAlphanumeric && !k.Ctrl && (!k.IsDigit || !k.Shift && !k.Alt))) return new Refusal(RefusalKind.ToolKey, "");
            return null;
        }

        // Reserved keys are checked before the modifier rule so the refusal names the owner that
        // holds the key.
        foreach (var (spec, owner) in Reserved)
            if (spec.Matches(k)) return new Refusal(RefusalKind.Reserved, owner);

        // Bare delete and the function keys need no modifier.
        var needsModifier =
            !k.Ctrl &&
            !k.IsFunctionKey &&
            k.Key != "delete" && k.Key != "forwarddelete";
        // For example, plain Shift+A or Alt+A is refused here, while Ctrl+Shift+A or F5 passes on.
        if (needsModifier) return new Refusal(RefusalKind.NeedsModifier, "");

        // Checking the id lets a fixed command be offered its own default without clashing with
        // itself.
        foreach (var other in Commands)
            if (other.Fixed && other.Id != c.Id && other.DefaultKey is { } d && d.Matches(k))
                return new Refusal(RefusalKind.Fixed, other.DisplayTitle);
        foreach (var (spec, owner) in _extraFixed)
            if (spec.Matches(k)) return new Refusal(RefusalKind.Fixed, owner);

        // Asked last, so a catalog refusal wins over an outside owner; a null or empty answer
        // means the key is free.
        var externalOwner = external?.Invoke(k);
        if (externalOwner is { Length: > 0 }) return new Refusal(RefusalKind.Fixed, externalOwner);
        return null;
    }

    private readonly List<(KeySpec, string)> _extraFixed = new();

    // Conflict finds another command of the same kind whose key matches k.
    public CatalogCommand? Conflict(KeySpec k, CatalogCommand c, IReadOnlyDictionary<string, string>? map) =>
        Commands.FirstOrDefault(o => o.Id != c.Id && o.IsTool == c.IsTool &&
                                     Effective(o, map) is { } e && e.Matches(k));

    // Conflicts reports the collisions the current map would install. Tools and
    // menu commands are checked separately.
    public IReadOnlyList<(CatalogCommand First, CatalogCommand Other, KeySpec Key)> Conflicts(IReadOnlyDictionary<string, string>? map)
    {
        // Buckets are prefixed by kind, so a tool key "p" and a menu key "p" never collide.
        var seen = new Dictionary<string, CatalogCommand>(StringComparer.Ordinal);
        var found = new List<(CatalogCommand, CatalogCommand, KeySpec)>();
        foreach (var c in Commands)
        {
            if (Effective(c, map) is not { } e) continue;
            var bucket = (c.IsTool ? "tool:" : "menu:") + e.MatchKey;
            // Every later command on a key is paired with the first holder; three commands on one
            // key give two entries, both naming the first.
            if (seen.TryGetValue(bucket, out var first))
                found.Add((first, c, e));
            else
                seen[bucket] = c;
        }
        return found;
    }

    /// ToolKeys is the tool commands' override map, keyed by Tool.
    public Dictionary<string, string> ToolKeys(IReadOnlyDictionary<string, string>? map)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (map is null) return result;
        // Only tools with an entry in the map appear; an entry that parses to no key becomes "",
        // meaning unbound.
        foreach (var c in Commands.Where(c => c.IsTool && map.ContainsKey(c.Id)))
            result[c.Tool] = Effective(c, map)?.ToolText ?? "";
        return result;
    }
}
