using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

/// <summary>
/// The window: a WebView2 holding the PDF.js viewer and the markup editor, with
/// native menus, dialogs and print running locally. Documents are loaded from the
/// app's own origin through a request handler, so every unsaved copy gets its own
/// one-off URL no matter where the file lives.
/// </summary>
internal sealed partial class MainForm : Form
{
    // ===== keyboard focus rings =======================================

    bool _keyboardNav;
    bool _inspectorRing;
    readonly List<System.Windows.Forms.Panel> _drawingRing;
    System.Windows.Forms.Timer _drawingRingTimer;
    System.Windows.Forms.Control _focusBeforeBarClick;
    ClickFilter _clickFilter;
    bool _ringsQueued;

    // ===== launch and recovery ========================================

    string _axLaunchPane;
    bool _awaitingRecovery;
    bool _recoveredOpen;
    bool _protectedShown;
    bool _closeConfirmed;
    System.Windows.Forms.ToolStripMenuItem _batchCompareItem;

    // ===== bookmarks ==================================================

    IReadOnlyList<BookmarkRow> _bookmarks;
    readonly System.Windows.Forms.Panel _bookmarkPage;
    readonly System.Windows.Forms.TextBox _bookmarkFilter;
    readonly BookmarkTreeView _bookmarkList;
    readonly System.Windows.Forms.ToolStrip _bookmarkTools;
    readonly System.Windows.Forms.ContextMenuStrip _bookmarkMenu;
    readonly System.Windows.Forms.TextBox _bookmarkEdit;
    System.Windows.Forms.ToolStripButton _bookmarkAddButton;
    System.Windows.Forms.ToolStripButton _bookmarkChildButton;
    System.Windows.Forms.ToolStripButton _bookmarkDeleteButton;
    System.Windows.Forms.ToolStripButton _bookmarkMoreButton;
    System.Drawing.Font _bookmarkBold;
    bool _bookmarkBuilding;
    OutlineNode _renamingBookmark;
    bool _renameEnding;
    List<OutlineNode> _dragBookmarks;
    OutlineNode _dropBookmark;
    DropZone _dropZone;
    bool _menuFromButton;
    System.Windows.Forms.ToolStripMenuItem _addBookmarkMenuItem;
    System.Windows.Forms.ToolStripMenuItem _bookmarksFromLabelsMenuItem;
    System.Windows.Forms.ToolStripMenuItem _bookmarkMarkupMenuItem;

    // The host the files arrive on. PDF.js and the extension RPC both need a real
    // origin, and https is fetch-supported and trustworthy where a custom scheme is neither.
    const string ResourceHost = "allelin-res.local";  // fonts and the extracted PDF.js
    const string DocumentHost = "allelin-doc.local";  // the file being worked on
    const string ResourceBase = $"https://{ResourceHost}/";
    const string DocumentBase = $"https://{DocumentHost}/";

    /// <summary>
    /// A relative path segment with a trailing slash and no leading one, so it can be appended
    /// straight after a base that already ends in a slash.
    /// </summary>
    const string SameOriginDocuments = "doc/";

    readonly DocumentStore _docs;
    readonly SaveLog _saveLog;
    string _docId;

    // Whether the page has finished setting up. Menu commands check this, because
    // the viewer's own code defines its helpers when its scripts run.
    bool _ready;

    // The page functions a document may call.
    HashSet<string> _pageFunctions;

    string _saveError;

    bool _awaitingFirstPage;
    string _openError;

    // The document is served without storing it: PDF.js asks for it a chunk at a
    // time, and each chunk is a request.
    const string Cors =
        "Access-Control-Allow-Origin: *\r\n" +
        "Access-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges";

    // The page's document, and where the copy waiting to be read is up to.
    DocumentModel _model;
    readonly System.Windows.Forms.Timer _modelTimer;
    int _modelVersion;
    bool _pushedDeltas;
    ModelDelta _pendingPush;

    // ===== column customisation =======================================

    // The column rows in the Columns section.
    readonly List<ColumnRow> _columnRows;
    List<ColumnDef> _columnRowDefs;
    System.Windows.Forms.ToolTip _columnTips;

    // ===== cutouts =================================================================

    readonly System.Windows.Forms.Label _cutoutCount;
    readonly System.Windows.Forms.Button _cutoutButton;
    readonly System.Windows.Forms.Button _cutoutRemoveButton;
    readonly System.Windows.Forms.CheckBox _cutoutEdgesBox;
    System.Windows.Forms.ToolStripMenuItem _cutOutMenuItem;
    System.Windows.Forms.ToolStripMenuItem _commandPaletteMenuItem;

    // ===== document repair ========================================

    System.Windows.Forms.ToolStripMenuItem _compactItem;
    SavePlan? _compactPlan;
    string _compactNote;
    System.Windows.Forms.Timer _compactNoteTimer;

    // ===== comparing two drawings ==========================

    System.Windows.Forms.ToolStripMenuItem _compareDocumentsMenuItem;
    System.Windows.Forms.ToolStripMenuItem _removeCloudsMenuItem;

    // True from the first click until the compared document has opened or the attempt
    // has failed, so a second run cannot start under it.
    bool _comparingDocuments;

    /// <summary>
    /// The dialog that says what the comparison is doing.
    /// </summary>
    CompareProgressDialog _compareProgress;

    // The last thing the comparison reported.
    CompareProgressMessage _compareLastProgress;

    /// <summary>
    /// The multi-window hub this form belongs to.
    /// </summary>
    readonly MultiWindowContext _context;

    readonly WebView2 _webView;
    readonly SplitContainer _outer;
    readonly SplitContainer _docSplit;
    readonly SplitContainer _rightSplit;
    bool _laidOut;
    string _path;
    bool _dirty;

    // Full screen borrows the title bar's state while it runs.
    (FormBorderStyle Border, FormWindowState State)? _preFullScreen;
    bool _sidebarShown;
    bool _propertiesShown;
    bool _listShown;

    readonly PanelSlide _sidebarSlide;

