/*
 * Declares the fixed sets of named choices used across the program; none contains code, so every
 * member is set when the program is compiled. Every set except SettingPlatforms takes implicit
 * values that count up from 0 in declaration order. The first member of each set is therefore also
 * its default, and inserting or reordering a member changes the number of every member after it.
 * SettingPlatforms is the only bit-flag set, and its Both member combines the other two. Opt and
 * OptionGroup repeat the same names in the same order, as do FormWidth and FormWidthClass.
 */
using System;

namespace Allelin
{
    /// <summary>
    /// Eleven kinds numbered 0 to 10. A field of this type that is never assigned reads
    /// NotConfigured, and a kind added at the end would come after Unknown, which is 10.
    /// </summary>
    internal enum CloudErrorKind
    {
        NotConfigured,
        Cancelled,
        SignedOut,
        Network,
        Http,
        TooLarge,
        NotFound,
        Conflict,
        PortsInUse,
        Refused,
        Unknown,
    }

    internal enum CloudPickerMode
    {
        Open,
        OpenSet,
        Save,
    }

    /// <summary>
    /// Six providers, Acc at 0 through GoogleDrive at 5. Enum.GetValues lists them in this order.
    /// </summary>
    internal enum CloudProvider
    {
        Acc,
        Procore,
        Dropbox,
        Box,
        OneDrive,
        GoogleDrive,
    }

    /// <summary>
    /// None is 0, so a field of this type that is never assigned reads None rather than any real
    /// root kind.
    /// </summary>
    internal enum CloudRootKind
    {
        None,
        Hub,
        Project,
        Folder,
        Drive,
        Site,
        Company,
        Area,
    }

    internal enum CloudUploadMode
    {
        Simple,
        Chunked,
    }

    /// <summary>
    /// NotCloud is 0 and therefore the default. Uploaded is 1 and Failed is 4.
    /// </summary>
    internal enum CloudUploadOutcome
    {
        NotCloud,
        Uploaded,
        Conflict,
        SignedOut,
        Failed,
    }

    internal enum ColumnPart
    {
        ToolRow,
        OptionsRow,
        Strip,
        Drawing,
        Table,
        StatusBand,
    }

    internal enum ColumnSection
    {
        Properties,
        List,
        Layers,
    }

    /// <summary>
    /// 94 members, Open at 0 through SiteReport at 93. A member added in the middle renumbers every
    /// member below it. A switch statement with no default branch does nothing for any member it
    /// leaves out.
    /// </summary>
    internal enum Command
    {
        Open,
        OpenRecent,
        OpenSet,
        Print,
        Close,
        Save,
        SaveAs,
        Revert,
        ExportCsv,
        ExportFlattened,
        SlipSheet,
        SlipSheetSet,
        ExportSummary,
        PrintUnsaved,
        SendToClient,
        Undo,
        Redo,
        Cut,
        Copy,
        Paste,
        PasteInPlace,
        PasteOnSheets,
        Duplicate,
        Delete,
        SelectAll,
        Deselect,
        Find,
        ZoomIn,
        ZoomOut,
        FitPage,
        FitWidth,
        ActualSize,
        NextSheet,
        PreviousSheet,
        FirstSheet,
        LastSheet,
        GoToSheet,
        Layers,
        ShowMarkups,
        ShowProperties,
        Compare,
        SetScale,
        Calibrate,
        Snap,
        ScaleRegions,
        AutoLink,
        CheckSet,
        AreaProgram,
        IssueReview,
        IssueBulletin,
        RenameSheet,
        DetectSheetNumbers,
        PageOps,
        BringToFront,
        SendToBack,
        Lock,
        Unlock,
        FlattenSelected,
        FlattenAll,
        Unflatten,
        SetStatus,
        Reply,
        ToolChest,
        AddToToolChest,
        Stamps,
        InsertLegend,
        CutOut,
        EditListComments,
        ExportList,
        EditProperties,
        ManageColumns,
        FillForms,
        SyncJoin,
        SyncConnect,
        SyncDisconnect,
        SyncForget,
        SyncUpdate,
        ShowCollaborators,
        Revisions,
        Exchange,
        Links,
        AddLink,
        EditLink,
        RemoveLink,
        FollowLink,
        Spaces,
        Signatures,
        Bookmarks,
        EditOps,
        Redaction,
        Sequences,
        SaveToCloud,
        AddPhoto,
        SiteReport,
    }

    internal enum CropHow
    {
        Margins,
        Size,
        Reset,
    }

    /// <summary>
    /// Network is 0 and so the default. Unlike CloudErrorKind, this set has no Unknown or
    /// NotConfigured member.
    /// </summary>
    internal enum CscErrorKind
    {
        Network,
        WrongCode,
        SignedOut,
        Refused,
        Http,
        Cancelled,
    }

