using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Adw.Internal;
using Gdk;
using Gio;
using GLib;
using Gtk;
using Pango;
using PangoCairo;
using WebKit;
using GFile = Gio.File;
using GLibList = GLib.List;
using Object = GObject.Object;
using Task = System.Threading.Tasks.Task;
using TimeSpan = System.TimeSpan;
using Variant = GLib.Variant;
using Range = System.Range;

namespace Allelin;

sealed partial class MainWindow
{
	// The pop-out hint: its one widget, whether this window showed it, and the panel it sits on.
	Box _popOutHint;
	bool _popOutHintHere;
	DetachedPanels.Section _popOutHintSection;
	// What presenting changed, so ending it puts back only that.
	bool _presentationPaletteWasOut, _presentationWentFullScreen, _endingPresentation;
	SimpleAction _profileChooseAction;
	bool _modifiedByBuilt;

	/// <summary>
	/// Put the hint on the right side: the side it asks the user to move the panel to - the inspector's
	/// if that's the first panel, else the list's.
	/// </summary>
	internal void UpdatePopOutHint()
	{
		if (_closed || _propertiesPopOut == null || _listPopOut == null) return;
		var section = PopOutRules.HintSection(!InspectorFirst, ColumnHasInspector, ColumnHasList);
		bool show = section != null && PopOutRules.ShowHint(
			AppSettings.PopOutHintShown && !_popOutHintHere,
			PopOutDevRun, PopOutHintForced, AppSettings.PropertiesDetached, AppSettings.ListDetached,
			true, s_popOutHintEnded);
		if (!show)
		{
			if (_popOutHint?.Parent is Box popHost) popHost.Remove(_popOutHint);
			return;
		}
		if (!_popOutHintHere) // once per window
		{
			_popOutHintHere = true;
			// Dev runs and forced showings don't use up the one-time hint, because the setting is
			// stored only on a normal run.
			if (!PopOutDevRun && !PopOutHintForced) AppSettings.PopOutHintShown = true;
		}
		Box hint = _popOutHint ??= BuildPopOutHint();
		_popOutHintSection = section == ColumnSection.Properties
			? DetachedPanels.Section.Properties : DetachedPanels.Section.List;
		var target = _popOutHintSection == DetachedPanels.Section.Properties ? _inspContent : _markupsPanel;
		// The hint is reused: it is taken out of its old host only when the target panel has
		// changed.
		if (hint.Parent is Box host && !SameWidget(host, target)) host.Remove(hint);
		if (hint.Parent == null)
		{
			// In the inspector it goes at the very top. In the list it goes right under the list's
			// head.
			if (_popOutHintSection == DetachedPanels.Section.Properties) target.Prepend(hint);
			else target.InsertChildAfter(hint, _listHead);
		}
	}

	/// <summary>The hint under the panel's head: glyph, one line of text, dismiss ✕.</summary>
	Box BuildPopOutHint()
	{
		var hint = Box.New(Orientation.Horizontal, 6);
		hint.AddCssClass("rs-popout-hint");
		hint.SetCursorFromName("pointer");
		var glyph = PopOutGlyphArea.New(false, 14);
		glyph.AddCssClass("rs-popout-hint-glyph");
		var text = Label.New("Pop these panels out onto a second display");
		text.AddCssClass("rs-popout-hint-text");
		text.SetWrap(true);
		text.SetWrapMode(Pango.WrapMode.WordChar);
		text.SetNaturalWrapMode(NaturalWrapMode.Word);
		text.SetXalign(0);
		text.SetHexpand(true);
		text.SetValign(Align.Start);
		text.SetMarginTop(1);
		var close = Button.NewFromIconName("window-close-symbolic");
		close.AddCssClass("flat");
		close.AddCssClass("rs-popout-hint-close");
		close.SetFocusOnClick(false);
		close.SetTooltipText("Dismiss");
		A11y.Label(close, "Dismiss the pop-out hint", null);
		close.OnClicked += (_, _) =>
		{
			// The flag is static and shared by every window, so each window is asked to re-check
			// and drop its hint.
			s_popOutHintEnded = true;
			foreach (var w in App.Current.Windows) w.UpdatePopOutHint();
		};
		hint.Append(glyph);
		hint.Append(text);
		hint.Append(close);
		CapLine.Glyph(glyph, text, hint);
		CapLine.Glyph(close, text, hint);
		var click = GestureClick.New();
		click.SetButton(1);
		// Reads the section when the click happens, not when the hint was built. The one hint
		// widget moves between the inspector and the list.
		click.OnReleased += (_, _) => TogglePopOut(_popOutHintSection);
		hint.AddController(click);
		// The hint is not focusable as a whole; say what the click does.
		A11y.Label(hint, "Pop these panels out onto a second display", "Click to pop the panel out");
		return hint;
	}
	void BuildPresence()
	{
		_bandPresence.Append(_presenceAvatars.Area);
		_presenceAvatars.PersonSelected += c =>
		{
			// GoToPage may yield no page, and then nothing moves.
			if (Presence.GoToPage(c, _pageIndex, PageTotal) is { } p) GoToSheet(p);
		};
	}