    // ===== column dividers ============================================

    readonly PanelSlide _columnSlide;
    PanelSlide _inspectorSectionSlide;
    PanelSlide _listSectionSlide;

    // Alt+F4 arrives at the window as WM_CLOSE.
    const int WmClose = 0x0010;

    // ===== signing a PDF ====================================================

    System.Windows.Forms.ToolStripMenuItem _signDigitallyItem;
    System.Windows.Forms.ToolStripMenuItem _signaturesItem;

    /// <summary>
    /// The signing round, after the document has been saved.
    /// </summary>
    System.Func<byte[], byte[]> _signer;

    bool _signing;

    // ===== combine files ======================================

    System.Windows.Forms.ToolStripMenuItem _combineItem;
    System.Windows.Forms.ToolStripMenuItem _reduceItem;
    System.Windows.Forms.ToolStripMenuItem _headersItem;
    System.Windows.Forms.ToolStripMenuItem _removeHeadersItem;

    DocToolsProgressDialog _docToolsProgress;

    // Whether a combine or a reduce is running now.
    bool _docToolsBusy;

    bool _reopenAfterReduce;

    /// <summary>
    /// Set while the WebView is saving a markup, and completed when it reports
    /// back — or when it cannot, because closing waits on this.
    /// </summary>
    System.Threading.Tasks.TaskCompletionSource<bool> _saving;

    /// <summary>
    /// The clipboard format name for copied markups.
    /// </summary>
    const string ClipboardFormat = "Allelin.Markups";

    bool _loadPending;

    // Callers waiting for a finished load, woken together when it completes.
    readonly List<System.Threading.Tasks.TaskCompletionSource> _modelLoadedWaiters;
    bool _saveAlertOpen;

    // ===== scale ====================================================

    readonly ScalePrompt _scalePrompt;
    bool _editingHooked;

    // Every Edit item alongside the command it carries.
    readonly List<(System.Windows.Forms.ToolStripMenuItem Item, EditCommand Command)> _editItems;

    // ===== position =================================================

    readonly Dictionary<string, System.Windows.Forms.TextBox> _positionBoxes;
    readonly System.Windows.Forms.Label _positionScaled;
    System.Windows.Forms.Control _positionRow;

    // What each box was last filled with.
    readonly Dictionary<string, string> _positionShown;

    // The selection the boxes refer to.
    List<string> _positionIds;
    PositionFields.Recorded? _positionGeometry;

    // Which selection has been asked about already.
    int _positionAsked;

    string _editTextNote;
    System.Windows.Forms.Timer _editTextNoteTimer;

    System.Windows.Forms.ToolStripMenuItem _excelListItem;
    System.Windows.Forms.ToolStripMenuItem _excelFileItem;

    // A markup sidecar, beside the document.
    System.Windows.Forms.ToolStripMenuItem _exportMarkupsMenuItem;
    System.Windows.Forms.ToolStripMenuItem _importMarkupsMenuItem;

    // ===== paste ====================================================

    string _copyError;
    string _exportedPath;

    // ===== live data ================================================

    readonly FormTracker _form;
    bool _formEditing;
    readonly Dictionary<FormItem, System.Windows.Forms.ToolStripMenuItem> _formMenuItems;
    readonly List<(System.Windows.Forms.ToolStripItem Item, Command Command)> _formAsideItems;
    readonly System.Windows.Forms.ToolStripStatusLabel _formStatus;
    readonly BandDot _formDot;
    readonly System.Windows.Forms.Label _formTypeLabel;
    readonly System.Windows.Forms.Label _formValueLabel;
    readonly System.Windows.Forms.Label _formOptionsLabel;
    readonly System.Windows.Forms.Label _formFlagsLabel;
    readonly System.Windows.Forms.Label _formSheetLabel;
    System.Drawing.Font _formValueFont;

    // ===== recent changes ===========================================

    static bool _crashChecked;
    DateTimeOffset? _changedSince;
    DateTimeOffset? _haloSince;
    string _changesPath;
    int _changeTotal;
    System.Windows.Forms.ToolStripMenuItem _showChangesItem;
    System.Windows.Forms.ToolStripMenuItem _clearChangesItem;
    System.Windows.Forms.ToolStripMenuItem _modifiedByItem;
    System.Windows.Forms.ToolStripMenuItem _changedSinceItem;
    System.Windows.Forms.ToolStripMenuItem _showAllMarkupsItem;

    // ===== history ==================================================

    readonly System.Windows.Forms.FlowLayoutPanel _historyPanel;
    readonly System.Windows.Forms.Timer _historyTimer;
    string _historyId;
    int _historyGeneration;
    List<HistoryEvent> _historyEvents;
    string _historyNote;
    bool _historyLoading;

    readonly System.Windows.Forms.Panel _inspector;
    readonly System.Windows.Forms.TableLayoutPanel _inspectorGrid;
    readonly System.Windows.Forms.Label _inspectorTitle;
    readonly System.Windows.Forms.Label _inspectorHint;
    readonly System.Windows.Forms.TextBox _subjectBox;
    readonly System.Windows.Forms.ComboBox _statusBox;
    readonly System.Windows.Forms.TextBox _commentsBox;
    readonly System.Windows.Forms.Button _colourButton;
    readonly System.Windows.Forms.Button _fillColourButton;
    readonly System.Windows.Forms.CheckBox _noFillBox;
    readonly System.Windows.Forms.NumericUpDown _widthUpDown;
    readonly System.Windows.Forms.NumericUpDown _opacityUpDown;
    readonly System.Windows.Forms.NumericUpDown _fontSizeUpDown;
    readonly System.Windows.Forms.ComboBox _alignBox;
    readonly System.Windows.Forms.ComboBox _valignBox;
    readonly System.Windows.Forms.NumericUpDown _marginUpDown;
    readonly System.Windows.Forms.TextBox _measureBox;
    readonly System.Windows.Forms.TextBox _depthBox;
    readonly System.Windows.Forms.ComboBox _depthUnitBox;
    readonly System.Windows.Forms.Label _scaleLabel;
    System.Windows.Forms.Control _depthRow;
    readonly System.Windows.Forms.Button _calibrateButton;
    readonly System.Windows.Forms.Button _setScaleButton;