    internal enum DocToolsItem
    {
        Combine,
        Reduce,
        Headers,
        RemoveHeaders,
        PdfA,
    }

    internal enum DockEdge
    {
        Top,
        Bottom,
        Left,
        Right,
        Fill,
        Over,
    }

    internal enum DropZone
    {
        Before,
        After,
        Onto,
    }

    /// <summary>
    /// Thirteen members, Selection at 0 through Picture at 12. The type has no Flags attribute, so
    /// a value names one need and is not meant to be combined with another.
    /// </summary>
    internal enum EditNeeds
    {
        Selection,
        Two,
        Three,
        Grouped,
        CopiedStyle,
        ToolMarkup,
        ToolToReset,
        TextBox,
        Draft,
        Document,
        MovedLabel,
        TextStyle,
        Picture,
    }

    /// <summary>
    /// Applied is 0, so an EditResult left unassigned reads as Applied, not as Unchanged or
    /// Refused.
    /// </summary>
    internal enum EditResult
    {
        Applied,
        Unchanged,
        Refused,
        Waiting,
        Fixed,
    }

    /// <summary>
    /// Ten features numbered 0 to 9, WholeSetSearch first and FirmStandards last.
    /// </summary>
    internal enum EditionFeature
    {
        WholeSetSearch,
        ReplaceInMarkups,
        VisualSearch,
        BandSnapButton,
        ToolPalette,
        Autosave,
        StaysRunningWithoutWindows,
        NoScaleStatus,
        SplitSecondPaneEditable,
        FirmStandards,
    }

    /// <summary>
    /// None is 0, so a FirmOutcome that is never set reads None rather than Missing.
    /// </summary>
    internal enum FirmOutcome
    {
        None,
        Missing,
        Unreadable,
        UpToDate,
        Applied,
    }

    internal enum FontEntryKind
    {
        Header,
        Standard,
        Installed,
        Missing,
    }

    internal enum FormItem
    {
        Highlight,
        Clear,
        Flatten,
        Export,
        Import,
    }

    internal enum FormRowKind
    {
        Row,
        Section,
        Caption,
        Tall,
    }

    internal enum FormWidth
    {
        Natural,
        Number,
        Short,
        Wide,
        Full,
    }

    /// <summary>
    /// Same five names in the same order as FormWidth, so Natural is 0 and Full is 4 in both. A
    /// numeric cast between the two types lands on the member with the same name only while both
    /// lists stay aligned.
    /// </summary>
    internal enum FormWidthClass
    {
        Natural,
        Number,
        Short,
        Wide,
        Full,
    }

    internal enum ImagePosition
    {
        After,
        End,
    }

    internal enum IssueFilter
    {
        All,
        NotReady,
        NotSignedOff,
    }

    internal enum LabelFormat
    {
        Number,
        NumberTitle,
        Title,
    }

    /// <summary>
    /// Cancel is 0, so the default choice is Cancel rather than Replace or AddAfter.
    /// </summary>
    internal enum LabelsChoice
    {
        Cancel,
        Replace,
        AddAfter,
    }

    internal enum LayoutMode
    {
        Docked,
        Overlay,
    }

    /// <summary>
    /// Cancel is 0 and therefore the default. PickView is 3.
    /// </summary>
    internal enum LinkDialogResult
    {
        Cancel,
        Save,
        PickRegion,
        PickView,
    }

    internal enum ListThumbnailSize
    {
        Small,
        Medium,
        Large,
    }

    internal enum MarkupFormat
    {
        Bax,
        Json,
    }

    /// <summary>
    /// Line is 0, TooLong 1 and Eof 2.
    /// </summary>
    internal enum McpReadKind
    {
        Line,
        TooLong,
        Eof,
    }

    internal enum OcrScope
    {
        Untexted,
        Current,
        All,
    }

    internal enum Opt
    {
        Stamp,
        Colour,
        Fill,
        Width,
        Border,
        Opacity,
        Ends,
        Cloud,
        Font,
        Size,
        Emphasis,
        Align,
        Gap,
        Leader,
        Pen,
        Favourites,
        Ortho,
        Eraser,
        Highlighter,
        Stencil,
    }

    /// <summary>
    /// Twenty members, Stamp at 0 through Stencil at 19, matching Opt name for name and number for
    /// number. A cast between Opt and OptionGroup keeps the name only while the two orders stay
    /// identical.
    /// </summary>
    internal enum OptionGroup
    {
        Stamp,
        Colour,
        Fill,
        Width,
        Border,
        Opacity,
        Ends,
        Cloud,
        Font,
        Size,
        Emphasis,
        Align,
        Gap,
        Leader,
        Pen,
        Favourites,
        Ortho,
        Eraser,
        Highlighter,
        Stencil,
    }