	void BuildPresenceActions()
	{
		Toggle("show-collaborators", ToggleCollaborators);
	}

	void ToggleCollaborators()
	{
		if (Allowed(Command.ShowCollaborators)) AppSettings.ShowCollaborators = !AppSettings.ShowCollaborators;
	}
	void OnPresence(JsonElement m)
	{
		_presenceClients = Presence.Parse(m);
		_syncSession.Presence(_presenceClients.Count);
		UpdatePresence();
	}

	/// <summary>Disconnect / cloud off: nobody is editing what we are looking at.</summary>
	void ClearPresence()
	{
		// Already empty: skips a needless refresh.
		if (_presenceClients.Count == 0) return;
		_presenceClients = [];
		UpdatePresence();
	}

	/// <summary>Visibility changed: the page first, then the avatars and the list.</summary>
	void ApplyPresenceVisibility()
	{
		// The page is told only once it is ready and supports the call.
		if (_pageReady && _hasPresenceVisible)
			Call($"setPresenceVisible({(AppSettings.ShowCollaborators ? "true" : "false")})");
		UpdatePresence();
	}

	void UpdatePresence()
	{
		var visible = Presence.Visible(_presenceClients, AppSettings.ShowCollaborators, Edition.IsPro);
		_presenceAvatars.SetPeople(visible, Presence.Summary(visible, p => Presence.SheetName(SheetLabelOrEmpty(p), p)));
		QueueFitBand();
		var dots = Presence.Dots(visible);
		// Same keys and same values means the rows already show these dots, so no row is rebound.
		if (dots.Count == _presenceDots.Count && dots.All(d =>
			    _presenceDots.TryGetValue(d.Key, out var v) && v == d.Value)) return;
		_presenceDots = dots;
		foreach (var w in _listRows.Values)
			if (RowAt(w.Index) is { } row) SetRowPresenceDot(w, row.Id);
	}

	/// <summary>One row's swatch, and only when it changes (the list rebinds every visible row per page).</summary>
	void SetRowPresenceDot(ListRowWidgets w, string id)
	{
		var dot = _presenceDots.GetValueOrDefault(id);
		// Unchanged dots return early, so no tooltip is reset and no redraw is queued.
		if (w.Dot == dot) return;
		w.Dot = dot;
		w.Swatch.SetTooltipText(dot?.Tooltip);
		w.Swatch.QueueDraw();
	}

