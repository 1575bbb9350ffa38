using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Profiles: capturing the setup into a profile, importing one (all of it or chosen groups,
/// replacing or merging), switching between the saved ones, and the firm profile on a shared drive
/// that is applied at launch whenever its revision is newer than the one last applied.
/// </summary>
internal sealed class ProfileService(ProfileLibrary library)
{
    public const string PreviousSettings = "Previous Settings";

    public static ProfileService Default { get; } = new(new ProfileLibrary(Path.Combine(AppSettings.AppDataFolder, "profiles")));

    public ProfileLibrary Library { get; } = library;

    /// <summary>The profile columns collected so far (from captures and imports), beside the library.</summary>
    string ColumnsFile => Path.Combine(Library.Directory, "columns.json");

    /// <summary>The name a new export starts from.</summary>
    public string ExportName(string? name) =>
        name is { Length: > 0 } ? name : AppSettings.ActiveProfile is { Length: > 0 } active && active != PreviousSettings ? active : "My Profile";

    /// <summary>The setup as a profile: the Tool Chest split into tool sets, stamps and signatures
    /// (pictures only when asked), tool defaults, shortcuts, columns and the installed standards.</summary>
    public JsonObject Capture(string name, string firm, bool signatures, IEnumerable<JsonObject> columns, bool includeStandards)
    {
        var tools = new JsonArray();
        var stamps = new JsonArray();
        var signs = new JsonArray();
        foreach (var entry in AppSettings.ToolChestEntries)
        {
            if (Parse(entry) is not { } o) continue;
            if (ProfileFile.IsSignature(o))
                signs.Add(signatures ? o : new JsonObject { ["type"] = o["type"]?.DeepClone(), ["name"] = o["name"]?.DeepClone(), ["signature"] = true });
            else if (ProfileFile.IsStamp(o)) stamps.Add(o);
            else tools.Add(o);
        }
        var defaults = new JsonObject();
        foreach (var tool in AppSettings.ToolDefaultTools)
            if (Parse(AppSettings.ToolDefault(tool)) is { } style) defaults[tool] = style;
        var shortcuts = new JsonObject();
        foreach (var (command, keys) in AppSettings.ShortcutOverrides) shortcuts[command] = keys;
        var allColumns = MergeColumns(StoredColumns(), columns);
        var profile = new JsonObject
        {
            ["kind"] = ProfileFile.Kind,
            ["version"] = 1,
            ["name"] = name,
            ["firm"] = firm,
            ["revision"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["toolSets"] = tools,
            ["stamps"] = stamps,
            ["signatures"] = signs,
            ["columns"] = new JsonArray(allColumns.Select(c => (JsonNode)c.DeepClone()).ToArray()),
            ["defaults"] = defaults,
            ["shortcuts"] = shortcuts,
        };
        if (includeStandards && Standards.Installed is { } standards) profile["standards"] = standards.DeepClone();
        return profile;
    }

    /// <summary>Saves the setup as a new profile in the library and makes it the one in use.</summary>
    public void NewFromCurrent(string name, IEnumerable<JsonObject> columns)
    {
        Library.Save(name, Capture(name, AppSettings.ProfileFirm, true, columns, true));
        AppSettings.ActiveProfile = name;
    }

    /// <summary>Takes the chosen groups of a profile; the report says what each group did.</summary>
    public ProfileImport Import(JsonObject profile, ProfileOptions options)
    {
        var report = new List<string>();
        bool Take(ProfileGroup group) => options.Groups.Contains(group) && profile[ProfileFile.Key(group)] is { } node
            && node is not JsonArray { Count: 0 } && node is not JsonObject { Count: 0 };

        var chest = AppSettings.ToolChestEntries.Select(Parse).OfType<JsonObject>().ToList();
        var chestBefore = chest.Count;
        if (Take(ProfileGroup.ToolSets))
        {
            var incoming = Entries(profile, "toolSets");
            if (options.Tools == ToolMode.Replace)
                chest.RemoveAll(o => !ProfileFile.IsStamp(o) && !ProfileFile.IsSignature(o));
            else if (options.Tools == ToolMode.UpdateSets)
            {
                var sets = incoming.Select(o => ProfileFile.Str(o, "set") ?? "").ToHashSet();
                chest.RemoveAll(o => !ProfileFile.IsStamp(o) && !ProfileFile.IsSignature(o) && sets.Contains(ProfileFile.Str(o, "set") ?? ""));
            }
            var added = AddNew(chest, incoming);
            report.Add($"Tool sets: {added} tools {(options.Tools == ToolMode.Merge ? "added" : "in place")}");
        }
        if (Take(ProfileGroup.Stamps))
            report.Add($"Stamps: {AddNew(chest, Entries(profile, "stamps"))} added");
        if (Take(ProfileGroup.Signatures))
            // Names alone (a profile exported without pictures) can't make a signature.
            report.Add($"Signatures: {AddNew(chest, Entries(profile, "signatures").Where(o => o["signature"] is not JsonValue)) } added");
        if (chest.Count != chestBefore || Take(ProfileGroup.ToolSets))
            AppSettings.SetToolChestEntries(chest.Select(o => o.ToJsonString()));

        if (Take(ProfileGroup.Defaults) && profile["defaults"] is JsonObject defaults)
        {
            foreach (var (tool, style) in defaults)
                if (style is JsonObject s) AppSettings.SetToolDefault(tool, s.ToJsonString());
            report.Add($"Defaults: {defaults.Count} tools");
        }
        if (Take(ProfileGroup.Shortcuts) && profile["shortcuts"] is JsonObject keys)
        {
            var overrides = options.MergeShortcuts ? AppSettings.ShortcutOverrides.ToDictionary(p => p.Key, p => p.Value) : new Dictionary<string, string>();
            foreach (var (command, key) in keys)
                if (key is JsonValue v && v.TryGetValue(out string? k)) overrides[command] = k;
            AppSettings.SetShortcuts(overrides);
            report.Add($"Keyboard shortcuts: {keys.Count} changes");
        }
        if (Take(ProfileGroup.Columns))
        {
            var incoming = ProfileFile.Columns(profile);
            var columns = options.MergeColumns ? MergeColumns(StoredColumns(), incoming) : incoming;
            StoreColumns(columns);
            report.Add($"Custom columns: {incoming.Count} (Add Profile Columns to Document puts them in a document)");
        }
        if (Take(ProfileGroup.Standards))
        {
            var applied = Standards.InstallFromProfile(profile);
            report.Add("Firm standards: " + (applied.Count > 0 ? string.Join(", ", applied) : "installed"));
        }
        return new ProfileImport(report);
    }

    /// <summary>Makes a saved profile the one in use: the setup now is kept as "Previous Settings"
    /// first, then every group the profile carries replaces this computer's.</summary>
    public void SwitchTo(JsonObject profile)
    {
        var name = ProfileFile.Name(profile);
        if (name != PreviousSettings)
        {
            try { Library.Save(PreviousSettings, Capture(PreviousSettings, AppSettings.ProfileFirm, true, [], true)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        Import(profile, new ProfileOptions(((ProfileGroup[])Enum.GetValues(typeof(ProfileGroup))).ToHashSet(), ToolMode.Replace, false, false, false));
        AppSettings.ProfileFirm = ProfileFile.Firm(profile);
        AppSettings.ActiveProfile = name;
    }

    public bool Rename(string name, string newName)
    {
        if (Library.Entries().Any(e => e.Name == newName)) return false;
        var profile = Library.Read(name);
        var old = Library.Entries().First(e => e.Name == name).Path;
        Library.Save(newName, profile);
        if (Path.GetFullPath(old) != Path.GetFullPath(Library.PathOf(newName))) File.Delete(old);
        if (AppSettings.ActiveProfile == name) AppSettings.ActiveProfile = newName;
        return true;
    }

    /// <summary>Removes a profile's file through <paramref name="trash"/> (deleted without one).</summary>
    public void Delete(string name, Action<string>? trash = null)
    {
        if (Library.Entries().FirstOrDefault(e => e.Name == name) is not { } entry) return;
        if (trash != null) trash(entry.Path); else File.Delete(entry.Path);
        if (AppSettings.ActiveProfile == name) AppSettings.ActiveProfile = "";
    }

    /// <summary>The profile columns a document lacks (by name), and how many.</summary>
    public (List<JsonObject>, int) ColumnsForDocument(IEnumerable<JsonObject> documentColumns)
    {
        var have = documentColumns.Select(c => ProfileFile.Str(c, "name") ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = StoredColumns().Where(c => !have.Contains(ProfileFile.Str(c, "name") ?? "")).ToList();
        return (missing, missing.Count);
    }

    /// <summary>
    /// The firm profile: applied when its revision is newer than the one last applied ("force":
    /// whatever its revision). Its tool sets replace the sets of the same name; the rest merges.
    /// </summary>
    public FirmResult LaunchCheck(string mode = "auto")
    {
        var path = AppSettings.FirmProfilePath;
        if (path.Length == 0) return new FirmResult(FirmOutcome.None, "");
        if (!File.Exists(path)) return new FirmResult(FirmOutcome.Missing, path);
        JsonObject profile;
        try { profile = ProfileFile.Read(path); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return new FirmResult(FirmOutcome.Unreadable, e.Message);
        }
        var revision = ProfileFile.Revision(profile);
        if (mode != "force" && revision <= AppSettings.FirmProfileApplied)
            return new FirmResult(FirmOutcome.UpToDate, ProfileFile.Name(profile));
        Import(profile, new ProfileOptions(((ProfileGroup[])Enum.GetValues(typeof(ProfileGroup))).ToHashSet(), ToolMode.UpdateSets, true, true, true));
        AppSettings.FirmProfileApplied = revision;
        if (ProfileFile.Firm(profile) is { Length: > 0 } firm) AppSettings.ProfileFirm = firm;
        return new FirmResult(FirmOutcome.Applied, ProfileFile.Name(profile));
    }

    /// <summary>Follows the firm profile at this path from now on, applying it at once.</summary>
    public FirmResult UseFirmProfile(string path)
    {
        AppSettings.FirmProfilePath = path;
        AppSettings.FirmProfileApplied = 0;
        return LaunchCheck("force");
    }

    public void ClearFirmProfile()
    {
        AppSettings.FirmProfilePath = "";
        AppSettings.FirmProfileApplied = 0;
    }

    List<JsonObject> StoredColumns()
    {
        try
        {
            return File.Exists(ColumnsFile) && JsonNode.Parse(File.ReadAllText(ColumnsFile)) is JsonArray list
                ? list.OfType<JsonObject>().Select(c => (JsonObject)c.DeepClone()).ToList() : [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    void StoreColumns(List<JsonObject> columns)
    {
        System.IO.Directory.CreateDirectory(Library.Directory);
        File.WriteAllText(ColumnsFile, new JsonArray(columns.Select(c => (JsonNode)c.DeepClone()).ToArray()).ToJsonString());
    }

    /// <summary>The first list, then the second's columns with names it lacks.</summary>
    static List<JsonObject> MergeColumns(IEnumerable<JsonObject> mine, IEnumerable<JsonObject> theirs)
    {
        var list = mine.ToList();
        var names = list.Select(c => ProfileFile.Str(c, "name") ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        list.AddRange(theirs.Where(c => names.Add(ProfileFile.Str(c, "name") ?? "")));
        return list;
    }

    /// <summary>Adds the entries the chest lacks (same type, name and set); returns how many.</summary>
    static int AddNew(List<JsonObject> chest, IEnumerable<JsonObject> incoming)
    {
        static string Id(JsonObject o) => $"{ProfileFile.Str(o, "type")}\n{ProfileFile.Str(o, "name")}\n{ProfileFile.Str(o, "set")}";
        var have = chest.Select(Id).ToHashSet();
        var added = 0;
        foreach (var o in incoming)
            if (have.Add(Id(o))) { chest.Add((JsonObject)o.DeepClone()); added++; }
        return added;
    }

    static List<JsonObject> Entries(JsonObject profile, string key) =>
        profile[key] is JsonArray list ? list.OfType<JsonObject>().ToList() : [];

    static JsonObject? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }
}

