/*
 * Builds one document window. Its fields are filled in with new controls, collections, timers and
 * default values. The window is then sized against the primary screen, the Build methods run, and
 * the pieces are nested into three split containers. The splitter handlers save panel sizes to
 * AppSettings, a document is loaded when a path is given, and the form subscribes to app-wide
 * events. The rest waits for events: the Load handler sizes the layout and starts the WebView,
 * FormClosed unsubscribes the static events and ends pending waits, and Disposed releases the GDI
 * objects the form owns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

#nullable enable

namespace Allelin;

/// <summary>One document window: the markup toolbar, the sheets sidebar, the inspector and a viewer.</summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// The context is kept in _context for this window. When path is null, no document is loaded
    /// and the window opens empty; the theme, commands and title are still applied below.
    /// </summary>
    public MainForm(MultiWindowContext context, string? path)
    {
        // Fields are created before any Build call so that those methods find them in place. Under
        // #nullable enable, non-nullable fields must also be assigned by the end of the
        // constructor, which this block does along with giving each control its starting
        // properties.
        _drawingRing = new List<Panel>();
        _axLaunchPane = "";
        _outlineSession = new OutlineSession();
        _bookmarks = Array.Empty<BookmarkRow>();
        // The bookmarks page starts hidden.
        _bookmarkPage = new Panel { Dock = DockStyle.Fill, Visible = false };
        _bookmarkFilter = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Filter bookmarks" };
        // OwnerDrawAll means every row is painted by the form's own draw code, not by the tree's
        // default renderer. Lines, root lines and plus/minus glyphs are turned off, and
        // HideSelection false keeps the selected row highlighted after focus moves elsewhere.
        _bookmarkList = new BookmarkTreeView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            DrawMode = TreeViewDrawMode.OwnerDrawAll,
            FullRowSelect = true,
            ShowLines = false,
            ShowRootLines = false,
            ShowPlusMinus = false,
            HideSelection = false,
            ShowNodeToolTips = true,
        };
        _bookmarkTools = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            Dock = DockStyle.Top,
            Padding = new Padding(4, 2, 4, 2),
        };
        _bookmarkMenu = new ContextMenuStrip();
        // The inline edit box stays hidden until used, and MaxLength caps any text typed into it
        // at 500 characters.
        _bookmarkEdit = new TextBox { Visible = false, BorderStyle = BorderStyle.FixedSingle, MaxLength = 500 };
        _docs = new DocumentStore();
        _saveLog = new SaveLog();
        // Ordinal comparison matches strings by their exact characters, with no culture rules or
        // case folding; the other dictionaries created with StringComparer.Ordinal behave the same
        // way.
        _pageFunctions = new HashSet<string>(StringComparer.Ordinal);
        _model = DocumentModel.Empty;
        // The timer fires once, 300 ms after it is started, because its Tick handler wired further
        // down stops it before calling RefreshModelAsync.
        _modelTimer = new System.Windows.Forms.Timer { Interval = 300 };
        _columnRows = new List<ColumnRow>();
        _cutoutCount = new Label { AutoSize = true, Tag = Chrome.MutedTag };
        _cutoutButton = new Button { Text = "Cut Out", AutoSize = true };
        _cutoutRemoveButton = new Button { Text = "Remove", AutoSize = true };
        _cutoutEdgesBox = new CheckBox { Text = "Cut-out edges in perimeter", AutoSize = true };
        _compactNote = "";
        _webView = new WebView2 { Dock = DockStyle.Fill };
        // With FixedPanel set, that panel keeps its size when the container is resized and the
        // other panel takes the change. _outer holds Panel1, _docSplit holds Panel2, and the
        // horizontal _rightSplit holds its top panel.
        _outer = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        _docSplit = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2 };
        _rightSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, FixedPanel = FixedPanel.Panel1 };
        // The pending TaskCompletionSource objects collected here are ended by FinishLoadWait,
        // which the FormClosed handler calls with false.
        _modelLoadedWaiters = new List<TaskCompletionSource>();
        _scalePrompt = new ScalePrompt();
        _editItems = new List<(ToolStripMenuItem, EditCommand)>();
        _positionBoxes = new Dictionary<string, TextBox>(StringComparer.Ordinal);
        _positionScaled = new Label { AutoSize = true, Tag = Chrome.MutedTag };
        _positionShown = new Dictionary<string, string>(StringComparer.Ordinal);
        _positionIds = new List<string>();
        _editTextNote = "";
        _form = new FormTracker();
        _formMenuItems = new Dictionary<FormItem, ToolStripMenuItem>();
        _formAsideItems = new List<(ToolStripItem, Command)>();
        _formStatus = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleLeft };
        _formDot = new BandDot();
        _formTypeLabel = new Label { AutoSize = true };
        _formValueLabel = new Label { AutoSize = true };
        _formOptionsLabel = new Label { AutoSize = true };
        _formFlagsLabel = new Label { AutoSize = true };
        _formSheetLabel = new Label { AutoSize = true };
        _historyPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };
        _historyTimer = new System.Windows.Forms.Timer { Interval = 150 };
        _historyEvents = new List<HistoryEvent>();
        _inspector = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        _inspectorGrid = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
        };
        _inspectorTitle = new Label { AutoSize = true };
        _inspectorHint = new Label { AutoSize = true, Tag = Chrome.MutedTag };
        _subjectBox = new TextBox();
        _statusBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _commentsBox = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        _colourButton = new Button { AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText };
        _fillColourButton = new Button { AutoSize = true, TextImageRelation = TextImageRelation.ImageBeforeText };
        _noFillBox = new CheckBox { Text = "No fill", AutoSize = true };
        // Line width ranges from 0 to 144 in steps of 0.25, shown with two decimals.
        _widthUpDown = new NumericUpDown { DecimalPlaces = 2, Increment = 0.25m, Minimum = 0m, Maximum = 144m };
        _opacityUpDown = new NumericUpDown { Minimum = 0m, Maximum = 100m, Increment = 10m };
        // Font size ranges from 4 to 400 in whole steps, shown with one decimal.
        _fontSizeUpDown = new NumericUpDown { DecimalPlaces = 1, Increment = 1m, Minimum = 4m, Maximum = 400m };
        _alignBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _valignBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Margin ranges from 0 to 72 in steps of 1.
        _marginUpDown = new NumericUpDown { DecimalPlaces = 1, Increment = 1m, Minimum = 0m, Maximum = 72m };
        _measureBox = new TextBox { ReadOnly = true };
        _depthBox = new TextBox { PlaceholderText = "0" };
        _depthUnitBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _scaleLabel = new Label { AutoSize = true };
        _calibrateButton = new Button { Text = "Calibrate…", AutoSize = true };
        _setScaleButton = new Button { Text = "Set Scale…", AutoSize = true };
        _authorLabel = new Label { AutoSize = true };
        _createdLabel = new Label { AutoSize = true };
        _modifiedLabel = new Label { AutoSize = true };
        _repliesLabel = new Label { AutoSize = true };
        _replyBox = new TextBox { PlaceholderText = "Write a reply" };
        _replyButton = new Button { Text = "Reply", AutoSize = true };
        _rowLabels = new Dictionary<Control, Label>();
        _rowShown = new Dictionary<Control, bool>();
        _inspectorSections = new List<(Control, List<Control>)>();
        _rowKeys = new Dictionary<Control, string>();
        _layerLabel = new Label { AutoSize = true };
        _inspectorSwatches = new List<Image>();
        _selection = Array.Empty<string>();
        _rowTips = KeyedTips(new ToolTip { ShowAlways = true });
        _revisionBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _revDescriptionBox = new TextBox { PlaceholderText = "What changed", MaxLength = 500 };
        _revShapeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _revisionChoices = new List<RevisionChoice>();
        _sectionFollow = new PropertiesSections.Follow();
        _layers = Array.Empty<LayerInfo>();
        _stage = new Panel { Dock = DockStyle.Fill };
        _middle = new Panel { Dock = DockStyle.Fill };
        _webStage = new Panel { Dock = DockStyle.Fill };
        _leftHost = new Panel { Dock = DockStyle.Fill };
        _rightHost = new Panel { Dock = DockStyle.Fill };
        _filmstripHost = new Panel { Dock = DockStyle.Bottom, Visible = false };
        _filmstrip = new Filmstrip { Dock = DockStyle.Top };
        _leftPin = new GlyphButton(GlyphButton.Glyph.Pin);
        _rightPin = new GlyphButton(GlyphButton.Glyph.Pin);
        _closeSearch = new GlyphButton(GlyphButton.Glyph.Close);
        _propsPopOut = new GlyphButton(GlyphButton.Glyph.PopOut);
        _listPopOut = new GlyphButton(GlyphButton.Glyph.PopOut);
        _layoutTips = KeyedTips(new ToolTip { ShowAlways = true });
        _floating = new HashSet<PanelSide>();
        _placement = AppSettings.SheetsPlacement;
        // Both the left and right sides start with a value of 0.
        _away = new Dictionary<PanelSide, int>
        {
            [PanelSide.Left] = 0,
            [PanelSide.Right] = 0,
        };
        _floatSlides = new Dictionary<PanelSide, Tween>();
        _materialFades = new Dictionary<PanelSide, Tween>();
        _paneTint = new Dictionary<PanelSide, Color>();
        _overlayItems = new List<(ToolStripMenuItem, string)>();
        _legendTitleBox = new TextBox();
        _legendGroupBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _legendScopeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _legendColumnBoxes = new List<CheckBox>();
        // The legend font starts at 9 and stays between 4 and 48.
        _legendFontUpDown = new NumericUpDown { DecimalPlaces = 1, Increment = 1m, Minimum = 4m, Maximum = 48m, Value = 9m };
        _legendLiveBox = new CheckBox { Text = "Live (follows the markups)", AutoSize = true };
        _legendRefreshButton = new Button { Text = "Refresh", AutoSize = true };
        _linkHover = "";
        _linkTargetLabel = new Label { AutoSize = true };
        _linkNoteLabel = new Label { AutoSize = true };
        _linkBorderBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Link border" };
        _linkColourButton = new Button
        {
            AutoSize = true,
            TextImageRelation = TextImageRelation.ImageBeforeText,
            AccessibleName = "Link colour",
        };
        _linkEditButton = new Button { Text = "Edit Link…", AutoSize = true };
        _linkFollowButton = new Button { Text = "Follow", AutoSize = true };
        _linkRemoveButton = new Button { Text = "Remove", AutoSize = true };
        // The link colour starts as this hex value until a link is shown.
        _linkColourShown = "#2563C9";
        _viewFilters = new ListArrangement();
        _listUnfiltered = new List<MarkupRow>();
        _listPanel = new Panel { Dock = DockStyle.Fill };
        _listBar = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            Padding = new Padding(4, 0, 4, 0),
            Dock = DockStyle.Top,
        };
        _listCaption = new CaptionItem(Theme.Caption("Markups"));
        _sortItems = new List<(ToolStripMenuItem, string)>();
        _filterRow = new Panel { Dock = DockStyle.Top };
        _filterBox = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "Filter markups",
            BorderStyle = BorderStyle.FixedSingle,
        };
        _markupList = new MarkupListBox { Dock = DockStyle.Fill };
        _listTips = new ToolTip { ShowAlways = true };
        // The totals label starts hidden. UseMnemonic false makes an ampersand in the totals text
        // appear literally instead of underlining the next character, and AutoEllipsis trims text
        // that does not fit the fixed size.
        _listTotals = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            AutoEllipsis = true,
            UseMnemonic = false,
            Visible = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Tag = Chrome.MutedTag,
        };
        _filterTimer = new System.Windows.Forms.Timer { Interval = 200 };
        // ToList makes a new list, so adding or removing columns in _columns leaves
        // MarkupTable.FixedColumns unchanged.
        _columns = MarkupTable.FixedColumns.ToList();
        _list = new MarkupListModel { ShowGroups = AppSettings.ListGroupHeaders };
        _listEmpty = new EmptyStateNote();
        _measureLookBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _labelPlaceBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // The dimension offset may be negative and ranges from -2000 to 2000 in steps of 1, shown
        // with two decimals.
        _dimOffsetUpDown = new NumericUpDown { DecimalPlaces = 2, Increment = 1m, Minimum = -2000m, Maximum = 2000m };
        _radiusShowBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _radiusPickBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _lineStartBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _lineEndBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _arcsLabel = new Label { AutoSize = true };
        _straightenButton = new Button { Text = "Straighten", AutoSize = true };
        _measureLocalKey = "";
        _slopeBox = new TextBox { PlaceholderText = "1:12, 8 %, 4.5° or a rise" };
        _slopeTable = new TableLayoutPanel
        {
            ColumnCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };
        _slopeCells = new List<(Label, TextBox, Label)>();
        _slopeAllBox = new TextBox { PlaceholderText = "1:12, 8 %, 4.5° or a rise" };
        _slopeAllButton = new Button { Text = "Apply to all", AutoSize = true };
        _slopeTotal = new Label { AutoSize = true, Tag = Chrome.MutedTag };
        _toolMenuItems = new Dictionary<string, ToolStripMenuItem>(StringComparer.Ordinal);
        _documentItems = new List<ToolStripItem>();
        _pageFeatureItems = new List<(ToolStripItem, string)>();
        _selectionItems = new List<ToolStripItem>();
        _editionItems = new List<(ToolStripItem, Command)>();
        _markupsShown = true;
        _optionsRow = new Panel { Dock = DockStyle.Top };
        _optionsPanel = new OptionsPanel(OptionsPanel.PanelMode.Row) { Dock = DockStyle.Top };
        _fillNote = "";
        _dropLine = new Panel { Height = 2, Visible = false, Enabled = false };
        _sheetMenuPageItems = new List<(ToolStripItem, SheetCommand?)>();
        _presenceClients = Array.Empty<Collaborator>();
        _presenceAvatars = new PresenceAvatarsItem();
        _presenceDots = new Dictionary<string, PresenceDot>();
        _statusNamesBuilt = "";
        _redactMenuItems = new Dictionary<RedactionItem, ToolStripMenuItem>();
        _redactTextBox = new TextBox { PlaceholderText = "Overlay text, e.g. REDACTED", MaxLength = 200 };
        // OwnerDrawFixed means the colour list's items are painted by the form's own draw handler,
        // all at one fixed height.
        _redactColourBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed };
        _redactNote = new Label
        {
            AutoSize = true,
            Text = "Markups ▸ Apply Redactions… removes what lies under the marks and paints their areas.",
            Tag = Chrome.MutedTag,
        };
        // The redaction properties start as empty text and the first colour, black.
        _redactShown = new RedactionProperties("", 0);
        _propsFirstPlaced = true;
        _pitchPlaced = "comfortable";
        _search = new SearchState();
        _searchOptions = SearchOptions.FromSetting(AppSettings.SearchToggles);
        _searchIndexes = new TextIndexMemory();
        _searchIndexWrites = Task.CompletedTask;
        _searchField = new Panel { Dock = DockStyle.Top };
        _searchCount = new Label { Dock = DockStyle.Right, TextAlign = ContentAlignment.MiddleRight, AutoSize = false };
        _searchOptionsBar = new Panel { Dock = DockStyle.Top };
        _searchScopeBar = new Panel { Dock = DockStyle.Top, Visible = false };
        _replaceButton = new Button { Text = "Replace…", AutoSize = true, Dock = DockStyle.Right };
        _searchTips = KeyedTips(new ToolTip { ShowAlways = true });
        _searchItems = new List<SearchListItem>();
        _modelHits = new List<SearchListItem>();
        _searchedText = "";
        _searchPreviousRow = -1;
        _spacingBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // AutoCheck false stops a click from toggling the box, so its state changes only when code
        // sets it. ThreeState allows an indeterminate state alongside checked and unchecked.
        _numberedBox = new CheckBox
        {
            Text = "Numbered (sequence)",
            AutoSize = true,
            AutoCheck = false,
            ThreeState = true,
        };
        _seqPrefixBox = new TextBox { PlaceholderText = "e.g. D-", MaxLength = 40 };
        _seqSuffixBox = new TextBox { PlaceholderText = "none", MaxLength = 40 };
        _seqFormatBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _seqNextBox = new TextBox();
        _seqStepBox = new TextBox { MaxLength = 8 };
        // Padding is limited to one typed character.
        _seqPaddingBox = new TextBox { MaxLength = 1 };
        _renumberButton = new Button { Text = "Renumber ▾", AutoSize = true };
        _countShapeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _countSizeBox = new TextBox { PlaceholderText = "Auto", MaxLength = 8 };
        _countNumbersBox = new CheckBox { Text = "Show numbers (1, 2, 3 …)", AutoSize = true };
        _countTotalLabel = new Label { AutoSize = true };
        _countSelectAllButton = new Button { Text = "Select All", AutoSize = true };
        _seqShown = SequenceView.From(Array.Empty<JsonObject>());
        _countSizeShown = "";
        _countTip = new ToolTip();
        _setCache = new SetModelCache();
        _setDocIds = new Dictionary<string, string>(SetPaths.Comparer);
        // A SemaphoreSlim with an initial and maximum count of 1 admits one holder at a time and
        // can be awaited, so set operations guarded by it run one after another.
        _setGate = new System.Threading.SemaphoreSlim(1, 1);
        _setCounts = new Dictionary<string, int>(SetPaths.Comparer);
        _setOpItems = new List<(ToolStripMenuItem, SetOpsCommand)>();
        _setFiles = new List<SetFile>();
        _sourceIds = new List<string>();
        _compareNames = new Dictionary<string, string>(StringComparer.Ordinal);
        _thumbImages = new List<Image>();
        _compareItems = new List<ToolStripItem>();
        _renameShown = "";
        _sheetMenu = new ContextMenuStrip();
        _renameMenuItem = new ToolStripMenuItem("Rename Sheet…");
        _detectMenuItem = new ToolStripMenuItem("Detect Sheet Numbers…");
        _renameDetectSeparator = new ToolStripSeparator();
        _builtMenuKeys = new Dictionary<ToolStripMenuItem, (Keys, string)>();
        _shortcutTips = new ShortcutTips();
        _sidebar = new Panel { Dock = DockStyle.Fill };
        _sidebarTabs = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            Padding = new Padding(4, 2, 4, 2),
            Dock = DockStyle.Top,
        };
        // There are four sidebar tab buttons, and _shownTab starts at -1, meaning no tab has been
        // shown yet.
        _tabButtons = new ToolStripButton[4];
        _shownTab = -1;
        _sheetList = new ScrollingListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BorderStyle = BorderStyle.None,
        };
        // 32-bit colour depth keeps the thumbnails' alpha channel in the image list.
        _thumbs = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
        _setList = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BorderStyle = BorderStyle.None,
            ShowItemToolTips = true,
            Visible = false,
        };
        _searchPage = new Panel { Dock = DockStyle.Fill };
        _searchBox = new TextBox
        {
            Dock = DockStyle.Top,
            PlaceholderText = "Search the drawings, sheets, bookmarks and markups",
        };
        // IntegralHeight false lets the results list fill its docked area exactly, instead of
        // shrinking to a whole number of rows.
        _searchResults = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
        _searchStatus = new Label { Dock = DockStyle.Bottom, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        _pageLabel = "";
        _thumbnailPriorityTimer = new System.Windows.Forms.Timer { Interval = 80 };
        _thumbnailPriority = Array.Empty<int>();
        _signatureImages = new List<Image>();
        _sheetSpaces = Array.Empty<SpaceInfo>();
        _spacesPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };
        _spacesEmptyLabel = new Label
        {
            Text = "Click the corners of a room or zone on the sheet, then double-click (or press Return) to close it. Markups drawn inside it get its name in their Space column.",
            AutoSize = true,
            Tag = Chrome.MutedTag,
        };
        _spacesCopyButton = new Button { Text = "Copy to All Sheets", AutoSize = true };
        _spacesShownKey = "";
        _spaceBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, AccessibleName = "Space" };
        _split = new SplitState();
        _splitDocs = new SplitDocuments();
        _splitHost = new SplitStage { Dock = DockStyle.Fill };
        _splitNudgeItems = new List<ToolStripMenuItem>();
        _stampImages = new List<Image>();
        _stampTitleBox = new TextBox { PlaceholderText = "CHECKED" };
        _stampSubtitleBox = new TextBox { PlaceholderText = "e.g. by {author}" };
        _stampShapeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _restampButton = new Button { Text = "Update Fields", AutoSize = true };
        _standardsTips = new ToolTip();
        _standardsSubjectsShown = "";
        _statusBar = new BandStrip
        {
            SizingGrip = false,
            ShowItemToolTips = true,
            Dock = DockStyle.Bottom,
            Stretch = true,
            AutoSize = false,
        };
        _statusRenderer = new StatusBarRenderer();
        _sheetStatus = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleLeft };
        _labelStatus = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleLeft };
        _compareStatus = new ToolStripStatusLabel { TextAlign = ContentAlignment.MiddleLeft };
        _statusSpring = new ToolStripStatusLabel { Spring = true };
        _selectionStatus = new ToolStripStatusLabel();
        _labelDot = new BandDot();
        _scaleDot = new BandDot();
        _compareDot = new BandDot();
        _selectionDot = new BandDot();
        _bandFitMenu = new ContextMenuStrip();
        _bandCells = new Dictionary<string, ToolStripItem>(StringComparer.Ordinal);
        _bandPlan = new BandRules.Plan(true, true, 0d, true, false, 0, 0, 0d);
        _pageCalls = new PageCalls();
        _syncStatusLabel = new ToolStripStatusLabel { Visible = false };
        _syncNoticesShown = new HashSet<string>();
        _selectedText = "";
        _markupTextMenuItems = new List<(ToolStripMenuItem, string)>();
        // Overflow is disabled and AutoSize is off, so buttons that do not fit are not moved into
        // an overflow menu. The Load handler calls FitToolbar after the window has its real size.
        _toolbar = new WellToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            Dock = DockStyle.Top,
            LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow,
            AutoSize = false,
            CanOverflow = false,
            Tag = Chrome.BottomHairline,
        };
        _moreTools = Array.Empty<string>();
        // The font is a GDI resource, and the Disposed handler at the end releases it.
        _toolGlyphFont = new Font("Segoe UI Symbol", 11f, FontStyle.Regular, GraphicsUnit.Point);
        _clusterRule = new ToolStripSeparator { Tag = Chrome.ClusterRule };
        _toolButtons = new Dictionary<string, ToolStripButton>(StringComparer.Ordinal);
        _swatches = new List<Image>();
        _lastFill = "#FFFFFF";
        _tool = "select";
        _sessionStyles = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        _shownStyle = StyleView.From(null);
        _projectTools = ProjectToolsState.None;
        _chestImages = new List<Image>();
        _visualOptions = new VisualSearchOptions(0.8, false, false, false);
        _searchModeBar = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = false, AutoSize = false };
        _visualBar = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = true, Visible = false };
        _modeChips = Array.Empty<SearchChip>();
        _pickSymbolButton = new Button { Text = "Pick Symbol…", AutoSize = true };
        // The match slider starts at 80 on a 60 to 95 range, moving 1 per arrow key and 5 per page
        // step.
        _thresholdSlider = new TrackBar
        {
            Minimum = 60,
            Maximum = 95,
            TickFrequency = 5,
            SmallChange = 1,
            LargeChange = 5,
            Value = 80,
            AutoSize = false,
        };
        _thresholdLabel = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        _rotationsCheck = new CheckBox { Text = "Rotations", AutoSize = true };
        _sizesCheck = new CheckBox { Text = "Size ±10 %", AutoSize = true };
        _allSheetsCheck = new CheckBox { Text = "All Sheets", AutoSize = true };
        _placeCountsButton = new Button { Text = "Place Counts", AutoSize = true };
        _markRedactionButton = new Button { Text = "Mark for Redaction", AutoSize = true };

        // The tab strip is given a lambda, not the current group, so it reads _group each time it
        // is called and sees whatever group the field holds at that moment.
        _context = context;
        _group = new TabGroup(this);
        _tabStrip = new TabStripControl(this, () => _group, OpenInNewTabs);
        // ProcessPath can be null, so Application.ExecutablePath is used instead. Any exception
        // from extracting the icon is swallowed, and the window keeps the default icon.
        try
        {
            var exe = Environment.ProcessPath ?? Application.ExecutablePath;
            Icon = Icon.ExtractAssociatedIcon(exe);
        }
        catch { /* no icon, rather than a crash */ }

        // When there is no primary screen, a 1280 by 860 area stands in so the sizes below still
        // have an upper bound.
        var workArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 860);
        // The minimum size is 640 by 420 logical units, converted to device pixels for the
        // window's DPI and capped at the work area. For example, at 150 % scaling the minimum
        // width is 960 px, but on an 800 px wide work area it becomes 800.
        MinimumSize = new Size(
            Math.Min(LogicalToDeviceUnits(640), workArea.Width),
            Math.Min(LogicalToDeviceUnits(420), workArea.Height));
        // The saved window size is raised to at least 640 by 420 logical units, then scaled and
        // capped the same way. For example, a saved width of 500 becomes 640, which is 640 px at
        // 100 % scaling and 800 px at 125 %.
        ClientSize = new Size(
            Math.Min(LogicalToDeviceUnits(Math.Max(640, AppSettings.WindowWidth)), workArea.Width),
            Math.Min(LogicalToDeviceUnits(Math.Max(420, AppSettings.WindowHeight)), workArea.Height));
        StartPosition = FormStartPosition.WindowsDefaultLocation;

        // Each PanelSlide drives one split container, and _rightSplit has two slides, one for each
        // of its sections. When a sidebar or column slide completes, UpdateMinimumWidth recomputes
        // the minimum width for the new layout.
        _sidebarSlide = new PanelSlide(_outer, true);
        _columnSlide = new PanelSlide(_docSplit, false);
        _inspectorSectionSlide = new PanelSlide(_rightSplit, true);
        _listSectionSlide = new PanelSlide(_rightSplit, false);
        _sidebarSlide.Completed += UpdateMinimumWidth;
        _columnSlide.Completed += UpdateMinimumWidth;
        // Splitter width is set in logical units, so the grab bar is 5 px at 100 % and wider at
        // higher scaling.
        foreach (var split in new[] { _outer, _docSplit, _rightSplit })
        {
            split.SplitterWidth = LogicalToDeviceUnits(5);
        }
        Hairline(_outer, true);
        Hairline(_docSplit, false);
        Hairline(_rightSplit, false);

        ApplyToolShortcuts();
        MainMenuStrip = BuildMenu();
        BuildToolChest();
        // The inspector's lists are filled before the toolbar shows the tool's style in them.
        BuildInspector();
        BuildToolbar();
        BuildStatusBar();
        BuildInvertBandButton();
        BuildSnapBandButton();
        BuildSplitBand();
        BuildSidebar();
        BuildMarkupsList();
        BuildOptionsBar();

        // Docked controls are laid out in reverse order of addition: _toolbar, added last, claims
        // the top edge first, then the options row beneath it. Next come the status bar at the
        // bottom and the filmstrip above it, and _webStage, added first, fills what is left.
        _webStage.Controls.Add(BuildSplitHost());
        _middle.Controls.Add(_webStage);
        _middle.Controls.Add(_filmstripHost);
        _middle.Controls.Add(_statusBar);
        _middle.Controls.Add(_optionsRow);
        _middle.Controls.Add(_toolbar);
        // TabIndex sets keyboard order from top to bottom, independent of the order in which the
        // controls were added.
        _toolbar.TabIndex = 0;
        _optionsRow.TabIndex = 1;
        _webStage.TabIndex = 2;
        _filmstripHost.TabIndex = 3;
        _statusBar.TabIndex = 4;
        // The document area sits in the left panel of _docSplit, and _docSplit in turn sits in the
        // right panel of _outer.
        _docSplit.Panel1.Controls.Add(_middle);
        _outer.Panel2.Controls.Add(_docSplit);
        BuildLayout();
        PlaceRightColumn();
        // The same reverse-order docking applies at form level: the menu strip, added last, is
        // laid out before the tab strip and the stage.
        Controls.Add(_stage);
        Controls.Add(_tabStrip);
        Controls.Add(MainMenuStrip);
        InitShortcuts();

        // The sidebar width is saved only after the first layout, and only when the splitter was
        // moved by hand with the sidebar open and no slide running. This keeps programmatic and
        // animated moves from overwriting the saved width, and Logical converts device pixels back
        // to logical units.
        _outer.SplitterMoved += (_, _) =>
        {
            if (_laidOut && !_movingPanels && !_outer.Panel1Collapsed && !_sidebarSlide.Running)
            {
                AppSettings.SidebarWidth = Logical(_outer.SplitterDistance);
            }
        };
        _docSplit.SplitterMoved += (_, _) =>
        {
            if (_laidOut && !_movingPanels && !_docSplit.Panel2Collapsed && !_columnSlide.Running)
            {
                // The right column's width is the container width less the splitter distance and
                // the splitter itself. For example, with Width 1600, distance 1100 and splitter 5,
                // the width is 495; at 100 % scaling the limit is 460, so the distance is reset to
                // 1600 - 5 - 460 = 1135 and the handler returns without saving.
                int width = _docSplit.Width - _docSplit.SplitterDistance - _docSplit.SplitterWidth;
                int widest = LogicalToDeviceUnits(460);
                if (width > widest)
                {
                    SetDistance(_docSplit, _docSplit.Width - _docSplit.SplitterWidth - widest);
                    return;
                }
                // A width within the limit is converted to logical units and passed through
                // RightColumnRules.ClampWidth before it is stored.
                AppSettings.PropertiesWidth = RightColumnRules.ClampWidth(Logical(width));
            }
        };
        _rightSplit.SplitterMoved += (_, _) =>
        {
            // The inspector height is saved only when the right column is shown, both of its
            // sections are open, and none of the three slides that move this splitter is running.
            if (_laidOut && !_movingPanels && RightHostShown
                && !_rightSplit.Panel1Collapsed && !_rightSplit.Panel2Collapsed
                && !_columnSlide.Running && !_inspectorSectionSlide.Running && !_listSectionSlide.Running)
            {
                // The height to store comes from RightColumnRules.PropertiesHeight, working from
                // the first-placed flag and the split's height, splitter width and distance, and
                // is then converted to logical units.
                AppSettings.InspectorHeight = Logical((int)RightColumnRules.PropertiesHeight(
                    _propsFirstPlaced, _rightSplit.Height, _rightSplit.SplitterWidth, _rightSplit.SplitterDistance));
            }
        };
        _webView.KeyDown += OnWebViewKeyDown;
        // Stopping first makes each Start produce a single refresh, and no further Tick arrives
        // while RefreshModelAsync is being awaited.
        _modelTimer.Tick += async (_, _) =>
        {
            _modelTimer.Stop();
            await RefreshModelAsync();
        };

        // The document is loaded before the theme, edition, palette, title and command state are
        // applied, so those steps see the loaded document.
        if (path != null)
        {
            LoadDocument(path, true);
        }
        ApplyTheme();
        ApplyEditionUi();
        SetPaletteMode(ToolPalette.IsOut);
        UpdateTitle();
        UpdateCommands();
        InstallKeyboard();

        // Load runs once the window handle exists, just before the form is first shown. The
        // fitting and layout steps need real sizes, so they run here rather than in the
        // constructor, and the WebView starts only after they finish.
        Load += async (_, _) =>
        {
            FitOnScreen();
            ApplyLayout();
            FitToolbar();
            UpdateMinimumWidth();
            await InitWebViewAsync();
        };
        // Each time this window is activated, the shared tool palette and detached panels attach
        // to it, so they follow whichever document window is active.
        Activated += (_, _) =>
        {
            ToolPalette.Attach(this);
            DetachedPanels.Attach(this);
        };
        FormClosing += OnFormClosing;
        // These are static or app-wide events that outlive the form. Each subscription is removed
        // in FormClosed; a handler left attached would keep the closed form reachable and still be
        // called.
        AppSettings.Changed += OnSettingsChanged;
        Edition.Changed += OnEditionChanged;
        ToolPalette.Changed += OnToolPaletteChanged;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        // On close, every subscription made above is removed and the palette and detached panels
        // are detached. The slides and two timers are disposed, a pending save and load wait are
        // ended with false, and any calls still pending in _pageCalls are given the closing
        // message through FailAll.
        FormClosed += (_, _) =>
        {
            AppSettings.Changed -= OnSettingsChanged;
            Edition.Changed -= OnEditionChanged;
            ToolPalette.Changed -= OnToolPaletteChanged;
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            ToolPalette.Detach(this);
            _sidebarSlide.Dispose();
            _columnSlide.Dispose();
            _inspectorSectionSlide.Dispose();
            _listSectionSlide.Dispose();
            DetachedPanels.Detach(this);
            _modelTimer.Dispose();
            _filterTimer.Dispose();
            FinishSave(false);
            FinishLoadWait(false);
            _pageCalls.FailAll("The window closed.");
        };
        // The images, the font and the thumbnails are GDI resources owned by this form and are
        // released explicitly once the controls that show them are disposed.
        Disposed += (_, _) =>
        {
            // These run after the child controls are disposed, so no control still draws with the
            // swatches, chest images, thumbnails or fonts being released.
            DisposeSwatches();
            _toolGlyphFont.Dispose();
            DisposeChestImages();
            ClearThumbnails();
            _thumbs.Dispose();
            _boldFont.Dispose();
        };
    }
}
