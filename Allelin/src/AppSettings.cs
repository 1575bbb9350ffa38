using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Remembers a few friendly things between runs: the scale and precision people usually work in,
/// the open-in-tabs habit, the window's shape, and the tools they keep handy. Reading these keeps
/// people from re-typing the same answers on every job.
/// </summary>
/// <remarks>
/// Everything is one small JSON file under the app's data folder.
/// </remarks>
internal static class AppSettings
{
    /// <summary>The folder name under the user's application data on Windows.</summary>
    public const string DataFolderName = "Allelin";
    private static System.Action<string, System.Collections.Generic.IReadOnlyDictionary<string, object>>? _usageSink;
    /// <summary>
    /// Null except while events wait for a sink.
    /// </summary>
    private static System.Collections.Generic.List<(string Name,
        System.Collections.Generic.IReadOnlyDictionary<string, object> Properties)>? _usagePending;
    /// <summary>
    /// The number of Quietly scopes still open.
    /// </summary>
    private static int _quiet;

    /// <summary>The tool chest in working form, opened once from the sealed store.</summary>
    private static System.Collections.Generic.List<string>? _chest;

    /// <summary>Set while a test is pointed at a scratch folder, so nothing reads or writes the real one.</summary>
    private static string? _folderForTests;
    /// <summary>How many files the recent list remembers.</summary>
    private const int MaxRecent = 10;
    /// <summary>How many files keep their own place to return to, so the memory cannot grow without end.</summary>
    private const int MaxFileStates = 300;
    /// <summary>
    /// Set when the settings file exists but could not be read, so a failed load cannot be written back
    /// over the file with defaults: the file stays on disk to be inspected or recovered.
    /// </summary>
    private static bool _loadFailed;
    /// <summary>How many documents keep their own remembered title block regions.</summary>
    public const int TitleBlockRegionFiles = 200;
    /// <summary>
    /// The current layout generation. A file written before it has its missing layout settings put
    /// back where they stood, so nothing already on screen moves.
    /// </summary>
    public const int LayoutGeneration = 2;

    /// <summary>
    /// Environment variable that overrides which layout defaults a settings file falls back on when it
    /// remembered nothing: <c>1</c> for this build's original layout, <c>2</c> for the newer one. A
    /// file that already decided keeps its own choice either way.
    /// </summary>
    public const string LayoutDefaultsVariable = "ALLELIN_LAYOUT_DEFAULTS";
    // The layout this build last shipped with, for the settings that keep it as their way of working.
    public const string EarlierToolbar = "top";
    public const string EarlierThumbnails = "bottom";
    public const int EarlierSidebarWidth = 220;
    public const int EarlierWindowWidth = 1280;
    public const int EarlierWindowHeight = 860;

    /// <summary>The saved digital IDs as JSON text; an empty array until one is saved.</summary>
    public static string SavedDigitalIds
    {
        // Null reads as an empty JSON array; a value set is stored as given.
        get => _data.SavedDigitalIds ?? "[]";
        set { _data.SavedDigitalIds = value; SaveQuiet(); }
    }

    /// <summary>Where usage events go; events held back until it is set are delivered to it then.</summary>
    public static System.Action<string, System.Collections.Generic.IReadOnlyDictionary<string, object>>? UsageSink
    {
        get => _usageSink;
        set
        {
            // The sink is set before the replay, so an event reported while held ones are
            // delivered goes straight to it instead of being held again.
            _usageSink = value;
            var pending = _usagePending;
            // Held events are taken off before delivery, so setting the sink to null discards them
            // rather than keeping them for a later sink.
            _usagePending = null;
            if (value != null && pending != null)
                foreach (var (name, properties) in pending)
                    value(name, properties);
        }
    }

    /// <summary>Reports a usage event; without a sink it is dropped, or held back (a few at most) when asked to wait for start.</summary>
    internal static void ReportUsage(string name,
        System.Collections.Generic.IReadOnlyDictionary<string, object> properties, bool waitForStart = false)
    {
        // The sink is read once, so the same sink is checked and called.
        var sink = _usageSink;
        if (sink != null)
        {
            // Returns so an event is never both delivered and held.
            sink(name, properties);
            return;
        }
        // Only waitForStart creates the holding list. The first eight held events are kept, and
        // later ones reported before a sink arrives are dropped.
        if (waitForStart && (_usagePending ??= []).Count < 8)
            _usagePending.Add((name, properties));
    }

    /// <summary>Stops setting changes from being reported until the returned scope is disposed.</summary>
    public static System.IDisposable Quietly()
    {
        // This is a counter rather than a flag, so nested quiet scopes stay quiet until the
        // outermost is disposed.
        _quiet++;
        return new QuietScope();
    }

    /// <summary>Reports a changed setting, with its value when one is given.</summary>
    private static void Counted(string key, object? value = null)
    {
        // Only the report is skipped; the setting itself is still saved.
        if (_quiet > 0) return;
        var properties = new Dictionary<string, object> { ["setting"] = key };
        if (value != null) properties["value"] = value;
        ReportUsage("setting_changed", properties);
    }

    public static string Theme
    {
        get => _data.Theme;
        // Reported after the save and only on a real change; the theme's value is sent along.
        set { var was = _data.Theme; _data.Theme = value; Save(); if (was != value) Counted("theme", value); }
    }

    /// <summary>The name typed in Settings; the value itself is never reported.</summary>
    public static string AuthorName
    {
        get => _data.AuthorName;
        set { var was = _data.AuthorName; _data.AuthorName = value; Save(); if (was != value) Counted("authorName"); }
    }

    /// <summary>The author name, or the account's user name when none was typed.</summary>
    public static string Author => AuthorName.Trim() is { Length: > 0 } name ? name : Environment.UserName;

    public static string DefaultScale
    {
        get => _data.DefaultScale;
        // Only the fact of the change is sent, not the scale name.
        set { var was = _data.DefaultScale; _data.DefaultScale = value; Save(); if (was != value) Counted("defaultScale"); }
    }

    public static double DefaultPrecision
    {
        get => _data.DefaultPrecision;
        set { double was = _data.DefaultPrecision; _data.DefaultPrecision = value; Save(); if (was != value) Counted("defaultPrecision", value); }
    }

    public static bool ReopenDocuments
    {
        get => _data.ReopenDocuments;
        set { bool was = _data.ReopenDocuments; _data.ReopenDocuments = value; Save(); if (was != value) Counted("reopenDocuments", value); }
    }

    /// <summary>Minutes between autosaves; never negative.</summary>
    public static int AutosaveMinutes
    {
        get => Math.Max(0, _data.AutosaveMinutes);
        // Example: with -3 stored, the getter reads 0. Setting -5 then stores 0, and since the old
        // and new readings are both 0, nothing is reported.
        set { int was = AutosaveMinutes; _data.AutosaveMinutes = Math.Max(0, value); Save(); if (was != AutosaveMinutes) Counted("autosaveMinutes", AutosaveMinutes); }
    }

    public static int CompactAfter
    {
        get => Math.Max(0, _data.CompactAfter);
        set { int was = CompactAfter; _data.CompactAfter = Math.Max(0, value); Save(); if (was != CompactAfter) Counted("compactAfter", CompactAfter); }
    }

    public static bool AutoCheckUpdates
    {
        get => _data.AutoCheckUpdates;
        set { bool was = _data.AutoCheckUpdates; _data.AutoCheckUpdates = value; Save(); if (was != value) Counted("autoCheckUpdates", value); }
    }

    public static bool ShareUsageStatistics
    {
        get => _data.ShareUsageStatistics;
        // This choice is saved but never reported as a setting change.
        set { _data.ShareUsageStatistics = value; Save(); }
    }

    public static bool ShowWelcomeAtLaunch
    {
        get => _data.ShowWelcomeAtLaunch;
        set { bool was = _data.ShowWelcomeAtLaunch; _data.ShowWelcomeAtLaunch = value; SaveQuiet(); if (was != value) Counted("showWelcomeAtLaunch", value); }
    }

    public static bool SampleCardHidden
    {
        get => _data.SampleCardHidden;
        set { _data.SampleCardHidden = value; SaveQuiet(); }
    }

    public static bool BetaCardHidden
    {
        get => _data.BetaCardHidden;
        set { _data.BetaCardHidden = value; SaveQuiet(); }
    }

    public static bool Snap
    {
        get => _data.Snap;
        set { bool was = _data.Snap; _data.Snap = value; Save(); if (was != value) Counted("snap", value); }
    }

    /// <summary>The volume's depth, the blank a box is made from; <c>0</c> until someone has made one.</summary>
    public static double VolumeDepth => double.IsFinite(_data.VolumeDepth) && _data.VolumeDepth > 0 ? _data.VolumeDepth : 0;

    /// <summary>The unit it is in; feet until someone has chosen another.</summary>
    public static string VolumeDepthUnit =>
        Measure.DepthUnits.Contains(_data.VolumeDepthUnit) ? _data.VolumeDepthUnit : "ft";

    /// <summary>Remembers the depth with its unit; a value that is not a length is ignored.</summary>
    public static void SetVolumeDepth(double depth, string unit)
    {
        // Rejects NaN, infinities, zero, negatives and units DepthUnits does not list, leaving the
        // remembered depth untouched.
        if (!double.IsFinite(depth) || depth <= 0 || !Measure.DepthUnits.Contains(unit))
            return;
        // The same depth in the same unit writes nothing.
        if (depth == _data.VolumeDepth && unit == _data.VolumeDepthUnit)
            return;
        _data.VolumeDepth = depth;
        _data.VolumeDepthUnit = unit;
        Save();
    }

    /// <summary>Forgets it, so the next box is asked for rather than trusted.</summary>
    public static void ClearVolumeDepth()
    {
        // Already cleared, so nothing is written.
        if (_data.VolumeDepth == 0 && _data.VolumeDepthUnit == "ft")
            return;
        _data.VolumeDepth = 0;
        _data.VolumeDepthUnit = "ft";
        Save();
    }

    /// <summary>The saved choices, as the <see cref="LegendSettings"/> its dialog uses.</summary>
    public static LegendSettings LegendOptions
    {
        get => LegendSettings.Parse(_data.LegendOptions);
        set { _data.LegendOptions = value.ToJson(); SaveQuiet(); }
    }

    /// <summary>The saved choices, as the <see cref="CompareSettings"/> its dialogs and commands use; the default before any.</summary>
    public static CompareSettings CompareOptions(int sheetCount) => CompareSettings.Parse(_data.CompareOptions, sheetCount);
    public static void SetCompareOptions(CompareSettings options)
    {
        _data.CompareOptions = options.ToJson();
        SaveQuiet();
    }

    /// <summary>The choices last chosen for this printer, or nothing when it was never picked.</summary>
    public static JsonObject? PrintChoicesFor(string printer)
        => _data.PrintChoices.TryGetPropertyValue(printer, out var stored) ? stored as JsonObject : null;

    /// <summary>The printer last picked, which is the one a command opens on.</summary>
    public static string PrintLastPrinter => _data.PrintLastPrinter;

    /// <summary>Remembers switches and count against the printer, and marks it last used.</summary>
    public static void SetPrintChoices(string printer, JsonObject choices)
    {
        // choices becomes part of the store itself. It must not already belong to another JSON
        // tree, and changes made to it afterwards are written with the next save.
        _data.PrintChoices[printer] = choices;
        _data.PrintLastPrinter = printer;
        SaveQuiet();
    }

    /// <summary>The tools in the chest, in working form.</summary>
    public static IReadOnlyList<string> ToolChestEntries => Chest;

    /// <summary>The chest in working form, for changing; written back only when something differs.</summary>
    private static System.Collections.Generic.List<string> Chest
        => _chest ??= OpenChest();

    /// <summary>Works the sealed values out into the working form, once; writes only if that changed anything.</summary>
    private static System.Collections.Generic.List<string> OpenChest()
    {
        // _chest is assigned here, before SaveQuiet runs, and Chest's ??= assigns the same list
        // again on return.
        _chest = SignatureVault.OpenAll(_data.ToolChest, out bool missed);
        if (missed)
        {
            // The chest is resealed only when OpenAll reports a miss, and written only when the
            // sealed text actually differs, so opening it normally costs no write.
            var resealed = SignatureVault.SealAll(_chest);
            if (!resealed.SequenceEqual(_data.ToolChest, System.StringComparer.Ordinal))
            {
                _data.ToolChest = resealed;
                SaveQuiet();
            }
        }
        return _chest;
    }

    private static void StoreChest(System.Collections.Generic.List<string> next)
    {
        _chest = next;
        // The working list and the sealed store are replaced together, so within a run they never
        // disagree.
        _data.ToolChest = SignatureVault.SealAll(next);
        Save();
    }

    /// <summary>
    /// A new list is built each time, so a list already handed out through ToolChestEntries is left
    /// as it was.
    /// </summary>
    public static void AddToolChestEntry(string json) =>
        StoreChest([.. Chest, json]);