	/// <summary>The marker's corner dot in the person's colour, ringed in the canvas colour so it reads
	/// against the marker's outline and fill alike.</summary>
	static void DrawPresenceDot(Cairo.Context cr, int width, PresenceDot? dot)
	{
		// A colour that doesn't parse draws nothing.
		if (dot is null || Theme.Rgb(dot.Colour) is not { } rgb) return;
		var (r, g, b) = rgb;
		// If the canvas colour doesn't parse, the ring falls back to (0, 0, 0).
		var (cr0, cg, cb) = Theme.Rgb(Theme.For(Chrome.IsDark).Canvas) ?? default;
		cr.NewPath();
		// A 3.25 px radius dot, centred 4 px in from the right and top edges.
		cr.Arc(width - 4, 4, 3.25, 0, Math.Tau);
		cr.SetSourceRgb(r / 255.0, g / 255.0, b / 255.0);
		// FillPreserve keeps the path so the ring can be stroked on the same circle.
		cr.FillPreserve();
		cr.SetSourceRgb(cr0 / 255.0, cg / 255.0, cb / 255.0);
		cr.LineWidth = ChevronStroke;
		cr.Stroke();
	}
	/// <summary>
	/// Presentation mode: chrome out, fullscreen, the page running the document's presentation.
	/// </summary>
	void TogglePresentation()
	{
		if (_presenting) { EndPresentation("menu"); return; }
		if (!_loaded || _docUrl == null || !_hasPresentation) return;
		_presenting = true;
		_presentationHidden.Clear();
		// The chrome leaves, remembering what was shown (the options row goes back to the user's setting).
		foreach (var widget in _chromeRows.Concat([_filmstrip.Widget, _bandScroller,
			         _leftHost, _rightHost, _tabStrip]))
			if (widget.GetVisible())
			{
				widget.SetVisible(false);
				_presentationHidden.Add(widget);
			}
		_toolbarView?.SetRevealTopBars(false);
		OptionsRowMoved(false);
		// And the palette: it is the biggest thing left on the slide.
		_presentationPaletteWasOut = ToolPalette.IsOut;
		if (_presentationPaletteWasOut) ToolPalette.Dock();
		// The window is only made fullscreen if it wasn't already. This is remembered so ending
		// the presentation doesn't unfullscreen a window the user had made fullscreen.
		_presentationWentFullScreen = !Window.IsFullscreen();
		if (_presentationWentFullScreen) Window.Fullscreen();
		_web.GrabFocus();
		RunScriptAsync("window.allelin.presentation && window.allelin.presentation.start(); 0");
		Telemetry.Capture("presentation_started");
		SyncActionStates();
	}

	/// <summary>
	/// Leave presentation, restoring the chrome exactly as it was; idempotent (the menu item, the
	/// fullscreen toggle, leaving fullscreen through the window's own controls, or the page ending it).
	/// </summary>
	void EndPresentation(string reason)
	{
		if (!_presenting) return;
		_presenting = false;
		RunScriptAsync("window.allelin.presentation && window.allelin.presentation.stop(); 0");
		foreach (var widget in _presentationHidden) widget.SetVisible(true);
		_presentationHidden.Clear();
		ApplyOptionsRowShown();
		_toolbarView?.SetRevealTopBars(true);
		if (_presentationPaletteWasOut && !ToolPalette.IsOut) ToolPalette.Show(this, remember: false);
		_presentationPaletteWasOut = false;
		// Set around Unfullscreen so the fullscreen notify handler ignores the change this method
		// causes. The finally clears it even if the call throws.
		_endingPresentation = true;
		try { if (_presentationWentFullScreen && Window.IsFullscreen()) Window.Unfullscreen(); }
		finally { _endingPresentation = false; }
		_presentationWentFullScreen = false;
		SyncActionStates();
	}

	void ToggleFullScreen()
	{
		// While presenting, the fullscreen toggle ends the presentation instead of flipping
		// fullscreen.
		if (_presenting) { EndPresentation("fullScreen"); return; }
		if (Window.IsFullscreen()) Window.Unfullscreen();
		else Window.Fullscreen();
	}

	/// <summary>
	/// Leaving fullscreen through the window's own controls must not strand the document in
	/// presentation mode.
	/// </summary>
	void WatchFullScreenForPresentation() => Window.OnNotify += (_, e) =>
	{
		if (e.Pspec.GetName() == "fullscreened" && _presenting && !_endingPresentation && !Window.IsFullscreen())
			EndPresentation("window");
	};

	void OnPresentation(JsonElement m)
	{
		if (!PresentationText.Active(m)) EndPresentation("page");
	}

	PrintComposer? _printComposer;

	/// <summary>The host-side composer for the print dialog, kept for the window's lifetime.</summary>
	PrintComposer Composer =>
		_printComposer ??= new PrintComposer(options => PageAsync(
			"return await window.allelin.exportForPrint(options);", PrintText.ComposeArgs(options),
			PrintText.ComposeTimeout));

