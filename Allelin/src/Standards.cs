using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The firm standards in force on this computer: the standard a profile installed
/// (<c>standards.json</c> beside the settings, with the profile's name and the local author rule),
/// what it locks, and the page's copy of it. Standards apply with a licence or during the trial
/// only (<see cref="IsPro"/>): without one, <see cref="Current"/> is null and nothing is locked.
/// </summary>
internal static class Standards
{
    static readonly object Gate = new();
    static JsonObject? _state;

    /// <summary>Raised after the standards in force or the author rule changed.</summary>
    public static event Action? Changed;

    /// <summary>Whether the edition may use standards; set at launch.</summary>
    public static Func<bool> IsPro { get; set; } = () => false;

    public const string LockTip = "Set by your firm's standards";

    static string FilePath => Path.Combine(AppSettings.AppDataFolder, "standards.json");

    static JsonObject State
    {
        get
        {
            lock (Gate)
            {
                if (_state != null) return _state;
                try { _state = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null; }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { _state = null; }
                return _state ??= new JsonObject();
            }
        }
    }

    static void Store(JsonObject state)
    {
        lock (Gate)
        {
            _state = state;
            Directory.CreateDirectory(AppSettings.AppDataFolder);
            File.WriteAllText(FilePath, state.ToJsonString());
        }
        Changed?.Invoke();
    }

    /// <summary>The installed standard, licensed or not.</summary>
    public static JsonObject? Installed => State["standard"] as JsonObject;

    /// <summary>The profile the installed standard came from.</summary>
    public static string SourceName => State["source"] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    /// <summary>The standard in force: the installed one, when the edition allows standards.</summary>
    public static JsonObject? Current => IsPro() ? Installed : null;

    /// <summary>Reads the installed standard afresh and tells every listener.</summary>
    public static void Launch()
    {
        lock (Gate) _state = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Installs a profile's standards (none: the standards are taken off) and writes their defaults
    /// into this computer's settings. Returns the titles of the items they lock.
    /// </summary>
    public static List<string> InstallFromProfile(JsonObject profile) => Install(profile, new AppSettingsStandardsTarget());

    internal static List<string> Install(JsonObject profile, IStandardsTarget target)
    {
        var std = profile["standards"] as JsonObject;
        var state = (JsonObject)State.DeepClone();
        if (std == null)
        {
            state.Remove("standard");
            state.Remove("source");
            Store(state);
            return [];
        }
        state["standard"] = std.DeepClone();
        state["source"] = ProfileFile.Name(profile);
        Store(state);
        foreach (var tool in StandardRules.StyledTools(std))
            if (StandardRules.ToolEntry(std, tool)?["style"] is JsonObject style)
                target.SetToolStyle(tool, Styles.Merge(target.ToolStyle(tool), style));
        if (StandardRules.DefaultScale(std) is { } scale) target.SetDefaultScale(scale);
        if (StandardRules.DepthUnit(std) is { } unit) target.SetDepthUnit(unit);
        if (StandardRules.Item(std, StandardItem.Stamps) != null)
        {
            var stamps = StandardRules.Stamps(std);
            var chest = target.ToolChest;
            // Locked, the firm's stamps are the only ones; else the ones missing are added.
            if (StandardRules.IsLocked(std, StandardItem.Stamps)) chest.RemoveAll(ProfileFile.IsStamp);
            var names = chest.Where(ProfileFile.IsStamp).Select(s => ProfileFile.Str(s, "name")).ToHashSet();
            chest.AddRange(stamps.Where(s => names.Add(ProfileFile.Str(s, "name"))));
            target.ToolChest = chest;
        }
        return ((StandardItem[])Enum.GetValues(typeof(StandardItem))).Where(i => StandardRules.IsLocked(std, i)).Select(StandardItems.Title).ToList();
    }

    /// <summary>Writes a standard into a profile file (null takes it out); the installed copy follows
    /// when it came from that profile.</summary>
    public static void WriteToProfile(string path, JsonObject? std)
    {
        var profile = ProfileFile.Read(path);
        if (std == null) profile.Remove("standards"); else profile["standards"] = std.DeepClone();
        ProfileFile.Write(path, profile);
        if (Installed != null && SourceName == ProfileFile.Name(profile)) InstallFromProfile(profile);
    }

    public static bool IsLocked(StandardItem item) => StandardRules.IsLocked(Current, item);

    public static IReadOnlyList<string> SubjectValues => StandardRules.List(Current, StandardItem.Subjects)?.list ?? [];

    /// <summary>Any subject, unless the standard lists its subjects and allows no others; empty is always allowed.</summary>
    public static bool SubjectAllowed(string text) =>
        text.Trim().Length == 0 || StandardRules.List(Current, StandardItem.Subjects) is not { free: false } list
        || list.list.Contains(text.Trim(), StringComparer.CurrentCultureIgnoreCase);

    /// <summary>The style keys the standard locks for any of these markup types.</summary>
    public static SortedSet<string> LockedKeys(IEnumerable<string> types)
    {
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var type in types) keys.UnionWith(StandardRules.LockedKeys(Current, type));
        return keys;
    }

    /// <summary>The change without the keys the standard locks for these types.</summary>
    public static JsonObject Filter(JsonObject partial, IEnumerable<string> types)
    {
        var locked = LockedKeys(types);
        var kept = new JsonObject();
        foreach (var (key, value) in partial)
            if (!locked.Contains(key)) kept[key] = value?.DeepClone();
        return kept;
    }

