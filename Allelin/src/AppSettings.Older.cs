/*
 * Keeps every user preference in one in-memory Data object, loaded once from settings.json in the
 * per-user application data folder and written back as a whole after each change. Each public
 * property or setter edits a field of that object and then calls SaveQuiet, which only writes, or
 * Save, which also raises Changed; some setters also raise a narrower event such as LayoutChanged.
 * Many getters pass stored values through outside normalizers or fall back to a default, so a
 * hand-edited or stale file still yields usable values. The tool chest is held sealed on disk and
 * cached opened in memory, and RestoreDefaults rebuilds the object while carrying over layout,
 * history and other listed state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Где живут настройки приложения.</summary>
internal static class AppSettings
{
    /// <summary>
    /// Folder name under the roaming application data folder on Windows; other systems use the
    /// lowercase form chosen in AppDataFolder.
    /// </summary>
    public const string DataFolderName = "Allelin";

    /// <summary>
    /// Caps on the most-recent lists: AddRecent trims RecentFiles to 10 and SetFileState trims
    /// FileStates to 300, dropping the oldest entries at the end.
    /// </summary>
    private const int MaxRecent = 10;
    private const int MaxFileStates = 300;

    /// <summary>
    /// Raised by Save after a write, but not by SaveQuiet, so only the settings that call Save
    /// notify these listeners.
    /// </summary>
    public static event System.Action? Changed;

    /// <summary>
    /// Shape of settings.json: each property is one JSON key, and the initializer values apply
    /// whenever a key is absent from the file. Nullable properties mean "never set" and are
    /// resolved to defaults by the matching public accessors.
    /// </summary>
    private sealed class Data
    {
        public string Theme { get; set; } = "auto";
        public string AuthorName { get; set; } = "";
        public string DefaultScale { get; set; } = Measure.Presets[2].Name;
        public double DefaultPrecision { get; set; } = 16;
        public bool ReopenDocuments { get; set; } = true;
        /// <summary>Минут между снимками несохранённых правок; 0 — выключены.</summary>
        public int AutosaveMinutes { get; set; } = 2;
        public int CompactAfter { get; set; } = 25;
        public bool AutoCheckUpdates { get; set; } = true;
        public bool ShowWelcomeAtLaunch { get; set; } = true;
        /// <summary>Параметры инструментов по умолчанию — как JSON.</summary>
        public Dictionary<string, string> ToolDefaults { get; set; } = new();
        public bool Snap { get; set; } = true;
        public bool ShowCollaborators { get; set; } = true;
        public bool OpenInTabs { get; set; } = true;
        public string? BatchCompareOptions { get; set; }
        public bool BetaCardHidden { get; set; }
        public bool SampleCardHidden { get; set; }
        public bool FormHighlight { get; set; }
        public bool InvertDrawing { get; set; }
        public string SearchToggles { get; set; } = "";
        public string SplitView { get; set; } = "vertical";
        public double SplitRatio { get; set; } = 0.5;
        public bool ShowLinks { get; set; }
        public bool ShowSpaces { get; set; }
        public string LinkBorder { get; set; } = "none";
        public string? LinkColour { get; set; }
        public bool SignatureDateBeside { get; set; }
        public string ActiveProfile { get; set; } = "";
        public string ProfileFirm { get; set; } = "";
        public string FirmProfilePath { get; set; } = "";
        public double FirmProfileApplied { get; set; }
        public List<string> ProfileColumns { get; set; } = new();
        public List<string> ProfileStatuses { get; set; } = new();
        public string ProfileExtras { get; set; } = "";
        public bool ListShowModifiedBy { get; set; }
        public List<string> CommandPaletteRecent { get; set; } = new();
        public double VolumeDepth { get; set; }
        public string VolumeDepthUnit { get; set; } = "ft";
        public List<string> ToolChest { get; set; } = new();
        public string LegendOptions { get; set; } = "";
        public string CompareOptions { get; set; } = "";
        public DateTimeOffset? LastUpdateCheck { get; set; }
        public string SkippedUpdateVersion { get; set; } = "";
        public bool TrialEndNoticeShown { get; set; }
        public int WindowWidth { get; set; } = 1280;
        public int WindowHeight { get; set; } = 860;
        public bool SidebarVisible { get; set; } = true;
        public int SidebarWidth { get; set; } = 220;
        /// <summary>Какая вкладка была открыта.</summary>
        public int SidebarTab { get; set; }
        public bool MarkupsListVisible { get; set; } = true;
        public int MarkupsListHeight { get; set; } = 200;
        public bool PropertiesVisible { get; set; } = true;
        public int PropertiesWidth { get; set; } = 300;
        public int InspectorHeight { get; set; } = 300;
        public bool ListGroupHeaders { get; set; } = true;
        public string SheetsPlacement { get; set; } = "bottom";
        public string OverlayPanels { get; set; } = "auto";
        public int OverlayPanelsBelow { get; set; } = 1280;
        public bool ToolPaletteVisible { get; set; }
        public int? ToolPaletteX { get; set; }
        public int? ToolPaletteY { get; set; }
        public List<string> HiddenColumns { get; set; } = new();
        public List<string> RecentFiles { get; set; } = new();
        public List<string> SessionFiles { get; set; } = new();
        public List<FileMemory> FileStates { get; set; } = new();
        public List<string> SyncServers { get; set; } = new();
        public string SyncClientId { get; set; } = "";
        public JsonObject PrintChoices { get; set; } = new();
        public JsonObject ProjectTools { get; set; } = new();
        public string PrintLastPrinter { get; set; } = "";
        public string RightColumnOrder { get; set; } = "properties";
        public string RowPitch { get; set; } = "comfortable";
        public List<string> PropertiesCollapsed { get; set; } = new();
        public List<string> PropertiesShowEmpty { get; set; } = new();
        public bool PropertiesDetached { get; set; }
        public bool ListDetached { get; set; }
        public bool PopOutHintShown { get; set; }
        public int[]? PropertiesPanelFrame { get; set; }
        public int[]? ListPanelFrame { get; set; }
        public int FilmstripHeight { get; set; } = 104;
        public string SheetsListThumbnails { get; set; } = "medium";
        public System.Collections.Generic.Dictionary<string, string> Shortcuts { get; set; } = new();
        public string ShortcutsForeign { get; set; } = "";
        public System.Collections.Generic.Dictionary<string, bool>? SnapSources { get; set; }
        public string? TakeoffBy { get; set; }
        public bool? CheckSpelling { get; set; }
        public double? FillGap { get; set; }
        public bool? OcrAutomatic { get; set; }
        public bool XlsxSheetPerGroup { get; set; }
        public string? XlsxTakeoffBy { get; set; }
        public string? DigitalSignOptions { get; set; }
        public string? ListViews { get; set; }
        public string? ListView { get; set; }
    }

    /// <summary>
    /// Remembered view position for one document, matched by path through SamePath.
    /// </summary>
    private sealed class FileMemory
    {
        public int Page { get; set; }
        public double Zoom { get; set; }
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// Loaded during static initialization, before _folderForTests can be set, so this first load
    /// always reads the real settings folder.
    /// </summary>
    private static Data _data = Load();
    /// <summary>
    /// Opened form of the sealed ToolChest entries; null until Chest first opens them, and reset to
    /// null whenever _data is replaced so a new object is reopened.
    /// </summary>
    private static List<string>? _chest;
    private static string? _folderForTests;

    public static string AppDataFolder => _folderForTests ?? Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        OperatingSystem.IsWindows() ? DataFolderName : "allelin");

    /// <summary>
    /// Points storage at another folder and starts from defaults without reading that folder;
    /// ReloadForTests reads it afterwards.
    /// </summary>
    internal static void UseFolderForTests(string folder) { _folderForTests = folder; _data = new Data(); _chest = null; }

    /// <summary>
    /// Written with SaveQuiet, so a change here does not raise Changed.
    /// </summary>
    public static BatchCompareSettings BatchCompareOptions { get => BatchCompareSettings.Parse(_data.BatchCompareOptions); set { _data.BatchCompareOptions = value.ToJson(); SaveQuiet(); } }

    public static string Theme { get => _data.Theme; set { _data.Theme = value; Save(); } }
    public static string AuthorName { get => _data.AuthorName; set { _data.AuthorName = value; Save(); } }

    /// <summary>Имя автора в истории правок; пустое — имя пользователя системы.</summary>
    public static string Author
    {
        get
        {
            // Trimming makes a whitespace-only name count as empty, e.g. "  " falls back to
            // Environment.UserName.
            var name = AuthorName.Trim();
            return name.Length > 0 ? name : System.Environment.UserName;
        }
    }

    public static string DefaultScale { get => _data.DefaultScale; set { _data.DefaultScale = value; Save(); } }
    public static double DefaultPrecision { get => _data.DefaultPrecision; set { _data.DefaultPrecision = value; Save(); } }
    public static bool ReopenDocuments { get => _data.ReopenDocuments; set { _data.ReopenDocuments = value; Save(); } }
    /// <summary>
    /// Clamped on both write and read so a negative value in the file also comes back as 0; for
    /// example, setting -5 stores 0, which turns autosave off.
    /// </summary>
    public static int AutosaveMinutes { get => System.Math.Max(0, _data.AutosaveMinutes); set { _data.AutosaveMinutes = System.Math.Max(0, value); Save(); } }
    public static int CompactAfter { get => System.Math.Max(0, _data.CompactAfter); set { _data.CompactAfter = System.Math.Max(0, value); Save(); } }
    public static bool AutoCheckUpdates { get => _data.AutoCheckUpdates; set { _data.AutoCheckUpdates = value; Save(); } }
    public static bool ShowWelcomeAtLaunch { get => _data.ShowWelcomeAtLaunch; set { _data.ShowWelcomeAtLaunch = value; SaveQuiet(); } }
    public static bool Snap { get => _data.Snap; set { _data.Snap = value; Save(); } }
    public static bool ShowCollaborators { get => _data.ShowCollaborators; set { _data.ShowCollaborators = value; Save(); } }
    public static bool OpenInTabs { get => _data.OpenInTabs; set { _data.OpenInTabs = value; Save(); } }
    public static bool BetaCardHidden { get => _data.BetaCardHidden; set { _data.BetaCardHidden = value; SaveQuiet(); } }
    public static bool SampleCardHidden { get => _data.SampleCardHidden; set { _data.SampleCardHidden = value; SaveQuiet(); } }
    public static bool FormHighlight { get => _data.FormHighlight; set { _data.FormHighlight = value; Save(); } }
    public static bool InvertDrawing { get => _data.InvertDrawing; set { _data.InvertDrawing = value; Save(); } }

    /// <summary>
    /// Read and write pass through the same two helpers, so whatever the file holds, callers see a
    /// value produced by the same conversion.
    /// </summary>
    public static string SplitView { get => SplitSetting.Key(SplitSetting.Orientation(_data.SplitView)); set { _data.SplitView = SplitSetting.Key(SplitSetting.Orientation(value)); SaveQuiet(); } }
    public static double SplitRatio { get => SplitSetting.Ratio(_data.SplitRatio); set { _data.SplitRatio = SplitSetting.Ratio(value); SaveQuiet(); } }
    public static string SearchToggles { get => _data.SearchToggles; set { _data.SearchToggles = value; SaveQuiet(); } }
    public static bool ShowLinks { get => _data.ShowLinks; set { _data.ShowLinks = value; Save(); } }
    public static bool ShowSpaces { get => _data.ShowSpaces; set { _data.ShowSpaces = value; Save(); } }
    public static string LinkBorder { get => Links.BorderKey(_data.LinkBorder); set { _data.LinkBorder = Links.BorderKey(value); SaveQuiet(); } }
    /// <summary>
    /// The setter stores the string unchecked; the getter returns it only when Styles.Rgb can parse
    /// it, otherwise null.
    /// </summary>
    public static string? LinkColour { get => Styles.Rgb(_data.LinkColour).HasValue ? _data.LinkColour : null; set { _data.LinkColour = value; SaveQuiet(); } }

    public static bool SignatureDateBeside { get => _data.SignatureDateBeside; set { _data.SignatureDateBeside = value; SaveQuiet(); } }

    public static IReadOnlyList<string> CommandPaletteRecent => _data.CommandPaletteRecent;

    public static void NoteCommandPaletteRecent(string id)
    {
        // PaletteRecents.Note returns the list to keep, which replaces the stored one.
        _data.CommandPaletteRecent = PaletteRecents.Note(_data.CommandPaletteRecent, id);
        SaveQuiet();
    }

    /// <summary>
    /// NaN, infinity, zero or negative stored depths read as 0.
    /// </summary>
    public static double VolumeDepth => double.IsFinite(_data.VolumeDepth) && _data.VolumeDepth > 0 ? _data.VolumeDepth : 0;
    public static string VolumeDepthUnit => Measure.DepthUnits.Contains(_data.VolumeDepthUnit) ? _data.VolumeDepthUnit : "ft";

    public static void SetVolumeDepth(double depth, string unit)
    {
        // Invalid input is ignored silently rather than stored, so the stored pair is either valid
        // or the 0 / "ft" reset state.
        if (!double.IsFinite(depth) || depth <= 0 || !Measure.DepthUnits.Contains(unit)) return;
        // An unchanged pair returns early, so Changed fires only on a real change.
        if (depth == _data.VolumeDepth && unit == _data.VolumeDepthUnit) return;
        _data.VolumeDepth = depth;
        _data.VolumeDepthUnit = unit;
        Save();
    }

    /// <summary>
    /// Resets to the same 0 / "ft" pair that Data starts with; already-reset values skip the save
    /// and the event.
    /// </summary>
    public static void ClearVolumeDepth() { if (_data.VolumeDepth == 0 && _data.VolumeDepthUnit == "ft") return; _data.VolumeDepth = 0; _data.VolumeDepthUnit = "ft"; Save(); }

    public static LegendSettings LegendOptions { get => LegendSettings.Parse(_data.LegendOptions); set { _data.LegendOptions = value.ToJson(); SaveQuiet(); } }

    public static CompareSettings CompareOptions(int sheetCount) => CompareSettings.Parse(_data.CompareOptions, sheetCount);

    public static void SetCompareOptions(CompareSettings options) { _data.CompareOptions = options.ToJson(); SaveQuiet(); }

    /// <summary>
    /// A stored node that is not a JSON object reads as null, the same as an unknown printer.
    /// </summary>
    public static JsonObject? PrintChoicesFor(string printer) => _data.PrintChoices.TryGetPropertyValue(printer, out var node) ? node as JsonObject : null;

    public static string PrintLastPrinter => _data.PrintLastPrinter;

    public static void SetPrintChoices(string printer, JsonObject choices)
    {
        // Stores the caller's object itself and records this printer as the last one used.
        _data.PrintChoices[printer] = choices;
        _data.PrintLastPrinter = printer;
        SaveQuiet();
    }

    public static IReadOnlyList<string> ToolChestEntries => Chest;

    /// <summary>
    /// Opens the sealed entries once and caches them. When OpenAll reports migrated entries, they
    /// are resealed and saved only if the sealed form actually differs, so reading the chest does
    /// not rewrite the file each time.
    /// </summary>
    private static List<string> Chest
    {
        get
        {
            if (_chest != null) return _chest;
            _chest = SignatureVault.OpenAll(_data.ToolChest, out var migrated);
            if (migrated)
            {
                var resealed = SignatureVault.SealAll(_chest);
                if (!resealed.SequenceEqual(_data.ToolChest, System.StringComparer.Ordinal))
                {
                    _data.ToolChest = resealed;
                    SaveQuiet();
                }
            }
            return _chest;
        }
    }

    /// <summary>
    /// Keeps the opened cache and the sealed stored list in step; every chest mutation goes through
    /// here and ends with Save, so Changed fires.
    /// </summary>
    private static void StoreChest(List<string> next)
    {
        _chest = next;
        _data.ToolChest = SignatureVault.SealAll(next);
        Save();
    }

    public static void AddToolChestEntry(string json) => StoreChest([.. Chest, json]);

    public static void AddToolChestEntries(IEnumerable<string> json)
    {
        // Blank and whitespace-only entries are dropped; if none remain, nothing is stored or
        // raised.
        var clean = json.Where(j => !string.IsNullOrWhiteSpace(j)).ToList();
        if (clean.Count > 0) StoreChest([.. Chest, .. clean]);
    }

    public static void SetToolChestEntries(IEnumerable<string> json)
    {
        var clean = json.Where(j => !string.IsNullOrWhiteSpace(j)).ToList();
        // The same entries in the same order compare equal ordinally, which skips the write and
        // the Changed event.
        if (clean.SequenceEqual(Chest, StringComparer.Ordinal)) return;
        StoreChest(clean);
    }

    public static void RemoveToolChestSet(string set)
    {
        // ToolChest.WithoutSet returns the kept entries; an unchanged count means nothing matched
        // the set, so nothing is saved.
        var next = ToolChest.WithoutSet(Chest, set);
        if (next.Count == Chest.Count) return;
        StoreChest(next);
    }

    /// <summary>
    /// Out-of-range indexes are ignored. The cache is copied before removal so it only changes
    /// through StoreChest.
    /// </summary>
    public static void RemoveToolChestEntry(int index) { if (index < 0 || index >= Chest.Count) return; var next = Chest.ToList(); next.RemoveAt(index); StoreChest(next); }

    /// <summary>
    /// The sealed, on-disk form of the chest, as opposed to the opened form in ToolChestEntries.
    /// </summary>
    internal static IReadOnlyList<string> StoredToolChestEntries => _data.ToolChest;

    public static JsonObject? ProjectToolsCache(string key)
        => _data.ProjectTools.TryGetPropertyValue(key, out var node) ? node as JsonObject : null;

    public static void SetProjectToolsCache(string key, JsonObject? entry)
    {
        // Current and new entries are compared as JSON text, so an equal entry or removing an
        // absent key causes no write.
        var current = _data.ProjectTools.TryGetPropertyValue(key, out var node)
            ? node?.ToJsonString() : null;
        if (current == entry?.ToJsonString()) return;
        if (entry == null) _data.ProjectTools.Remove(key);
        else _data.ProjectTools[key] = entry.DeepClone();
        SaveQuiet();
    }

    public static string ToolDefault(string tool)
        => _data.ToolDefaults.GetValueOrDefault(tool) ?? "";

    public static void SetToolDefault(string tool, string json)
    {
        // The JSON first goes through Standards.EnforceStoredJson; if the result is blank, the
        // tool's entry is removed instead of storing an empty value.
        json = Standards.EnforceStoredJson(tool, json);
        if (string.IsNullOrWhiteSpace(json)) _data.ToolDefaults.Remove(tool);
        else _data.ToolDefaults[tool] = json.Trim();
        Save();
    }

    public static IReadOnlyList<string> ToolDefaultTools
        => _data.ToolDefaults.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

    public static JsonObject? ToolStyle(string tool)
        => Styles.Validate(ToolDefault(tool), out var style) != null ? null : style;

    public static void SetToolStyle(string tool, JsonObject? style)
        => SetToolDefault(tool, style is { Count: > 0 } ? style.ToJsonString() : "");

    public static void MergeToolStyle(string tool, JsonObject? @partial)
        => SetToolStyle(tool, Styles.Merge(new[] { ToolStyle(tool), @partial }));

    /// <summary>
    /// An unknown stored preset name falls back to the third preset, the same one Data uses as its
    /// default.
    /// </summary>
    public static Scale DefaultScaleValue => (Measure.FindPreset(DefaultScale) ?? Measure.Presets[2]).ToScale(DefaultPrecision);

    public static DateTimeOffset? LastUpdateCheck { get => _data.LastUpdateCheck; set { _data.LastUpdateCheck = value; SaveQuiet(); } }
    public static string SkippedUpdateVersion { get => _data.SkippedUpdateVersion; set { _data.SkippedUpdateVersion = value; SaveQuiet(); } }
    public static bool TrialEndNoticeShown { get => _data.TrialEndNoticeShown; set { _data.TrialEndNoticeShown = value; SaveQuiet(); } }

    public static int WindowWidth { get => _data.WindowWidth; set { _data.WindowWidth = value; SaveQuiet(); } }
    public static int WindowHeight { get => _data.WindowHeight; set { _data.WindowHeight = value; SaveQuiet(); } }
    public static bool SidebarVisible { get => _data.SidebarVisible; set { _data.SidebarVisible = value; SaveQuiet(); } }
    public static int SidebarWidth { get => _data.SidebarWidth; set { _data.SidebarWidth = value; SaveQuiet(); } }
    public static int SidebarTab { get => _data.SidebarTab; set { _data.SidebarTab = value; SaveQuiet(); } }
    public static bool MarkupsListVisible { get => _data.MarkupsListVisible; set { _data.MarkupsListVisible = value; SaveQuiet(); } }
    public static int MarkupsListHeight { get => _data.MarkupsListHeight; set { _data.MarkupsListHeight = value; SaveQuiet(); } }
    public static bool PropertiesVisible { get => _data.PropertiesVisible; set { _data.PropertiesVisible = value; SaveQuiet(); } }
    public static int PropertiesWidth { get => _data.PropertiesWidth; set { _data.PropertiesWidth = value; SaveQuiet(); } }
    public static int InspectorHeight { get => _data.InspectorHeight; set { _data.InspectorHeight = value; SaveQuiet(); } }
    public static bool ListGroupHeaders { get => _data.ListGroupHeaders; set { _data.ListGroupHeaders = value; SaveQuiet(); } }

    /// <summary>
    /// Layout setters save quietly and then raise LayoutChanged, so layout listeners are told even
    /// though Changed is not raised.
    /// </summary>
    public static string SheetsPlacement { get => PanelLayout.Placement(_data.SheetsPlacement); set { _data.SheetsPlacement = PanelLayout.Placement(value); SaveQuiet(); LayoutChanged?.Invoke(); } }
    public static bool SheetsAtBottom => SheetsPlacement == "bottom";
    public static string OverlayPanels { get => PanelLayout.Overlay(_data.OverlayPanels); set { _data.OverlayPanels = PanelLayout.Overlay(value); SaveQuiet(); LayoutChanged?.Invoke(); } }
    public static int OverlayPanelsBelow { get => PanelLayout.OverlayBelow(_data.OverlayPanelsBelow); set { _data.OverlayPanelsBelow = PanelLayout.OverlayBelow(value); SaveQuiet(); LayoutChanged?.Invoke(); } }
    public static event System.Action? LayoutChanged;

    public static bool ToolPaletteVisible { get => _data.ToolPaletteVisible; set { _data.ToolPaletteVisible = value; SaveQuiet(); } }

    public static (int X, int Y)? ToolPaletteLocation
    {
        // A location exists only when both coordinates are stored; a null value clears both.
        get => _data.ToolPaletteX is int x && _data.ToolPaletteY is int y ? (x, y) : null;
        set { _data.ToolPaletteX = value?.X; _data.ToolPaletteY = value?.Y; SaveQuiet(); }
    }

    public static IReadOnlyCollection<string> HiddenColumns => _data.HiddenColumns;

    public static void SetColumnHidden(string key, bool hidden)
    {
        // Removing first keeps a key from being listed twice when it is hidden again.
        _data.HiddenColumns.Remove(key);
        if (hidden) _data.HiddenColumns.Add(key);
        SaveQuiet();
    }

    /// <summary>
    /// Null is stored as "", keeping these string settings non-null.
    /// </summary>
    public static string ActiveProfile { get => _data.ActiveProfile; set { _data.ActiveProfile = value ?? ""; Save(); } }
    public static string ProfileFirm { get => _data.ProfileFirm; set { _data.ProfileFirm = value ?? ""; SaveQuiet(); } }
    public static string FirmProfilePath { get => _data.FirmProfilePath; set { _data.FirmProfilePath = value ?? ""; Save(); } }
    public static double FirmProfileApplied { get => _data.FirmProfileApplied; set { _data.FirmProfileApplied = value; SaveQuiet(); } }
    public static IReadOnlyList<string> ProfileColumns => _data.ProfileColumns;
    public static IReadOnlyList<string> ProfileStatuses => _data.ProfileStatuses;
    public static string ProfileExtras => _data.ProfileExtras;

    public static void SetProfileLists(IEnumerable<string> columns, IEnumerable<string> statuses, string? extras)
    {
        // Blank column and status names are dropped before storing.
        _data.ProfileColumns = columns.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        _data.ProfileStatuses = statuses.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        _data.ProfileExtras = extras ?? "";
        Save();
    }

    public static bool ListShowModifiedBy
    {
        get => _data.ListShowModifiedBy;
        set { _data.ListShowModifiedBy = value; SaveQuiet(); }
    }

    public static IReadOnlyList<string> SyncServerList => _data.SyncServers;

    public static void RememberSyncServer(string server) { _data.SyncServers = SyncServers.Remember(_data.SyncServers, server); SaveQuiet(); }

    public static void ForgetSyncServer(string server) { _data.SyncServers = SyncServers.Forget(_data.SyncServers, server); SaveQuiet(); }

    public static string SyncClientId
    {
        get
        {
            // An empty id means none has been created yet; one is made on first read and saved,
            // and RestoreDefaults carries it over, so it stays stable.
            if (_data.SyncClientId.Length == 0)
            {
                _data.SyncClientId = SyncServers.NewClientId(OperatingSystem.IsWindows() ? "win" : "linux");
                SaveQuiet();
            }
            return _data.SyncClientId;
        }
    }

    public static IReadOnlyList<string> RecentFiles => _data.RecentFiles;

    public static void AddRecent(string path)
    {
        // Earlier entries for the same path are removed so the file moves to the front. With 10
        // entries, adding a new path gives 11 and RemoveRange(10, 1) drops the oldest.
        _data.RecentFiles.RemoveAll(p => SamePath(p, path));
        _data.RecentFiles.Insert(0, path);
        if (_data.RecentFiles.Count > MaxRecent) _data.RecentFiles.RemoveRange(MaxRecent, _data.RecentFiles.Count - MaxRecent);
        SaveQuiet();
    }

    public static void RemoveRecent(string path) { _data.RecentFiles.RemoveAll(p => SamePath(p, path)); SaveQuiet(); }

    public static void ClearRecent() { _data.RecentFiles.Clear(); SaveQuiet(); }

    public static IReadOnlyList<string> SessionFiles => _data.SessionFiles;

    /// <summary>
    /// Stores a snapshot, so later changes to the caller's sequence have no effect.
    /// </summary>
    public static void SetSessionFiles(IEnumerable<string> paths) { _data.SessionFiles = paths.ToList(); SaveQuiet(); }

    public static (int Page, double Zoom)? FileState(string path)
    {
        // Returns the first match, which is the most recent because SetFileState inserts at index
        // 0 after removing older matches.
        var f = _data.FileStates.Find(f => SamePath(f.Path, path));
        return f is null ? null : (f.Page, f.Zoom);
    }

    public static void SetFileState(string path, int page, double zoom)
    {
        _data.FileStates.RemoveAll(f => SamePath(f.Path, path));
        _data.FileStates.Insert(0, new FileMemory { Path = path, Page = page, Zoom = zoom });
        // Same trimming as AddRecent, with a cap of 300 paths.
        if (_data.FileStates.Count > MaxFileStates) _data.FileStates.RemoveRange(MaxFileStates, _data.FileStates.Count - MaxFileStates);
        SaveQuiet();
    }

    public static bool SamePath(string a, string b)
        => string.Equals(a, b, OperatingSystem.IsWindows() ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal);

    /// <summary>
    /// Builds a fresh Data and copies the listed window, history, profile, chest and view fields
    /// from the old object; everything else returns to its initializer default. ToolDefaults are
    /// reset unless keepToolDefaults is true. Only Changed is raised, not the narrower events.
    /// </summary>
    public static void RestoreDefaults(bool keepToolDefaults = false)
    {
        var keep = _data;
        _data = new Data
        {
            WindowWidth = keep.WindowWidth, WindowHeight = keep.WindowHeight,
            SidebarVisible = keep.SidebarVisible, SidebarWidth = keep.SidebarWidth,
            SidebarTab = keep.SidebarTab,
            MarkupsListVisible = keep.MarkupsListVisible, MarkupsListHeight = keep.MarkupsListHeight,
            PropertiesVisible = keep.PropertiesVisible, PropertiesWidth = keep.PropertiesWidth,
            HiddenColumns = keep.HiddenColumns, InspectorHeight = keep.InspectorHeight,
            ListGroupHeaders = keep.ListGroupHeaders, SheetsPlacement = keep.SheetsPlacement, OverlayPanels = keep.OverlayPanels, OverlayPanelsBelow = keep.OverlayPanelsBelow,
            ToolPaletteVisible = keep.ToolPaletteVisible, ToolPaletteX = keep.ToolPaletteX, ToolPaletteY = keep.ToolPaletteY,
            TrialEndNoticeShown = keep.TrialEndNoticeShown,
            VolumeDepth = keep.VolumeDepth, VolumeDepthUnit = keep.VolumeDepthUnit,
            RecentFiles = keep.RecentFiles, SessionFiles = keep.SessionFiles, FileStates = keep.FileStates,
            LastUpdateCheck = keep.LastUpdateCheck, SkippedUpdateVersion = keep.SkippedUpdateVersion,
            SyncServers = keep.SyncServers,
            SyncClientId = keep.SyncClientId,
            ToolChest = keep.ToolChest, LegendOptions = keep.LegendOptions, CompareOptions = keep.CompareOptions,
            BatchCompareOptions = keep.BatchCompareOptions,
            PrintChoices = keep.PrintChoices, PrintLastPrinter = keep.PrintLastPrinter,
            ProjectTools = keep.ProjectTools,
            InvertDrawing = keep.InvertDrawing, CommandPaletteRecent = keep.CommandPaletteRecent, SearchToggles = keep.SearchToggles,
            SplitView = keep.SplitView, SplitRatio = keep.SplitRatio, ShowLinks = keep.ShowLinks, ShowSpaces = keep.ShowSpaces,
            LinkBorder = keep.LinkBorder, LinkColour = keep.LinkColour, SignatureDateBeside = keep.SignatureDateBeside,
            ActiveProfile = keep.ActiveProfile, ProfileFirm = keep.ProfileFirm, FirmProfilePath = keep.FirmProfilePath, FirmProfileApplied = keep.FirmProfileApplied,
            ProfileColumns = keep.ProfileColumns, ProfileStatuses = keep.ProfileStatuses, ProfileExtras = keep.ProfileExtras, ListShowModifiedBy = keep.ListShowModifiedBy,
            Shortcuts = keep.Shortcuts, ShortcutsForeign = keep.ShortcutsForeign,
        };
        // The dictionary object is carried over as is, not copied.
        if (keepToolDefaults) _data.ToolDefaults = keep.ToolDefaults;
        KeepAcrossRestore(keep, _data);
        Save();
    }

    /// <summary>
    /// Carries the detachable-panel and thumbnail settings into the rebuilt object as well.
    /// </summary>
    private static void KeepAcrossRestore(Data old, Data next)
    {
        next.PropertiesCollapsed = old.PropertiesCollapsed;
        next.PropertiesShowEmpty = old.PropertiesShowEmpty;
        next.PropertiesDetached = old.PropertiesDetached;
        next.ListDetached = old.ListDetached;
        next.PopOutHintShown = old.PopOutHintShown;
        next.PropertiesPanelFrame = old.PropertiesPanelFrame;
        next.ListPanelFrame = old.ListPanelFrame;
        next.FilmstripHeight = old.FilmstripHeight;
        next.SheetsListThumbnails = old.SheetsListThumbnails;
    }

    /// <summary>
    /// Rereads the file from the current folder and drops the opened chest so it is reopened from
    /// the new data.
    /// </summary>
    internal static void ReloadForTests() { _data = Load(); _chest = null; }

    private static string SettingsPath => Path.Combine(AppDataFolder, "settings.json");

    private static Data Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A JSON null, either for the whole document or for one key, would leave nulls
                // behind; the ??= lines restore the defaults that the accessors expect to be
                // non-null.
                var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(SettingsPath)) ?? new Data();
                d.Theme ??= "auto";
                d.AuthorName ??= "";
                d.DefaultScale ??= Measure.Presets[2].Name;
                d.ToolDefaults ??= new();
                d.ToolChest ??= new();
                d.LegendOptions ??= "";
                d.CompareOptions ??= "";
                // Blank chest entries are dropped at load, before Chest opens them.
                d.ToolChest.RemoveAll(string.IsNullOrWhiteSpace);
                d.SkippedUpdateVersion ??= "";
                d.HiddenColumns ??= new();
                d.RecentFiles ??= new();
                d.SessionFiles ??= new();
                d.FileStates ??= new();
                d.SyncServers ??= new();
                d.SyncClientId ??= "";
                d.PrintChoices ??= new();
                d.PrintLastPrinter ??= "";
                d.VolumeDepthUnit ??= "ft";
                d.CommandPaletteRecent ??= new();
                d.ActiveProfile ??= "";
                d.ProfileFirm ??= "";
                d.FirmProfilePath ??= "";
                d.ProfileColumns ??= new();
                d.ProfileStatuses ??= new();
                d.ProfileExtras ??= "";
                return d;
            }
        }
        catch { }
        return new Data();
    }

    private static void SaveQuiet()
    {
        try
        {
            // The whole object is written to a .tmp file and then moved over settings.json, so an
            // interrupted write leaves the previous file in place. Any failure is swallowed, and
            // the in-memory values stay changed.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var path = SettingsPath + ".tmp";
            File.WriteAllText(path, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(path, SettingsPath, true);
        }
        catch { }
    }

    private static void Save() { SaveQuiet(); Changed?.Invoke(); }

    /// <summary>
    /// Null means never set and reads as true. Setting the current effective value returns early,
    /// so CheckSpellingChanged fires only on a real change; setting true while unset leaves it
    /// null.
    /// </summary>
    public static bool CheckSpelling { get => _data.CheckSpelling ?? true; set { if ((_data.CheckSpelling ?? true) == value) return; _data.CheckSpelling = value; SaveQuiet(); CheckSpellingChanged?.Invoke(); } }
    public static event System.Action? CheckSpellingChanged;

    /// <summary>
    /// Unset reads as 4. Values are clamped by DynamicFillRules before comparing and storing, so a
    /// value that clamps to the current one causes no save or event.
    /// </summary>
    public static double FillGap { get => _data.FillGap is { } gap ? DynamicFillRules.Clamp(gap) : 4; set { var next = DynamicFillRules.Clamp(value); if (_data.FillGap is { } cur && DynamicFillRules.Clamp(cur) == next) return; _data.FillGap = next; SaveQuiet(); FillGapChanged?.Invoke(); } }
    public static event System.Action? FillGapChanged;

    /// <summary>
    /// Null reads as false; writes that keep the effective value are skipped, as with
    /// CheckSpelling.
    /// </summary>
    public static bool OcrAutomatic { get => _data.OcrAutomatic ?? false; set { if ((_data.OcrAutomatic ?? false) == value) return; _data.OcrAutomatic = value; SaveQuiet(); OcrAutomaticChanged?.Invoke(); } }
    public static event System.Action? OcrAutomaticChanged;

    /// <summary>
    /// Unlike most layout setters, these call Save, so both Changed and LayoutChanged are raised.
    /// </summary>
    public static string RightColumnOrder { get => RightColumnRules.Order(_data.RightColumnOrder); set { _data.RightColumnOrder = RightColumnRules.Order(value); Save(); LayoutChanged?.Invoke(); } }
    public static string RowPitch { get => RightColumnRules.Pitch(_data.RowPitch); set { _data.RowPitch = RightColumnRules.Pitch(value); Save(); LayoutChanged?.Invoke(); } }

    /// <summary>
    /// The setter stores a list copy of the normalized ids; both lists raise SectionsChanged.
    /// </summary>
    public static IReadOnlyList<string> PropertiesCollapsed { get => PropertiesSections.Ids(_data.PropertiesCollapsed); set { _data.PropertiesCollapsed = PropertiesSections.Ids(value).ToList(); SaveQuiet(); SectionsChanged?.Invoke(); } }

    public static IReadOnlyList<string> PropertiesShowEmpty { get => PropertiesSections.Ids(_data.PropertiesShowEmpty); set { _data.PropertiesShowEmpty = PropertiesSections.Ids(value).ToList(); SaveQuiet(); SectionsChanged?.Invoke(); } }
    public static event System.Action? SectionsChanged;

    public static bool PropertiesDetached { get => _data.PropertiesDetached; set { _data.PropertiesDetached = value; SaveQuiet(); LayoutChanged?.Invoke(); } }
    public static bool ListDetached { get => _data.ListDetached; set { _data.ListDetached = value; SaveQuiet(); LayoutChanged?.Invoke(); } }

    public static bool PopOutHintShown { get => _data.PopOutHintShown; set { if (_data.PopOutHintShown == value) return; _data.PopOutHintShown = value; SaveQuiet(); } }

    public static (int X, int Y, int W, int H)? PanelFrame(ColumnSection section)
    {
        var frame = section == ColumnSection.Properties ? _data.PropertiesPanelFrame : _data.ListPanelFrame;
        // Only an array of exactly four numbers counts as a frame; any other stored shape reads as
        // none.
        return frame is { Length: 4 } ? (frame[0], frame[1], frame[2], frame[3]) : null;
    }

    public static void SetPanelFrame(ColumnSection section, (int X, int Y, int W, int H) frame)
    {
        var raw = new[] { frame.X, frame.Y, frame.W, frame.H };
        if (section == ColumnSection.Properties) _data.PropertiesPanelFrame = raw; else _data.ListPanelFrame = raw;
        SaveQuiet();
    }

    /// <summary>
    /// Both sides are compared after StripSizing.StoredHeight, so only a change in the normalized
    /// height saves and raises ThumbnailSizeChanged.
    /// </summary>
    public static int FilmstripHeight { get => StripSizing.StoredHeight(_data.FilmstripHeight); set { var next = StripSizing.StoredHeight(value); if (next == StripSizing.StoredHeight(_data.FilmstripHeight)) return; _data.FilmstripHeight = next; SaveQuiet(); ThumbnailSizeChanged?.Invoke(); } }
    /// <summary>
    /// Stored as its key string and parsed on each read; an unchanged size returns early.
    /// </summary>
    public static ListThumbnailSize SheetsListThumbnails { get => ListThumbnails.Parse(_data.SheetsListThumbnails); set { if (value == ListThumbnails.Parse(_data.SheetsListThumbnails)) return; _data.SheetsListThumbnails = ListThumbnails.Key(value); SaveQuiet(); ThumbnailSizeChanged?.Invoke(); } }
    public static event System.Action? ThumbnailSizeChanged;

    public static event System.Action? ShortcutsChanged;

    public static IReadOnlyDictionary<string, string> ShortcutOverrides =>
        _data.Shortcuts ?? new Dictionary<string, string>();

    public static string ShortcutsForeign => _data.ShortcutsForeign ?? "";

    public static void SetShortcuts(IReadOnlyDictionary<string, string> overrides, string? foreignJson = null)
    {
        // A null foreignJson keeps the stored value. Changed is raised by Save before
        // ShortcutsChanged.
        _data.Shortcuts = KeyCatalog.Shared.Clean(overrides);
        if (foreignJson != null) _data.ShortcutsForeign = foreignJson;
        Save();
        ShortcutsChanged?.Invoke();
    }

    public static IReadOnlyDictionary<string, bool> SnapSources
    {
        get => SnapModel.Normalize(_data.SnapSources);
        // Stored as a plain dictionary copy of the normalized map; a null stored value is passed
        // to SnapModel.Normalize as is.
        set { _data.SnapSources = SnapModel.Normalize(value).ToDictionary(p => p.Key, p => p.Value); Save(); }
    }

    public static bool XlsxSheetPerGroup { get => _data.XlsxSheetPerGroup; set { _data.XlsxSheetPerGroup = value; SaveQuiet(); } }
    public static string? XlsxTakeoffBy { get => _data.XlsxTakeoffBy; set { _data.XlsxTakeoffBy = value; SaveQuiet(); } }
    public static string? TakeoffBy { get => _data.TakeoffBy; set { _data.TakeoffBy = value; SaveQuiet(); } }
    public static JsonObject DigitalSignOptions
    {
        get
        {
            // Missing, malformed or non-object JSON reads as an empty object. Each read parses a
            // new object, so edits are kept only when assigned back through the setter.
            try { return JsonNode.Parse(_data.DigitalSignOptions ?? "{}") as JsonObject ?? new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }
        set { _data.DigitalSignOptions = value.ToJsonString(); SaveQuiet(); }
    }

    public static string ListViewsJson
    {
        // Unset reads as an empty string, as does ListView.
        get => _data.ListViews ?? "";
        set { _data.ListViews = value; SaveQuiet(); }
    }

    public static string ListView { get => _data.ListView ?? ""; set { _data.ListView = value; SaveQuiet(); } }
}