	/// <summary>
	/// The print destination dialog: CUPS destinations, per-printer paper offers, Print / Print as PDF… /
	/// Cancel. A chosen print goes to the printer, or its composed copy is deleted if the window closed.
	/// </summary>
	async Task ShowPrintDialogAsync()
	{
		// Re-entrancy guard: a second request while the dialog is open, or with no saved path,
		// does nothing.
		if (!_loaded || _path is not { } path || _printDialogOpen) return;
		_printDialogOpen = true;
		try
		{
			var context = await BuildPrintContextAsync(path);
			// The window may have closed while printers were being enumerated.
			if (_closed) return;
			var model = new PrintModel(context, PrintStore.Get, null, PrintStore.LastPrinter);
			var dialog = new PrintDialog(model, Window, Composer.ComposeAsync,
				PrintProgressAsync, target => AppSettings.SamePath(target, path) ||
				                              _app.Windows.Any(w => w.DocumentPath is { } d &&
				                                                    AppSettings.SamePath(d, target)), path, PrintPreviewAsync);
			var result = await dialog.ShowAsync(Window);
			if (result is { Action: PrintDialogAction.Print } printed)
			{
				// The window closed while the dialog was up, so the composed file is removed
				// instead of printed.
				if (_closed) { PrintComposer.TryDelete(printed.Path); return; }
				await SendToPrinterAsync(printed.Path, model);
			}
		}
		finally
		{
			_printDialogOpen = false;
		}
	}

	/// <summary>
	/// The destination dialog's progress poll: the page's `printProgress()`, small per-call deadline -
	/// a failed call surfaces as no progress, never a frozen dialog.
	/// </summary>
	async Task<string?> PrintProgressAsync()
	{
		var result = await PageAsync("return window.allelin.printProgress();", args: new JsonObject(),
			timeout: TimeSpan.FromSeconds(5));
		return result.Ok ? PrintText.ProgressText(result.Value) : null;
	}

	/// <summary>Facts for the destination dialog: page set, enumerated CUPS printers, the
	/// system default (queried, never enumeration-order), paper capabilities, the named sheets.</summary>
	async Task<PrintContext> BuildPrintContextAsync(string path)
	{
		var printers = await CupsPrinting.PrintersAsync();
		// The default printer is queried only when there is at least one printer.
		string? systemDefault = printers.Count > 0 ? await CupsPrinting.DefaultPrinterAsync() : null;
		var details = new Dictionary<string, PrinterInfo>();
		// Each printer's details are fetched in parallel, then keyed by name.
		foreach (var (name, info) in await Task.WhenAll(printers.Select(async p => (p, await CupsPrinting.InfoAsync(p)))))
			details[name] = info;
		int total = PageTotal;
		var labels = new Dictionary<int, string>();
		for (int i = 0; i < total; i++)
			if (SheetLabelOrEmpty(i) is { Length: > 0 } label) labels[i] = label;
		return new PrintContext
		{
			FileTitle = Path.GetFileNameWithoutExtension(path),
			SheetCount = total,
			CurrentIndex = _pageIndex,
			Labels = labels,
			SelectedSheets = SelectedSheets,
			FormFields = _form.Fields,
			Printers = printers,
			DefaultPrinter = systemDefault,
			PrinterDetails = name => details.GetValueOrDefault(name),
			NoPrinterText = "No printer installed (the PDF opens in your viewer)",
			DeliveryNote = printers.Count == 0
				? "No CUPS printer was found: Print… opens the composed PDF in your viewer, and Print as PDF… saves it."
				: "",
			DialogFollows = printers.Count == 0 || !CupsPrinting.Available,
			FallbackPaper = RegionInfo.CurrentRegion.IsMetric
				? (595.28, 841.89)
				: (612, 792)
		};
	}

