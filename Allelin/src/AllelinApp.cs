/*
 * Declares the app's shared vocabulary: enums that name commands, dialog choices, modes and
 * outcomes, and interfaces for byte protection, license checks, OCR, profile storage, signature
 * keys, standards and trial dates. None of these types has behaviour of its own. Each interface
 * only fixes the calls an implementation must answer, so callers keep the same signatures
 * whichever implementation they are given. Enum members take the values 0, 1, 2 and so on in the
 * order written, so inserting or reordering members shifts the number of every member after them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using COLORREF = System.UInt32;

namespace Allelin
{
	/// <summary>
	/// Command holds menu and shortcut actions as one flat list; the grouping by line is only
	/// visual, and nothing in the enum enforces it.
	/// </summary>
	enum Command
	{
		Open, OpenRecent, OpenSet, Print, Close, Save, SaveAs,
		Revert, ExportCsv, ExportFlattened, SlipSheet, SlipSheetSet,
		ExportSummary, PrintUnsaved,
		Undo, Redo, Cut, Copy, Paste, Duplicate, Delete, SelectAll, Deselect,
		Find, ZoomIn, ZoomOut, FitPage, FitWidth, ActualSize,
		NextSheet, PreviousSheet, FirstSheet, LastSheet, GoToSheet,
		Layers, ShowMarkups, ShowProperties, Compare, SetScale, Calibrate, Snap,
		ScaleRegions, AutoLink, RenameSheet,
		DetectSheetNumbers, PageOps,
		BringToFront, SendToBack, Lock, Unlock,
		FlattenSelected, FlattenAll, Unflatten,
		SetStatus, Reply, ToolChest, AddToToolChest, Stamps, InsertLegend, CutOut,
		EditListComments, ExportList, EditProperties, ManageColumns, FillForms,
		SyncJoin, SyncConnect, SyncDisconnect, SyncForget, SyncUpdate, ShowCollaborators,
		Revisions, Exchange,
		Links, AddLink, EditLink, RemoveLink, FollowLink,
		Spaces, Signatures, Bookmarks, EditOps, Redaction, Sequences,
	}

	enum CropHow { Margins, Size, Reset }

	enum DocToolsItem { Combine, Reduce, Headers, RemoveHeaders, PdfA }

	enum DropZone { Before, After, Onto }

	enum EditNeeds { Selection, Two, Three, Grouped, CopiedStyle, ToolMarkup }

	enum EditResult { Applied, Unchanged, Refused, Waiting, Fixed }

	/// <summary>
	/// Each member names one feature that can differ by edition; the enum itself carries no on or
	/// off state.
	/// </summary>
	enum EditionFeature
	{
		WholeSetSearch, ReplaceInMarkups, VisualSearch, BandSnapButton, ToolPalette,
		Autosave, StaysRunningWithoutWindows, NoScaleStatus, SplitSecondPaneEditable, FirmStandards,
	}

	enum FirmOutcome { None, Missing, Unreadable, UpToDate, Applied }

	enum FontEntryKind { Header, Standard, Installed, Missing }

	enum FormItem { Highlight, Clear, Flatten, Export, Import }

	enum FormRowKind { Row, Section, Caption, Tall }

	enum FormWidthClass { Natural, Number, Short, Wide, Full }

	/// <summary>
	/// Both calls take and return raw byte arrays, so a caller holding text must encode it before
	/// Protect and decode it after Unprotect.
	/// </summary>
	interface IDataProtector
	{
		byte[] Protect(byte[] data);
		byte[] Unprotect(byte[] data);
	}

	/// <summary>
	/// Activation takes an instance name, while validation and deactivation take an instance id, so
	/// those two calls need an id the caller already holds; every call can be stopped through its
	/// cancellation token.
	/// </summary>
	interface ILicenseVerifier
	{
		Task<LicenseResult> ActivateAsync(string key, string instanceName, CancellationToken cancellationToken);
		Task<LicenseResult> ValidateAsync(string key, string instanceId, CancellationToken cancellationToken);
		Task<LicenseResult> DeactivateAsync(string key, string instanceId, CancellationToken cancellationToken);
	}

	/// <summary>
	/// RecognizeAsync takes a page image already encoded as PNG bytes and returns a read-only list
	/// of words, which may be empty.
	/// </summary>
	interface IOcrEngine
	{
		string Name { get; }
		string Unavailable { get; }
		Task<IReadOnlyList<OcrPixelWord>> RecognizeAsync(byte[] png, CancellationToken cancel);
	}

	interface IProfileStore
	{
		ProfileSetup Load();
		/// <summary>
		/// Save is given the groups to write alongside the setup, so a caller can limit a save to
		/// some ProfileGroup members.
		/// </summary>
		void Save(ProfileSetup setup, IEnumerable<ProfileGroup> groups);
		string FirmProfilePath { get; set; }
		double FirmProfileApplied { get; set; }
	}

	interface ISignatureKeyProvider
	{
		byte[] Key();
	}

	interface IStandardsTarget
	{
		JsonObject ToolStyle(string tool);
		void SetToolStyle(string tool, JsonObject style);
		/// <summary>
		/// The default scale is read as a property but changed only through SetDefaultScale, and
		/// the depth unit can be set but not read back through this interface.
		/// </summary>
		JsonObject DefaultScale { get; }
		void SetDefaultScale(JsonObject scale);
		void SetDepthUnit(string unit);
		List<JsonObject> ToolChest { get; set; }
	}

	interface ITrialRecord
	{
		/// <summary>
		/// Read returns null when there is no start to report; Write takes the start moment
		/// together with its offset.
		/// </summary>
		DateTimeOffset? Read();
		void Write(DateTimeOffset start);
	}

	enum ImagePosition { After, End }

	enum LabelsChoice { Cancel, Replace, AddAfter }

	enum LayoutMode { Docked, Overlay }

	enum LinkDialogResult { Cancel, Save, PickRegion, PickView }

	enum ListThumbnailSize { Small, Medium, Large }

	enum MarkupFormat { Bax, Json }

	enum OcrScope { Untexted, Current, All }

	enum OptionGroup { Colour, Fill, Width, Opacity, Ends, Cloud, Font, Size, Emphasis, Align, Gap }

	enum OverlayAlign { Automatic, None, Points }

	enum OverlayOutput { Insert, Save }

	enum OverlayPress { None, Placed, Grabbed, Removed, Full }

	enum PageToolsItem
	{
		SplitDocument, ExportImages, InsertBlankPage, CropPages,
		DrawCropBox, ResizePages, StampAll, InsertImagePages,
	}

	enum PaletteKind { Recent, Menu, Tool, Sheet, Stamp, Markup }

	enum PanelSide { Left, Right }

	enum PositionAction { Restore, Nothing, Reject, Apply }

	enum PositionEntry { Invalid, Points, Length }

	enum PreviewKind { Polyline, Rect, RoundRect, Ellipse, Text, Image }

	enum PrintColour { Colour, Gray, GrayDrawing }

	enum PrintDialogAction { Print, SavedPdf, PrintSet, SetPdf }

	enum PrintScale { Fit, Actual, Custom }

	enum PrintSheets { Current, All, Range, Selected }

	/// <summary>
	/// Names the parts of a profile that IProfileStore.Save can be told to write.
	/// </summary>
	enum ProfileGroup
	{
		ToolSets, Stamps, Signatures, Columns, Layout, Defaults,
		Units, Statuses, Shortcuts, Standards, Views,
	}

	enum PutKind { Save, Print, Export, Batch, Autosave, File }

	enum RedactionItem { MarkText, MarkArea, Apply }

	enum RefusalKind { Reserved, Fixed, NeedsModifier, ToolKey }

	enum RenameKind { None, Set, Clear }

	enum RenameStatus { Rename, Same, Conflict, NoNumber }

	enum RevisionChoiceKind { Entry, Missing, Separator, New }

	enum ScaleScope { Sheet, SameSize, All }

	enum SearchMode { Text, Markups, Visual }

	enum SearchRowKind { File, Sheet, Hit }

	enum SearchScope { File, Set }

	enum SequenceCheck { Off, Mixed, On }

	enum SetOp { Summary, Flatten, Status, Columns, Compare, Index, Print, Revisions }

	enum SheetCommand { RotateRight, RotateLeft, MoveUp, MoveDown, MoveTo, Delete, InsertAfter, Extract }

	enum SheetScopeKind { This, Selected, All }

	enum SidebarMode { Sheets, Set, Bookmarks }

	enum SignedChoice { SaveAnyway, SaveCopy, Cancel }

	enum SlipKind { None, Matched, CurrentSheet }

	enum SnapItemKind { Master, Source, Hint, Separator }

	/// <summary>
	/// Outcomes for a split view with a primary and a second pane; None comes first, so it is the
	/// default value of a fresh SplitAction.
	/// </summary>
	enum SplitAction
	{
		None, RelayMirror, RelayView, SecondReady, LogSecond, SecondActed,
		StructureChanged, SavedClean, PrimaryOpenedAnotherFile, PrimaryActed,
	}

	enum SplitMode { Ranges, Every, Bookmarks, Prefix }

	enum SplitNudgeResult { Aligned, SyncTurnedOn }

	enum SplitOrientation { Vertical, Horizontal }

	enum SplitTarget { Primary, Focused, Both }

	enum StandardItem
	{
		ToolStyles, HotColours, Subjects, Statuses, Scale, MeasureFormats,
		Author, Headers, Stamps, Legends, ToolSets,
	}

	enum StripKey { Left, Right, Home, End }

	enum TextMenuItem { Copy, Highlight, Underline, Strikeout, Redact, Search, FitPage }

	enum ToolGroup { Navigate, Markup, Measure }

	enum ToolMode { Replace, Merge, UpdateSets }

	enum TrialPhase { NotStarted, Active, Expired }

	enum UpgradeChoice { Buy, EnterKey, LearnMore, NotNow }
}