    /// <summary>Adds a batch in one write; blank entries are left out.</summary>
    public static void AddToolChestEntries(IEnumerable<string> json)
    {
        var added = json.Where(j => !string.IsNullOrWhiteSpace(j)).ToList();
        if (added.Count > 0)
            StoreChest([.. Chest, .. added]);
    }

    /// <summary>Replaces the tools with the ones given, as one operation; blank entries are left out.</summary>
    public static void SetToolChestEntries(IEnumerable<string> json)
    {
        var kept = json.Where(j => !string.IsNullOrWhiteSpace(j)).ToList();
        // Example: passing the same entries in the same order writes nothing, while reordering
        // them is a change.
        if (kept.SequenceEqual(Chest, System.StringComparer.Ordinal))
            return;
        StoreChest(kept);
    }

    /// <summary>Removes a named set's entries together, leaving every other entry's place alone.</summary>
    public static void RemoveToolChestSet(string set)
    {
        var kept = ToolChest.WithoutSet(Chest, set);
        // An unchanged count means no entry belonged to the set, and nothing is written.
        if (kept.Count == Chest.Count)
            return;
        StoreChest(kept);
    }

    public static void RemoveToolChestEntry(int index)
    {
        // Out-of-range indices, negative ones included, are ignored.
        if (index < 0 || index >= Chest.Count) return;
        // Copied first so the cached list, which ToolChestEntries may have handed out, is not
        // edited in place.
        var list = Chest.ToList();
        list.RemoveAt(index);
        StoreChest(list);
    }

    /// <summary>The stamps chosen most recently.</summary>
    public static IReadOnlyList<string> RecentStamps => _data.RecentStamps;

    /// <summary>Notes something as used, and puts it at the front of what is remembered.</summary>
    public static void RememberStamp(string key)
    {
        var next = StampPicker.Remember(_data.RecentStamps, key);
        if (next.SequenceEqual(_data.RecentStamps, System.StringComparer.Ordinal))
            return;
        _data.RecentStamps = next;
        SaveQuiet();
    }

    /// <summary>Family identifiers of recently used templates.</summary>
    public static IReadOnlyList<string> RecentStencils => _data.RecentStencils;
    /// <summary>Stores the list already in order.</summary>
    public static void SetRecentStencils(IEnumerable<string> recent)
    {
        var ordered = Stencils.Remember(recent);
        if (ordered.SequenceEqual(_data.RecentStencils, System.StringComparer.Ordinal))
            return;
        _data.RecentStencils = ordered;
        SaveQuiet();
    }

    /// <summary>Whether placed templates match the app's hand-drawn look, or its crisp technical one.</summary>
    public static bool StencilsHandDrawn => _data.StencilsHandDrawn;
    /// <summary>Remembers the look; a change takes effect the next time a template is placed.</summary>
    public static void SetStencilsHandDrawn(bool hand)
    {
        if (_data.StencilsHandDrawn == hand) return;
        _data.StencilsHandDrawn = hand;
        SaveQuiet();
    }

    /// <summary>The chest in the store's own sealed form.</summary>
    internal static IReadOnlyList<string> StoredToolChestEntries => _data.ToolChest;

    /// <summary>A project's remembered tool look, or null when none is kept.</summary>
    public static JsonObject? ProjectToolsCache(string key)
        => _data.ProjectTools.TryGetPropertyValue(key, out var stored) ? stored as JsonObject : null;

    /// <summary>Replaces, or with null removes, the remembered look for one project.</summary>
    public static void SetProjectToolsCache(string key, JsonObject? entry)
    {
        // Entries are compared as serialized text. A missing key and a null entry both give null,
        // so removing an absent key writes nothing.
        var before = _data.ProjectTools.TryGetPropertyValue(key, out var existing)
            ? existing?.ToJsonString() : null;
        if (before == entry?.ToJsonString())
            return;
        if (entry == null)
            _data.ProjectTools.Remove(key);
        else
            _data.ProjectTools[key] = entry.DeepClone();
        SaveQuiet();
    }

    /// <summary>The canonical styling-value for a named tool's default look, the text the pickers read.</summary>
    public static string ToolDefault(string tool) => _data.ToolDefaults.GetValueOrDefault(tool) ?? "";

    /// <summary>Stores the canonical styling-value for a tool; empty forgets it. Applies the house standard on the way.</summary>
    public static void SetToolDefault(string tool, string json)
    {
        // The house standard is applied before the blank check, so a value it empties removes the
        // entry.
        json = Standards.EnforceStoredJson(tool, json);
        if (string.IsNullOrWhiteSpace(json))
            _data.ToolDefaults.Remove(tool);
        else
            _data.ToolDefaults[tool] = json.Trim();
        // Written even when nothing changed, and through Save, so Changed fires.
        Save();
    }

    /// <summary>
    /// A sorted copy, so callers see a stable order whatever order the dictionary keeps.
    /// </summary>
    public static IReadOnlyList<string> ToolDefaultTools =>
        _data.ToolDefaults.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToList();

    /// <summary>The styling-value for a named tool's default look, or null when the value does not parse.</summary>
    public static JsonObject? ToolStyle(string tool) => Styles.Validate(ToolDefault(tool), out var style) == null ? style : null;

    /// <summary>Stores a tool's look as canonical JSON; null or an empty object removes it.</summary>
    public static void SetToolStyle(string tool, JsonObject? style)
        => SetToolDefault(tool, style is { Count: > 0 } ? style.ToJsonString() : "");

    /// <summary>Shallow-merges one setting into the tool's look.</summary>
    public static void MergeToolStyle(string tool, JsonObject partial)
        => SetToolStyle(tool, Styles.Merge([ToolStyle(tool), partial]));

    /// <summary>The default scale as a Scale, falling back on the third preset.</summary>
    public static Scale DefaultScaleValue
        => (Measure.FindPreset(DefaultScale) ?? Measure.Presets[2]).ToScale(DefaultPrecision);

    /// <summary>When an update was last looked for, so the check does not ask every launch.</summary>
    public static DateTimeOffset? LastUpdateCheck
    {
        get => _data.LastUpdateCheck;
        set { _data.LastUpdateCheck = value; SaveQuiet(); }
    }

    /// <summary>The version someone chose to pass over, so the same one does not prompt again.</summary>
    public static string SkippedUpdateVersion
    {
        get => _data.SkippedUpdateVersion;
        set { _data.SkippedUpdateVersion = value; SaveQuiet(); }
    }

    /// <summary>Whether the trial-ending notice has been shown, so it is said once rather than each launch.</summary>
    public static bool TrialEndNoticeShown
    {
        get => _data.TrialEndNoticeShown;
        set { _data.TrialEndNoticeShown = value; SaveQuiet(); }
    }

    /// <summary>The window's width, restored at launch.</summary>
    public static int WindowWidth
    {
        get => _data.WindowWidth;
        set { _data.WindowWidth = value; SaveQuiet(); }
    }
    /// <summary>The window's height, restored at launch.</summary>
    public static int WindowHeight
    {
        get => _data.WindowHeight;
        set { _data.WindowHeight = value; SaveQuiet(); }
    }
    /// <summary>Whether the sidebar is shown, restored at launch.</summary>
    public static bool SidebarVisible
    {
        get => _data.SidebarVisible;
        set { _data.SidebarVisible = value; SaveQuiet(); }
    }
    /// <summary>The sidebar's width.</summary>
    public static int SidebarWidth
    {
        get => _data.SidebarWidth;
        set { _data.SidebarWidth = value; SaveQuiet(); }
    }
    /// <summary>The shown sidebar tab, restored at launch.</summary>
    public static int SidebarTab
    {
        get => _data.SidebarTab;
        set { _data.SidebarTab = value; SaveQuiet(); }
    }

    /// <summary>Whether the markups list shows; <see cref="ListDetached"/> chooses pane or window.</summary>
    public static bool MarkupsListVisible
    {
        get => _data.MarkupsListVisible;
        set { _data.MarkupsListVisible = value; SaveQuiet(); }
    }

    /// <summary>The markups list's height.</summary>
    public static int MarkupsListHeight
    {
        get => _data.MarkupsListHeight;
        set { _data.MarkupsListHeight = value; SaveQuiet(); }
    }
    /// <summary>Whether the inspector panel is shown.</summary>
    public static bool PropertiesVisible
    {
        get => _data.PropertiesVisible;
        set { _data.PropertiesVisible = value; SaveQuiet(); }
    }
    /// <summary>The inspector's width.</summary>
    public static int PropertiesWidth
    {
        get => _data.PropertiesWidth;
        set { _data.PropertiesWidth = value; SaveQuiet(); }
    }
    /// <summary>The space given to the inspector's upper part.</summary>
    public static int InspectorHeight
    {
        get => _data.InspectorHeight;
        set { _data.InspectorHeight = value; SaveQuiet(); }
    }

    /// <summary>Whether the list shows a header per group.</summary>
    public static bool ListGroupHeaders
    {
        get => _data.ListGroupHeaders;
        set { _data.ListGroupHeaders = value; SaveQuiet(); }
    }

    /// <summary>
    /// Where the sheet list is docked, as the string <see cref="PanelLayout.Placement"/> understands;
    /// anything not recognised falls back to its default.
    /// </summary>
    public static string SheetsPlacement
    {
        get => PanelLayout.Placement(_data.SheetsPlacement);
        set
        {
            // Read through the normalizing getter, so an unrecognised stored value and the default
            // it falls back to count as the same.
            var was = SheetsPlacement;
            _data.SheetsPlacement = PanelLayout.Placement(value);
            SaveQuiet();
            // Raised on every set, changed or not; only the report below waits for a real change.
            LayoutChanged?.Invoke();
            if (was != SheetsPlacement) Counted("sheetsPlacement", SheetsPlacement);
        }
    }

    /// <summary>Whether the sheet list runs along the bottom rather than down an edge.</summary>
    public static bool SheetsAtBottom => SheetsPlacement == EarlierThumbnails;

    /// <summary>
    /// When a narrow window trades the row of panels for a stack of overlays, as the string
    /// <see cref="PanelLayout.Overlay"/> understands.
    /// </summary>
    public static string OverlayPanels
    {
        get => PanelLayout.Overlay(_data.OverlayPanels);
        set
        {
            var was = OverlayPanels;
            _data.OverlayPanels = PanelLayout.Overlay(value);
            SaveQuiet();
            LayoutChanged?.Invoke();
            if (was != OverlayPanels) Counted("overlayPanels", OverlayPanels);
        }
    }

    /// <summary>The window width at or below which the panels overlay in auto mode.</summary>
    public static int OverlayPanelsBelow
    {
        get => PanelLayout.OverlayBelow(_data.OverlayPanelsBelow);
        set { _data.OverlayPanelsBelow = PanelLayout.OverlayBelow(value); SaveQuiet(); LayoutChanged?.Invoke(); }
    }

    /// <summary>Raised after a panel's placement is set, so the window moves it.</summary>
    public static event System.Action? LayoutChanged;
    /// <summary>Whether the tool palette shows, restored at launch.</summary>
    public static bool ToolPaletteVisible
    {
        get => _data.ToolPaletteVisible;
        set { _data.ToolPaletteVisible = value; SaveQuiet(); }
    }
    /// <summary>
    /// Where the palette was last put down, in window points; null until it has been moved.
    /// </summary>
    public static (int X, int Y)? ToolPaletteLocation
    {
        get => _data.ToolPaletteX is int x && _data.ToolPaletteY is int y ? (x, y) : null;
        set
        {
            _data.ToolPaletteX = value?.X;
            _data.ToolPaletteY = value?.Y;
            SaveQuiet();
        }
    }
    /// <summary>Whether form fields are highlighted.</summary>
    public static bool FormHighlight
    {
        get => _data.FormHighlight;
        set { _data.FormHighlight = value; Save(); }
    }
    /// <summary>Whether collaborators are shown.</summary>
    public static bool ShowCollaborators
    {
        get => _data.ShowCollaborators;
        set { _data.ShowCollaborators = value; Save(); }
    }

    /// <summary>Whether a second document opens another tab (on) or replaces the one in view (off).</summary>
    public static bool OpenInTabs
    {
        get => _data.OpenInTabs;
        set { bool was = _data.OpenInTabs; _data.OpenInTabs = value; Save(); if (was != value) Counted("openInTabs", value); }
    }
    /// <summary>Whether drawings are shown inverted.</summary>
    public static bool InvertDrawing
    {
        get => _data.InvertDrawing;
        set { _data.InvertDrawing = value; Save(); }
    }
    /// <summary>Whether search matches whole words, and whether lower and capitals are told apart.</summary>
    public static string SearchToggles
    {
        get => _data.SearchToggles;
        set { _data.SearchToggles = value; SaveQuiet(); }
    }