	/// <summary>
	/// Send the composed copy to the model's printer (or the viewer when there is none); one status
	/// message either way, the composed copy deleted once submitted, the telemetry line only after a
	/// successful print. Without a <paramref name="jobTitle"/> the document's file name titles the job.
	/// </summary>
	async Task SendToPrinterAsync(string copy, PrintModel model, string? jobTitle = null)
	{
		var choices = model.JobChoices();
		// Viewer fallback. The copy is deleted only when no app opens it, because the viewer needs
		// the file on disk.
		if (model.Printer.Length == 0 || !CupsPrinting.Available)
		{
			if (!Xdg.Open(copy))
			{
				PrintComposer.TryDelete(copy);
				await Dialogs.InfoAsync(Window, "Couldn't print",
					"No app to open \"" + Path.GetFileName(copy) + "\" was found.");
			}
			else
			{
				await Dialogs.InfoAsync(Window, "Opened for printing",
					"The print copy opened in your PDF viewer. Print it from there.");
			}
			return;
		}
		// A paper name is passed to lp only when the printer offers one for the chosen size.
		// Otherwise it is null.
		string? literal = PrintPaper.Find(choices.Paper) is { } size
			? PrintPaper.OfferedName(size, model.Info) is { Length: > 0 } offered ? offered : null
			: null;
		string title = jobTitle ?? Path.GetFileNameWithoutExtension(_path ?? copy);
		var (ok, message) = await CupsPrinting.SubmitAsync(Cups.LpArguments(
			choices, model.Printer, literal, title, copy));
		// The composed copy is deleted once submitted, whether or not lp accepted the job.
		PrintComposer.TryDelete(copy);
		// Telemetry is recorded before the closed check, so a print submitted from a window that
		// has since closed still counts.
		if (ok) Telemetry.Capture("print_completed", model.PrintedProperties());
		if (_closed) return;
		if (!ok)
		{
			ReportFailureMessage("print", message);
			await Dialogs.InfoAsync(Window, "Couldn't print",
				message.Length > 0 ? message : "lp reported an error.");
			return;
		}
		await Dialogs.InfoAsync(Window, "Sent to the printer",
			PrintText.SentBody(title, model.Printer, model.Summary(), message));
	}

	/// <summary>
	/// Deliver one composed copy under a job title. Returns the outcome instead of showing its own
	/// status message, so the caller can stop a run on the first failure. Viewer delivery counts as
	/// success; a submitted copy is deleted whether or not the job was accepted.
	/// </summary>
	async Task<(bool ok, string message)> SendCopyAsync(string copy, PrintModel model, string title)
	{
		if (model.Printer.Length == 0 || !CupsPrinting.Available)
		{
			if (Xdg.Open(copy)) return (true, "The print copy opened in your PDF viewer. Print it from there.");
			PrintComposer.TryDelete(copy);
			return (false, "No app to open \"" + Path.GetFileName(copy) + "\" was found.");
		}
		var choices = model.JobChoices();
		string? literal = PrintPaper.Find(choices.Paper) is { } size
			? PrintPaper.OfferedName(size, model.Info) is { Length: > 0 } offered ? offered : null
			: null;
		var (ok, message) = await CupsPrinting.SubmitAsync(Cups.LpArguments(choices, model.Printer, literal, title, copy));
		PrintComposer.TryDelete(copy);
		if (ok) Telemetry.Capture("print_completed", model.PrintedProperties());
		else ReportFailureMessage("print", message);
		// On success an empty lp message stays empty. On failure it is replaced with a generic
		// line.
		return (ok, message.Length > 0 ? message : ok ? "" : "lp reported an error.");
	}

	/// <summary>
	/// One composed preview page for the destination dialog; <c>null</c> on failure, and the slot
	/// paints the paper-only frame.
	/// </summary>
	async Task<PrintPageImage?> PrintPreviewAsync(JsonObject options)
	{
		var result = await PageAsync("return await window.allelin.printPreview(options, maxPx);",
			PrintPreview.Args(options, 600), timeout: TimeSpan.FromMinutes(2));
		return result.Ok ? PrintPageImage.Parse(result.Value) : null;
	}

	/// <summary>
	/// The document's non-empty sheet labels, keyed by sheet index.
	/// </summary>
	Dictionary<int, string> PrintSetLabels()
	{
		var labels = new Dictionary<int, string>();
		// With no saved path the result is always empty.
		if (_path == null) return labels;
		for (int i = 0; i < PageTotal; i++)
		{
			if (SheetLabelOrEmpty(i) is { Length: > 0 } label) labels[i] = label;
		}
		return labels;
	}

	void ApplyReadOnly()
	{
		if (_pageReady) Call($"setReadOnly({(EditionRules.ReadOnly(Edition.IsPro) ? "true" : "false")})");
	}