    // ===== review ===================================================

    readonly System.Windows.Forms.Label _authorLabel;
    readonly System.Windows.Forms.Label _createdLabel;
    readonly System.Windows.Forms.Label _modifiedLabel;
    readonly System.Windows.Forms.Label _repliesLabel;
    readonly System.Windows.Forms.TextBox _replyBox;
    readonly System.Windows.Forms.Button _replyButton;
    readonly Dictionary<System.Windows.Forms.Control, System.Windows.Forms.Label> _rowLabels;
    readonly Dictionary<System.Windows.Forms.Control, bool> _rowShown;
    readonly List<(System.Windows.Forms.Control Header, List<System.Windows.Forms.Control> Body)> _inspectorSections;
    readonly Dictionary<System.Windows.Forms.Control, string> _rowKeys;
    readonly System.Windows.Forms.Label _layerLabel;
    readonly List<System.Drawing.Image> _inspectorSwatches;
    bool _syncingInspector;
    IReadOnlyList<string> _selection;
    SelectionSummary _summary;
    bool _pageEditing;
    readonly System.Windows.Forms.ToolTip _rowTips;
    readonly System.Windows.Forms.ComboBox _revisionBox;
    readonly System.Windows.Forms.TextBox _revDescriptionBox;
    readonly System.Windows.Forms.ComboBox _revShapeBox;
    List<RevisionChoice> _revisionChoices;
    readonly PropertiesSections.Follow _sectionFollow;
    Tween _sectionScroll;

    // ===== drawing invert ===========================================

    System.Windows.Forms.ToolStripMenuItem _invertMenuItem;
    MoonButton _invertBandButton;

    // ===== markup layers ============================================

    System.Windows.Forms.ToolStripMenuItem _layersMenuItem;
    IReadOnlyList<LayerInfo> _layers;

    // ===== side columns as popups ================================

    readonly System.Windows.Forms.Panel _stage;

    // `_middle` is what the document and its filmstrip share.
    readonly System.Windows.Forms.Panel _middle;
    readonly System.Windows.Forms.Panel _webStage;
    readonly System.Windows.Forms.Panel _leftHost;
    readonly System.Windows.Forms.Panel _rightHost;

    // ===== F2: on-demand filmstrip strip ==========================

    readonly System.Windows.Forms.Panel _filmstripHost;
    readonly Filmstrip _filmstrip;
    readonly GlyphButton _leftPin;
    readonly GlyphButton _rightPin;
    readonly GlyphButton _closeSearch;
    readonly GlyphButton _propsPopOut;
    readonly GlyphButton _listPopOut;
    readonly System.Windows.Forms.ToolTip _layoutTips;
    LayoutMode _layoutMode;

    readonly HashSet<PanelSide> _floating;
    bool _searchOpen;
    string _placement;
    bool _movingPanels;

    readonly Dictionary<PanelSide, int> _away;
    readonly Dictionary<PanelSide, Tween> _floatSlides;
    readonly Dictionary<PanelSide, Tween> _materialFades;
    readonly Dictionary<PanelSide, System.Drawing.Color> _paneTint;
    Tween _stripSlide;

    // ===== sheets and overlays =======================================

    System.Windows.Forms.ToolStripMenuItem _sheetsLeftItem;
    System.Windows.Forms.ToolStripMenuItem _sheetsBottomItem;
    readonly List<(System.Windows.Forms.ToolStripMenuItem Label, string Arrangement)> _overlayItems;

    // ===== legends ======================================================
    System.Windows.Forms.ToolStripMenuItem _insertLegendMenuItem;
    readonly System.Windows.Forms.TextBox _legendTitleBox;
    readonly System.Windows.Forms.ComboBox _legendGroupBox;
    readonly System.Windows.Forms.ComboBox _legendScopeBox;
    readonly List<System.Windows.Forms.CheckBox> _legendColumnBoxes;
    readonly System.Windows.Forms.NumericUpDown _legendFontUpDown;
    readonly System.Windows.Forms.CheckBox _legendLiveBox;
    readonly System.Windows.Forms.Button _legendRefreshButton;
    System.Windows.Forms.Control _legendColumnsRow;

    // ===== the link between marks =====================================

    JsonObject _selectedLink;

    // Whether the pointer is hovering a line, so the ends show before anything is picked.
    string _linkHover;
    LinkDraft _linkDraft;
    System.Windows.Forms.ToolStripMenuItem _showLinksMenuItem;
    System.Windows.Forms.ToolStripMenuItem _addLinkMenuItem;
    System.Windows.Forms.ToolStripMenuItem _showSpacesMenuItem;
    readonly System.Windows.Forms.Label _linkTargetLabel;
    readonly System.Windows.Forms.Label _linkNoteLabel;
    readonly System.Windows.Forms.ComboBox _linkBorderBox;
    readonly System.Windows.Forms.Button _linkColourButton;
    readonly System.Windows.Forms.Button _linkEditButton;
    readonly System.Windows.Forms.Button _linkFollowButton;
    readonly System.Windows.Forms.Button _linkRemoveButton;
    System.Windows.Forms.Control _linkButtonsRow;

    // The colour last fetched from the shown link's target.
    string _linkColourShown;

    // ===== saved views ==============================================

    System.Windows.Forms.ToolStripMenuItem _viewsItem;

    // The arrangement last applied to the list.
    ListArrangement _viewFilters;
    System.Windows.Forms.ToolStripDropDownButton _listFilterButton;