    /// <summary>How two views split the canvas, as the string <see cref="SplitSetting"/> understands.</summary>
    public static string SplitView
    {
        get => SplitSetting.Key(SplitSetting.Orientation(_data.SplitView));
        set { _data.SplitView = SplitSetting.Key(SplitSetting.Orientation(value)); SaveQuiet(); }
    }
    /// <summary>How much of the canvas the front view takes when two are split.</summary>
    public static double SplitRatio
    {
        get => SplitSetting.Ratio(_data.SplitRatio);
        set { _data.SplitRatio = SplitSetting.Ratio(value); SaveQuiet(); }
    }
    /// <summary>Whether links are shown and followable in every viewer.</summary>
    public static bool ShowLinks
    {
        get => _data.ShowLinks;
        set { _data.ShowLinks = value; Save(); }
    }
    /// <summary>Whether named spaces are shown in every viewer.</summary>
    public static bool ShowSpaces
    {
        get => _data.ShowSpaces;
        set { _data.ShowSpaces = value; Save(); }
    }
    /// <summary>Border type asked for by new link borders.</summary>
    public static string LinkBorder
    {
        get => Links.BorderKey(_data.LinkBorder);
        set { _data.LinkBorder = Links.BorderKey(value); SaveQuiet(); }
    }
    /// <summary>A colour asked for by new link borders as text; null when it is not a readable colour.</summary>
    public static string? LinkColour
    {
        // The getter hides a colour Styles.Rgb cannot read, but the setter stores the text as
        // given, so it stays in the file.
        get => Styles.Rgb(_data.LinkColour) == null ? null : _data.LinkColour;
        set { _data.LinkColour = value; SaveQuiet(); }
    }

    /// <summary>Whether a signature's signing date is printed beside the mark rather than below it.</summary>
    public static bool SignatureDateBeside
    {
        get => _data.SignatureDateBeside;
        set { _data.SignatureDateBeside = value; SaveQuiet(); }
    }
    /// <summary>Where stamp pictures are kept; empty for the default.</summary>
    public static string StampPictureFolder
    {
        get => _data.StampPictureFolder;
        set { _data.StampPictureFolder = value ?? ""; SaveQuiet(); }
    }

    /// <summary>The command palette's most recently run commands; see <see cref="PaletteRecents"/>.</summary>
    public static IReadOnlyList<string> CommandPaletteRecent => _data.CommandPaletteRecent;

    /// <summary>Notes a command as run.</summary>
    public static void NoteCommandPaletteRecent(string id)
    {
        _data.CommandPaletteRecent = PaletteRecents.Note(_data.CommandPaletteRecent, id);
        SaveQuiet();
    }

    /// <summary>Which sections are folded away; unrecognised names are left out.</summary>
    public static IReadOnlyList<string> PropertiesCollapsed { get => PropertiesSections.Ids(_data.PropertiesCollapsed); set { _data.PropertiesCollapsed = PropertiesSections.Ids(value).ToList(); SaveQuiet(); SectionsChanged?.Invoke(); } }

    /// <summary>Which empty sections are shown as their heading alone.</summary>
    public static IReadOnlyList<string> PropertiesShowEmpty { get => PropertiesSections.Ids(_data.PropertiesShowEmpty); set { _data.PropertiesShowEmpty = PropertiesSections.Ids(value).ToList(); SaveQuiet(); SectionsChanged?.Invoke(); } }

    /// <summary>Whether the properties section opens in its own window.</summary>
    public static bool PropertiesDetached
    {
        get => _data.PropertiesDetached;
        set { _data.PropertiesDetached = value; SaveQuiet(); LayoutChanged?.Invoke(); }
    }

    /// <summary>Whether markups list opens in its own window instead of a pane.</summary>
    public static bool ListDetached
    {
        get => _data.ListDetached;
        set { _data.ListDetached = value; SaveQuiet(); LayoutChanged?.Invoke(); }
    }

    /// <summary>Whether the layers group shows.</summary>
    public static bool LayersVisible
    {
        get => _data.LayersVisible;
        set { _data.LayersVisible = value; SaveQuiet(); }
    }
    /// <summary>Whether the layers group opens in its own window instead of a pane.</summary>
    public static bool LayersDetached
    {
        get => _data.LayersDetached;
        set { _data.LayersDetached = value; SaveQuiet(); LayoutChanged?.Invoke(); }
    }
    /// <summary>Layers list height; at least 120, with 240 standing in for anything smaller.</summary>
    public static int LayersHeight
    {
        // Example: a stored 100 reads as 240, not 120. Setting 100 stores 120, which then reads as
        // 120.
        get => _data.LayersHeight < 120 ? 240 : _data.LayersHeight;
        set { _data.LayersHeight = Math.Max(120, value); SaveQuiet(); }
    }

    /// <summary>Whether this section is undocked into its own window right now.</summary>
    public static bool SectionDetached(ColumnSection s) => s switch
    {
        ColumnSection.Properties => PropertiesDetached,
        ColumnSection.List => ListDetached,
        _ => LayersDetached,
    };

    /// <summary>Whether the pop-out notice has been shown.</summary>
    public static bool PopOutHintShown
    {
        get => _data.PopOutHintShown;
        set { if (_data.PopOutHintShown == value) return; _data.PopOutHintShown = value; SaveQuiet(); }
    }

    /// <summary>Where a separated section's window was last left, (x, y, width, height); null until it is opened.</summary>
    public static (int X, int Y, int Width, int Height)? PanelFrame(ColumnSection section)
    {
        var s = section switch
        {
            ColumnSection.Properties => _data.PropertiesPanelFrame,
            ColumnSection.List => _data.TablePanelFrame,
            _ => _data.LayersPanelFrame,
        };
        // Anything but exactly four numbers reads as never opened.
        return s is { Length: 4 } ? (s[0], s[1], s[2], s[3]) : null;
    }

    /// <summary>Remembers a section's window frame.</summary>
    public static void SetPanelFrame(ColumnSection section, (int X, int Y, int Width, int Height) frame)
    {
        int[] stored = [frame.X, frame.Y, frame.Width, frame.Height];
        if (section == ColumnSection.Properties) _data.PropertiesPanelFrame = stored;
        else if (section == ColumnSection.List) _data.TablePanelFrame = stored;
        else _data.LayersPanelFrame = stored;
        SaveQuiet();
    }

    /// <summary>The sheet strip's remembered height.</summary>
    public static int FilmstripHeight
    {
        get => StripSizing.StoredHeight(_data.FilmstripHeight);
        set
        {
            int stored = StripSizing.StoredHeight(value);
            if (stored == StripSizing.StoredHeight(_data.FilmstripHeight)) return;
            _data.FilmstripHeight = stored;
            SaveQuiet();
            ThumbnailSizeChanged?.Invoke();
        }
    }

    /// <summary>The picture size of the sheets list; medium until changed.</summary>
    public static ListThumbnailSize SheetsListThumbnails
    {
        get => ListThumbnails.Parse(_data.SheetsListThumbnails);
        set
        {
            if (value == ListThumbnails.Parse(_data.SheetsListThumbnails)) return;
            _data.SheetsListThumbnails = ListThumbnails.Key(value);
            SaveQuiet();
            ThumbnailSizeChanged?.Invoke();
        }
    }

    /// <summary>Raised when a picture size is chosen, so the window changes it at once.</summary>
    public static event System.Action? ThumbnailSizeChanged;
    /// <summary>
    /// Whether the sheets list shows as the document opens; until chosen it follows the sidebar's own
    /// remembered state, and that answer is kept.
    /// </summary>
    public static bool SheetsOnOpen
    {
        get
        {
            if (_data.SheetsOnOpen is { } choice) return choice;
            // The first read adopts the sidebar's remembered visibility and stores it, so later
            // changes to SidebarVisible no longer affect it.
            _data.SheetsOnOpen = _data.SidebarVisible;
            SaveQuiet();
            return _data.SidebarVisible;
        }
        set
        {
            // This read can itself save, when nothing was chosen yet.
            bool was = SheetsOnOpen;
            _data.SheetsOnOpen = value;
            Save();
            if (was != value) Counted("sheetsOnOpen", value);
        }
    }

    /// <summary>Takes back an earlier choice.</summary>
    public static void ClearSheetsOnOpen()
    {
        // Null again, so the next read follows the sidebar state once more and stores that.
        _data.SheetsOnOpen = null;
        Save();
    }

    /// <summary>What the sheets list shows.</summary>
    public static SheetsStripStyle SheetsStripStyle
    {
        get => SheetsStrip.Parse(_data.SheetsStripStyle);
        set
        {
            // Compared through the getter, so a stored value that parses to the chosen style is
            // not rewritten.
            if (value == SheetsStripStyle) return;
            _data.SheetsStripStyle = SheetsStrip.Key(value);
            Save();
            StripStyleChanged?.Invoke();
            // Reached only on a real change, so no further check is needed before reporting.
            Counted("sheetsStripStyle", SheetsStrip.Key(value));
        }
    }

    /// <summary>Whether rows show nothing but the name.</summary>
    public static bool NamesOnlyStrip => SheetsStripStyle == SheetsStripStyle.Names;

    /// <summary>Raised when the strip style changes, so the open sheet lists drop their old pictures at once.</summary>
    public static event System.Action? StripStyleChanged;

    /// <summary>Where the sheet thumbnails sit, restored at launch.</summary>
    public static string ThumbnailsPosition
    {
        get => DockLayout.Thumbnails(_data.ThumbnailsPosition);
        set { var was = ThumbnailsPosition; _data.ThumbnailsPosition = DockLayout.Thumbnails(value); SaveQuiet(); LayoutChanged?.Invoke(); if (was != ThumbnailsPosition) Counted("thumbnailsPosition", ThumbnailsPosition); }
    }
    /// <summary>Where the toolbar sits, restored at launch.</summary>
    public static string ToolbarPosition
    {
        get => DockLayout.Toolbar(_data.ToolbarPosition);
        set { var was = ToolbarPosition; _data.ToolbarPosition = DockLayout.Toolbar(value); SaveQuiet(); LayoutChanged?.Invoke(); if (was != ToolbarPosition) Counted("toolbarPosition", ToolbarPosition); }
    }
    /// <summary>The sheets strip's width at the window's edge.</summary>
    public static int FilmstripWidth
    {
        get => DockLayout.StoredWidth(_data.FilmstripWidth);
        set
        {
            int stored = DockLayout.StoredWidth(value);
            if (stored == DockLayout.StoredWidth(_data.FilmstripWidth)) return;
            _data.FilmstripWidth = stored;
            SaveQuiet();
            ThumbnailSizeChanged?.Invoke();
        }
    }

    /// <summary>Applies a thumbnails choice; null when the choice is not recognised.</summary>
    public static bool? ChooseThumbnails(string choice)
    {
        // The pattern needs a non-null result, so a null from DockLayout.Choose marks the choice
        // as unrecognised.
        if (DockLayout.Choose(choice, SheetsAtBottom, ThumbnailsPosition) is not (string sheets, string thumbnails, bool move))
            return null;
        // Each part is assigned only when it differs, so an unchanged part raises no LayoutChanged
        // and sends no report.
        if (thumbnails != ThumbnailsPosition) ThumbnailsPosition = thumbnails;
        if (sheets != SheetsPlacement) SheetsPlacement = sheets;
        return move;
    }

    /// <summary>The layout asked for by the environment variable, or null for none (or an unrecognised value).</summary>
    private static string? LayoutOverride => Environment.GetEnvironmentVariable(LayoutDefaultsVariable) switch
    {
        "1" => "1",
        "2" => "2",
        _ => null,
    };

    private static Data NewInstall()
    {
        // Marked current from the start so SettleLayout never treats a new file as an old one.
        // ALLELIN_LAYOUT_DEFAULTS=1 puts all five earlier values in instead.
        var data = new Data { LayoutDefaults = LayoutGeneration };
        if (LayoutOverride == "1")
            KeepEarlierLayout(data, null);
        return data;
    }