	void OnEditionChanged()
	{
		ApplyReadOnly();
		PushAutosave();
		// A tool the current edition disallows falls back to select. The page is told first, then
		// the host's state follows.
		if (!EditionRules.ToolAllowed(_tool, Edition.IsPro))
		{
			Call("setTool('select')");
			_tool = "select";
			_sticky = false;
		}
		// The menu is rebuilt because gated sections carry different labels per edition.
		_menuBar.SetMenuModel(BuildMenu());
		UpdateTitle();
		UpdateToolbar();
		UpdateStatusBar();
		UpdateInspector();
		RefreshMarkupsList();
		RefreshDynamicMenus();
		SyncActionStates();
	}
	void BuildProfileActions()
	{
		Action("profile-export", () => ExportProfileAsync());
		Action("profile-import", () => ImportProfileAsync());
		Action("profile-add-columns", () => AddProfileColumnsAsync());
		Action("profile-manage", () => ManageProfilesAsync());
		_profileChooseAction = SimpleAction.NewStateful("profile-choose", VariantType.New("s"),
			Variant.NewString(AppSettings.ActiveProfile));
		_profileChooseAction.OnActivate += (sender, args) =>
		{
			if (args.Parameter?.GetString(out _) is { } name) _ = ChooseProfileAsync(name);
		};
		Register(_profileChooseAction);
		RebuildProfilesMenu();
		_statusNamesBuilt = string.Join("\n", StatusNames);
		_modifiedByBuilt = AppSettings.ListShowModifiedBy;
		AppSettings.Changed += OnProfileSettingsChanged;
		// Unsubscribes when the window closes, so the settings event no longer reaches a closed
		// window.
		Closed += () => AppSettings.Changed -= OnProfileSettingsChanged;
		InstallStandards();
	}

	void SyncProfileActions(Action<string, bool> enable)
	{
		bool pro = Edition.IsPro;
		foreach (var name in new[] { "profile-export", "profile-import", "profile-choose", "profile-manage" })
			enable(name, pro);
		// Adding columns also needs saved profile columns, a loaded document and a page that
		// supports setColumns.
		enable("profile-add-columns",
			pro && AppSettings.ProfileColumns.Count > 0 && _loaded && _hasSetColumns);
	}

	void RebuildProfilesMenu()
	{
		bool pro = Edition.IsPro;
		_profilesMenu.RemoveAll();
		_profilesMenu.AppendSection(pro ? null : "Buy Allelin PDF to use this",
			Section(("Export Profile…", "profile-export", null),
				("Import Profile…", "profile-import", null)));
		var section = Menu.New();
		var saved = AppSettings.ActiveProfile;
		var entries = ProfileService.Default.Library.Entries()
			.Where(e => e.Name != "Previous Settings" || e.Name == saved).ToList();
		// Click to load, in the order the library keeps (you arrange it in Manage Profiles).
		foreach (var entry in entries)
			section.AppendItem(Item(entry.Name.Replace("_", "__"), "profile-choose::" + entry.Name));
		// Placeholder so the section is never empty. Its action name points at no registered
		// action.
		if (entries.Count == 0) section.AppendItem(MenuItem.New("No Saved Profiles", "win.none"));
		_profilesMenu.AppendSection(null, section);
		_profilesMenu.AppendSection(null,
			Section(("Add Profile Columns to Document", "profile-add-columns", null),
				("Manage Profiles…", "profile-manage", null)));
		// Keeps the radio state on the active profile after a rebuild.
		_profileChooseAction.SetState(Variant.NewString(saved));
	}

	/// <summary>
	/// Export/Import need the paid edition; otherwise the upgrade prompt shows.
	/// </summary>
	bool RequirePro()
	{
		if (Edition.IsPro) return true;
		// Not awaited: the prompt runs on its own and the caller gets false right away.
		UpgradePrompt.ShowAsync(Window, "gated_command", null);
		return false;
	}

	/// <summary>
	/// The document's own catalogue of the authored custom columns, for export, each a deep copy.
	/// </summary>
	internal List<JsonObject> DocumentProfileColumns() =>
		CustomColumns.ToJson(_model.Columns).OfType<JsonObject>().Select(c => (JsonObject)c.DeepClone()).ToList();