    // The rows as they came from the file, before the filter panel cut them down.
    List<MarkupRow> _listUnfiltered;
    readonly System.Windows.Forms.Panel _listPanel;
    readonly System.Windows.Forms.ToolStrip _listBar;
    readonly CaptionItem _listCaption;
    FlatPullDownButton _listMenuButton;
    readonly List<(System.Windows.Forms.ToolStripMenuItem Item, string Key)> _sortItems;
    System.Windows.Forms.ToolStripMenuItem _groupHeadersItem;
    System.Windows.Forms.ToolStripMenuItem _customColumnsItem;
    System.Windows.Forms.ToolStripMenuItem _exportCsvItem;

    readonly System.Windows.Forms.Panel _filterRow;
    readonly System.Windows.Forms.TextBox _filterBox;
    readonly MarkupListBox _markupList;
    readonly System.Windows.Forms.ToolTip _listTips;

    // What the floating tip over the list is showing, so it is only redrawn when the
    // row under the pointer changes.
    string _listTip;

    // The count under the list.
    readonly System.Windows.Forms.Label _listTotals;

    // The last time the totals row was brought up to date.
    int _totalsVersion;
    readonly System.Windows.Forms.Timer _filterTimer;
    List<MarkupColumn> _columns;
    readonly MarkupListModel _list;
    string _listPath;
    bool _listShowSheet;
    bool _syncingList;
    System.Drawing.Font _rowFont;
    System.Drawing.Font _rowTitleFont;
    System.Drawing.Font _rowSmallFont;
    bool _filterInline;
    System.Windows.Forms.ToolStripControlHost _inlineFilterHost;
    readonly EmptyStateNote _listEmpty;

    /// <summary>
    /// NoPrefix draws an ampersand in a row's text literally instead of as a mnemonic underline.
    /// SingleLine with EndEllipsis cuts text that is too long with an ellipsis instead of wrapping
    /// it into the next row.
    /// </summary>
    const System.Windows.Forms.TextFormatFlags RowText =
        System.Windows.Forms.TextFormatFlags.Left |
        System.Windows.Forms.TextFormatFlags.VerticalCenter |
        System.Windows.Forms.TextFormatFlags.SingleLine |
        System.Windows.Forms.TextFormatFlags.EndEllipsis |
        System.Windows.Forms.TextFormatFlags.NoPrefix |
        System.Windows.Forms.TextFormatFlags.NoPadding;
    readonly System.Windows.Forms.ComboBox _measureLookBox;
    readonly System.Windows.Forms.ComboBox _labelPlaceBox;
    readonly System.Windows.Forms.NumericUpDown _dimOffsetUpDown;
    readonly System.Windows.Forms.ComboBox _radiusShowBox;
    readonly System.Windows.Forms.ComboBox _radiusPickBox;
    readonly System.Windows.Forms.ComboBox _lineStartBox;
    readonly System.Windows.Forms.ComboBox _lineEndBox;
    readonly System.Windows.Forms.Label _arcsLabel;
    readonly System.Windows.Forms.Button _straightenButton;
    System.Windows.Forms.Control _arcsRow;
    JsonObject _measureLocal;
    string _measureLocalKey;
    readonly System.Windows.Forms.TextBox _slopeBox;
    readonly System.Windows.Forms.TableLayoutPanel _slopeTable;
    readonly List<(System.Windows.Forms.Label Leg, System.Windows.Forms.TextBox Fall, System.Windows.Forms.Label Result)> _slopeCells;
    readonly System.Windows.Forms.TextBox _slopeAllBox;
    readonly System.Windows.Forms.Button _slopeAllButton;
    readonly System.Windows.Forms.Label _slopeTotal;

    // ===== view: what is open =======================================

    System.Windows.Forms.ToolStripMenuItem _sidebarMenuItem;
    System.Windows.Forms.ToolStripMenuItem _propertiesMenuItem;
    System.Windows.Forms.ToolStripMenuItem _listMenuItem;
    System.Windows.Forms.ToolStripMenuItem _fullScreenMenuItem;
    System.Windows.Forms.ToolStripMenuItem _showMarkupsMenuItem;
    System.Windows.Forms.ToolStripMenuItem _paletteMenuItem;
    System.Windows.Forms.ToolStripMenuItem _aboutMenuItem;

    // ===== S1: next free slip =====

    System.Windows.Forms.ToolStripMenuItem _slipSetMenuItem;

    // Every tool, named by what it draws, so the surfaces that follow the current one
    // can tick exactly its menu item.
    readonly Dictionary<string, System.Windows.Forms.ToolStripMenuItem> _toolMenuItems;

    // Menu items enabled by what the current document, page, selection and edition allow.
    readonly List<System.Windows.Forms.ToolStripItem> _documentItems;
    readonly List<(System.Windows.Forms.ToolStripItem Item, string Tool)> _pageFeatureItems;
    readonly List<System.Windows.Forms.ToolStripItem> _selectionItems;
    readonly List<(System.Windows.Forms.ToolStripItem Item, Command Command)> _editionItems;
    bool _markupsShown;

    // ===== F3: OCR over a scanned PDF =============================

    System.Windows.Forms.ToolStripMenuItem _ocrItem;
    System.Windows.Forms.ToolStripMenuItem _ocrShowItem;
    bool _ocrOverlay;
    bool _ocrRunning;
    bool _ocrAutoHooked;

    /// <summary>
    /// Shared across every MainForm, so several windows do not each build an engine.
    /// </summary>
    static IOcrEngine _ocrEngine;

    readonly System.Windows.Forms.Panel _optionsRow;
    readonly OptionsPanel _optionsPanel;
    bool _optionsShown;
    string _fillNote;
    System.Windows.Forms.Timer _fillNoteTimer;
    System.Windows.Forms.ToolStripMenuItem _overlayPagesMenuItem;
    System.Windows.Forms.ToolStripMenuItem _overlaySheetsMenuItem;

    // ===== overlays =====================================

    bool _overlayRunning;
    bool _overlayDialogOpen;
    OverlayProgressDialog _overlayProgress;
    OverlayProgressMessage _overlayLastProgress;

    // ===== sheet arrangement =====

    // What a drag carries.
    const string SheetDragFormat = "Allelin.Sheets";