    // Keeps an existing file on the layout it was written against, unless the newer one is asked for.
    private static void SettleLayout(Data data, string text)
    {
        // Files already at the current generation are left alone. A file that lacks the key reads
        // as generation 0 and is settled here once.
        if (data.LayoutDefaults >= LayoutGeneration) return;
        // ALLELIN_LAYOUT_DEFAULTS=2 lets an older file take this build's newer defaults for whatever
        // it never said.
        if (LayoutOverride != "2")
        {
            JsonObject? stored = null;
            // Unparsable text leaves stored null, which counts every layout key as missing.
            try { stored = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
            KeepEarlierLayout(data, stored);
        }
        // Marked current so the next save records it and the next load skips this step.
        data.LayoutDefaults = LayoutGeneration;
    }

    // Fills whatever the file never said with what this build last shipped.
    private static void KeepEarlierLayout(Data data, JsonObject? stored)
    {
        // This looks for the exact property name, which is the key written since no naming policy
        // is set. With no stored object, every key counts as missing and all five earlier values
        // are applied.
        bool Missing(string key) => stored == null || !stored.ContainsKey(key);
        // Example: an older file that saved ToolbarPosition as "left" keeps it, while one that
        // never wrote the key gets "top" rather than the newer default "left".
        if (Missing(nameof(Data.ToolbarPosition))) data.ToolbarPosition = EarlierToolbar;
        if (Missing(nameof(Data.ThumbnailsPosition))) data.ThumbnailsPosition = EarlierThumbnails;
        if (Missing(nameof(Data.SidebarWidth))) data.SidebarWidth = EarlierSidebarWidth;
        if (Missing(nameof(Data.WindowWidth))) data.WindowWidth = EarlierWindowWidth;
        if (Missing(nameof(Data.WindowHeight))) data.WindowHeight = EarlierWindowHeight;
    }

    /// <summary>Gives a test run the older layout, unless the environment variable asks for the newer one.</summary>
    internal static void UseEarlierLayoutForChecks()
    {
        if (LayoutOverride == "2") return;
        // Fills all five values unconditionally, then marks the generation so a later read does
        // not settle them again.
        KeepEarlierLayout(_data, null);
        _data.LayoutDefaults = LayoutGeneration;
    }

    /// <summary>Whether the rasterize hint is turned off.</summary>
    public static bool RasterizeHintOff
    {
        get => _data.RasterizeHintOff == true;
        // This reads as (stored is true) == value, so an unset value counts as off, and setting
        // false on it writes nothing.
        set { if (_data.RasterizeHintOff == true == value) return; _data.RasterizeHintOff = value; SaveQuiet(); Counted("rasterizeHintOff", value); }
    }

    /// <summary>Whether tips are offered; on by default.</summary>
    public static bool ShowTips
    {
        get => _data.ShowTips ?? true;
        set { if ((_data.ShowTips ?? true) == value) return; _data.ShowTips = value; SaveQuiet(); Counted("showTips", value); }
    }

    /// <summary>The identifier of every tip already shown, so each is offered once.</summary>
    public static IReadOnlyList<string> TipsSeen => _data.TipsSeen ?? [];

    /// <summary>Notes a tip as shown, and so offers it no more.</summary>
    public static void MarkTipSeen(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        var seen = _data.TipsSeen ?? [];
        if (System.Linq.Enumerable.Contains(seen, id, System.StringComparer.Ordinal)) return;
        // A new list, so a TipsSeen list already handed out stays unchanged.
        _data.TipsSeen = new System.Collections.Generic.List<string>(seen) { id };
        SaveQuiet();
    }

    /// <summary>Whether the guided tour has been finished or dismissed.</summary>
    public static bool TourDone
    {
        get => _data.TourDone == true;
        set { if (_data.TourDone == true == value) return; _data.TourDone = value; SaveQuiet(); }
    }

    /// <summary>Starts the tips over, for one who wants them back.</summary>
    public static void ResetTips()
    {
        // Null rather than empty; the getter reads both as no tips seen.
        _data.TipsSeen = null;
        _data.TourDone = null;
        SaveQuiet();
        Counted("resetTips");
    }

    /// <summary>The named views of the markups list; see <see cref="ListViews"/>.</summary>
    public static string ListViewsJson
    {
        get => _data.ListViews ?? "";
        set { _data.ListViews = value; SaveQuiet(); }
    }

    /// <summary>Which of those views is in use.</summary>
    public static string ListView
    {
        get => ListViews.Renamed(_data.ListView ?? "");
        set { _data.ListView = value; SaveQuiet(); }
    }

    /// <summary>The data table's saved column layout.</summary>
    public static string MarkupsTableJson
    {
        get => _data.MarkupsTable ?? "";
        set { _data.MarkupsTable = value; SaveQuiet(); }
    }

    /// <summary>Whether the data table shows as its own pane.</summary>
    public static bool MarkupsTableVisible
    {
        get => _data.MarkupsTableVisible;
        set { _data.MarkupsTableVisible = value; SaveQuiet(); }
    }

    /// <summary>Whether showing the table hid the list.</summary>
    public static bool MarkupsTableHidList
    {
        get => _data.MarkupsTableHidList;
        set { _data.MarkupsTableHidList = value; SaveQuiet(); }
    }

    /// <summary>The table's height; 240 until set, and never below 120.</summary>
    public static int MarkupsTableHeight
    {
        // Example: unset, stored as 0, reads 240, while a stored 50 reads 120.
        get => _data.MarkupsTableHeight is > 0 and var h ? Math.Max(120, h) : 240;
        set { _data.MarkupsTableHeight = Math.Max(120, value); SaveQuiet(); }
    }

    /// <summary>Whether each source of snap targets is on.</summary>
    public static IReadOnlyDictionary<string, bool> SnapSources
    {
        get => SnapModel.Normalize(_data.SnapSources);
        set
        {
            _data.SnapSources = SnapModel.Normalize(value).ToDictionary(p => p.Key, p => p.Value);
            Save();
        }
    }

    /// <summary>Whether the workbook gets a sheet per group.</summary>
    public static bool XlsxSheetPerGroup
    {
        get => _data.XlsxSheetPerGroup;
        set { _data.XlsxSheetPerGroup = value; SaveQuiet(); }
    }

    /// <summary>The worksheet's Takeoff By value.</summary>
    public static string? XlsxTakeoffBy
    {
        get => _data.XlsxTakeoffBy;
        set { _data.XlsxTakeoffBy = value; SaveQuiet(); }
    }

    /// <summary>The remembered Takeoff By name.</summary>
    public static string? TakeoffBy
    {
        get => _data.TakeoffBy;
        set { _data.TakeoffBy = value; SaveQuiet(); }
    }

    /// <summary>The gap a dynamic fill may bridge; 4 until set.</summary>
    public static double FillGap
    {
        get => _data.FillGap is double gap ? DynamicFillRules.Clamp(gap) : 4;
        set
        {
            double gap = DynamicFillRules.Clamp(value);
            // With nothing stored the check fails, so the first set always writes and raises
            // FillGapChanged, even for 4.
            if (_data.FillGap is double previous
                && DynamicFillRules.Clamp(previous) == gap) return;
            _data.FillGap = gap;
            SaveQuiet();
            FillGapChanged?.Invoke();
        }
    }

    /// <summary>Raised when the fill gap changes.</summary>
    public static event System.Action? FillGapChanged;

    /// <summary>Whether pen strokes use pressure; on by default.</summary>
    public static bool PenPressure
    {
        get => _data.PenPressure ?? true;
        set
        {
            // Compared with the stored nullable. Example: with nothing stored the setting reads
            // true, and setting true stores it, saves and raises PenChanged. Because the old and
            // new readings are both true, nothing is reported.
            if (_data.PenPressure == value) return;
            bool was = PenPressure;
            _data.PenPressure = value;
            SaveQuiet();
            PenChanged?.Invoke();
            if (was != value) Counted("penPressure", value);
        }
    }

    /// <summary>The curve pressure is mapped through.</summary>
    public static string PenPressureCurve
    {
        get => PenRules.Curve(_data.PenPressureCurve);
        set
        {
            string mode = PenRules.Curve(value);
            // A stored null differs from any normalized mode, so the first set always writes; the
            // report still waits for a visible change.
            if (_data.PenPressureCurve == mode) return;
            string was = PenPressureCurve;
            _data.PenPressureCurve = mode;
            SaveQuiet();
            PenChanged?.Invoke();
            if (was != mode) Counted("penPressureCurve", mode);
        }
    }

    /// <summary>Whether a stroke that came out roughly straight is laid straight between its ends.</summary>
    public static bool PenStraighten
    {
        get => _data.PenStraighten == true;
        set
        {
            // With nothing stored this reads false. Setting false stores it explicitly and raises
            // PenChanged, but sends no report.
            if (_data.PenStraighten == value) return;
            bool was = PenStraighten;
            _data.PenStraighten = value;
            SaveQuiet();
            PenChanged?.Invoke();
            if (was != value) Counted("penStraighten", value);
        }
    }

    /// <summary>Whether strokes are recognised as shapes; on by default.</summary>
    public static bool PenShapes
    {
        get => _data.PenShapes ?? true;
        set
        {
            if (_data.PenShapes == value) return;
            bool was = PenShapes;
            _data.PenShapes = value;
            SaveQuiet();
            PenChanged?.Invoke();
            if (was != value) Counted("penShapes", value);
        }
    }

    /// <summary>The pen's nudge radius.</summary>
    public static int PenNudgeRadius
    {
        get => PenRules.NudgeRadius(_data.PenNudgeRadius);
        set
        {
            int clamped = PenRules.NudgeRadius(value);
            // A stored null differs from the clamped value and is written; the report compares
            // what the getter showed before.
            if (_data.PenNudgeRadius == clamped) return;
            int was = PenNudgeRadius;
            _data.PenNudgeRadius = clamped;
            SaveQuiet();
            PenChanged?.Invoke();
            if (was != clamped) Counted("penNudgeRadius", clamped);
        }
    }

    /// <summary>Whether the pen nudge is on; held for this session only and never saved.</summary>
    public static bool PenNudge
    {
        get => _penNudge;
        set
        {
            if (_penNudge == value) return;
            // This value is not kept in Data, so it is false at every launch and untouched by
            // RestoreDefaults.
            _penNudge = value;
            PenChanged?.Invoke();
        }
    }
    private static bool _penNudge;

    /// <summary>The pen options as the script given to the pane.</summary>
    public static string PenOptionsScript()
        => PenRules.OptionsScript(PenPressure, PenPressureCurve, PenStraighten, PenShapes,
            PenNudge, PenNudgeRadius);

    /// <summary>Whether lines being placed are held to the ortho step; off by default.</summary>
    public static bool Ortho
    {
        get => _data.Ortho ?? false;
        set
        {
            // Setting false with nothing stored writes false and raises OrthoChanged.
            if (_data.Ortho == value) return;
            _data.Ortho = value;
            SaveQuiet();
            OrthoChanged?.Invoke();
        }
    }

    /// <summary>The angle step lines are held to; 45 until set.</summary>
    public static int OrthoStep
    {
        get => PenRules.StepOf(_data.OrthoStep ?? 45);
        set
        {
            int step = PenRules.StepOf(value);
            // Compared through the getter, so setting 45 with nothing stored writes nothing.
            if (OrthoStep == step) return;
            _data.OrthoStep = step;
            SaveQuiet();
            OrthoChanged?.Invoke();
            Counted("orthoStep", step);
        }
    }

    /// <summary>Whether the ruler constrains; off until changed.</summary>
    public static bool RulerConstrain
    {
        get => _data.RulerConstrain ?? false;
        set
        {
            if (_data.RulerConstrain == value) return;
            _data.RulerConstrain = value;
            SaveQuiet();
            RulerChanged?.Invoke();
            Counted("rulerConstrain", value);
        }
    }

    /// <summary>The drafting preferences as stored text.</summary>
    public static string DraftingPrefs
    {
        get => _data.DraftingPrefs ?? "";
        set
        {
            string v = value ?? "";
            if (_data.DraftingPrefs == v) return;
            _data.DraftingPrefs = v;
            SaveQuiet();
        }
    }

    /// <summary>The ruler's length; 0 stands for the default. Values of zero or less are ignored.</summary>
    public static double RulerLength
    {
        get => _data.RulerLength ?? 0;
        set
        {
            // Zero and negatives are ignored, so this setter never returns the length to the
            // default 0. RestoreDefaults does, since it does not carry RulerLength.
            if (value <= 0 || _data.RulerLength == value) return;
            _data.RulerLength = value;
            SaveQuiet();
            RulerChanged?.Invoke();
        }
    }

    /// <summary>Raised after a ruler preference changes.</summary>
    public static event System.Action? RulerChanged;

    /// <summary>The eraser's mode.</summary>
    public static string EraserMode
    {
        get => PenRules.EraserMode(_data.EraserMode);
        set
        {
            string mode = PenRules.EraserMode(value);
            if (_data.EraserMode == mode) return;
            string was = EraserMode;
            _data.EraserMode = mode;
            SaveQuiet();
            PenChanged?.Invoke();
            if (was != mode) Counted("eraserMode", mode);
        }
    }

    /// <summary>How far the eraser reaches.</summary>
    public static int EraserSize
    {
        get => PenRules.EraserSize(_data.EraserSize);
        set
        {
            int clamped = PenRules.EraserSize(value);
            if (_data.EraserSize == clamped) return;
            int was = EraserSize;
            _data.EraserSize = clamped;
            SaveQuiet();
            PenChanged?.Invoke();
            if (was != clamped) Counted("eraserSize", clamped);
        }
    }

    /// <summary>The highlighter's blend mode.</summary>
    public static string HighlighterMode
    {
        get => PenRules.HighlighterMode(_data.HighlighterMode);
        set
        {
            string mode = PenRules.HighlighterMode(value);
            if (_data.HighlighterMode == mode) return;
            string was = HighlighterMode;
            _data.HighlighterMode = mode;
            SaveQuiet();
            PenChanged?.Invoke();
            if (was != mode) Counted("highlighterMode", mode);
        }
    }

    /// <summary>The highlighter's width, clamped to what the tool offers.</summary>
    public static double HighlighterSize
    {
        get => PenRules.HighlighterSize(_data.HighlighterSize);
        set
        {
            double clamped = PenRules.HighlighterSize(value);
            if (_data.HighlighterSize == clamped) return;
            double was = HighlighterSize;
            _data.HighlighterSize = clamped;
            SaveQuiet();
            PenChanged?.Invoke();
            if (was != clamped) Counted("highlighterSize", clamped);
        }
    }

    /// <summary>Each pen type's own remembered look, keyed by its id; empty when the stored text does not read.</summary>
    public static JsonObject PenTypeLooks
    {
        get
        {
            // A fresh parse on each read, so edits to the returned object reach the store only
            // when it is assigned back. Unreadable or non-object text reads as empty.
            try { return JsonNode.Parse(_data.PenTypeLooks ?? "{}") as JsonObject ?? []; }
            catch (JsonException) { return []; }
        }
        set
        {
            string text = value.ToJsonString();
            if (_data.PenTypeLooks == text) return;
            _data.PenTypeLooks = text;
            SaveQuiet();
        }
    }

    /// <summary>The patch for a pen set to <paramref name="current"/> as <paramref name="id"/>, carrying that type's look.</summary>
    public static JsonObject PenTypePatch(string id, JsonObject? current)
    {
        var looks = PenTypeLooks;
        // TypePatch is given looks, which is then assigned back. The setter writes only when the
        // text differs, so a patch that leaves looks alone costs no save.
        var patch = PenRules.TypePatch(id, current, looks);
        PenTypeLooks = looks;
        return patch;
    }

    /// <summary>The eraser and highlighter options as script.</summary>
    public static string InkScript() => PenRules.InkScript(EraserMode, EraserSize,
        HighlighterMode, HighlighterSize);

    /// <summary>Raised after the pen's options change.</summary>
    public static event System.Action? PenChanged;
    /// <summary>Raised when ortho changes.</summary>
    public static event System.Action? OrthoChanged;

    /// <summary>The batch comparison choices remembered between runs.</summary>
    public static BatchCompareSettings BatchCompareOptions
    {
        get => BatchCompareSettings.Parse(_data.BatchCompareOptions);
        set { _data.BatchCompareOptions = value.ToJson(); SaveQuiet(); }
    }

    /// <summary>The resubmittal choices remembered between runs.</summary>
    public static ResubmittalSettings ResubmittalOptions
    {
        get => ResubmittalSettings.Parse(_data.ResubmittalOptions);
        set { _data.ResubmittalOptions = value.ToJson(); SaveQuiet(); }
    }

    /// <summary>Whether spelling is checked; on by default.</summary>
    public static bool CheckSpelling
    {
        get => _data.CheckSpelling ?? true;
        set
        {
            if ((_data.CheckSpelling ?? true) == value) return;
            _data.CheckSpelling = value;
            SaveQuiet();
            Counted("checkSpelling", value);
            CheckSpellingChanged?.Invoke();
        }
    }
    /// <summary>Raised when spell checking changes.</summary>
    public static event System.Action? CheckSpellingChanged;

    /// <summary>Whether a drawing tool stays selected after a drawing; off by default.</summary>
    public static bool ToolsStayOn
    {
        get => _data.ToolsStayOn ?? false;
        set
        {
            if ((_data.ToolsStayOn ?? false) == value) return;
            _data.ToolsStayOn = value;
            SaveQuiet();
            Counted("toolsStayOn", value);
            ToolsStayOnChanged?.Invoke();
        }
    }

    /// <summary>Raised when the preference changes.</summary>
    public static event System.Action? ToolsStayOnChanged;

    /// <summary>Whether animations are on; on by default.</summary>
    public static bool Animations
    {
        get => _data.Animations ?? true;
        set { if ((_data.Animations ?? true) == value) return; _data.Animations = value; SaveQuiet(); Counted("animations", value); }
    }

    public static string WheelMode
    {
        get => WheelRules.ModeOf(_data.WheelMode);
        set
        {
            string mode = WheelRules.ModeOf(value);
            if (WheelMode == mode) return;
            _data.WheelMode = mode;
            SaveQuiet();
            Counted("wheelMode", mode);
            WheelModeChanged?.Invoke();
        }
    }

    /// <summary>Whether the wheel zooms rather than scrolls.</summary>
    public static bool WheelZooms
    {
        // Any mode other than "zoom" reads as scrolling.
        get => WheelMode == "zoom";
        set => WheelMode = value ? "zoom" : "scroll";
    }
    /// <summary>Raised when the wheel preference changes, so each canvas reads it again.</summary>
    public static event System.Action? WheelModeChanged;

    /// <summary>The preferences remembered for digital signing; empty when the stored text does not read.</summary>
    public static JsonObject DigitalSignOptions
    {
        get
        {
            // Parsed afresh on each read, so edits to the returned object are kept only by
            // assigning it back.
            try { return JsonNode.Parse(_data.DigitalSignOptions ?? "{}") as JsonObject ?? []; }
            catch (JsonException) { return []; }
        }
        set { _data.DigitalSignOptions = value.ToJsonString(); SaveQuiet(); }
    }
    /// <summary>The cloud signing credentials as a JSON array, empty when none; a copy, so the store cannot be changed through it.</summary>
    public static JsonArray CloudSigningCredentialsJson => (JsonArray?)_data.CloudSigningCredentials?.DeepClone() ?? [];

    /// <summary>Replaces the cloud signing credentials.</summary>
    public static void SetCloudSigningCredentials(JsonArray list)
    {
        // Cloned on the way in, as the getter clones on the way out, so neither the caller's array
        // nor a handed-out copy can change the stored credentials.
        _data.CloudSigningCredentials = (JsonArray)list.DeepClone();
        SaveQuiet();
    }

    /// <summary>The signing wizard's saved progress, as a copy.</summary>
    public static JsonObject? SigningWizardProgressJson => _data.SigningWizardProgress?.DeepClone() as JsonObject;

    /// <summary>Sets or, with null, clears the signing wizard's saved progress.</summary>
    public static void SetSigningWizardProgress(JsonObject? progress)
    {
        // Cloned so the caller's object stays its own; null clears the progress.
        _data.SigningWizardProgress = progress?.DeepClone() as JsonObject;
        SaveQuiet();
    }

    /// <summary>The AI assistants mode; anything unrecognised is normalized.</summary>
    public static string AiAssistants
    {
        get => McpSettingsRules.NormalizeMode(_data.AiAssistants);
        set { var mode = McpSettingsRules.NormalizeMode(value); if (mode == McpSettingsRules.NormalizeMode(_data.AiAssistants)) return; _data.AiAssistants = mode; Save(); Counted("aiAssistants", mode); }
    }

    /// <summary>Whether assistants may ask for pictures of sheets; off until turned on.</summary>
    public static bool AiAssistantsPictures
    {
        get => _data.AiAssistantsPictures == true;
        set { if (_data.AiAssistantsPictures == value) return; _data.AiAssistantsPictures = value; Save(); Counted("aiAssistantsPictures", value); }
    }

    /// <summary>The folders assistants may use, as a copy.</summary>
    public static IReadOnlyList<string> AiAssistantsFolders
        => _data.AiAssistantsFolders?.ToList() ?? new System.Collections.Generic.List<string>();

    /// <summary>Takes a new list of folders; blank entries and duplicates are left out.</summary>
    public static void SetAiAssistantsFolders(System.Collections.Generic.IEnumerable<string> folders)
    {
        var kept = new System.Collections.Generic.List<string>();
        foreach (string folder in folders)
            if (!string.IsNullOrWhiteSpace(folder) && !kept.Contains(folder, SetPaths.Comparer)) kept.Add(folder);
        // A list equal under the same comparer is neither written nor reported.
        if (kept.SequenceEqual(_data.AiAssistantsFolders ?? [], SetPaths.Comparer)) return;
        _data.AiAssistantsFolders = kept;
        Save();
        Counted("aiAssistantsFolders");
    }

    public static string AiAssistantsChanges
    {
        get => McpSettingsRules.NormalizeChanges(_data.AiAssistantsChanges);
        set { var mode = McpSettingsRules.NormalizeChanges(value); if (mode == McpSettingsRules.NormalizeChanges(_data.AiAssistantsChanges)) return; _data.AiAssistantsChanges = mode; Save(); Counted("aiAssistantsChanges", mode); }
    }

    /// <summary>Whether the AI assistants notice has been shown.</summary>
    public static bool AiAssistantsNotice
    {
        get => _data.AiAssistantsNotice;
        set { if (_data.AiAssistantsNotice == value) return; _data.AiAssistantsNotice = value; SaveQuiet(); }
    }

    /// <summary>The cloud account metadata as a JSON array, empty when none; a copy, so it can be changed without changing the store.</summary>
    public static JsonArray CloudAccountsJson => (JsonArray?)_data.CloudAccounts?.DeepClone() ?? [];

    public static void SetCloudAccounts(JsonArray accounts)
    {
        _data.CloudAccounts = (JsonArray)accounts.DeepClone();
        SaveQuiet();
    }

    /// <summary>Where something was last opened from the cloud; null when never remembered.</summary>
    public static JsonObject? CloudLastOpen
    {
        get => (JsonObject?)_data.CloudLastOpen?.DeepClone();
        set { _data.CloudLastOpen = (JsonObject?)value?.DeepClone(); SaveQuiet(); }
    }

    /// <summary>Where something was last saved to the cloud.</summary>
    public static JsonObject? CloudLastSave
    {
        get => (JsonObject?)_data.CloudLastSave?.DeepClone();
        set { _data.CloudLastSave = (JsonObject?)value?.DeepClone(); SaveQuiet(); }
    }

    /// <summary>The cache size at which the cache notice was last given, in bytes; 0 when never.</summary>
    public static long CloudCacheBytesNotice
    {
        get => _data.CloudCacheBytesNotice;
        set { _data.CloudCacheBytesNotice = value; SaveQuiet(); }
    }

    /// <summary>How touch places things; see <see cref="TouchRules"/>.</summary>
    public static string TouchPlacing
    {
        get => TouchRules.ModeOf(_data.TouchPlacing);
        set
        {
            string mode = TouchRules.ModeOf(value);
            if (TouchPlacing == mode) return;
            _data.TouchPlacing = mode;
            SaveQuiet();
            Counted("touchPlacing", mode);
            TouchPlacingChanged?.Invoke();
        }
    }

    /// <summary>Whether the magnifier follows the pen too; off by default.</summary>
    public static bool TouchLoupePen
    {
        get => _data.TouchLoupePen == true;
        set
        {
            if (TouchLoupePen == value) { return; }
            _data.TouchLoupePen = value;
            SaveQuiet();
            Counted("touchLoupePen", value);
            TouchPlacingChanged?.Invoke();
        }
    }

    /// <summary>Raised when either touchscreen choice changes.</summary>
    public static event System.Action? TouchPlacingChanged;

    /// <summary>The photo size; see <see cref="PhotoSizes"/>. Empty for none; an unreadable value is forgotten.</summary>
    public static string PhotoSize
    {
        get => PhotoSizes.Parse(_data.PhotoSize) ?? "";
        set
        {
            string text = PhotoSizes.Parse(value) ?? "";
            if ((PhotoSizes.Parse(_data.PhotoSize) ?? "") == text) return;
            _data.PhotoSize = text;
            SaveQuiet();
            // An empty choice is stored but not reported.
            if (text.Length > 0) Counted("photoSize", text);
        }
    }

    /// <summary>The page size for RFI log exports; empty when none was chosen.</summary>
    public static string RfiLogPageSize
    {
        // Unset or empty reads as empty; only a stored size is passed through PageSizeOrDefault.
        get => _data.RfiLogPageSize is { Length: > 0 } stored ? RfiRules.PageSizeOrDefault(stored) : "";
        set
        {
            string text = RfiRules.PageSizeOrDefault(value);
            if (_data.RfiLogPageSize == text) return;
            _data.RfiLogPageSize = text;
            SaveQuiet();
        }
    }

    /// <summary>
    /// Load runs in this static initializer, on whichever thread first touches AppSettings, and it
    /// may sleep there for 100 ms. Fields declared above this line are already initialized when it
    /// runs. A field with an initializer placed below this line would still hold its default while
    /// Load reads it.
    /// </summary>
    private static Data _data = Load();

    private sealed class Data
    {
        public string? SavedDigitalIds { get; set; }
        public string Theme { get; set; } = "auto";
        public string AuthorName { get; set; } = "";
        /// <summary>
        /// The same preset DefaultScaleValue falls back on, so an unknown stored name and the
        /// default agree.
        /// </summary>
        public string DefaultScale { get; set; } = Measure.Presets[2].Name;
        public double DefaultPrecision { get; set; } = 16;
        public bool ReopenDocuments { get; set; } = true;
        public int AutosaveMinutes { get; set; } = 2;
        public int CompactAfter { get; set; } = 25;
        public bool AutoCheckUpdates { get; set; } = true;
        public bool ShareUsageStatistics { get; set; } = true;
        public bool ShowWelcomeAtLaunch { get; set; } = true;
        public bool SampleCardHidden { get; set; }
        public bool BetaCardHidden { get; set; }
        public System.Collections.Generic.Dictionary<string, string> ToolDefaults { get; set; } = new();
        public bool Snap { get; set; } = true;
        public bool FormHighlight { get; set; }
        public bool ShowCollaborators { get; set; } = true;
        public bool OpenInTabs { get; set; } = true;
        public bool InvertDrawing { get; set; }
        public string SearchToggles { get; set; } = "";
        public string SplitView { get; set; } = "vertical";
        public double SplitRatio { get; set; } = 0.5;
        public bool ShowLinks { get; set; }
        public bool ShowSpaces { get; set; }
        public string LinkBorder { get; set; } = "none";
        public string? LinkColour { get; set; }
        public bool SignatureDateBeside { get; set; }
        public string StampPictureFolder { get; set; } = "";
        public string ActiveProfile { get; set; } = "";
        public string ProfileFirm { get; set; } = "";
        public string FirmProfilePath { get; set; } = "";
        public double FirmProfileApplied { get; set; }
        public System.Collections.Generic.List<string> ProfileColumns { get; set; } = new();
        public System.Collections.Generic.List<string> ProfileStatuses { get; set; } = new();
        public string ProfileExtras { get; set; } = "";
        public System.Collections.Generic.List<string> CommandPaletteRecent { get; set; } = new();
        public bool ListShowModifiedBy { get; set; }
        public double VolumeDepth { get; set; }
        public string VolumeDepthUnit { get; set; } = "ft";
        public System.Collections.Generic.List<string> ToolChest { get; set; } = new();
        public System.Collections.Generic.List<string> RecentStamps { get; set; } = new();
        public System.Collections.Generic.List<string> RecentStencils { get; set; } = new();
        public bool StencilsHandDrawn { get; set; }
        public string LegendOptions { get; set; } = "";
        public string CompareOptions { get; set; } = "";
        public System.Nullable<System.DateTimeOffset> LastUpdateCheck { get; set; }
        public string SkippedUpdateVersion { get; set; } = "";
        public bool TrialEndNoticeShown { get; set; }
        /// <summary>
        /// The newer default size. Older files that never stored a size get 1280 by 860 instead.
        /// </summary>
        public int WindowWidth { get; set; } = 1360;
        public int WindowHeight { get; set; } = 900;
        public bool SidebarVisible { get; set; } = true;
        public int SidebarWidth { get; set; } = 260;
        public int SidebarTab { get; set; }
        public bool MarkupsListVisible { get; set; } = true;
        public int MarkupsListHeight { get; set; } = 200;
        public bool PropertiesVisible { get; set; } = true;
        public int PropertiesWidth { get; set; } = 300;
        public int InspectorHeight { get; set; } = 300;
        public bool ListGroupHeaders { get; set; } = true;
        /// <summary>Where the sheet list is docked, as the string <see cref="PanelLayout.Placement"/> understands.</summary>
        public string SheetsPlacement { get; set; } = EarlierThumbnails;
        public string OverlayPanels { get; set; } = "auto";
        public int OverlayPanelsBelow { get; set; } = 1280;
        public bool ToolPaletteVisible { get; set; }
        public System.Nullable<int> ToolPaletteX { get; set; }
        public System.Nullable<int> ToolPaletteY { get; set; }
        public System.Collections.Generic.List<string> HiddenColumns { get; set; } = new();
        public System.Collections.Generic.List<string> RecentFiles { get; set; } = new();
        public System.Collections.Generic.List<string> SessionFiles { get; set; } = new();
        public string? SessionFront { get; set; }
        public System.Collections.Generic.List<SessionSplit> SessionSplits { get; set; } = new();
        public System.Collections.Generic.List<FileMemory> FileStates { get; set; } = new();
        public string? PenPressureCurve { get; set; }
        public System.Collections.Generic.List<string> SyncServers { get; set; } = new();
        public string SyncClientId { get; set; } = "";
        /// <summary>What was chosen last time for each printer.</summary>
        public JsonObject PrintChoices { get; set; } = [];
        /// <summary>Each project's remembered tool look.</summary>
        public JsonObject ProjectTools { get; set; } = [];
        public string PrintLastPrinter { get; set; } = "";
        public System.Collections.Generic.Dictionary<string, string> Shortcuts { get; set; } = [];
        public string ShortcutsForeign { get; set; } = "";
        public string RightColumnOrder { get; set; } = "properties";
        public string RowPitch { get; set; } = "comfortable";
        public System.Collections.Generic.List<string> PropertiesCollapsed { get; set; } = [];
        public System.Collections.Generic.List<string> PropertiesShowEmpty { get; set; } = [];
        public bool LayersVisible { get; set; } = true;
        public int LayersHeight { get; set; } = 240;
        public string? SealPresets { get; set; }
        public string? SealSetOptions { get; set; }
        /// <summary>The title block regions last remembered, for documents with none of their own.</summary>
        public string? TitleBlockRegions { get; set; }
        public string? RfiLogPageSize { get; set; }
        public string? BatchCompareOptions { get; set; }
        public string? ResubmittalOptions { get; set; }
        /// <summary>The title block regions remembered per document, oldest first.</summary>
        public System.Collections.Generic.List<TitleBlockMemory>? TitleBlockRegionsByFile { get; set; }
        public System.Nullable<bool> OcrAutomatic { get; set; }
        public bool PropertiesDetached { get; set; }
        public bool ListDetached { get; set; }
        public bool LayersDetached { get; set; }
        public int[]? LayersPanelFrame { get; set; }
        public bool PopOutHintShown { get; set; }
        public int[]? PropertiesPanelFrame { get; set; }
        public int[]? TablePanelFrame { get; set; }
        public int FilmstripHeight { get; set; } = 104;
        public string SheetsListThumbnails { get; set; } = "medium";
        public System.Nullable<bool> SheetsOnOpen { get; set; }
        public string SheetsStripStyle { get; set; } = "pictures";
        /// <summary>
        /// These are the newer layout's defaults. SettleLayout puts "bottom" and "top" in for older
        /// files that never wrote these keys.
        /// </summary>
        public string ThumbnailsPosition { get; set; } = "left";
        public string ToolbarPosition { get; set; } = "left";
        public int FilmstripWidth { get; set; } = 160;
        /// <summary>
        /// Zero when the file lacks the key, which SettleLayout treats as an older file.
        /// </summary>
        public int LayoutDefaults { get; set; }
        public System.Nullable<double> FillGap { get; set; }
        public System.Nullable<bool> PenPressure { get; set; }
        public System.Nullable<bool> PenStraighten { get; set; }
        public System.Nullable<bool> PenShapes { get; set; }
        public System.Nullable<int> PenNudgeRadius { get; set; }
        public System.Nullable<bool> Ortho { get; set; }
        public System.Nullable<int> OrthoStep { get; set; }
        public System.Nullable<bool> RulerConstrain { get; set; }
        public System.Nullable<double> RulerLength { get; set; }
        public string? DraftingPrefs { get; set; }
        public string? EraserMode { get; set; }
        public System.Nullable<int> EraserSize { get; set; }
        public string? HighlighterMode { get; set; }
        public System.Nullable<double> HighlighterSize { get; set; }
        public string? PenTypeLooks { get; set; }
        public System.Nullable<bool> CheckSpelling { get; set; }
        public System.Nullable<bool> ToolsStayOn { get; set; }
        public System.Nullable<bool> Animations { get; set; }
        public string? WheelMode { get; set; }
        public string? DigitalSignOptions { get; set; }
        /// <summary>
        /// These keys are camelCase in the file while the rest keep their property names. Changing
        /// either spelling makes existing files read the default.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("cloudSigningCredentials")]
        public JsonArray? CloudSigningCredentials { get; set; }
        /// <summary>See <see cref="AppSettings.SigningWizardProgressJson"/>.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("signingWizardProgress")]
        public JsonObject? SigningWizardProgress { get; set; }
        /// <summary>See <see cref="AppSettings.AiAssistantsPictures"/>.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistantsPictures")]
        public bool AiAssistantsPictures { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistantsFolders")]
        public System.Collections.Generic.List<string>? AiAssistantsFolders { get; set; }
        /// <summary>See <see cref="AppSettings.AiAssistantsNotice"/>.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistantsNotice")]
        public bool AiAssistantsNotice { get; set; }
        /// <summary>See <see cref="AppSettings.AiAssistantsChanges"/>.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistantsChanges")]
        public string? AiAssistantsChanges { get; set; }
        /// <summary>See <see cref="AppSettings.AiAssistants"/>.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistants")]
        public string AiAssistants { get; set; } = "off";
        /// <summary>The cloud account metadata; never a secret.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("cloudAccounts")]
        public JsonArray? CloudAccounts { get; set; }
        /// <summary>See <see cref="AppSettings.CloudLastOpen"/>.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("cloudLastOpen")]
        public JsonObject? CloudLastOpen { get; set; }
        /// <summary>See <see cref="AppSettings.CloudLastSave"/>.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("cloudLastSave")]
        public JsonObject? CloudLastSave { get; set; }
        /// <summary>The cache size at which the cache notice was last given.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("cloudCacheBytesNotice")]
        public long CloudCacheBytesNotice { get; set; }
        /// <summary>See <see cref="TouchRules"/>.</summary>
        public string? TouchPlacing { get; set; }
        public System.Nullable<bool> TouchLoupePen { get; set; }
        public string? PhotoSize { get; set; }
        public System.Nullable<bool> RasterizeHintOff { get; set; }
        public System.Nullable<bool> ShowTips { get; set; }
        public System.Collections.Generic.List<string>? TipsSeen { get; set; }
        public System.Nullable<bool> TourDone { get; set; }
        public string? ListViews { get; set; }
        public string? ListView { get; set; }
        public string? MarkupsTable { get; set; }
        public bool MarkupsTableVisible { get; set; }
        public bool MarkupsTableHidList { get; set; }
        /// <summary>
        /// 0 means unset; the getter reads it as 240.
        /// </summary>
        public int MarkupsTableHeight { get; set; }
        public System.Collections.Generic.Dictionary<string, bool>? SnapSources { get; set; }
        public bool XlsxSheetPerGroup { get; set; }
        public string? XlsxTakeoffBy { get; set; }
        public string? TakeoffBy { get; set; }
    }

    /// <summary>Ends a <see cref="Quietly"/> scope, once.</summary>
    private sealed class QuietScope : System.IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            // Guards against a second Dispose, which would otherwise lower the count for another
            // scope still open.
            if (_done) return;
            _done = true;
            _quiet--;
        }
    }