	async Task ExportProfileAsync()
	{
		if (!RequirePro()) return;
		var service = ProfileService.Default;
		var nameEntry = Entry.New();
		nameEntry.SetText(service.ExportName(null));
		nameEntry.SetActivatesDefault(true);
		var firm = Entry.New();
		firm.SetPlaceholderText("Your firm's name");
		firm.SetText(AppSettings.ProfileFirm);
		var signatures = CheckButton.NewWithLabel("Include signatures (their pictures)");
		var sigOff = FormGrid.Note("Without it, only the signatures' names go in the file.");
		sigOff.SetWrap(true);
		sigOff.SetMaxWidthChars(40);
		var sigBlock = Gtk.Box.New(Orientation.Vertical, 0);
		sigBlock.Append(signatures);
		sigBlock.Append(sigOff);
		// A grid rather than bare boxes: the dialog's fixed width strands any ungridded value.
		var grid = new FormGrid(FormStyle.Sheet);
		var box = grid.Grid;
		FormGrid.FixWidth(nameEntry, FormStyle.Sheet.Wide);
		FormGrid.FixWidth(firm, FormStyle.Sheet.Wide);
		grid.Row("Name:", nameEntry);
		grid.Row("Firm:", firm);
		grid.Value(sigBlock);
		var includeStandards = CheckButton.NewWithLabel(StandardsText.IncludeStandards(Standards.SourceName));
		// Checked by default. When no standards are installed the box is never shown, and Capture
		// still receives its true value.
		includeStandards.SetActive(true);
		if (Standards.Installed is not null) grid.Value(includeStandards);
		if (!await FormSheet.AskAsync(Window, "Export Profile",
			    "Your tool sets, stamps, custom columns, layout, defaults, units and status values, in one file to share with your office.",
			    box, "Export…", "Cancel")) return;
		// The window may have closed while the sheet was open.
		if (_closed) return;
		string name = nameEntry.GetText().Trim();
		// An empty or whitespace-only name becomes "My Profile".
		if (name.Length == 0) name = "My Profile";
		var profile = service.Capture(name, firm.GetText().Trim(), signatures.GetActive(),
			DocumentProfileColumns(), includeStandards.GetActive());
		string? target = await Dialogs.SaveFileAsync(Window, "Export Profile",
			_path is null ? null : Path.GetDirectoryName(_path), ProfileFile.FileName(name),
			Dialogs.Filter("Allelin PDF profiles", "*.allelin-profile.json", "*.json"));
		// A cancelled save dialog, or a window closed meanwhile, stops the export.
		if (target is null || _closed) return;
		// Only names not ending in .json get the extension. For example, "office" becomes
		// "office.allelin-profile.json" and "office.json" stays as it is.
		if (!target.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
		{
			target += ".allelin-profile.json";
			if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed) return;
		}
		try { ProfileFile.Write(target, profile); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			await Dialogs.InfoAsync(Window, "Couldn't export the profile", ex.Message);
		}
	}

	async Task ImportProfileAsync()
	{
		if (!RequirePro()) return;
		var path = await Dialogs.OpenFileAsync(Window, "Choose a Allelin PDF profile (.allelin-profile.json) or a Revu profile (.bpx).",
			null, Dialogs.Filter("Profiles", "*.allelin-profile.json", "*.json", "*.bpx", "*.BPX"),
			Dialogs.Filter("Allelin PDF profiles", "*.allelin-profile.json", "*.json"),
			Dialogs.Filter("Revu profiles", "*.bpx", "*.BPX"),
			Dialogs.Filter("All files", "*"));
		if (path is null || _closed) return;
		JsonObject profile;
		try
		{
			// Revu .bpx files go through their own reader. Everything else is read as a Allelin
			// profile.
			profile = RevuProfile.IsRevuProfile(path)
				? await ReadRevuProfileAsync(path)
				: ProfileFile.Read(path);
		}
		catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
		{
			await Dialogs.InfoAsync(Window, "Couldn't import the profile", ex.Message);
			return;
		}
		var options = await AskImportOptionsAsync(profile);
		if (options == null || _closed) return;
		var result = ProfileService.Default.Import(profile, options);
		// Refreshes menus in every window, since the profile library is shared.
		_app.RefreshMenus();
		await Dialogs.InfoAsync(Window, ProfileText.ImportedTitle(ProfileFile.Name(profile)),
			ProfileText.ImportedBody(result.Report));
	}
}