    /// <summary>
    /// Automatic, not None, is 0. An unassigned OverlayAlign therefore reads Automatic, and None is
    /// 1.
    /// </summary>
    internal enum OverlayAlign
    {
        Automatic,
        None,
        Points,
    }

    internal enum OverlayOutput
    {
        Insert,
        Save,
    }

    internal enum OverlayPress
    {
        None,
        Placed,
        Grabbed,
        Removed,
        Full,
    }

    internal enum PackageKind
    {
        Deb,
        Arch,
        Other,
    }

    internal enum PageToolsItem
    {
        SplitDocument,
        ExportImages,
        InsertBlankPage,
        CropPages,
        DrawCropBox,
        ResizePages,
        StampAll,
        InsertImagePages,
    }

    internal enum PaletteKind
    {
        Recent,
        Menu,
        Setting,
        Tool,
        Sheet,
        Stamp,
        Markup,
    }

    internal enum PaneMarker
    {
        None,
        Focused,
        Other,
    }

    internal enum PaneMove
    {
        None,
        Plain,
        ShowSecond,
        MoveFront,
    }

    internal enum PaneViewSource
    {
        Own,
        FromFirst,
        FromSecond,
    }

    internal enum PanelDrop
    {
        None,
        RightColumn,
        ToolbarTop,
        ToolbarLeft,
        ToolbarRight,
    }

    internal enum PanelSide
    {
        Left,
        Right,
    }

    internal enum PasteAt
    {
        Pointer,
        Context,
        InPlace,
    }

    /// <summary>
    /// Restore is 0 and Nothing is 1, so the default value of this type is Restore rather than
    /// Nothing.
    /// </summary>
    internal enum PositionAction
    {
        Restore,
        Nothing,
        Reject,
        Apply,
    }

    /// <summary>
    /// Invalid is 0, so a default PositionEntry stays Invalid until something sets Points or
    /// Length.
    /// </summary>
    internal enum PositionEntry
    {
        Invalid,
        Points,
        Length,
    }

    internal enum PreviewKind
    {
        Polyline,
        Rect,
        RoundRect,
        Ellipse,
        Text,
        Image,
    }

    internal enum PrintColour
    {
        Colour,
        Gray,
        GrayDrawing,
    }

    internal enum PrintDialogAction
    {
        Print,
        SavedPdf,
        PrintSet,
        SetPdf,
    }

    internal enum PrintDuplex
    {
        Off,
        LongEdge,
        ShortEdge,
    }

    internal enum PrintScale
    {
        Fit,
        Actual,
        Custom,
    }

    internal enum PrintSheets
    {
        Current,
        All,
        Range,
        Selected,
    }

    /// <summary>
    /// Eleven groups, ToolSets at 0 through Views at 10. IProfileStore.Save receives a sequence of
    /// these alongside the setup it saves.
    /// </summary>
    internal enum ProfileGroup
    {
        ToolSets,
        Stamps,
        Signatures,
        Columns,
        Layout,
        Defaults,
        Units,
        Statuses,
        Shortcuts,
        Standards,
        Views,
    }

    internal enum PutKind
    {
        Save,
        Print,
        Export,
        Batch,
        Autosave,
        File,
    }

    /// <summary>
    /// Cancel is 0, so an unassigned RasterizeEnd reads Cancel rather than Run.
    /// </summary>
    internal enum RasterizeEnd
    {
        Cancel,
        Run,
        DrawRegion,
    }

    internal enum RasterizeSheets
    {
        This,
        Selected,
        All,
        Range,
    }

    internal enum RedactionItem
    {
        MarkText,
        MarkArea,
        Apply,
    }

    internal enum RefusalKind
    {
        Reserved,
        Fixed,
        NeedsModifier,
        ToolKey,
    }

    internal enum RenameKind
    {
        None,
        Set,
        Clear,
    }

    internal enum RenameStatus
    {
        Rename,
        Same,
        Conflict,
        NoNumber,
    }

    internal enum RevisionChoiceKind
    {
        Entry,
        Missing,
        Separator,
        New,
    }

    internal enum ScaleScope
    {
        Sheet,
        SameSize,
        All,
    }

    internal enum SearchMode
    {
        Text,
        Markups,
        Visual,
    }

    internal enum SearchRowKind
    {
        File,
        Sheet,
        Hit,
    }

    internal enum SearchScope
    {
        File,
        Set,
    }

    /// <summary>
    /// Mixed sits numerically between Off (0) and On (2), so comparing by number orders them Off,
    /// Mixed, On.
    /// </summary>
    internal enum SequenceCheck
    {
        Off,
        Mixed,
        On,
    }

    /// <summary>
    /// Twelve operations, Summary at 0 through Bulletin at 11.
    /// </summary>
    internal enum SetOp
    {
        Summary,
        Flatten,
        Status,
        Columns,
        Compare,
        Index,
        Print,
        Revisions,
        Check,
        Seal,
        BulletinScan,
        Bulletin,
    }

