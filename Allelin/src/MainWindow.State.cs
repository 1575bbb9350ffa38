/*
 * Declares the state that the parts of the partial MainWindow class share, and the constructor
 * that builds one document window. Most widgets, menus, form rows and collections are created by
 * field initializers, and a few defaults are read once from AppSettings. The constructor joins a
 * TabHost and starts a one-shot model timer. It builds the actions, toolbar, panels and status
 * band, then assembles them under a header inside a ToolbarView and subscribes to settings,
 * edition and copy events. Finally it loads the viewer page into the web view, opens the given
 * path if there is one and refreshes the title, toolbar, status bar, menus and shortcuts.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using Gio;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Field initializers like this one run before the constructor body, so every widget created
    /// here already exists when the Build methods in the constructor run.
    /// </summary>
    private readonly Overlay _rootOverlay = Overlay.New();
    private readonly SimpleActionGroup _actionGroup = SimpleActionGroup.New();
    /// <summary>
    /// Starts as an empty string rather than null, so it can be compared or shown without a null
    /// check.
    /// </summary>
    private string _axLaunchPane = "";
    private readonly Box _bandSelection = Box.New(Orientation.Horizontal, 0);
    private readonly Box _bandPresence = Box.New(Orientation.Horizontal, 0);
    private readonly Box _bandGlyphsStart = Box.New(Orientation.Horizontal, 0);
    private readonly HashSet<Widget> _bandOwnerHidden = new();
    private readonly HashSet<Widget> _bandDropped = new();
    /// <summary>
    /// Pairs each band toggle button with a string; the next field records an integer width for
    /// each button, keyed by the button itself.
    /// </summary>
    private readonly List<(ToggleButton, string)> _bandWords = new();
    private readonly Dictionary<ToggleButton, int> _bandWordWidth = new();
    private string _bandLine = "";
    private readonly OutlineSession _outlineSession = new();
    private IReadOnlyList<BookmarkRow> _bookmarks = Array.Empty<BookmarkRow>();
    private readonly ListView _bookmarkList = ListView.New(null, null);
    private readonly SearchEntry _bookmarkFilter = SearchEntry.New();
    private readonly Box _bookmarkTools = Box.New(Orientation.Horizontal, 2);
    private readonly MenuButton _bookmarkMoreButton = MenuButton.New();
    /// <summary>
    /// Maps outline nodes to string keys; the next field maps keys back to nodes, so a lookup can
    /// go either way.
    /// </summary>
    private readonly Dictionary<OutlineNode, string> _bookmarkKeys = new();
    private readonly Dictionary<string, OutlineNode> _bookmarkByKey = new();
    private readonly Dictionary<nint, BookmarkWidgets> _bookmarkRows = new();
    private readonly Menu _bookmarkMenuModel = Menu.New();
    private readonly Menu _bookmarkMoreModel = Menu.New();
    /// <summary>
    /// Starts as DocumentModel.Empty rather than null; the crash-log callback in the constructor
    /// reads _model.Markups.Count, and it can do so before any document is loaded.
    /// </summary>
    private DocumentModel _model = DocumentModel.Empty;
    private List<MarkupRow> _rows = new();
    /// <summary>
    /// ToList gives this field its own copy of MarkupTable.FixedColumns, so adding or removing
    /// columns here leaves both the source and _listColumns unchanged.
    /// </summary>
    private List<MarkupColumn> _columns = MarkupTable.FixedColumns.ToList();
    /// <summary>
    /// Each waiter is a TaskCompletionSource without a result type, so completing it only signals
    /// that the event happened; the list can hold any number of pending waiters, including none.
    /// </summary>
    private readonly List<System.Threading.Tasks.TaskCompletionSource> _modelLoadedWaiters = new();
    private string _cloudNote = "";
    private readonly List<ColumnRow> _columnRowsTyped = new();
    private readonly FormAction _inspCutouts = InfoRow("Cut-outs");
    private readonly FormSwitch _inspCutoutEdges = SwitchRow("Cut-out edges in perimeter");
    private string _compactNote = "";
    private readonly WindowTitle _title = WindowTitle.New("", "");
    private readonly Stack _docStack = Stack.New();
    private readonly Box _webHost = Box.New(Orientation.Vertical, 0);
    private string _pageLabel = "";
    /// <summary>
    /// Zoom is a factor where 1 means 100 %, matching the "100%" text that _zoomLabel starts with.
    /// </summary>
    private double _zoom = 1;
    /// <summary>
    /// The active tool starts as "select".
    /// </summary>
    private string _tool = "select";
    /// <summary>
    /// An empty array rather than null, so code can count or loop over the selection before
    /// anything is picked.
    /// </summary>
    private string[] _selection = Array.Empty<string>();
    private bool _markupsVisible = true;
    private readonly SaveLog _saveLog = new();
    private readonly List<DateTime> _viewRestarts = new();
    private int _detachMenuAt = 3;
    private string _fillNote = "";
    private HashSet<string> _editOpsFunctions = new();
    private readonly FormAction _inspToolDefaults = new("");
    private string _inspDefaultsTool = "";
    private string _toolDefaultsNote = "";
    /// <summary>
    /// Ordinal comparison matches keys by exact character codes, so "A1" and "a1" are different
    /// rows.
    /// </summary>
    private readonly Dictionary<string, FormEntry> _positionRows = new(StringComparer.Ordinal);
    private readonly FormAction _positionScaled = InfoRow("In the sheet's scale");
    /// <summary>
    /// Uses the same ordinal comparer as _positionRows, so both dictionaries treat a given key the
    /// same way.
    /// </summary>
    private readonly Dictionary<string, string> _positionShown = new(StringComparer.Ordinal);
    private List<string> _positionIds = new();
    private string _editTextNote = "";
    private readonly FormTracker _form = new();
    private HashSet<string> _formFunctions = new();
    private readonly Label _statusForm = Label.New("");
    private readonly FormAction _formType = InfoRow("Type");
    private readonly FormAction _formValue = InfoRow("Value");
    private readonly FormAction _formOptions = InfoRow("Options");
    private readonly FormAction _formFlags = InfoRow("Flags");
    private readonly FormAction _formSheet = InfoRow("Sheet");
    private readonly List<Widget> _historyRows = new();
    private List<HistoryEvent> _historyEvents = new();
    private readonly Box _inspector = Box.New(Orientation.Vertical, 0);
    private readonly Label _inspTitle = Label.New("");
    private readonly Label _inspHint = Label.New("");
    private readonly Box _inspHead = Box.New(Orientation.Horizontal, 4);
    private readonly FormCombo _inspHatch = Combo("Hatch", Hatches.Titles);
    private readonly FormCombo _inspHatchScale = Combo("Hatch scale", Hatches.ScaleTitles);
    private readonly FormSpin _inspHatchAngle = FormSpin.NewWithRange(0, 180, 15);
    private readonly FormSpin _inspHatchWidth = FormSpin.NewWithRange(0.05, 6, 0.25);
    private readonly FormAction _inspHatchColourRow = new("");
    /// <summary>
    /// Copies the hatch title count once at construction; it is not updated if Hatches.Titles
    /// changes later.
    /// </summary>
    private int _inspHatchCount = Hatches.Titles.Count;
    private readonly FormSpin _inspOpacity = FormSpin.NewWithRange(5, 100, 5);
    private readonly FormSpin _inspWidth = FormSpin.NewWithRange(0.25, 24, 0.25);
    private readonly FormSpin _inspFontSize = FormSpin.NewWithRange(4, 96, 1);
    private readonly FormCombo _inspAlign = Combo("Align", AlignNames);
    private readonly FormCombo _inspValign = Combo("Vertical", ValignNames);
    private readonly FormSpin _inspMargin = FormSpin.NewWithRange(0, 72, 1);
    private readonly FormCombo _inspDash = Combo("Line", DashNames);
    private readonly FormCombo _inspStart = Combo("Start", LineEndNames);
    /// <summary>
    /// Each entry of PenRules.Types is a tuple, and only its second item becomes a combo title.
    /// </summary>
    private readonly FormCombo _inspPenType = Combo("Type", PenRules.Types.Select(t => t.Item2));
    private readonly FormCombo _inspEnd = Combo("End", LineEndNames);
    private readonly FormSwitch _inspCloud = SwitchRow("Cloudy border");
    private readonly FormSwitch _inspBorder = SwitchRow("Border");
    private readonly FormAction _inspTextStyle = new("Style");
    private readonly List<(string, ToggleButton)> _inspTextStyleButtons = new();
    private readonly FormCombo _inspCloudSize = Combo("Cloud intensity", CloudCallouts.Intensities.Select(i => i.Item1));
    private readonly FormEntry _inspSubject = EntryRow("Subject");
    private readonly FormCombo _inspStatus = Combo("Status", StatusNames);
    private readonly FormEntry _inspComments = EntryRow("Comments");
    private readonly FormEntry _inspLayer = EntryRow("Layer");
    private readonly FormEntry _inspSpace = EntryRow("Space");
    private readonly FormEntry _inspLabel = EntryRow("Label");
    private readonly FormSwitch _inspLocked = SwitchRow("Locked");
    private readonly FormAction _inspAuthor = InfoRow("Author");
    private readonly FormAction _inspCreated = InfoRow("Created");
    private readonly FormAction _inspModified = InfoRow("Modified");
    private readonly FormAction _inspReplies = InfoRow("Replies");
    private readonly FormEntry _inspReplyEntry = EntryRow("Reply");
    private readonly FormAction _inspValue = InfoRow("Value");
    private readonly FormAction _inspScale = InfoRow("Sheet scale");
    private readonly FormAction _inspDepthRow = new("");
    /// <summary>
    /// The entry carries the accessible name "Depth", since the entry itself shows no label.
    /// </summary>
    private readonly Entry _inspDepth = A11y.Named(Entry.New(), "Depth", null);
    private string _depthShown = "";
    /// <summary>
    /// The drop-down lists the strings in Measure.DepthUnits in order, so a selected index refers
    /// to the same position in that list.
    /// </summary>
    private readonly DropDown _inspDepthUnit = A11y.Named(DropDown.NewFromStrings(Measure.DepthUnits.ToArray()), "Depth unit", null);
    private List<JsonObject> _selected = new();
    private readonly DrawingArea _moon = DrawingArea.New();
    private readonly Menu _layersMenu = Menu.New();
    private IReadOnlyList<LayerInfo> _layers = Array.Empty<LayerInfo>();
    private readonly List<string> _layerActions = new();
    private LayerFolderState _layerFolders = LayerFolderState.None;
    private readonly Overlay _stage = Overlay.New();
    private readonly Overlay _leftHost = Overlay.New();
    private readonly Overlay _rightHost = Overlay.New();
    private readonly Revealer _leftFloat = Revealer.New();
    private readonly Revealer _rightFloat = Revealer.New();
    private readonly ScrolledWindow _leftFloatBox = ScrolledWindow.New();
    private readonly ScrolledWindow _rightFloatBox = ScrolledWindow.New();
    private readonly Box _leftShade = Box.New(Orientation.Horizontal, 0);
    private readonly Box _rightShade = Box.New(Orientation.Horizontal, 0);
    private readonly Gtk.Button _leftPin = Gtk.Button.New();
    private readonly Gtk.Button _rightPin = Gtk.Button.New();
    private readonly Gtk.Button _closeSearch = Gtk.Button.New();
    private readonly Filmstrip _filmstrip = new();
    private readonly HashSet<PanelSide> _floating = new();
    /// <summary>
    /// This value and the other "Shown" sizes below are read from AppSettings once, when the window
    /// is constructed.
    /// </summary>
    private string _placement = AppSettings.SheetsPlacement;
    private double _stripHeightShown = AppSettings.FilmstripHeight;
    private ListThumbnailSize _listSizeShown = AppSettings.SheetsListThumbnails;
    private readonly Box _dockBody = Box.New(Orientation.Horizontal, 0);
    private readonly Box _dockInner = Box.New(Orientation.Vertical, 0);
    private readonly Box _drawRow = Box.New(Orientation.Horizontal, 0);
    private string _dockToolbar = "top";
    private string _dockStrip = "bottom";
    private double _stripWidthShown = AppSettings.FilmstripWidth;
    private readonly FormEntry _inspLegendTitle = EntryRow("Title");
    private readonly FormCombo _inspLegendGroupBy = Combo("Group by", Legends.Groups.Select(g => g.Title));
    private readonly FormCombo _inspLegendScope = Combo("Scope", Legends.Scopes.Select(s => s.Title));
    private readonly FormSpin _inspLegendFont = FormSpin.NewWithRange(4, 48, 1);
    private readonly FormSwitch _inspLegendLive = SwitchRow("Live (follows the markups)");
    private readonly FormAction _inspLegendRefresh = new("");
    private readonly List<CheckButton> _inspLegendColumns = new();
    private string _linkHover = "";
    private readonly FormAction _inspLinkTarget = InfoRow("Goes to");
    private readonly FormAction _inspLinkNote = InfoRow("Note");
    private readonly FormCombo _inspLinkBorder = Combo("Border", Links.Borders.Select(b => b.Item2));
    private readonly FormAction _inspLinkColourRow = new("");
    private readonly FormAction _inspLinkButtons = new("");
    private string _linkColourShown = "#2563C9";
    private ListArrangement _viewFilters = new();
    private readonly SimpleActionGroup _filterActions = SimpleActionGroup.New();
    private readonly List<string> _filterActionNames = new();
    private List<MarkupRow> _listUnfiltered = new();
    private List<string> _filterStatuses = new();
    private List<string> _filterAuthors = new();
    private List<string> _filterSheets = new();
    private List<string> _filterLayers = new();
    private readonly Box _markupsPanel = Box.New(Orientation.Vertical, 0);
    private readonly Gio.ListStore _markupStore = Gio.ListStore.New(StringObject.GetGType());
    private readonly SearchEntry _listFilter = SearchEntry.New();
    private readonly Box _listTools = Box.New(Orientation.Horizontal, 6);
    private string _listCaptionText = "Markups";
    private readonly Label _listTotals = Label.New("");
    /// <summary>
    /// Group headers start on or off according to the ListGroupHeaders setting read at
    /// construction.
    /// </summary>
    private readonly MarkupListModel _list = new() { ShowGroups = AppSettings.ListGroupHeaders };
    private readonly Dictionary<nint, ListRowWidgets> _listRows = new();
    private readonly Label _listEmptyTitle = Label.New("");
    private readonly Label _listEmptyNote = Label.New("");
    private readonly Gtk.Button _listEmptyAction = Gtk.Button.NewWithLabel(MarkupList.EmptyAction);
    private readonly MarkupsTableState _tableState = new();
    private readonly Paned _tablePaned = Paned.New(Orientation.Vertical);
    private readonly Box _tableDock = Box.New(Orientation.Vertical, 0);
    /// <summary>
    /// True only when the table setting is on and the list is not detached. For example,
    /// MarkupsTableVisible = true with ListDetached = true gives false.
    /// </summary>
    private bool _tableShown = AppSettings.MarkupsTableVisible && !AppSettings.ListDetached;
    /// <summary>
    /// Needs all three: table visible, MarkupsTableHidList set, and list not detached. For example,
    /// true, true, false gives true, and turning on ListDetached makes it false.
    /// </summary>
    private bool _tableHidList = AppSettings.MarkupsTableVisible && AppSettings.MarkupsTableHidList && !AppSettings.ListDetached;
    private IReadOnlyList<MarkupRow> _tableMenuRows = Array.Empty<MarkupRow>();
    private readonly ScalePrompt _scalePrompt = new();
    private readonly FormCombo _inspMeasureStyle = Combo("Style", MeasureLooks.Looks.Select(l => l.Item1));
    private readonly FormCombo _inspLabelPlace = Combo("Text", MeasureLooks.LabelPlaces.Select(l => l.Item1));
    private readonly FormSpin _inspDimOffset = FormSpin.NewWithRange(-2000, 2000, 1);
    private readonly FormCombo _inspRadiusShow = Combo("Show", MeasureLooks.RadiusShows.Select(l => l.Item1));
    private readonly FormCombo _inspRadiusPick = Combo("Pick", MeasureLooks.RadiusPicks.Select(l => l.Item1));
    private readonly FormAction _inspArcs = InfoRow("Arcs");
    private readonly FormEntry _inspSlope = EntryRow("Slope");
    private readonly FormAction _inspSlopeSegments = new FormAction("Segments").TopAligned();
    private readonly Grid _slopeGrid = Grid.New();
    private readonly List<(Label, Entry, Label)> _slopeCells = new();
    private readonly Entry _slopeAllEntry = Entry.New();
    private readonly Gtk.Button _slopeAllButton = Gtk.Button.NewWithLabel("Apply to all");
    private readonly Label _slopeTotal = Label.New("");
    private readonly Menu _recentMenu = Menu.New();
    private readonly Menu _helpLicenseSection = Menu.New();
    private readonly Dictionary<string, SimpleAction> _actions = new();
    private readonly List<(string, string, bool)> _shortcuts = new();
    private IReadOnlyList<Opt> _optionsOpts = Array.Empty<Opt>();
    /// <summary>
    /// Starts at (-1, -1), so any pair of non-negative values compared against it differs and
    /// counts as not yet sent.
    /// </summary>
    private (int, int) _topCoverSent = (-1, -1);
    /// <summary>
    /// A SortedSet keeps the selected sheet indices unique and in ascending order, so adding an
    /// index twice has no effect and iteration runs lowest first.
    /// </summary>
    private readonly SortedSet<int> _selectedSheets = new();
    /// <summary>
    /// Uses -1 as "no row". Several fields below (_renamingSheet, _menuSheet, _shownTab,
    /// _rasterizeHintPage, _traceLockAt) start at -1 in the same way, as a value no zero-based
    /// index can take.
    /// </summary>
    private int _dropMarkRow = -1;
    private readonly Menu _sheetsMenu = Menu.New();
    private readonly Paned _outerPaned = Paned.New(Orientation.Horizontal);
    private readonly Paned _innerPaned = Paned.New(Orientation.Horizontal);
    private readonly Paned _rightPaned = Paned.New(Orientation.Vertical);
    private readonly Paned _layersPaned = Paned.New(Orientation.Vertical);
    /// <summary>
    /// Starts true, so the window counts as laying out from construction on until other code clears
    /// the flag.
    /// </summary>
    private bool _layingOut = true;
    /// <summary>
    /// Keys each widget to a flag for the direction it is moving in and an action that cancels the
    /// movement, so each widget has at most one entry.
    /// </summary>
    private readonly Dictionary<Widget, (bool show, System.Action cancel)> _slides = new();
    private readonly Box _centre = Box.New(Orientation.Vertical, 0);
    private string _orthoPickNote = "";
    private PerspectiveGuides.State _guides = PerspectiveGuides.Off;
    private readonly Box _listPinSlot = Box.New(Orientation.Horizontal, 0);
    private readonly Box _inspPinSlot = Box.New(Orientation.Horizontal, 0);
    private IReadOnlyList<Collaborator> _presenceClients = Array.Empty<Collaborator>();
    private readonly PresenceAvatars _presenceAvatars = new();
    private IReadOnlyDictionary<string, PresenceDot> _presenceDots = new Dictionary<string, PresenceDot>();
    private readonly List<Widget> _presentationHidden = new();
    private Widget[] _chromeRows = Array.Empty<Widget>();
    private readonly Menu _profilesMenu = Menu.New();
    private string _statusNamesBuilt = "";
    private string _rasterizeNote = "";
    private int _rasterizeHintPage = -1;
    /// <summary>
    /// Starts as an empty JSON object rather than null, so style properties can be read or set at
    /// once.
    /// </summary>
    private JsonObject _redactStyle = new();
    private Menu _redactMenu = Menu.New();
    private string _markSearchEditTitle = "Mark Search Results for Redaction";
    private string _redactApplyTitle = "Apply Redactions…";
    private readonly FormEntry _redactOverlay = EntryRow("Overlay");
    private readonly FormCombo _redactColour = Combo("Colour", Redaction.Colours.Select(c => c.Name));
    private readonly FormCombo _inspRevision = Combo("Revision", Array.Empty<string>());
    private readonly FormEntry _inspRevDescription = EntryRow("Description");
    private readonly FormCombo _inspRevShape = Combo("Tag", Revisions.Shapes.Select(s => s.Item2));
    private List<RevisionChoice> _revisionChoices = new();
    private bool _propertiesWasDetached = AppSettings.PropertiesDetached;
    private bool _listWasDetached = AppSettings.ListDetached;
    private bool _layersWasDetached = AppSettings.LayersDetached;
    private readonly SearchState _search = new();
    /// <summary>
    /// Search toggles are restored from the SearchToggles setting read at construction.
    /// </summary>
    private SearchOptions _searchOptions = SearchOptions.FromSetting(AppSettings.SearchToggles);
    private readonly TextIndexMemory _searchIndexes = new();
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any index write has been queued
    /// returns at once.
    /// </summary>
    private System.Threading.Tasks.Task _searchIndexWrites = System.Threading.Tasks.Task.CompletedTask;
    private readonly Label _searchCount = Label.New("");
    private readonly List<int> _searchRowHit = new();
    private string _searchedText = "";
    private readonly InspectorSections _sections = new();
    private readonly PropertiesSections.Follow _sectionFollow = new();
    private readonly FormCombo _inspSpacing = Combo("Spacing", Sequences.Spacings.Select(s => s.Item1));
    private readonly FormSwitch _seqNumbered = SwitchRow("Numbered (sequence)");
    private readonly FormEntry _seqPrefix = EntryRow("Prefix");
    private readonly FormEntry _seqSuffix = EntryRow("Suffix");
    private readonly FormCombo _seqFormat = Combo("Format", Sequences.Formats.Select(f => f.Title));
    private readonly FormEntry _seqNext = EntryRow("Next");
    private readonly FormEntry _seqStep = EntryRow("Step");
    private readonly FormSpin _seqPadding = FormSpin.NewWithRange(0, 8, 1);
    private readonly FormAction _seqRenumber = new("");
    private readonly FormCombo _countShape = Combo("Symbol", Counts.Shapes.Select(s => s.Title));
    private readonly FormEntry _countSize = EntryRow("Size (Auto when empty)");
    private readonly FormSwitch _countNumbers = SwitchRow("Show numbers (1, 2, 3 …)");
    private readonly FormAction _countTotal = InfoRow("Total");
    private SequenceView _seqShown = SequenceView.From(Array.Empty<JsonObject>());
    private string _countSizeShown = "";
    private int _countShapeItems = Counts.Shapes.Count;
    private readonly SetModelCache _setCache = new();
    /// <summary>
    /// Uses SetPaths.Comparer, as _setCounts does below, so the two dictionaries match set paths by
    /// the same rule.
    /// </summary>
    private readonly Dictionary<string, string> _setDocUrls = new(SetPaths.Comparer);
    /// <summary>
    /// A semaphore with an initial and maximum count of 1 lets only one holder in at a time; a
    /// second WaitAsync waits until Release is called.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _setGate = new(1, 1);
    private Dictionary<string, int> _setCounts = new(SetPaths.Comparer);
    private readonly List<Label> _setCountLabels = new();
    /// <summary>
    /// A separate copy of FixedColumns from _columns, so the list's columns and the table's columns
    /// can change on their own.
    /// </summary>
    private List<MarkupColumn> _listColumns = MarkupTable.FixedColumns.ToList();
    private IReadOnlyList<MarkupListItem> _shownItems = Array.Empty<MarkupListItem>();
    private List<SetFile> _setFiles = new();
    private readonly ListBox _setList = ListBox.New();
    private readonly List<Label> _setRows = new();
    private readonly List<string> _sourceUrls = new();
    private readonly Dictionary<string, string> _compareNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Thumbnails are cached by integer index and hold at most one texture per index.
    /// </summary>
    private readonly Dictionary<int, Texture> _thumbnails = new();
    private readonly List<(Stack, Entry)> _sheetEditors = new();
    private int _renamingSheet = -1;
    private string _renameShown = "";
    private int _menuSheet = -1;
    private readonly Entry _sheetField = Entry.New();
    private readonly Label _sheetMiss = Label.New("");
    private readonly Box _sheetArrows = Box.New(Orientation.Horizontal, 0);
    private bool _sheetArrowsRoom = true;
    private readonly SheetSelection _sheetSelection = new();
    private readonly HashSet<string> _documentActions = new(StringComparer.Ordinal);
    private readonly Box _sidebar = Box.New(Orientation.Vertical, 0);
    private readonly Stack _sidebarStack = Stack.New();
    /// <summary>
    /// Holds exactly four tab buttons, and each element is null until it is assigned.
    /// </summary>
    private readonly ToggleButton[] _sidebarTabs = new ToggleButton[4];
    private int _shownTab = -1;
    private readonly ListBox _sheetList = ListBox.New();
    private readonly List<(Picture, Label, Label)> _sheetRows = new();
    private readonly List<Label> _sheetTitleLabels = new();
    private readonly SearchEntry _searchBox = SearchEntry.New();
    private readonly ListBox _searchResults = ListBox.New();
    private readonly Label _searchStatus = Label.New("");
    /// <summary>
    /// An empty list until a priority order is set, so code walking it does nothing at first.
    /// </summary>
    private IReadOnlyList<int> _thumbnailPriority = Array.Empty<int>();
    private readonly Menu _signaturesMenu = Menu.New();
    private readonly Box _photosBox = Box.New(Orientation.Vertical, FormStyle.Pane.RowSpacing);
    private readonly DrawingArea _snapGlyph = DrawingArea.New();
    private IReadOnlyList<SpaceInfo> _sheetSpaces = Array.Empty<SpaceInfo>();
    private readonly List<FormRowBase> _spaceRows = new();
    private readonly Label _spacesEmpty = Note("");
    private readonly FormAction _spacesCopyRow = new("");
    private string _spacesShownKey = "";
    private readonly Label _firstBadge = Label.New("");
    private readonly Label _secondBadge = Label.New("");
    private readonly SplitState _split = new();
    private readonly SplitDocuments _splitDocs = new();
    private readonly Paned _splitPaned = Paned.New(Orientation.Horizontal);
    private readonly List<DateTime> _secondRestarts = new();
    private double _splitRatio = 0.5;
    private readonly Menu _splitToggleSection = Menu.New();
    private string _splitToggleTitle = "";
    private readonly FormAction _inspStampPick = new("Stamp");
    private readonly MenuButton _inspStampPickButton = MenuButton.New();
    private readonly Menu _stampsMenu = Menu.New();
    private readonly FormEntry _inspStampTitle = EntryRow("Title");
    private readonly FormEntry _inspStampSubtitle = EntryRow("Subtitle");
    private readonly FormCombo _inspStampShape = Combo("Shape", Stamps.Shapes.Select(s => s.Title));
    private readonly FormAction _inspRestamp = new("");
    private readonly HashSet<Widget> _standardsLocked = new();
    private readonly Box _statusBar = Box.New(Orientation.Horizontal, 0);
    private readonly Label _statusSheet = Label.New("");
    private readonly Label _statusLabel = Label.New("");
    private readonly Label _statusExtra = Label.New("");
    private readonly Label _statusSelection = Label.New("");
    private readonly Label _statusSync = Label.New("");
    private string _stencilMineSent = "";
    private readonly FormAction _inspStencilSize = InfoRow("Real size");
    private readonly FormSwitch _inspStencilHand = SwitchRow("Hand-drawn");
    private List<string> _stencilHandIds = new();
    private readonly PageCalls _pageCalls = new();
    private readonly SyncSessionStats _syncSession = new();
    private readonly HashSet<string> _syncNoticesShown = new();
    private string _syncNote = "";
    private IReadOnlyList<string> _conflictedCopies = Array.Empty<string>();
    private readonly Box _tabStrip = Box.New(Orientation.Horizontal, 0);
    private readonly Box _tabRow = Box.New(Orientation.Horizontal, 0);
    private string _selectedText = "";
    private Menu _searchTextMenu = Menu.New();
    private TextStyleState _textStyle = TextStyleState.None;
    private string _textStyleNote = "";
    private readonly Dictionary<string, ToggleButton> _toolButtons = new();
    private readonly Label _zoomLabel = Label.New("100%");
    private readonly List<Box> _wells = new();
    private readonly List<Widget> _needsDocument = new();
    private readonly List<Widget> _undoRedo = new();
    private IReadOnlyList<string> _moreTools = Array.Empty<string>();
    private readonly List<ToolPreset> _moreChestPresets = new();
    private readonly Dictionary<Widget, PopoverMenu> _dockMenus = new();
    private readonly Box _chestBox = Box.New(Orientation.Vertical, 0);
    private ProjectToolsState _projectTools = ProjectToolsState.None;
    private readonly List<Box> _tourBlocks = new();
    private TraceState _trace = TraceState.Empty;
    private Menu _traceSection = Menu.New();
    private string _traceShowAllTitle = "Show All Trace";
    private Menu _traceLockSection = Menu.New();
    private int _traceLockAt = -1;
    private string _traceLockTitle = TraceSheets.Lock.Title;
    /// <summary>
    /// The threshold 0.8 matches the "80 %" label and the value 80 on the 60 to 95 slider below, so
    /// the controls and the options agree before the user moves anything.
    /// </summary>
    private VisualSearchOptions _visualOptions = new(0.8, false, false, false);
    private ToggleButton[] _modeToggles = Array.Empty<ToggleButton>();
    private readonly Gtk.Button _pickSymbolButton = Gtk.Button.NewWithLabel("Pick Symbol…");
    /// <summary>
    /// The slider runs from 60 to 95 in steps of 1, while the options store a fraction; for
    /// example, 85 on the slider becomes 0.85 in the options.
    /// </summary>
    private readonly Gtk.Scale _thresholdScale = A11y.Named(Gtk.Scale.NewWithRange(Orientation.Horizontal, 60, 95, 1), "Match threshold", null);
    private readonly Label _thresholdValue = Label.New("80 %");
    private readonly CheckButton _rotationsCheck = CheckButton.NewWithLabel("Rotations");
    private readonly CheckButton _sizesCheck = CheckButton.NewWithLabel("Size ±10 %");
    private readonly CheckButton _allSheetsCheck = CheckButton.NewWithLabel("All Sheets");
    private readonly Gtk.Button _placeCountsButton = Gtk.Button.NewWithLabel("Place Counts");
    private readonly Gtk.Button _markRedactionButton = Gtk.Button.NewWithLabel("Mark for Redaction");

    // ─── The state the window's parts share ───
    private readonly App _app;
    /// <summary>
    /// Not readonly, unlike _app, so the window can later be given a different host.
    /// </summary>
    private TabHost _host;
    /// <summary>
    /// Readonly but assigned in the constructor by MakeWebView, before any Build method runs.
    /// </summary>
    private readonly WebKit.WebView _web;
    /// <summary>The second pane's web view, while Split View is open.</summary>
    private WebKit.WebView? _web2;
    /// <summary>
    /// Null while no second tab window is attached.
    /// </summary>
    private MainWindow? _secondTab;
    /// <summary>
    /// All of these flags start false; the crash-log callback reads _dirty every time it runs.
    /// </summary>
    private bool _closed, _loaded, _pageReady, _dirty, _openError, _recoveredOpen;
    private bool _awaitingPrimaryPage, _awaitingRecovery, _chunkedLoad, _pageEditingText, _keyboardNav;
    private bool _presenting, _protectedShown;
    private string? _path, _docUrl, _setFolder;
    private int _pageIndex, _pageCount;
    /// <summary>
    /// Null means there is no page and zoom to restore; otherwise it holds both values together.
    /// </summary>
    private (int Page, double Zoom)? _restore;
    private JsonElement? _summary;
    private CompareState? _compare;
    private SlipBatch? _batch;
    private SetProgressSheet? _setProgress;
    private bool _setBusy, _docToolsBusy, _titleBlockBusy;
    private IReadOnlyList<int>? _pendingSheetSelection;
    private JsonObject? _slopeMarkup;
    private CalloutContext? _contextCallout;
    private CountContext? _contextCount;
    private (double X, double Y) _contextPagePoint;
    private PopoverMenu? _contextMenu, _fitBandMenu;
    private bool _contextMenuOpen;

    // What the page offers (detected once it is ready).
    private bool _hasAutoLink, _hasClientCopy, _hasCompare, _hasCopyPages, _hasDetectRevisions, _hasDetectSheetNumbers,
        _hasExports, _hasFlatten, _hasImportToolSet, _hasMarkupText, _hasPresentation, _hasPresetFrom, _hasProgram,
        _hasSearch, _hasSetColumns, _hasSetPageLabel, _hasSlipSheet, _hasSnap, _hasThumbnails,
        _hasUnflatten, _hasViewSync, _hasViewports;

    // The menus, shortcuts and transient layers.
    private PopoverMenuBar _menuBar;
    /// <summary>
    /// Nullable because no text markup menu exists until one is built.
    /// </summary>
    private Menu? _textMarkupMenu;
    private ShortcutController? _shortcutController;
    private System.Action? _shortcutsChanged;
    private ShortcutsOverlay? _shortcutsList;
    private CommandPalette? _palette;

    // The toolbar.
    private Widget? _toolbarRow, _optionsRowWidget, _tabStripRow;
    /// <summary>
    /// Null until a toolbar bar is built.
    /// </summary>
    private Box? _toolbarBar;
    private ScrolledWindow _toolbarScroller;
    private Widget _toolbarSpacer;
    private ToolbarView? _toolbarView;
    private bool _toolbarVertical, _syncingToolbar, _stickyPress;
    private MenuButton _moreButton, _zoomMenu;
    private Gtk.Button _getProButton;
    private Widget? _rovingStop;

    // The status band.
    private Box? _bandGroup;
    /// <summary>
    /// Null until the band's scroller is built.
    /// </summary>
    private ScrolledWindow? _bandScroller;
    private Gtk.Button _bandZoomIn, _bandZoomOut, _fitBandButton, _statusScale, _trialButton, _bandHelp;
    private Gtk.Button? _snapButton;
    private ToggleButton _paletteToggle, _sidebarToggle, _listToggle, _inspectorToggle, _layersToggle;
    private Separator _paletteSeparator;
    private BandRules.Plan _bandPlan;
    private bool _bandCompact, _bandShort, _bandTerse, _bandFitQueued;
    private int _bandMinimum;
    private Widget? _bandRovingStop;

    // The panels.
    private bool _sheetsOn, _listOn, _inspectorOn, _layersOn, _searchOpen, _columnShown, _columnUnplaced, _layoutQueued, _ringsQueued;
    /// <summary>
    /// Starts at the enum's default value until a layout is chosen.
    /// </summary>
    private LayoutMode _layoutMode;
    private long _firstResolved;
    private LayersPanel? _layersPanel;
    private ScrolledWindow _sheetScroll;
    private bool _sheetsHadKeyboard, _thumbnailsRequested, _wheelHooked;
    private int _chosenTab;
    private FormGroup _spacesGroup;
    private MenuButton _spaceChoices;
    private Popover? _spacePopover;

    // Split View.
    private Gtk.Button _splitOffsetButton, _splitSyncButton, _splitSheetsButton;
    /// <summary>
    /// Null while no drawing area exists for these Split View controls.
    /// </summary>
    private DrawingArea? _splitSyncArea, _splitSheetsArea;
    private int _splitExtent, _secondLoad;
    private bool _splitLaying, _secondTakesFocus;
    private uint _splitTick, _sessionSplitSource;
    private string? _secondRestoreView;
    private DateTime _secondShownAt;

    // Search.
    private SearchMode _searchMode;
    /// <summary>
    /// Run counters start at 0.
    /// </summary>
    private int _searchRun, _visualRun;
    private bool _setSearchRunning, _visualRunning, _syncingVisual;
    private (int, double[])? _visualSource;

    // Sizes and keys the parts share.
    /// <summary>The split glyph's frame height.</summary>
    private const double ChevronInkHeight = 10;
    /// <summary>How far past an edge a drag goes before it tears off or scrolls.</summary>
    private const double TearOffDistance = 28;
    /// <summary>
    /// Internal rather than private, so other types in the same assembly can use the band glyph
    /// gap.
    /// </summary>
    internal const int BandGlyphGap = 8;
    /// <summary>The glyphs' stroke.</summary>
    private const double ChevronStroke = 1.5;
    /// <summary>
    /// A const may take its value from another const, so this always equals
    /// RightColumnRules.MaxWidth when compiled.
    /// </summary>
    private const int RightColumnMaxWidth = RightColumnRules.MaxWidth;
    /// <summary>
    /// The GDK key constants are converted to uint once here, so key comparisons elsewhere need no
    /// casts.
    /// </summary>
    private const uint KeyLeft = (uint)Gdk.Constants.KEY_Left, KeyRight = (uint)Gdk.Constants.KEY_Right,
        KeyUp = (uint)Gdk.Constants.KEY_Up, KeyDown = (uint)Gdk.Constants.KEY_Down;

    // Timers.
    private readonly UiTimer _modelTimer;
    /// <summary>
    /// Each of these timers is null until it is created.
    /// </summary>
    private UiTimer? _drawingRingTimer, _secondRefitTimer, _secondReloadTimer, _splitRatioTimer, _textStyleNoteTimer, _thumbnailPriorityTimer;

    /// <param name="host">The window this joins. None makes one.</param>
    public MainWindow(App app, string? path, TabHost? host = null)
    {
        // The constructor's order matters: fields the callbacks read are set first, widgets are
        // built before the layout that places them, and the page and document are loaded last.
        _app = app;
        // With no host passed in, the window makes a new TabHost of its own.
        _host = host ?? new TabHost(app);
        // Set up with repeat: false, so each firing runs RequestModel(false) once, 300 ms after
        // the timer starts.
        _modelTimer = new UiTimer(TimeSpan.FromMilliseconds(300), () => RequestModel(false), repeat: false);
        // The lambda reads _path, _pageCount, _model and _dirty each time the crash log calls it,
        // so a report shows the document's state at that moment and not its state at construction.
        CrashLog.SetDocument(this, () =>
            CrashLog.DescribeDocument(_path, _pageCount, _model.Markups.Count, _dirty));
        LoadShortcuts();
        // The web view is created before the Build calls and before LoadUri, and it is kept in the
        // readonly _web field.
        _web = MakeWebView();

        // Actions are built before the toolbar and menus that are created after them.
        BuildActions();
        // BuildToolbar and BuildOptionsRow return their widgets, which stay as locals until
        // LayoutPanels places them below.
        Widget toolbar = BuildToolbar();
        Widget optionsRow = BuildOptionsRow();
        BuildSidebar();
        BuildInspector();
        BuildMarkupsList();
        BuildStatusBar();
        BuildInvertBandButton();
        BuildSnapBandButton();
        BuildSplitBand();

        // The header holds the menu bar at its start and the shared _title widget as its title.
        Adw.HeaderBar header = Adw.HeaderBar.New();
        header.PackStart(MakeMenuBar());
        header.SetTitleWidget(_title);

        // The stack starts on the "empty" page; the "doc" page holds _webHost, which in turn holds
        // the split host.
        _docStack.AddNamed(EmptyPage(), "empty");
        _webHost.Append(BuildSplitHost());
        _docStack.AddNamed(_webHost, "doc");
        _docStack.SetVisibleChildName("empty");

        // The ToolbarView puts the flat header above the content, and it is also kept in
        // _toolbarView for the other parts.
        ToolbarView view = ToolbarView.New();
        view.AddTopBar(header);
        view.SetTopBarStyle(ToolbarStyle.Flat);
        _toolbarView = view;
        // _chromeRows is filled here, once both rows exist; until this line it is an empty array.
        _chromeRows = [toolbar, optionsRow];
        WatchFullScreenForPresentation();
        // LayoutPanels takes the toolbar, options row and tab strip, and the widget it returns
        // becomes the view's content.
        view.SetContent(LayoutPanels(toolbar, optionsRow, BuildTabStrip()));
        // WrapForShortcuts is applied to the finished view after its content has been set.
        WrapForShortcuts(view);
        // The window joins its host only after its content has been assembled.
        _host.Add(this);
        HookMcpBand();
        // These are static events, so they keep a reference to this window until the handlers are
        // removed.
        AppSettings.Changed += OnSettingsChanged;
        AppSettings.LayoutChanged += OnUiSettingsChanged;
        AppSettings.SectionsChanged += OnUiSettingsChanged;
        AppSettings.ThumbnailSizeChanged += OnUiSettingsChanged;
        Edition.Changed += OnEditionChanged;
        DocumentScheme.CopyWritten += OnCopyWritten;
        // Loads the viewer page through the allelin-res scheme before any document is opened.
        _web.LoadUri("allelin-res://app/viewer.html");
        // With a null path, no document is opened and the stack stays on the "empty" page.
        if (path is not null) OpenDocument(path);
        // These updates run after the optional open, so the title, toolbar, status bar and menus
        // reflect whatever state the open left behind.
        UpdateTitle();
        UpdateToolbar();
        UpdateStatusBar();
        RefreshDynamicMenus();
        SyncActionStates();
        // Keyboard handling and shortcuts are set up last, after every widget and action they
        // might refer to has been built.
        InstallKeyboard();
        InitShortcuts();
        UpdatePopOut();
    }
}