    /// <summary>A selection from a backstage operation, re-applied once the new thumbnails exist.</summary>
    IReadOnlyList<int> _pendingSheetSelection;
    IReadOnlyList<int> _dragSheets;
    readonly System.Windows.Forms.Panel _dropLine;

    System.Windows.Forms.ToolStripMenuItem _rotateRightItem;
    System.Windows.Forms.ToolStripMenuItem _rotateLeftItem;
    System.Windows.Forms.ToolStripMenuItem _moveUpItem;
    System.Windows.Forms.ToolStripMenuItem _moveDownItem;
    System.Windows.Forms.ToolStripMenuItem _moveToItem;
    System.Windows.Forms.ToolStripMenuItem _insertItem;
    System.Windows.Forms.ToolStripMenuItem _extractItem;
    System.Windows.Forms.ToolStripMenuItem _deleteItem;
    System.Windows.Forms.ToolStripMenuItem _fileInsertItem;
    System.Windows.Forms.ToolStripMenuItem _fileExtractItem;

    // The sheet-menu items gated by ribbon state.
    readonly List<(System.Windows.Forms.ToolStripItem Item, SheetCommand? Command)> _sheetMenuPageItems;

    // ===== N/O/P/T: ribbon sheet-management dropdowns =============

    System.Windows.Forms.ToolStripMenuItem _splitDocItem;
    System.Windows.Forms.ToolStripMenuItem _sheetImagesItem;

    // Arrangement-level items in the Sheets-tab dropdown menus.
    System.Windows.Forms.ToolStripMenuItem _sheetsBlankItem;

    // Insert-submenu blank-page item.
    System.Windows.Forms.ToolStripMenuItem _blankItem;

    System.Windows.Forms.ToolStripMenuItem _cropItem;
    System.Windows.Forms.ToolStripMenuItem _drawCropItem;
    System.Windows.Forms.ToolStripMenuItem _resizeItem;
    System.Windows.Forms.ToolStripMenuItem _stampAllItem;
    System.Windows.Forms.ToolStripMenuItem _sheetsImagePagesItem;
    System.Windows.Forms.ToolStripMenuItem _imagePagesItem;
    System.Windows.Forms.ToolStripMenuItem _pdfaItem;

    // ===== presence =====
    //
    // One coloured dot per collaborator.

    /// <summary>
    /// Set for the rest of the process once anyone has used the pop-out, so the
    /// hint is not shown again.
    /// </summary>
    static bool _popOutHintEnded;

    /// <summary>
    /// The form the hint was first shown on.
    /// </summary>
    static MainForm _popOutHintWindow;

    PopOutHint _popOutHint;
    ColumnSection PopOutHintSection;
    IReadOnlyList<Collaborator> _presenceClients;
    readonly PresenceAvatarsItem _presenceAvatars;

    /// <summary>
    /// Which colour goes to which collaborator.
    /// </summary>
    IReadOnlyDictionary<string, PresenceDot> _presenceDots;

    // ===== printing ===================================

    System.Windows.Forms.ToolStripMenuItem _collaboratorsMenuItem;

    PrintComposer _printComposer;

    // Whether the print dialog is open.
    bool _printDialogOpen;

    // ===== adding profile columns ====================================

    System.Windows.Forms.ToolStripMenuItem _profilesMenu;
    System.Windows.Forms.ToolStripMenuItem _addProfileColumnsItem;

    // The Status names last translated into the file, so the work is not redone
    // while they are unchanged.
    string _statusNamesBuilt;
    bool _modifiedByBuilt;

    // ===== redaction (L) =============================================

    readonly Dictionary<RedactionItem, System.Windows.Forms.ToolStripMenuItem> _redactMenuItems;
    System.Windows.Forms.ToolStripMenuItem _markSearchEditItem;
    System.Windows.Forms.ToolStripMenuItem _markSearchListItem;
    bool _hasMarkSearch;

    // ----- the inspector page's redaction group -----
    readonly System.Windows.Forms.TextBox _redactTextBox;
    readonly System.Windows.Forms.ComboBox _redactColourBox;
    readonly System.Windows.Forms.Label _redactNote;
    RedactionProperties _redactShown;

    // ===== revision clouds (N) =======================================

    System.Windows.Forms.ToolStripMenuItem _revisionCloudMenuItem;
    System.Windows.Forms.ToolStripMenuItem _revisionScheduleMenuItem;
    System.Windows.Forms.ToolStripMenuItem _insertRevisionMenuItem;

    // ===== sidebar division =========================================

    // Whether each floating panel has been placed once this session.
    bool _propsFirstPlaced;
    bool _propsDetachedPlaced;
    bool _listDetachedPlaced;

    string _pitchPlaced;

    // Put a panel into its own window instead of the column beside the page.
    System.Windows.Forms.ToolStripMenuItem _detachPropertiesItem;
    System.Windows.Forms.ToolStripMenuItem _detachListItem;
    System.Windows.Forms.ToolStripMenuItem _detachListMoreItem;

    // ===== Find and Replace =========================================

    /// <summary>The space between the value and the frame.</summary>
    const double SearchFieldEdge = 6;

    readonly SearchState _search;
    SearchOptions _searchOptions;
    readonly TextIndexMemory _searchIndexes;
    int _searchRun;
    bool _setSearchRunning;

    // The pending write of the search index, awaited before another search reads it.
    System.Threading.Tasks.Task _searchIndexWrites = System.Threading.Tasks.Task.CompletedTask;
    readonly System.Windows.Forms.Panel _searchField;
    readonly System.Windows.Forms.Label _searchCount;
    readonly System.Windows.Forms.Panel _searchOptionsBar;
    readonly System.Windows.Forms.Panel _searchScopeBar;
    readonly System.Windows.Forms.Button _replaceButton;
    readonly System.Windows.Forms.ToolTip _searchTips;
    SearchChip _caseChip;
    SearchChip _wordChip;
    SearchChip _regexChip;
    SearchChip _markupsChip;
    SearchChip _thisFileChip;
    SearchChip _wholeSetChip;
    System.Windows.Forms.ToolStripMenuItem _findNextItem;
    System.Windows.Forms.ToolStripMenuItem _findPreviousItem;
    System.Windows.Forms.ToolStripMenuItem _replaceMenuItem;
    System.Drawing.Font _searchBold;
    System.Drawing.Font _searchSmall;
    System.Drawing.Font _searchCountFont;
    readonly List<SearchListItem> _searchItems;
    List<SearchListItem> _modelHits;
    string _searchedText;
    bool _syncingSearchList;
    bool _searchKeyMove;
    int _searchPreviousRow;