    /// <summary>
    /// Flags changes how values print and test. The value 3 prints as Both, HasFlag(Windows) is
    /// true for Windows and for Both, and 0, the default, matches no named member and prints as 0.
    /// </summary>
    [Flags]
    internal enum SettingPlatforms
    {
        /// <summary>
        /// Windows is bit 1 and Linux is bit 2, so the two never overlap when combined with |.
        /// </summary>
        Windows = 1,
        Linux = 2,
        /// <summary>
        /// Evaluates to 3. A test such as (value &amp; Linux) != 0 is true for both Linux and Both.
        /// </summary>
        Both = Windows | Linux,
    }

    internal enum SettingsPane
    {
        General,
        Tools,
        AiAssistants,
        ConnectedAccounts,
    }

    /// <summary>
    /// Thirteen commands, RotateRight at 0 through PasteNew at 12.
    /// </summary>
    internal enum SheetCommand
    {
        RotateRight,
        RotateLeft,
        MoveUp,
        MoveDown,
        MoveTo,
        Delete,
        InsertAfter,
        LikeAfter,
        Extract,
        CopySheets,
        PasteAfter,
        PasteBefore,
        PasteNew,
    }

    internal enum SheetPastePlace
    {
        After,
        Before,
        End,
    }

    internal enum SheetScopeKind
    {
        This,
        Selected,
        All,
    }

    /// <summary>
    /// Eight keys, with None at 0 so that an unset key means no action.
    /// </summary>
    internal enum SheetSelectionKey
    {
        None,
        SelectAll,
        Collapse,
        Delete,
        ExtendPrevious,
        ExtendNext,
        ExtendFirst,
        ExtendLast,
    }

    internal enum SheetsStripStyle
    {
        Pictures,
        Names,
    }

    internal enum SidebarMode
    {
        Sheets,
        Set,
        Bookmarks,
    }

    /// <summary>
    /// SaveAnyway is 0 and Cancel is 2, so an unassigned SignedChoice reads SaveAnyway, not Cancel.
    /// </summary>
    internal enum SignedChoice
    {
        SaveAnyway,
        SaveCopy,
        Cancel,
    }

    internal enum SlipKind
    {
        None,
        Matched,
        CurrentSheet,
    }

    internal enum SnapItemKind
    {
        Master,
        Source,
        Hint,
        Separator,
    }

    /// <summary>
    /// Ten actions, with None at 0 so the default is no action, and PrimaryActed last at 9.
    /// </summary>
    internal enum SplitAction
    {
        None,
        RelayMirror,
        RelayView,
        SecondReady,
        LogSecond,
        SecondActed,
        StructureChanged,
        SavedClean,
        PrimaryOpenedAnotherFile,
        PrimaryActed,
    }

    internal enum SplitMode
    {
        Ranges,
        Every,
        Bookmarks,
        Prefix,
    }

    internal enum SplitNudgeResult
    {
        Aligned,
        SyncTurnedOn,
    }

    internal enum SplitOrientation
    {
        Vertical,
        Horizontal,
    }

    internal enum SplitTarget
    {
        Primary,
        Focused,
        Both,
    }

    internal enum StampRowKind
    {
        Header,
        Stamp,
        More,
    }

    /// <summary>
    /// Eleven items, ToolStyles at 0 through ToolSets at 10.
    /// </summary>
    internal enum StandardItem
    {
        ToolStyles,
        HotColours,
        Subjects,
        Statuses,
        Scale,
        MeasureFormats,
        Author,
        Headers,
        Stamps,
        Legends,
        ToolSets,
    }

    internal enum StripKey
    {
        Left,
        Right,
        Home,
        End,
    }

    internal enum SyncFolderWait
    {
        NotJoined,
        NotMember,
        Unreachable,
    }

    internal enum TextMenuItem
    {
        Copy,
        Highlight,
        Underline,
        Strikeout,
        Redact,
        Search,
        FitPage,
    }

    internal enum ToolGroup
    {
        Navigate,
        Markup,
        Measure,
    }

    internal enum ToolMode
    {
        Replace,
        Merge,
        UpdateSets,
    }

    /// <summary>
    /// NotStarted is 0, so a TrialPhase that is never set reads NotStarted rather than Active or
    /// Expired.
    /// </summary>
    internal enum TrialPhase
    {
        NotStarted,
        Active,
        Expired,
    }

    internal enum TypeRole
    {
        Dialog,
        List,
        Pane,
        Caption,
        Small,
    }

    /// <summary>
    /// Buy is 0 and NotNow is 3, so the default value of this type is Buy rather than NotNow.
    /// </summary>
    internal enum UpgradeChoice
    {
        Buy,
        EnterKey,
        LearnMore,
        NotNow,
    }
}