    /// <summary>A pair of documents left split side by side.</summary>
    public sealed class SessionSplit
    {
        public string Front { get; set; } = "";
        public string Second { get; set; } = "";
        public string Orientation { get; set; } = "vertical";
    }

    /// <summary>Where somebody left a file: its page and zoom.</summary>
    private sealed class FileMemory
    {
        public int Page { get; set; }
        public double Zoom { get; set; }
        public string Path { get; set; } = "";
    }

    /// <summary>A document's remembered title block regions.</summary>
    private sealed class TitleBlockMemory
    {
        public string Path { get; set; } = "";
        public string Regions { get; set; } = "";
    }

    private static Data ReadFile(string path)
    {
        var text = File.ReadAllText(path);
        // No naming policy is given, so each key in the file is the property name as it stands,
        // matched case-sensitively, except where JsonPropertyName sets a camelCase key. Renaming a
        // property makes existing files read its default. A file holding just null deserializes to
        // null, hence the fallback.
        var data = JsonSerializer.Deserialize<Data>(text) ?? new Data();
        // This runs before the null repairs below and is given the raw text, because it must see
        // which keys the file actually wrote, not what the defaults filled in.
        SettleLayout(data, text);
        // An explicit null in the file overrides the property's initializer, so these references
        // are put back to their defaults before any getter reads them.
        data.Theme ??= "auto";
        data.AuthorName ??= "";
        data.DefaultScale ??= Measure.Presets[2].Name;
        data.ToolDefaults ??= new System.Collections.Generic.Dictionary<string, string>();
        data.ToolChest ??= new System.Collections.Generic.List<string>();
        data.RecentStamps ??= new System.Collections.Generic.List<string>();
        data.RecentStencils ??= new System.Collections.Generic.List<string>();
        data.LegendOptions ??= "";
        data.CompareOptions ??= "";
        // Blank sealed entries are dropped on read, matching AddToolChestEntries and
        // SetToolChestEntries, which leave blanks out.
        data.ToolChest.RemoveAll(string.IsNullOrWhiteSpace);
        data.SkippedUpdateVersion ??= "";
        data.HiddenColumns ??= new System.Collections.Generic.List<string>();
        data.RecentFiles ??= new System.Collections.Generic.List<string>();
        data.SessionFiles ??= new System.Collections.Generic.List<string>();
        data.SessionSplits ??= new System.Collections.Generic.List<AppSettings.SessionSplit>();
        data.FileStates ??= new System.Collections.Generic.List<FileMemory>();
        data.SyncServers ??= new System.Collections.Generic.List<string>();
        data.SyncClientId ??= "";
        data.PrintChoices ??= [];
        data.PrintLastPrinter ??= "";
        data.VolumeDepthUnit ??= "ft";
        data.CommandPaletteRecent ??= new System.Collections.Generic.List<string>();
        data.ActiveProfile ??= "";
        data.ProfileFirm ??= "";
        data.FirmProfilePath ??= "";
        data.ProfileColumns ??= new System.Collections.Generic.List<string>();
        data.ProfileStatuses ??= new System.Collections.Generic.List<string>();
        data.ProfileExtras ??= "";
        return data;
    }