    // ===== sequence numbering (Q) =======================================

    int _sequenceAsk;
    readonly System.Windows.Forms.ComboBox _spacingBox;
    readonly System.Windows.Forms.CheckBox _numberedBox;
    readonly System.Windows.Forms.TextBox _seqPrefixBox;
    readonly System.Windows.Forms.TextBox _seqSuffixBox;
    readonly System.Windows.Forms.ComboBox _seqFormatBox;
    readonly System.Windows.Forms.TextBox _seqNextBox;
    readonly System.Windows.Forms.TextBox _seqStepBox;
    readonly System.Windows.Forms.TextBox _seqPaddingBox;
    readonly System.Windows.Forms.Button _renumberButton;
    readonly System.Windows.Forms.ComboBox _countShapeBox;
    readonly System.Windows.Forms.TextBox _countSizeBox;
    readonly System.Windows.Forms.CheckBox _countNumbersBox;
    readonly System.Windows.Forms.Label _countTotalLabel;
    readonly System.Windows.Forms.Button _countSelectAllButton;
    System.Windows.Forms.Control _seqStepRow;
    System.Windows.Forms.Control _countTotalRow;
    SequenceView _seqShown;
    string _countSizeShown;
    bool _countHasDrawing;
    readonly System.Windows.Forms.ToolTip _countTip;

    // ===== batch markup comparison (R) ==================================
    ListScope _listScope;
    readonly SetModelCache _setCache;
    readonly Dictionary<string, string> _setDocIds;
    readonly System.Threading.SemaphoreSlim _setGate;
    string _setOpsFolder;
    SetProgressDialog _setProgress;
    (int, int)? _setLoading;
    int _setLoadBase;
    Dictionary<string, int> _setCounts;
    (string Path, Action AfterOpen)? _afterOpen;
    System.Windows.Forms.ToolStripMenuItem _thisFileItem;
    System.Windows.Forms.ToolStripMenuItem _wholeSetItem;
    System.Windows.Forms.ToolStripMenuItem _setMenu;
    System.Windows.Forms.ToolStripSeparator _scopeSeparator;
    readonly List<(System.Windows.Forms.ToolStripMenuItem Item, SetOpsCommand Command)> _setOpItems;
    bool _setBusy;

    // ===== set editing (M) =============================================
    string _setFolder;
    List<SetFile> _setFiles;
    System.Threading.Tasks.TaskCompletionSource<bool> _loadWaiter;
    SlipBatch _batch;
    readonly List<string> _sourceIds;

    // The comparison of two drawings, when one is open.
    CompareState _compare;
    readonly Dictionary<string, string> _compareNames;
    bool _thumbnailsRequested;
    readonly List<System.Drawing.Image> _thumbImages;
    System.Windows.Forms.ToolStripMenuItem _snapMenuItem;

    readonly List<System.Windows.Forms.ToolStripItem> _compareItems;

    // ===== labels in the print information ==============================
    List<string> _printSetCopies;

    // ----- page feature flags -----
    bool _pageHasSheetIndex;
    bool _pageHasPrintSet;
    bool _pageHasTransmittal;
    System.Windows.Forms.ToolStripMenuItem _sheetIndexMenuItem;

    // ===================================================================
    //  Renaming a sheet by editing it in place
    // ===================================================================

    System.Windows.Forms.ListViewItem _renamingItem;
    string _renameShown;
    JsonNode _renameRef;
    bool _renameGone;

    // Guards StartRename against re-entrance.
    bool _renameStarting;

    /// <summary>What can be done to a sheet, and to the range around it.</summary>
    readonly System.Windows.Forms.ContextMenuStrip _sheetMenu;

    readonly System.Windows.Forms.ToolStripMenuItem _renameMenuItem;
    readonly System.Windows.Forms.ToolStripMenuItem _detectMenuItem;
    readonly System.Windows.Forms.ToolStripSeparator _renameDetectSeparator;

    /// <summary>The sheet the open menu acts on, whether it came from the pointer or the keyboard.</summary>
    System.Windows.Forms.ListViewItem _menuSheet;
    readonly Dictionary<System.Windows.Forms.ToolStripMenuItem, (System.Windows.Forms.Keys Key, string Category)> _builtMenuKeys;
    readonly ShortcutTips _shortcutTips;
    readonly System.Windows.Forms.Panel _sidebar;
    readonly System.Windows.Forms.ToolStrip _sidebarTabs;
    System.Windows.Forms.Label _sidebarCaption;
    const int SetTab = 2;
    const int BookmarksTab = 3;
    readonly System.Windows.Forms.ToolStripButton[] _tabButtons;

    int _chosenTab;
    int _shownTab;
    readonly ScrollingListView _sheetList;
    readonly System.Windows.Forms.ImageList _thumbs;

    // ===== batch markup comparison (R) ==================================
    readonly System.Windows.Forms.ListView _setList;
    System.Drawing.Font _boldFont;
    bool _syncingSet;
    readonly System.Windows.Forms.Panel _searchPage;

    readonly System.Windows.Forms.TextBox _searchBox;
    readonly System.Windows.Forms.ListBox _searchResults;
    readonly System.Windows.Forms.Label _searchStatus;
    bool _syncingSheets;
    int _pageIndex;
    int _pageCount;
    string _pageLabel;

    // Whether any sheet has been given a name of its own.
    bool _sheetsHaveTitles;