    /// <summary>The options row's groups (<see cref="Opt"/> names) the locked keys fall in.</summary>
    public static IEnumerable<string> LockedOptions(IEnumerable<string> types)
    {
        var keys = LockedKeys(types);
        if (IsLocked(StandardItem.HotColours)) { keys.Add("stroke"); keys.Add("fill"); }
        return keys.Select(key => key switch
        {
            "stroke" or "color" => "Colour",
            "fill" => "Fill",
            "width" => "Width",
            "border" => "Border",
            "opacity" => "Opacity",
            "lineStart" or "lineEnd" => "Ends",
            "cloud" => "Cloud",
            "fontFamily" => "Font",
            "fontSize" => "Size",
            "align" or "valign" => "Align",
            _ => null,
        }).OfType<string>().Distinct();
    }

    /// <summary>A tool's stored look with the standard's locked keys written over it.</summary>
    public static string EnforceStoredJson(string tool, string json)
    {
        if (StandardRules.ToolEntry(Current, tool) is not { } entry || StandardRules.LockedKeys(Current, tool).Count == 0
            || entry["style"] is not JsonObject style)
            return json;
        JsonObject stored;
        try { stored = string.IsNullOrWhiteSpace(json) ? new JsonObject() : JsonNode.Parse(json) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { stored = new JsonObject(); }
        foreach (var (key, value) in style) stored[key] = value?.DeepClone();
        return stored.ToJsonString();
    }

    /// <summary>"fullName" or "initials": the standard's when it locks it, else this computer's.</summary>
    public static string AuthorRule =>
        (IsLocked(StandardItem.Author) ? StandardRules.Item(Current, StandardItem.Author)?["rule"] : State["authorRule"])
            is JsonValue v && v.TryGetValue(out string? rule) && rule == "initials" ? "initials" : "fullName";

    public static void SetAuthorRule(string rule)
    {
        if (IsLocked(StandardItem.Author)) return;
        var state = (JsonObject)State.DeepClone();
        state["authorRule"] = rule == "initials" ? "initials" : "fullName";
        Store(state);
    }

    /// <summary>The author's name as the rule writes it into markups and replies.</summary>
    public static string Author(string name) => AuthorRule == "initials" ? Signatures.InitialsOf(name) : name;

    public static ScalePreset? PresetFor(JsonObject scale) => Measure.FindPreset(Scale.FromJson(scale)?.Name);

    public static List<JsonObject> HeaderPresets => Entries(StandardItem.Headers, "presets");

    public static List<JsonObject> LegendTemplates => Entries(StandardItem.Legends, "templates");

    static List<JsonObject> Entries(StandardItem item, string key) =>
        (StandardRules.Item(Current, item)?[key] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];

    /// <summary>The welcome window's line, or null with no standards in force.</summary>
    public static string? Readout => Current == null ? null : $"Standards: {SourceName}";

    /// <summary>What the page takes: the locked keys per tool, the subject and status lists, the
    /// measurement formats and hot colours; null with no standards in force.</summary>
    static string PageJson()
    {
        if (Current is not { } std) return "null";
        var locked = new JsonObject();
        foreach (var tool in StandardRules.StyledTools(std))
            if (StandardRules.LockedKeys(std, tool) is { Count: > 0 } keys)
                locked[tool] = new JsonArray(keys.Select(k => (JsonNode)k).ToArray());
        var page = new JsonObject { ["source"] = SourceName, ["locked"] = locked, ["author"] = AuthorRule };
        foreach (var item in new[] { StandardItem.Subjects, StandardItem.Statuses, StandardItem.MeasureFormats, StandardItem.HotColours })
            if (StandardRules.Item(std, item) is { } entry) page[StandardRules.Key(item)] = entry.DeepClone();
        return page.ToJsonString();
    }

    /// <summary>The page call as a statement (no value), for scripts that chain calls.</summary>
    public static string PageCall() => $"window.allelin.setStandards && window.allelin.setStandards({PageJson()})";

    /// <summary>The page call run on its own.</summary>
    public static string PageScript() => $"if (window.allelin && window.allelin.setStandards) window.allelin.setStandards({PageJson()}); 0";

    /// <summary>This computer's values, as a standard's items (see <see cref="StandardRules.Capture"/>).</summary>
    public static JsonObject CaptureInput(IEnumerable<string> subjects)
    {
        var target = new AppSettingsStandardsTarget();
        var styles = new JsonObject();
        foreach (var tool in AppSettings.ToolDefaultTools)
            if (AppSettings.ToolStyle(tool) is { Count: > 0 } style) styles[tool] = style.DeepClone();
        var input = new JsonObject
        {
            ["scale"] = new JsonObject { ["scale"] = target.DefaultScale, ["volumeDepthUnit"] = AppSettings.VolumeDepthUnit },
            ["author"] = new JsonObject { ["rule"] = AuthorRule },
        };
        if (styles.Count > 0) input["toolStyles"] = styles;
        var list = subjects.Where(s => s.Trim().Length > 0).Distinct().ToList();
        if (list.Count > 0) input["subjects"] = StandardRules.ListItem(string.Join("\n", list), true);
        var stamps = target.ToolChest.Where(ProfileFile.IsStamp).ToList();
        if (stamps.Count > 0) input["stamps"] = new JsonObject { ["items"] = new JsonArray(stamps.Select(s => (JsonNode)s).ToArray()) };
        return input;
    }
}
