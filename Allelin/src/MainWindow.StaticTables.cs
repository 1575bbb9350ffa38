/*
 * Holds the window's fixed lookup tables and a set of small window behaviours built on them. The
 * tables pair commands with action names, group annotation type names into overlapping sets, and
 * give display names with matching values by index. Visual search goes from the mode and option
 * handlers into PickSymbolAsync, which runs a page script and tags each run with a counter so that
 * a late reply from an older run is dropped. Progress frames arrive separately through
 * OnVisualSearchProgress. Wheel mode is hooked once per window and is pushed to the page only
 * after it is ready; the band width helpers work out how much space hiding or shortening
 * status-band widgets frees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;
using Adw;

namespace Allelin;

/// <summary>
/// The document window: one document in a WebKit page, and the Adwaita chrome around it.
/// </summary>
internal sealed partial class MainWindow
{
	/// <summary>
	/// Action names matched with the ordinal comparer, so case and punctuation must match exactly.
	/// </summary>
	private static readonly HashSet<string> PaletteSkips = new(StringComparer.Ordinal)
	{
		"win.tool", "win.pro-tool", "win.use-stamp", "win.command-palette", "win.none",
	};

	/// <summary>
	/// A tuple array rather than a dictionary, so the entries keep their listed order when walked.
	/// </summary>
	private static readonly (DocToolsItem, string)[] DocToolsActions =
	{
		(DocToolsItem.Combine, "combine-files"),
		(DocToolsItem.Reduce, "reduce-file-size"),
		(DocToolsItem.Headers, "headers-footers"),
		(DocToolsItem.RemoveHeaders, "remove-headers-footers"),
		(DocToolsItem.PdfA, "export-pdfa"),
	};

	private static readonly (Command, string)[] FormAsideActions =
	{
		(Command.Undo, "undo"),
		(Command.Redo, "redo"),
		(Command.Delete, "delete"),
		(Command.SelectAll, "select-all"),
		(Command.Deselect, "deselect"),
		(Command.Duplicate, "duplicate"),
	};

	/// <summary>
	/// Keyed by FormItem through indexer initializers, so a repeated key would silently overwrite
	/// the earlier entry instead of throwing.
	/// </summary>
	private static readonly Dictionary<FormItem, string> FormActionNames = new()
	{
		[FormItem.Highlight] = "form-highlight",
		[FormItem.Clear] = "clear-form",
		[FormItem.Flatten] = "flatten-form",
		[FormItem.Export] = "export-form-data",
		[FormItem.Import] = "import-form-data",
	};

	/// <summary>
	/// DashNames and DashValues are parallel by index: the name at i goes with the value at i.
	/// </summary>
	private static readonly string[] DashNames = { "Solid", "Dashed", "Dotted" };
	/// <summary>
	/// The Solid slot holds null rather than an array, and null! only silences the nullable
	/// warning, so any reader of this array must check for null before using an entry.
	/// </summary>
	private static readonly double[][] DashValues = { null!, new[] { 6.0, 3.0 }, new[] { 1.0, 2.0 } };
	/// <summary>
	/// Parallel by index with LineEndValues, seven entries each; for example "Closed arrow" at
	/// index 2 pairs with "closedArrow".
	/// </summary>
	private static readonly string[] LineEndNames = { "None", "Open arrow", "Closed arrow", "Circle", "Square", "Slash", "Butt" };
	private static readonly string[] LineEndValues = { "none", "openArrow", "closedArrow", "circle", "square", "slash", "butt" };
	private static readonly string[] AlignNames = { "Left", "Center", "Right" };
	private static readonly string[] ValignNames = { "Top", "Middle", "Bottom" };

	/// <summary>
	/// The type sets overlap: measureLength and measureRadius are in both LineTypes and TextTypes,
	/// so one markup type can match more than one set.
	/// </summary>
	private static readonly HashSet<string> LineTypes = new()
	{
		"line", "arrow", "polyline", "measureLength", "measurePolylength", "measureRadius",
	};

	private static readonly HashSet<string> CloudTypes = new() { "rect", "polygon", "cloud" };

	private static readonly HashSet<string> TextTypes = new()
	{
		"text", "callout", "cloudCallout", "note", "measureLength", "measurePolylength", "measureArea",
		"measurePerimeter", "measureVolume", "measureCount", "measureAngle", "measureRadius",
	};

	/// <summary>
	/// Every entry here is also in TextTypes.
	/// </summary>
	private static readonly HashSet<string> TextBoxTypes = new() { "text", "callout", "cloudCallout" };

	private static readonly PanelSide[] Sides = { PanelSide.Left, PanelSide.Right };
	private static readonly string[] LengthUnits = { "ft", "in", "m", "cm", "mm" };

	/// <summary>
	/// Several action names map to one Command, for example "paste", "paste-in-place" and
	/// "paste-here" all map to Command.Paste, so this map cannot be inverted to get a single name
	/// from a Command.
	/// </summary>
	private static readonly Dictionary<string, Command> EditionActions = new()
	{
		["save"] = Command.Save,
		["save-as"] = Command.SaveAs,
		["save-to-cloud"] = Command.SaveToCloud,
		["revert"] = Command.Revert,
		["export-csv"] = Command.ExportCsv,
		["export-flattened"] = Command.ExportFlattened,
		["send-to-client"] = Command.SendToClient,
		["undo"] = Command.Undo,
		["redo"] = Command.Redo,
		["cut"] = Command.Cut,
		["paste"] = Command.Paste,
		["paste-in-place"] = Command.Paste,
		["paste-on-sheets"] = Command.PasteOnSheets,
		["paste-here"] = Command.Paste,
		["duplicate"] = Command.Duplicate,
		["delete"] = Command.Delete,
		["set-scale"] = Command.SetScale,
		["custom-scale"] = Command.SetScale,
		["bring-front"] = Command.BringToFront,
		["send-back"] = Command.SendToBack,
		["lock"] = Command.Lock,
		["unlock"] = Command.Unlock,
		["flatten-selected"] = Command.FlattenSelected,
		["flatten-all"] = Command.FlattenAll,
		["unflatten"] = Command.Unflatten,
		["status"] = Command.SetStatus,
		["reply"] = Command.Reply,
		["sync-join"] = Command.SyncJoin,
		["sync-connect"] = Command.SyncConnect,
		["sync-disconnect"] = Command.SyncDisconnect,
		["sync-link-folder"] = Command.SyncConnect,
		["sync-unlink-folder"] = Command.SyncConnect,
		["slip-sheet"] = Command.SlipSheet,
		["slip-sheet-set"] = Command.SlipSheetSet,
		["compare-with"] = Command.Compare,
		["compare-prev"] = Command.Compare,
		["compare-next"] = Command.Compare,
		["compare-stop"] = Command.Compare,
		["snap"] = Command.Snap,
		["show-collaborators"] = Command.ShowCollaborators,
		["compare-documents"] = Command.Compare,
		["remove-compare-clouds"] = Command.Compare,
		["overlay-pages"] = Command.Compare,
		["overlay-sheets"] = Command.Compare,
		["add-to-chest"] = Command.AddToToolChest,
		["export-summary"] = Command.ExportSummary,
		["add-photo"] = Command.AddPhoto,
		["export-site-report"] = Command.SiteReport,
		["remove-viewports"] = Command.ScaleRegions,
		["auto-link"] = Command.AutoLink,
		["detect-sheet-numbers"] = Command.DetectSheetNumbers,
		["sheet-labels-from-title-block"] = Command.DetectSheetNumbers,
		["import-tool-set"] = Command.ToolChest,
		["manage-columns"] = Command.ManageColumns,
		["sync-update"] = Command.SyncUpdate,
		["sync-undo-issue"] = Command.SyncUpdate,
		["sync-remove-conflicted"] = Command.SyncConnect,
		["use-signature"] = Command.Signatures,
		["add-signature"] = Command.Signatures,
		["signature-date"] = Command.Signatures,
		["add-bookmark"] = Command.Bookmarks,
		["bookmarks-from-labels"] = Command.Bookmarks,
		["bookmark-markup"] = Command.Bookmarks,
		["bookmark-add-child"] = Command.Bookmarks,
		["bookmark-rename"] = Command.Bookmarks,
		["bookmark-delete"] = Command.Bookmarks,
		["choose-stencil"] = Command.ToolChest,
		["save-stencil"] = Command.ToolChest,
		["use-stamp"] = Command.Stamps,
		["create-stamp"] = Command.Stamps,
		["insert-legend"] = Command.InsertLegend,
		["cut-out"] = Command.CutOut,
		["revision-cloud"] = Command.Revisions,
		["revision-schedule"] = Command.Revisions,
		["insert-revision-schedule"] = Command.Revisions,
		["check-set"] = Command.CheckSet,
		["area-program"] = Command.AreaProgram,
		["issue-review"] = Command.IssueReview,
		["issue-bulletin"] = Command.IssueBulletin,
		["create-sequence"] = Command.Sequences,
		["redact-text"] = Command.Redaction,
		["redact-mark-search"] = Command.Redaction,
		["redact-area"] = Command.Redaction,
		["redact-apply"] = Command.Redaction,
		["rotate-right"] = Command.PageOps,
		["rotate-left"] = Command.PageOps,
		["move-up"] = Command.PageOps,
		["move-down"] = Command.PageOps,
		["move-to"] = Command.PageOps,
		["insert-pages"] = Command.PageOps,
		["sheet-like-this"] = Command.PageOps,
		["extract-sheets"] = Command.PageOps,
		["delete-sheets"] = Command.PageOps,
		["copy-sheets"] = Command.PageOps,
		["paste-sheets"] = Command.PageOps,
		["paste-sheets-before"] = Command.PageOps,
		["paste-new-document"] = Command.PageOps,
		["new-from-copied-sheets"] = Command.PageOps,
	};

	/// <summary>
	/// Keys are menu titles and must match exactly, including the ampersand in "Pen &amp;
	/// Highlight".
	/// </summary>
	private static readonly Dictionary<string, char> ToolMenuKeys = new()
	{
		["Shapes"] = 's',
		["Pen & Highlight"] = 'p',
		["Text"] = 't',
		["Stamps & Symbols"] = 'y',
		["Measure"] = 'm',
	};

	/// <summary>
	/// Static, so this list and the counts below are shared by every window in the process.
	/// </summary>
	private static readonly OverlayFileList OverlayFiles = new();
	/// <summary>
	/// Path keys compare with SetPaths.Comparer rather than plain string equality.
	/// </summary>
	private static readonly Dictionary<string, int> OverlaySheetCounts = new(SetPaths.Comparer);

	/// <summary>
	/// Each name here is also in EditionActions under Command.PageOps; the copy and paste sheet
	/// names there have no SheetCommand here.
	/// </summary>
	private static readonly (string, SheetCommand)[] PageActions =
	{
		("rotate-right", SheetCommand.RotateRight),
		("rotate-left", SheetCommand.RotateLeft),
		("move-up", SheetCommand.MoveUp),
		("move-down", SheetCommand.MoveDown),
		("move-to", SheetCommand.MoveTo),
		("insert-pages", SheetCommand.InsertAfter),
		("sheet-like-this", SheetCommand.LikeAfter),
		("extract-sheets", SheetCommand.Extract),
		("delete-sheets", SheetCommand.Delete),
	};

	private static readonly string[] PageToolsActionNames =
	{
		"split-document", "export-sheet-images", "insert-blank-page", "insert-image-pages",
		"crop-pages", "draw-crop-box", "resize-pages", "stamp-all-sheets",
	};

	private static readonly TimeSpan LoadTimeout = TimeSpan.FromMinutes(2);
	private static readonly string[] SidebarTabNames = { "sheets", "search", "set", "bookmarks" };

	internal static List<AppSettings.SessionSplit> PendingSessionSplits { get; set; } = new();

	private static readonly TimeSpan SecondSettleTime = TimeSpan.FromSeconds(2);
	private static readonly Dictionary<string, Gdk.Texture> PickerTextures = new(StringComparer.Ordinal);
	private static readonly TimeSpan PageCallTimeout = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan FileCheckInterval = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Worked out once per process when the type is initialised; the first command-line argument is
	/// skipped, and because of the short-circuit Program.Tour is read only when TourLaunch.Clear
	/// returns false.
	/// </summary>
	internal static readonly bool TipsThisLaunch = TourLaunch.Clear(Environment.GetCommandLineArgs().Skip(1)) || Program.Tour;
	private static readonly HashSet<string> TipsAsked = new(StringComparer.Ordinal);

	/// <summary>
	/// Thirteen pairs, in the listed order, of a trace-sheet command and its action name.
	/// </summary>
	private static readonly (TraceSheetCommand, string)[] TraceSheetActions =
	{
		(TraceSheets.MergeDown, "trace-merge-down"),
		(TraceSheets.MergeVisible, "trace-merge-visible"),
		(TraceSheets.MergeDrawing, "trace-merge-drawing"),
		(TraceSheets.Duplicate, "trace-duplicate"),
		(TraceSheets.Copy, "trace-copy"),
		(TraceSheets.Paste, "trace-paste"),
		(TraceSheets.CopyTo, "trace-copy-to"),
		(TraceSheets.MoveTo, "trace-move-to"),
		(TraceSheets.Front, "trace-front"),
		(TraceSheets.Back, "trace-back"),
		(TraceSheets.Lock, "trace-lock"),
		(TraceSheets.Solo, "trace-solo"),
		(TraceSheets.Export, "trace-export"),
	};

	/// <summary>
	/// Switches the search mode; the visual mode is refused when the edition does not allow it.
	/// </summary>
	private void SearchModeChosen(SearchMode mode)
	{
		// On refusal the prompt is shown without being awaited, _searchMode stays as it was, and
		// SyncVisualSearch puts the visual controls back in line with that mode.
		if (mode == SearchMode.Visual && !EditionRules.Allowed(EditionFeature.VisualSearch, Edition.IsPro))
		{
			UpgradePrompt.ShowAsync(Window, "gated_command");
			SyncVisualSearch();
			return;
		}
		// The old mode is kept so that a rerun happens only on a real change.
		var was = _searchMode;
		_searchMode = mode;
		// Leaving a visual search clears it, because its hits cannot be redone as a text search;
		// switching between other modes reruns only when the results are showing.
		if (mode != SearchMode.Visual && _search.IsVisual)
			ClearSearch();
		else if (mode != SearchMode.Visual && was != mode && _search.Shown)
			RunSearch();
		SyncSearchActions((_, _) => {});
		SyncVisualSearch();
	}

	/// <summary>
	/// Rebuilds the visual options from the panel controls and repeats the last visual search with
	/// them.
	/// </summary>
	private void VisualOptionsChanged()
	{
		// Returns while _syncingVisual is set, so controls being set from code neither rebuild the
		// options nor start a search.
		if (_syncingVisual)
			return;
		// The scale reads in percent, so 85 becomes 0.85 before it is clamped.
		_visualOptions = new VisualSearchOptions(VisualSearchOptions.Clamp(_thresholdScale.GetValue() / 100.0),
			_rotationsCheck.GetActive(), _sizesCheck.GetActive(), _allSheetsCheck.GetActive());
		// Reuses the page and box of the last search, so new options take effect with no second
		// drag.
		if (_search.IsVisual && _visualSource is { } v)
			PickSymbolAsync(v.Item1, v.Item2);
	}

	/// <summary>
	/// With no box it waits for the user to drag one on the sheet; with a box it searches that area
	/// of the given page.
	/// </summary>
	private async Task PickSymbolAsync(int? page = null, double[]? rect = null)
	{
		if (!_loaded || !_hasSearch)
			return;
		if (!EditionRules.Allowed(EditionFeature.VisualSearch, Edition.IsPro))
		{
			await UpgradePrompt.ShowAsync(Window, "gated_command");
			return;
		}
		// Any page search still running is cancelled before the new one starts.
		if (_setSearchRunning || _visualRunning)
			RunScriptAsync("window.allelin.cancelSearch(); 0");
		_setSearchRunning = false;
		_visualRunning = true;
		// Bumping _searchRun stops other search runs from applying their results, and _visualRun
		// gives this run an id. If run 1 is still waiting when run 2 starts, run 1 sees _visualRun
		// at 2 once it resumes and returns without touching the panel.
		_searchRun++;
		var run = ++_visualRun;
		_searchMode = SearchMode.Visual;
		_searchedText = ""; // no gather to reuse behind a visual search
		_search.Begin("Visual search", _searchOptions, SearchScope.File);
		_search.SetProgress(rect == null ? "Drag a box around a symbol on the sheet" : "Looking for the symbol…");
		ShowSearchResults();
		SyncVisualSearch();
		// The pick waits for the user's drag, so it gets an hour.
		var call = rect == null
			? await PageAsync("return await window.allelin.visualSearch.pick(o)", VisualSearch.PickArgs(_visualOptions), TimeSpan.FromHours(1))
			: await PageAsync("return await window.allelin.visualSearch.run(o)", VisualSearch.RunArgs(_visualOptions, page.GetValueOrDefault(), rect));
		if (_closed || run != _visualRun) // a newer search superseded this one
			return;
		_visualRunning = false;
		if (!_search.IsVisual) // cancelled
			return;
		_search.SetProgress("");
		// Three outcomes: a failed call finishes with its error, a parsed batch is accepted and
		// finishes with its error only when that is non-empty, and an unparseable reply clears the
		// results.
		if (!call.Ok)
			_search.Finish(call.Error);
		else if (VisualSearch.Result(call.Value!) is { } batch)
		{
			// The results key falls back from OpenKey to _path and then to an empty string.
			_search.Accept(batch, OpenKey ?? _path ?? "", System.IO.Path.GetFileName(_path ?? ""));
			_search.Finish(batch.Error.Length > 0 ? batch.Error : null);
			// Asks the page for the source it used, so VisualOptionsChanged can repeat it; the
			// earlier source is kept when this reply fails or does not parse.
			var last = await PageAsync("return window.allelin.visualSearch.last()", new JsonObject());
			if (last.Ok && VisualSearch.Source(last.Value!) is { } source)
				_visualSource = source;
		}
		else
			_search.Clear();
		ShowSearchResults();
		SyncVisualSearch();
	}

	// An acting mode's "apply to" — the panel's Stamp / Align / Export buttons.
	private async Task VisualActAsync(string body)
	{
		// Does nothing without visual hits; otherwise runs the given page script with the current
		// hits as its arguments.
		if (!_search.IsVisual || _search.Hits.Count == 0)
			return;
		if (!EditionRules.Allowed(EditionFeature.VisualSearch, Edition.IsPro))
		{
			await UpgradePrompt.ShowAsync(Window, "gated_command");
			return;
		}
		await PageAsync(body, VisualSearch.HitsArgs(_search.Hits));
	}

	/// <summary>
	/// Shows progress frames for the visual search in the results panel.
	/// </summary>
	private void OnVisualSearchProgress(string type, JsonElement m)
	{
		if (!_search.IsVisual || PageMessage.Bool(m, "cancelled"))
			return; // a frame that arrived after its search settled
		// A picked frame means the drag is done and matching has begun; other frames show done
		// against total.
		_search.SetProgress(type == "visualSearchPicked"
			? "Looking for the symbol…"
			: VisualSearch.Progress(PageMessage.Int(m, "done"), PageMessage.Int(m, "total")));
		UpdateSearchStatus();
	}

	/// <summary>
	/// Registers the toggle that flips whether the wheel zooms, then subscribes and sets the check
	/// to match.
	/// </summary>
	private void BuildWheelActions()
	{
		Toggle("wheel-zooms", () => AppSettings.WheelZooms = !AppSettings.WheelZooms);
		HookWheelMode();
		SyncWheelCheck();
	}

	/// <summary>
	/// Subscribes only once per window and unsubscribes on Closed, so a closed window no longer
	/// receives settings changes.
	/// </summary>
	private void HookWheelMode()
	{
		if (_wheelHooked)
			return;
		_wheelHooked = true;
		AppSettings.WheelModeChanged += OnWheelModeChanged;
		Closed += () => AppSettings.WheelModeChanged -= OnWheelModeChanged;
	}

	/// <summary>
	/// Does nothing when the action was never registered.
	/// </summary>
	private void SyncWheelCheck()
	{
		if (_actions.TryGetValue("wheel-zooms", out var set))
			set.SetState(GLib.Variant.NewBoolean(AppSettings.WheelZooms));
	}

	/// <summary>
	/// Hooks and syncs the check even before the page is ready; only the script itself waits for
	/// _pageReady.
	/// </summary>
	private void PushWheelMode()
	{
		HookWheelMode();
		SyncWheelCheck();
		if (!_pageReady)
			return;
		RunScriptAsync(WheelRules.Script(AppSettings.WheelMode));
	}

	private void OnWheelModeChanged()
	{
		if (!_closed)
			PushWheelMode();
	}

	/// <summary>
	/// Registers the action behind the Spaces gate.
	/// </summary>
	private void BuildSpacesFromRoomsAction()
	{
		DocAction("spaces-from-rooms", Gated(Command.Spaces, () => CreateSpacesFromRoomsAsync()));
	}

	// Proposes Spaces over the Rooms found on the sheet, or on every sheet,
	// and adds the agreed ones.
	private async Task CreateSpacesFromRoomsAsync()
	{
		if (_closed || !Allowed(Command.Spaces) || !_hasSpaces)
			return;
		// The page index and existing count are taken before the dialog opens, so the search uses
		// them even if the user moves to another sheet while it is open.
		var page = _pageIndex;
		var existing = _sheetSpaces.Count;
		// The dialog calls back into RoomSpaces.FindAsync with its all-sheets choice; the page
		// script makes sure labels exist before it looks for rooms and gets ten minutes.
		var picked = await SpacesFromRoomsDialog.AskAsync(Window, _pageCount, (all, progress, stopped) =>
			RoomSpaces.FindAsync(all, page, _pageCount, existing,
				args => PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.spaces.fromRooms({ pages });",
					args, TimeSpan.FromMinutes(10)), progress, stopped));
		// Null means the dialog was cancelled.
		if (picked == null || _closed)
			return;
		// An error is shown only when the add fails; a count of zero added is not reported.
		var made = await PageAsync("return window.allelin.spaces.addMany(list).length;", RoomSpaces.CreateArgs(picked));
		if (!_closed && !made.Ok)
			await Dialogs.InfoAsync(Window, "Create Spaces from Rooms", made.Error);
	}

	// How much narrower a band word's label gets once it turns into its chevron.
	private double BandWordSaving(ToggleButton toggle)
	{
		if (!toggle.GetVisible() || !_bandWordWidth.TryGetValue(toggle, out var width))
			return 0;
		return Math.Max(0, width - 24.0);
	}

	// The width a band widget takes, less what its word gives back when the band is not terse.
	private double BandWidth(Widget widget)
	{
		if (widget is not ToggleButton toggle || !_bandWords.Any(b => Same(b.Item1, toggle)))
			return Natural(widget);
		if (!widget.GetVisible())
			return 0;
		return Natural(widget) - (_bandTerse ? 0 : BandWordSaving(toggle));
	}

	// The width freed by hiding the widgets a band key stands for.
	private double BandHideWidth(string key)
	{
		return BandHideWidgets(key).Sum(w =>
		{
			if (!_undoRedo.Any(u => Same(u, w)) || !w.GetVisible())
				return BandWidth(w);
			return Natural(w) + 4.0;
		});
	}

	private double BandWordSaving((ToggleButton, string) word)
	{
		return BandWordSaving(word.Item1);
	}

	// Writes the band's laid-out widths to stderr; an idle callback, run once.
	private bool LogBandLayout()
	{
		if (_closed)
			return false;
		var parts = new List<string>();
		for (var child = _statusBar.GetFirstChild(); child != null; child = child.GetNextSibling())
		{
			if (child.GetVisible())
				parts.Add($"{child.GetType().Name}:{child.GetName()}:{Natural(child)}+{child.GetMarginStart()}+{child.GetMarginEnd()}→{child.GetWidth()}");
		}
		Console.Error.WriteLine($"[band] laid out in {_statusBar.GetWidth()} of {_bandScroller.GetWidth()}: " + string.Join(" ", parts));
		return false;
	}

	/// <summary>
	/// A negative selection such as -1 is raised to 0 before the cast to uint, so it selects the
	/// first entry instead of wrapping.
	/// </summary>
	internal static DropDown Dropdown(IEnumerable<string> titles, int selected, string name, string? tip = null)
	{
		var dropDown = DropDown.NewFromStrings(titles.ToArray());
		dropDown.SetSelected((uint)Math.Max(0, selected));
		if (tip != null)
			dropDown.SetTooltipText(tip);
		A11y.Label(dropDown, name);
		return dropDown;
	}

	/// <summary>
	/// Both paths are made full before comparison, and a window with no document path never
	/// matches.
	/// </summary>
	internal static bool ShowsFile(MainWindow window, string file)
	{
		var path = window.DocumentPath;
		return path != null && AppSettings.SamePath(System.IO.Path.GetFullPath(path), System.IO.Path.GetFullPath(file));
	}

	// The Inspector's fill switch or colour changed.
	private void InspectorFillChanged()
	{
		if (_inspLoading)
			return;
		_inspFill.SetSensitive(_inspFillOn.GetActive());
		ApplyStyle(new JsonObject { ["fill"] = _inspFillOn.GetActive() ? Hex(_inspFill.GetRgba()) : null });
	}

	private void SyncStatusChanged()
	{
		if (!_closed)
			UpdateSyncStatus();
	}

	/// <summary>
	/// Every sheet action is gated by Command.PageOps, whatever its SheetCommand.
	/// </summary>
	private void SheetAction(string name, SheetCommand command, params string[] accels)
	{
		DocAction(name, Gated(Command.PageOps, () => RunSheetCommandAsync(command)), accels);
	}

	/// <summary>
	/// Enter in the entry activates the dialog's default widget.
	/// </summary>
	internal static Entry SheetNumberEntry(string text)
	{
		var entry = Entry.New();
		entry.SetText(text);
		FormGrid.FixWidth(entry, FormStyle.Sheet.Number);
		entry.SetActivatesDefault(true);
		return entry;
	}

	// The markups of a file in the working Set, or null when it is not cached.
	private List<JsonObject>? SetFileMarkups(string path)
	{
		var file = _setCache.Get(path);
		if (file == null)
			return null;
		return file.Model.Markups.ToList();
	}

	/// <summary>
	/// Sets the margin only when it differs from the current one.
	/// </summary>
	internal static void KeepMarginStart(Widget? widget, int margin)
	{
		if (widget != null && widget.GetMarginStart() != margin)
			widget.SetMarginStart(margin);
	}

	/// <summary>
	/// The tooltip also serves as the accessible label, so icon-only buttons still have a name.
	/// </summary>
	internal static Button GlyphButton(string icon, string tip, bool enabled, Action run)
	{
		var button = Button.NewFromIconName(icon);
		button.AddCssClass("flat");
		button.AddCssClass("rs-glyph");
		button.SetTooltipText(tip);
		A11y.Label(button, tip);
		button.SetSensitive(enabled);
		button.OnClicked += (_, _) => run();
		return button;
	}

	// Keeps a tool preset past the Tool menu's cap and returns its key.
	private string MoreChestKey(ToolPreset preset)
	{
		_moreChestPresets.Add(preset);
		return (_moreChestPresets.Count - 1).ToString(CultureInfo.InvariantCulture);
	}
}