    // Thumbnails render sheet by sheet, so visible sheets are asked for first.
    readonly System.Windows.Forms.Timer _thumbnailPriorityTimer;
    IReadOnlyList<int> _thumbnailPriority;

    // ===== signature check =====================================

    System.Windows.Forms.ToolStripMenuItem _signaturesMenuItem;
    readonly List<System.Drawing.Image> _signatureImages;

    // Worked out once the save has been written, and read once the save is back.
    string _savingTarget;

    /// <summary>
    /// The calls made to the page.
    /// </summary>
    readonly PageCalls _pageCalls;

    SnapBandButton _snapBandButton;
    System.Windows.Forms.ToolStripMenuItem _snapToItem;
    IReadOnlyList<SpaceInfo> _sheetSpaces;
    System.Windows.Forms.ToolStripMenuItem _copySpacesMenuItem;
    readonly System.Windows.Forms.FlowLayoutPanel _spacesPanel;
    readonly System.Windows.Forms.Label _spacesEmptyLabel;
    readonly System.Windows.Forms.Button _spacesCopyButton;
    string _spacesShownKey;
    readonly System.Windows.Forms.ComboBox _spaceBox;

    readonly SplitState _split;
    readonly SplitDocuments _splitDocs;
    readonly SplitStage _splitHost;

    // The second copy of the page, created the first time the split gets a document open.
    WebView2 _web2;

    // The second document, loaded only when the split is down.
    int _secondLoad;
    bool _awaitingPrimaryPage;
    System.Windows.Forms.Timer _secondReloadTimer;

    // ===== workspace split (G3) =====================================

    System.Windows.Forms.Timer _splitFocusTimer;
    System.Windows.Forms.ToolStripMenuItem _splitVerticalItem;
    System.Windows.Forms.ToolStripMenuItem _splitHorizontalItem;
    System.Windows.Forms.ToolStripMenuItem _splitOffItem;
    System.Windows.Forms.ToolStripMenuItem _splitToggleItem;
    System.Windows.Forms.ToolStripMenuItem _splitSyncItem;
    System.Windows.Forms.ToolStripMenuItem _splitSheetsItem;
    System.Windows.Forms.ToolStripMenuItem _splitResetItem;
    System.Windows.Forms.ToolStripMenuItem _splitOpenOtherItem;
    System.Windows.Forms.ToolStripMenuItem _splitShowSameItem;
    readonly List<System.Windows.Forms.ToolStripMenuItem> _splitNudgeItems;
    SplitBandButton _splitSyncButton;
    SplitBandButton _splitSheetsButton;
    System.Windows.Forms.ToolStripButton _splitOffsetButton;

    // ===== F8: stamp management =====
    System.Windows.Forms.ToolStripMenuItem _stampsMenuItem;
    System.Windows.Forms.ToolStripMenuItem _createStampMenuItem;

    readonly List<System.Drawing.Image> _stampImages;
    readonly System.Windows.Forms.TextBox _stampTitleBox;
    readonly System.Windows.Forms.TextBox _stampSubtitleBox;
    readonly System.Windows.Forms.ComboBox _stampShapeBox;
    readonly System.Windows.Forms.Button _restampButton;

    // ===== standards =====
    readonly System.Windows.Forms.ToolTip _standardsTips;
    bool _standardsInstalled;
    string _standardsSubjectsShown;

    /// <summary>
    /// The last moment this checked with the firm. Static, because the check
    /// happens once per launch, not once per window.
    /// </summary>
    static DateTime _firmCheckedAt;

    // ===== status bar ===================

    /// <summary>The strip itself and its painter.</summary>
    readonly BandStrip _statusBar;

    readonly StatusBarRenderer _statusRenderer;

    /// <summary>Which sheet is showing.</summary>
    readonly System.Windows.Forms.ToolStripStatusLabel _sheetStatus;

    /// <summary>The layer band's own readout, next to its dot.</summary>
    readonly System.Windows.Forms.ToolStripStatusLabel _labelStatus;

    /// <summary>Compare's readout, on the compare band.</summary>
    readonly System.Windows.Forms.ToolStripStatusLabel _compareStatus;

    readonly System.Windows.Forms.ToolStripStatusLabel _statusSpring;
    readonly System.Windows.Forms.ToolStripStatusLabel _selectionStatus;

    readonly BandDot _labelDot;
    readonly BandDot _scaleDot;
    readonly BandDot _compareDot;
    readonly BandDot _selectionDot;

    // Shown on the status band in a trial.
    System.Windows.Forms.ToolStripButton _trialButton;

    // Open the markup's scale properties.
    System.Windows.Forms.ToolStripDropDownButton _scaleStatus;

    System.Windows.Forms.ToolStripButton _shortcutsBandButton;
    System.Windows.Forms.ToolStripButton _fitBandButton;
    readonly System.Windows.Forms.ContextMenuStrip _bandFitMenu;

    // One font each for the band, the labels and the fit menu.
    System.Drawing.Font _bandFont;
    System.Drawing.Font _bandStrongFont;
    System.Drawing.Font _bandFitFont;

    /// <summary>Where each readout stands.</summary>
    readonly Dictionary<string, System.Windows.Forms.ToolStripItem> _bandCells;
    bool _bandLaying;

    BandRules.Plan _bandPlan;

    /// <summary>What the page last reported as its zoom.</summary>
    double _zoom;

    /// <summary>
    /// The file this document is linked to. Null means this copy has
    /// never joined a link.
    /// </summary>
    SyncLink _syncLink;

    /// <summary>What the last look at the service said about it.</summary>
    SyncStatus _syncStatus;

    System.Windows.Forms.ToolStripMenuItem _syncJoinItem;
    System.Windows.Forms.ToolStripMenuItem _syncConnectItem;
    System.Windows.Forms.ToolStripMenuItem _syncDisconnectItem;
    System.Windows.Forms.ToolStripMenuItem _syncForgetItem;
    System.Windows.Forms.ToolStripMenuItem _syncUpdateItem;