    // A settings file that could not be read is never overwritten with blank settings.
    private static void SaveQuiet()
    {
        // Only Load sets this flag, and only when the file still could not be opened after the
        // retry. Save, Load and UseFolderForTests clear it.
        if (_loadFailed) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Synced before it goes live, so an interrupted save leaves either the old file or the new -- never a torn one.
            var tmp = SettingsPath + ".tmp";
            // FileMode.Create truncates a .tmp left by an interrupted save and reuses it.
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The whole settings object is rewritten on every save; no save is partial.
                JsonSerializer.Serialize(stream, _data, new JsonSerializerOptions { WriteIndented = true });
                stream.Flush(flushToDisk: true);
            }
            // The previous file is kept alongside as a backup.
            if (!File.Exists(SettingsPath))
                File.Move(tmp, SettingsPath);
            else
            {
                // Where Replace throws, the move below overwrites without making a new backup, so
                // .bak keeps whatever an earlier save put there.
                try { File.Replace(tmp, SettingsPath, SettingsPath + ".bak", ignoreMetadataErrors: true); }
                catch (Exception e) when (e is IOException or PlatformNotSupportedException)
                { File.Move(tmp, SettingsPath, overwrite: true); }
            }
        }
        catch { /* a settings file that cannot be written is just a lost preference */ }
    }

    private static void Save()
    {
        // Clearing the flag lets an explicit change reach the disk even after a load that found
        // the file locked. The quiet saves of window sizes and other passing state stay held back
        // until a Save like this one happens.
        _loadFailed = false;
        SaveQuiet();
        // Raised only from Save, so the SaveQuiet setters never trigger a re-apply.
        Changed?.Invoke();
    }

    /// <summary>Fires when settings are saved, so they are read again and applied.</summary>
    public static event System.Action? Changed;

    public static IReadOnlyDictionary<string, string> ShortcutOverrides =>
        _data.Shortcuts ?? new Dictionary<string, string>();

    /// <summary>The key stored for a command in Keyboard Shortcuts ("" when it was taken away); null when
    /// it keeps its own.</summary>
    public static string? ShortcutOverride(string? id) => id != null && ShortcutOverrides.TryGetValue(id, out var key) ? key : null;

    public static string ShortcutsForeign => _data.ShortcutsForeign ?? "";

    /// <summary>Stores the shortcut overrides, and the foreign form when one is given.</summary>
    public static void SetShortcuts(
        System.Collections.Generic.IReadOnlyDictionary<string, string> overrides, string? foreignJson = null)
    {
        // Cleaned before storing; Save fires Changed ahead of ShortcutsChanged.
        _data.Shortcuts = KeyCatalog.Shared.Clean(overrides);
        // Null leaves the stored foreign form as it was, while an empty string replaces it.
        if (foreignJson != null) _data.ShortcutsForeign = foreignJson;
        Save();
        ShortcutsChanged?.Invoke();
    }

    /// <summary>Raised after the shortcut overrides change.</summary>
    public static event System.Action? ShortcutsChanged;

    /// <summary>The seal presets as stored JSON text; empty when none.</summary>
    public static string SealPresetsJson
    {
        get => _data.SealPresets ?? "";
        set { _data.SealPresets = value; SaveQuiet(); }
    }

    /// <summary>The seal set choices; the default if the stored settings do not read.</summary>
    public static SealSetChoices SealSetChoices
    {
        get
        {
            // Text that parses to something other than an object reaches From as null.
            try { return SealSetChoices.From(JsonNode.Parse(_data.SealSetOptions ?? "{}") as JsonObject); }
            catch (JsonException) { return SealSetChoices.Default; }
        }
        set
        {
            _data.SealSetOptions = value.ToJson().ToJsonString();
            SaveQuiet();
        }
    }

    /// <summary>The title block regions remembered for a document, or the last ones remembered at all; null when none.</summary>
    public static string? TitleBlockRegions(string? path)
    {
        // FindLast, because the newest entry is appended at the end.
        if (path is { Length: > 0 }
            && _data.TitleBlockRegionsByFile?.FindLast(e => SamePath(e.Path, path)) is { Regions: { Length: > 0 } } one)
            return one.Regions;
        // The fallback is the regions remembered most recently for any document.
        return _data.TitleBlockRegions is { Length: > 0 } last ? last : null;
    }

    /// <summary>Remembers where each sheet carries its title block, against the document when there is one.</summary>
    public static void RememberTitleBlockRegions(string? path, string regions)
    {
        // Blank regions are ignored, so neither memory is ever cleared here.
        if (string.IsNullOrWhiteSpace(regions)) return;
        // Updated on every call, with or without a path, so the fallback follows the latest
        // document.
        _data.TitleBlockRegions = regions;
        if (path is { Length: > 0 })
        {
            var all = _data.TitleBlockRegionsByFile ??= [];
            // One entry per path, judged by SamePath.
            all.RemoveAll(e => SamePath(e.Path, path));
            all.Add(new TitleBlockMemory { Path = path, Regions = regions });
            // The oldest entries are trimmed from the front. Example: 201 entries after the append
            // lose the first one, leaving 200.
            if (all.Count > TitleBlockRegionFiles)
                all.RemoveRange(0, all.Count - TitleBlockRegionFiles);
        }
        SaveQuiet();
    }

    /// <summary>Whether text recognition runs automatically; off until turned on.</summary>
    public static bool OcrAutomatic
    {
        get => _data.OcrAutomatic ?? false;
        set
        {
            if ((_data.OcrAutomatic ?? false) == value) return;
            _data.OcrAutomatic = value;
            SaveQuiet();
            Counted("ocrAutomatic", value);
            OcrAutomaticChanged?.Invoke();
        }
    }

    /// <summary>Raised when the preference changes.</summary>
    public static event System.Action? OcrAutomaticChanged;

    /// <summary>Which group comes first in the right column.</summary>
    public static string RightColumnOrder
    {
        get => RightColumnRules.Order(_data.RightColumnOrder);
        set { var was = RightColumnOrder; _data.RightColumnOrder = RightColumnRules.Order(value); Save(); LayoutChanged?.Invoke(); if (was != RightColumnOrder) Counted("rightColumnOrder", RightColumnOrder); }
    }

    /// <summary>Whether property rows are the usual height, or tighter so one screen shows more of them.</summary>
    public static string RowPitch
    {
        get => RightColumnRules.Pitch(_data.RowPitch);
        set { var was = RowPitch; _data.RowPitch = RightColumnRules.Pitch(value); Save(); LayoutChanged?.Invoke(); if (was != RowPitch) Counted("rowPitch", RowPitch); }
    }

    /// <summary>Raised after which sections are folded or shown empty has changed.</summary>
    public static event System.Action? SectionsChanged;

    /// <summary>The hidden columns.</summary>
    public static IReadOnlyCollection<string> HiddenColumns => _data.HiddenColumns;

    /// <summary>Hides or shows a column.</summary>
    public static void SetColumnHidden(string key, bool hidden)
    {
        // Removed first so a column is never listed twice, whichever way it is set.
        _data.HiddenColumns.Remove(key);
        if (hidden) _data.HiddenColumns.Add(key);
        SaveQuiet();
    }

    public static string AppDataFolder
    {
        get
        {
            // A test folder, when set, wins over the real location.
            if (_folderForTests is { } forTests) return forTests;
            // On Windows this is the roaming application data folder with "Allelin". Elsewhere .NET
            // maps ApplicationData to the XDG config folder, under "allelin".
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                OperatingSystem.IsWindows() ? DataFolderName : "allelin");
        }
    }

    /// <summary>Whether this run is looking somewhere a test chose, rather than the machine's real data.</summary>
    internal static bool UsingTestFolder => _folderForTests != null;

    /// <summary>Points the settings at a folder a test owns, so nothing it changes reaches the real data.</summary>
    internal static void UseFolderForTests(string folder)
    {
        _folderForTests = folder;
        // Cleared so a failed load in the real folder does not stop the test's saves.
        _loadFailed = false;
        // Fresh settings rather than a reread of whatever the folder holds.
        _data = new Data { LayoutDefaults = LayoutGeneration };
        // The cached chest belongs to the data just replaced.
        _chest = null;
    }

    /// <summary>The profile applied this session.</summary>
    public static string ActiveProfile
    {
        get => _data.ActiveProfile;
        set { _data.ActiveProfile = value ?? ""; Save(); }
    }

    /// <summary>The firm of the applied profile.</summary>
    public static string ProfileFirm
    {
        get => _data.ProfileFirm;
        set { _data.ProfileFirm = value ?? ""; SaveQuiet(); }
    }

    /// <summary>Where the shared firm profile is kept.</summary>
    public static string FirmProfilePath
    {
        get => _data.FirmProfilePath;
        set { _data.FirmProfilePath = value ?? ""; Save(); }
    }

    /// <summary>The revision of the firm profile last applied.</summary>
    public static double FirmProfileApplied
    {
        get => _data.FirmProfileApplied;
        set { _data.FirmProfileApplied = value; SaveQuiet(); }
    }

    /// <summary>The firm response-tracker columns of the active sub-profile; an empty list means every column.</summary>
    public static IReadOnlyList<string> ProfileColumns => _data.ProfileColumns;

    /// <summary>The firm response-tracker statuses of the active sub-profile; an empty list means the common statuses.</summary>
    public static IReadOnlyList<string> ProfileStatuses => _data.ProfileStatuses;

    /// <summary>Extra response-tracker columns requested by the active sub-profile, one per line.</summary>
    public static string ProfileExtras => _data.ProfileExtras;

    /// <summary>Replaces the firm tracker lists; blank entries are left out.</summary>
    public static void SetProfileLists(
        System.Collections.Generic.IEnumerable<string> columns,
        System.Collections.Generic.IEnumerable<string> statuses,
        string extras)
    {
        _data.ProfileColumns = columns.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        _data.ProfileStatuses = statuses.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        _data.ProfileExtras = extras ?? "";
        Save();
    }

    /// <summary>Whether the optional markup `modifiedBy` column is shown.</summary>
    public static bool ListShowModifiedBy
    {
        get => _data.ListShowModifiedBy;
        set { _data.ListShowModifiedBy = value; SaveQuiet(); }
    }

    /// <summary>Sync servers stored on the settings page.</summary>
    public static IReadOnlyList<string> SyncServerList => _data.SyncServers;

    /// <summary>Adds a server to the list, or brings it to the front if it is already there.</summary>
    public static void RememberSyncServer(string server)
    {
        _data.SyncServers = SyncServers.Remember(_data.SyncServers, server);
        SaveQuiet();
    }

    /// <summary>Forgets a server.</summary>
    public static void ForgetSyncServer(string server)
    {
        _data.SyncServers = SyncServers.Forget(_data.SyncServers, server);
        SaveQuiet();
    }

    /// <summary>This computer's sync identity, made on first use.</summary>
    public static string SyncClientId
    {
        get
        {
            // Made on first read and saved quietly. If quiet saves are held after a locked load,
            // the identity lasts only this run.
            if (_data.SyncClientId.Length == 0)
            {
                _data.SyncClientId = SyncServers.NewClientId(OperatingSystem.IsWindows() ? "win" : "linux");
                SaveQuiet();
            }
            return _data.SyncClientId;
        }
    }

    /// <summary>The most recently opened files, newest first.</summary>
    public static IReadOnlyList<string> RecentFiles => _data.RecentFiles;

    /// <summary>Adds a path to the front of the recent list, removing any earlier copy of it.</summary>
    public static void AddRecent(string path)
    {
        // An earlier copy is removed first, judged by SamePath, so on Windows a path differing
        // only in case replaces the old entry.
        _data.RecentFiles.RemoveAll(p => SamePath(p, path));
        _data.RecentFiles.Insert(0, path);
        // Trimmed from the end. Example: an eleventh path pushes the oldest out, leaving ten.
        if (_data.RecentFiles.Count > MaxRecent)
            _data.RecentFiles.RemoveRange(MaxRecent, _data.RecentFiles.Count - MaxRecent);
        SaveQuiet();
    }

    /// <summary>Removes a path from the recent list.</summary>
    public static void RemoveRecent(string path)
    {
        _data.RecentFiles.RemoveAll(p => SamePath(p, path));
        SaveQuiet();
    }

    /// <summary>Empties the recent list.</summary>
    public static void ClearRecent()
    {
        _data.RecentFiles.Clear();
        SaveQuiet();
    }

    /// <summary>The files open when the session was last written.</summary>
    public static IReadOnlyList<string> SessionFiles => _data.SessionFiles;

    /// <summary>Remembers which files are open.</summary>
    public static void SetSessionFiles(IEnumerable<string> paths)
    {
        // Copied into a new list, so later changes to the caller's sequence do not reach the
        // store.
        _data.SessionFiles = [.. paths];
        SaveQuiet();
    }

    /// <summary>The document that was showing when the list was last written.</summary>
    public static string? SessionFront => _data.SessionFront;

    /// <summary>Remembers which files are open together with the one that was showing, one write.</summary>
    public static void SetSession(IEnumerable<string> paths, string? front)
    {
        _data.SessionFiles = [.. paths];
        _data.SessionFront = front;
        SaveQuiet();
    }

    /// <summary>Which pairs were left split when the app closed, so the next run opens the same way.</summary>
    public static IReadOnlyList<SessionSplit> SessionSplitsAtQuit => _data.SessionSplits;

    /// <summary>Remembers the splits.</summary>
    public static void SetSessionSplits(IEnumerable<SessionSplit> splits)
    {
        _data.SessionSplits = [.. splits];
        SaveQuiet();
    }

    /// <summary>Where somebody was in a file, or null when they have never been in it.</summary>
    public static (int Page, double Zoom)? FileState(string path)
    {
        // Find returns the first match, which is the newest, since SetFileState keeps one entry
        // per path at the front.
        var remembered = _data.FileStates.Find(f => SamePath(f.Path, path));
        return remembered == null ? null : (remembered.Page, remembered.Zoom);
    }

    /// <summary>Remembers where the user left a file: its page and zoom, restored when it is opened again.</summary>
    public static void SetFileState(string path, int page, double zoom)
    {
        _data.FileStates.RemoveAll(f => SamePath(f.Path, path));
        // The newest entry goes to the front, so trimming from the end drops the file left longest
        // ago.
        _data.FileStates.Insert(0, new FileMemory
        {
            Path = path,
            Page = page,
            Zoom = zoom,
        });
        // Example: a 301st file drops the oldest entry, leaving 300.
        if (_data.FileStates.Count > MaxFileStates)
            _data.FileStates.RemoveRange(MaxFileStates, _data.FileStates.Count - MaxFileStates);
        SaveQuiet();
    }

    /// <summary>Whether two recorded paths name the same file; case is ignored on Windows.</summary>
    public static bool SamePath(string a, string b) => string.Equals(a, b, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Puts the preferences back to their defaults, keeping layout, history and remembered work.</summary>
    public static void RestoreDefaults(bool keepToolDefaults = false)
    {
        // The layout version is kept: clearing it would read as a file that decided nothing.
        var old = _data;
        // Everything not copied here returns to the Data defaults, including the pen, ortho,
        // ruler, spelling, wheel and touch choices, ThumbnailsPosition, ToolbarPosition, and the
        // tool defaults unless kept. The lists are handed over, not copied, and old is not used
        // afterwards.
        _data = new Data
        {
            WindowWidth = old.WindowWidth,
            WindowHeight = old.WindowHeight,
            SidebarVisible = old.SidebarVisible,
            SidebarWidth = old.SidebarWidth,
            SidebarTab = old.SidebarTab,
            MarkupsListVisible = old.MarkupsListVisible,
            MarkupsListHeight = old.MarkupsListHeight,
            PropertiesVisible = old.PropertiesVisible,
            PropertiesWidth = old.PropertiesWidth,
            HiddenColumns = old.HiddenColumns,
            InspectorHeight = old.InspectorHeight,
            ListGroupHeaders = old.ListGroupHeaders,
            SheetsPlacement = old.SheetsPlacement,
            OverlayPanels = old.OverlayPanels,
            OverlayPanelsBelow = old.OverlayPanelsBelow,
            ToolPaletteVisible = old.ToolPaletteVisible,
            ToolPaletteX = old.ToolPaletteX,
            ToolPaletteY = old.ToolPaletteY,
            TrialEndNoticeShown = old.TrialEndNoticeShown,
            VolumeDepth = old.VolumeDepth,
            VolumeDepthUnit = old.VolumeDepthUnit,
            RecentFiles = old.RecentFiles,
            SessionFiles = old.SessionFiles,
            SessionFront = old.SessionFront,
            SessionSplits = old.SessionSplits,
            FileStates = old.FileStates,
            LastUpdateCheck = old.LastUpdateCheck,
            SkippedUpdateVersion = old.SkippedUpdateVersion,
            SyncServers = old.SyncServers,
            SyncClientId = old.SyncClientId,
            ToolChest = old.ToolChest,
            RecentStamps = old.RecentStamps,
            RecentStencils = old.RecentStencils,
            LegendOptions = old.LegendOptions,
            CompareOptions = old.CompareOptions,
            BatchCompareOptions = old.BatchCompareOptions,
            ResubmittalOptions = old.ResubmittalOptions,
            SavedDigitalIds = old.SavedDigitalIds,
            SealPresets = old.SealPresets,
            SigningWizardProgress = old.SigningWizardProgress,
            PrintChoices = old.PrintChoices,
            PrintLastPrinter = old.PrintLastPrinter,
            ProjectTools = old.ProjectTools,
            InvertDrawing = old.InvertDrawing,
            CommandPaletteRecent = old.CommandPaletteRecent,
            SearchToggles = old.SearchToggles,
            SplitView = old.SplitView,
            SplitRatio = old.SplitRatio,
            ShowLinks = old.ShowLinks,
            ShowSpaces = old.ShowSpaces,
            LinkBorder = old.LinkBorder,
            LinkColour = old.LinkColour,
            SignatureDateBeside = old.SignatureDateBeside,
            StampPictureFolder = old.StampPictureFolder,
            ActiveProfile = old.ActiveProfile,
            ProfileFirm = old.ProfileFirm,
            FirmProfilePath = old.FirmProfilePath,
            FirmProfileApplied = old.FirmProfileApplied,
            ProfileColumns = old.ProfileColumns,
            ProfileStatuses = old.ProfileStatuses,
            ProfileExtras = old.ProfileExtras,
            ListShowModifiedBy = old.ListShowModifiedBy,
            Shortcuts = old.Shortcuts,
            ShortcutsForeign = old.ShortcutsForeign,
            LayoutDefaults = LayoutGeneration,
        };
        if (keepToolDefaults)
        {
            _data.ToolDefaults = old.ToolDefaults;
        }
        // The fill gap is kept whether or not the tool defaults are.
        _data.FillGap = old.FillGap;
        KeepTitleBlockAcrossRestore(old, _data);
        KeepAcrossRestore(old, _data);
        KeepCloudAcrossRestore(old, _data);
        // Save, not SaveQuiet, so the reset is written even after a locked load and Changed fires
        // before the events below.
        Save();
        // This sends the same event shape Counted sends. It is sent directly since a restore is
        // not a single setting, and it respects Quietly the same way.
        if (_quiet == 0)
            ReportUsage("setting_changed", new Dictionary<string, object> { ["setting"] = "restore_defaults" });
        // Listeners on these events read their values again. ToolChest was carried over unchanged,
        // so the cached chest still matches and is not dropped here.
        PenChanged?.Invoke();
        OrthoChanged?.Invoke();
        RulerChanged?.Invoke();
        CheckSpellingChanged?.Invoke();
        ToolsStayOnChanged?.Invoke();
        OcrAutomaticChanged?.Invoke();
        WheelModeChanged?.Invoke();
        TouchPlacingChanged?.Invoke();
        StripStyleChanged?.Invoke();
    }

    /// <summary>The panel arrangement Restore defaults keeps.</summary>
    private static void KeepAcrossRestore(Data old, Data next)
    {
        next.PropertiesCollapsed = old.PropertiesCollapsed;
        next.PropertiesShowEmpty = old.PropertiesShowEmpty;
        next.PropertiesDetached = old.PropertiesDetached;
        next.ListDetached = old.ListDetached;
        next.LayersVisible = old.LayersVisible;
        next.LayersDetached = old.LayersDetached;
        next.LayersHeight = old.LayersHeight;
        next.LayersPanelFrame = old.LayersPanelFrame;
        next.PopOutHintShown = old.PopOutHintShown;
        next.PropertiesPanelFrame = old.PropertiesPanelFrame;
        next.TablePanelFrame = old.TablePanelFrame;
        next.FilmstripHeight = old.FilmstripHeight;
        next.FilmstripWidth = old.FilmstripWidth;
        next.SheetsListThumbnails = old.SheetsListThumbnails;
    }

    /// <summary>The cloud accounts and signing credentials, kept so a reset does not sign anyone out.</summary>
    private static void KeepCloudAcrossRestore(Data old, Data next)
    {
        next.CloudAccounts = old.CloudAccounts;
        next.CloudLastOpen = old.CloudLastOpen;
        next.CloudLastSave = old.CloudLastSave;
        next.CloudCacheBytesNotice = old.CloudCacheBytesNotice;
        next.CloudSigningCredentials = old.CloudSigningCredentials;
    }

    /// <summary>The remembered title block regions, kept apart from what a preferences reset gives away.</summary>
    private static void KeepTitleBlockAcrossRestore(Data old, Data next)
    {
        next.TitleBlockRegions = old.TitleBlockRegions;
        next.TitleBlockRegionsByFile = old.TitleBlockRegionsByFile;
    }

    /// <summary>Re-reads the file, for tests rewriting it out from under a running view.</summary>
    internal static void ReloadForTests()
    {
        // Load resets _loadFailed first, so the result of this read alone decides whether saves
        // are held.
        _data = Load();
        // The chest is read out of that file, so one already open would still be handing back the old copy.
        _chest = null;
    }

    private static string SettingsPath => Path.Combine(AppDataFolder, "settings.json");

    private static Data Load()
    {
        _loadFailed = false;
        // A missing file is a first run, not a failure: nothing is copied aside and saves are
        // allowed.
        if (!File.Exists(SettingsPath)) return NewInstall();
        // Set when the file cannot be opened even after a wait; such a file may still be good, so it is
        // neither copied aside nor overwritten with defaults.
        bool locked = false;
        try
        {
            return ReadFile(SettingsPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Another save is almost always about to finish, so waiting it out beats giving up.
            Thread.Sleep(100);
            // Any failure on the second try, a parse error included, is treated as the file being
            // held open. The file is then neither copied aside nor written over.
            try { return ReadFile(SettingsPath); } catch { locked = true; }
        }
        catch
        {
            // A file that does not read is copied aside below before anything replaces it.
        }
        if (!locked)
        {
            try
            {
                // The stamp is local time to the second, and overwrite is allowed, so a second
                // failure within the same second replaces the first copy.
                File.Copy(SettingsPath, $"{SettingsPath}.corrupt-{DateTime.Now:yyyyMMddHHmmss}", overwrite: true);
            }
            catch { /* nothing more to be done about a file that will not read */ }
        }

        Data? fromBackup = null;
        // The backup is the file File.Replace set aside on a successful save, so it is at least
        // one save behind the main file. A backup that also fails to read is passed over for fresh
        // defaults.
        try { if (File.Exists(SettingsPath + ".bak")) fromBackup = ReadFile(SettingsPath + ".bak"); } catch { }
        _loadFailed = locked;
        if (fromBackup != null)
        {
            return fromBackup;
        }
        var fresh = new Data();
        // Parsing an empty string throws, so SettleLayout finds no stored keys and this fresh set
        // takes all five earlier layout values, unless ALLELIN_LAYOUT_DEFAULTS is 2. A new install,
        // by contrast, starts on the newer layout.
        SettleLayout(fresh, "");
        return fresh;
    }
}