    /// <summary>
    /// Whether the current save was started by the link timer rather than by
    /// the user, so its outcome is reported quietly.
    /// </summary>
    bool _slipFromSync;
    readonly System.Windows.Forms.ToolStripStatusLabel _syncStatusLabel;

    /// <summary>
    /// Which sync notices have already been shown, by their key, so each
    /// appears once rather than being repeated on every poll.
    /// </summary>
    readonly HashSet<string> _syncNoticesShown;
    TabGroup _group;
    readonly TabStripControl _tabStrip;

    // ===== tabs =====================================
    System.Windows.Forms.ToolStripMenuItem _prevTabMenuItem;
    System.Windows.Forms.ToolStripMenuItem _nextTabMenuItem;
    System.Windows.Forms.ToolStripMenuItem _moveTabMenuItem;
    bool _closingTabOnly;

    // ===== selection-aware Find and More Tools ================

    string _selectedText;
    System.Windows.Forms.ToolStripMenuItem _searchTextMenuItem;

    /// <summary>
    /// The markup items, by the text each one looks for.
    /// </summary>
    readonly List<(System.Windows.Forms.ToolStripMenuItem Item, string Text)> _markupTextMenuItems;

    System.Windows.Forms.ToolStripMenuItem _sizeLargerItem;
    System.Windows.Forms.ToolStripMenuItem _sizeSmallerItem;

    /// <summary>The height of the main toolbar.</summary>
    const int ToolbarHeight = 40;

    /// <summary>
    /// A 28-pixel button inside the 40-pixel toolbar leaves 12 pixels of height to spare.
    /// </summary>
    const int ToolButtonSize = 28;

    readonly WellToolStrip _toolbar;
    System.Windows.Forms.ToolStripButton _undoButton;
    System.Windows.Forms.ToolStripButton _redoButton;
    System.Windows.Forms.ToolStripButton _getProButton;

    // The buttons that open the panels beside the page.
    PanelToggleButton _sheetsButton;
    PanelToggleButton _listButton;
    PanelToggleButton _propsButton;
    PanelToggleButton _popOutButton;
    System.Windows.Forms.ToolStripButton _zoomOutButton;
    System.Windows.Forms.ToolStripButton _zoomInButton;
    System.Windows.Forms.ToolStripDropDownButton _moreButton;
    IReadOnlyList<string> _moreTools;
    bool _moreChest;

    /// <summary>Whether the vertical tool column has been undocked into its own window.</summary>
    bool _paletteOut;
    bool _fitting;
    readonly System.Drawing.Font _toolGlyphFont;

    PillDropDownButton _zoomDropDown;
    readonly System.Windows.Forms.ToolStripSeparator _clusterRule;
    readonly Dictionary<string, System.Windows.Forms.ToolStripButton> _toolButtons;
    readonly List<System.Drawing.Image> _swatches;

    /// <summary>
    /// The fill of the last markup the current tool drew. Fill is nullable:
    /// null is a real value, it means no fill at all, so "last" and "unset"
    /// are not the same thing.
    /// </summary>
    string _lastFill;
    readonly Dictionary<string, JsonObject> _sessionStyles;

    StyleView _shownStyle;

    /// <summary>
    /// True while the fields are being filled in from a document, so the value
    /// changed events that fill them in do not read what is in them and send it
    /// back as a request.
    /// </summary>
    bool _syncingStyle;
    /// <summary>
    /// CSS lays out at 96 pixels to the inch and PDF at 72 points to the inch, so this is about
    /// 1.333. At this zoom one point of the page covers 96/72 CSS pixels, and the page shows at its
    /// printed size.
    /// </summary>
    const double ActualSize = 96.0 / 72.0;
    System.Windows.Forms.ToolStripDropDownButton _chestButton;

    ProjectToolsState _projectTools;

    readonly List<System.Drawing.Image> _chestImages;

    // ===== in-document toolbar search =============================

    SearchMode _searchMode;
    VisualSearchOptions _visualOptions;

    /// <summary>The page and region being searched for, while Symbol is the mode.</summary>
    (int Page, double[] Center)? _visualSource;

    readonly System.Windows.Forms.FlowLayoutPanel _searchModeBar;
    readonly System.Windows.Forms.FlowLayoutPanel _visualBar;
    SearchChip[] _modeChips;
    readonly System.Windows.Forms.Button _pickSymbolButton;
    readonly System.Windows.Forms.TrackBar _thresholdSlider;
    readonly System.Windows.Forms.Label _thresholdLabel;
    readonly System.Windows.Forms.CheckBox _rotationsCheck;
    readonly System.Windows.Forms.CheckBox _sizesCheck;
    readonly System.Windows.Forms.CheckBox _allSheetsCheck;
    readonly System.Windows.Forms.Button _placeCountsButton;
    readonly System.Windows.Forms.Button _markRedactionButton;
    bool _syncingVisual;
    bool _visualRunning;
    int _visualRun;

    // Actions waiting until the document is ready.
    bool _joinWhenReady;
    bool _reportWhenReady;

    /// <summary>
    /// Returns the handle of the window with keyboard focus in the calling thread's message queue,
    /// or zero when that thread owns none. It has to be called on the UI thread to see this form's
    /// focus.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetFocus")]
    static extern nint GetFocusNative();

    // Under Mono there is no user32: no window reports the focus, and a cue banner is not shown.
    static nint GetFocus()
    {
        try { return GetFocusNative(); }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return 0; }
    }

    /// <summary>
    /// With CharSet.Unicode the string is passed as a UTF-16 pointer, and that pointer is only
    /// valid for the length of the call.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")]
    static extern nint SendMessageNative(nint window, int message, nint wParam, string lParam);

    static nint SendMessage(nint window, int message, nint wParam, string lParam)
    {
        try { return SendMessageNative(window, message, wParam, lParam); }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return 0; }
    }

    /// <summary>
    /// Returns an HRESULT, where zero means success. The size is the byte size of the value, which
    /// is 4 for an int.
    /// </summary>
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
