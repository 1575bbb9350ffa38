using Gdk;
using GLib;
using Gtk;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using TimeSpan = System.TimeSpan;

namespace Allelin;

internal sealed partial class MainWindow
{
	/// <summary>Opening a sheet's reference to another file from this set: a link back to this
	/// sheet goes to its page, any other sheet opens in a window of its own, and one that isn't
	/// there yet is said so.</summary>
	private async Task OpenLinkedFileAsync(string file, int filePage = 0)
	{
		if (_path == null || _closed)
			return;

		var target = AutoLink.LinkedFile(_path, file);
		// A link can resolve to nothing, or to a file that has since gone.
		if (target == null || !File.Exists(target))
		{
			await Dialogs.InfoAsync(Window, "Sheet not found", AutoLink.MissingBody(file));
			return;
		}

		if (AppSettings.SamePath(target, _path))
		{
			// An inter-sheet link that points back at the sheet you're on.
			if (filePage > 0)
				Call($"goTo({filePage})");
			return;
		}

		var sheet = _app.OpenLinked(target, this);
		sheet.ShowSheetOnceOpen(target, filePage);
	}

	/// <summary>Show the given page of <paramref name="path"/> once its load is done, or right
	/// away when it already is.</summary>
	internal void ShowSheetOnceOpen(string path, int page)
	{
		// A page of zero or less asks for no page, so nothing is queued.
		if (page <= 0 || _closed)
			return;

		// The page is shown now only when this very file is loaded and its page is ready.
		// Otherwise it waits for the open to finish.
		if (_pageReady && _loaded && _path != null && AppSettings.SamePath(path, _path))
		{
			Call($"goTo({page})");
			return;
		}

		// One pending action is kept at a time, and a later request replaces an earlier one not
		// yet run.
		_afterOpen = (path, () => Call($"goTo({page})"));
	}

	/// <summary>Right-click "Scale for This Region…": ask the scale that measurements starting
	/// inside the drawn region use, and record it for that region; choosing to calibrate hands
	/// over to the calibrate tool instead.</summary>
	private async Task OnViewportAsync(ViewportRequest region)
	{
		if (_closed || !region.Valid || !_hasViewports || !Allowed(Command.ScaleRegions))
			return;

		var (action, preset, _) = await ShowScaleAsync(region.PageIndex, false, "Scale for This Region",
			"Measurements that start inside the region you drew use this scale; the rest of the sheet keeps its own.");
		// The window may have closed while the scale was being asked.
		if (_closed)
			return;

		if (action == "calibrate")
		{
			if (Allowed(Command.Calibrate))
				await ActivateToolAsync("calibrate", false);
			return;
		}
		if (preset == null)
			return;

		await RunScriptAsync(ScaleRegions.Add(region, preset.ToScale(preset.Kind == "architectural" ? 16 : 2)) + " 0");
		ScheduleModelRefresh(true);
	}

	/// <summary>Right-click "Remove Scale for This Region": give the whole page back its own
	/// scale.</summary>
	private void RemoveScaleRegions()
	{
		if (!_loaded || !_hasViewports || !Allowed(Command.ScaleRegions))
			return;

		RunScriptAsync(ScaleRegions.Remove(_pageIndex) + " 0");
		ScheduleModelRefresh(true);
	}

	private async Task ExportMarkupsAsync()
	{
		if (!_loaded || _docUrl == null || _path == null || !_hasExportMarkups
			|| !Allowed(Command.Exchange))
			return;

		// The document is captured before the first dialog. After each await, a changed _docUrl
		// means another document loaded meanwhile, and the export is dropped.
		var url = _docUrl;
		var path = _path;
		var format = await AskExportChoiceAsync(
			MarkupExchange.Countable(_model.Markups), _selection.Length);
		if (format == null || _closed || _docUrl != url)
			return;

		var baxAll = Dialogs.Filter("Bluebeam Markups (.bax)", "*.bax", "*.BAX");
		var allelinAll = Dialogs.Filter("Allelin PDF Markups (.json)", "*.json", "*.JSON");
		var target = await Dialogs.SaveFileAsync(Window, "Export Markups",
			Path.GetDirectoryName(path),
			MarkupExchange.SaveName(path, format.Format),
			format.Format is MarkupFormat.Bax
				? [baxAll, allelinAll]
				: [allelinAll, baxAll]);
		if (target == null || _closed || _docUrl != url)
			return;

		var (exportFormat, file) = MarkupExchange.Resolve(target, format.Format);
		if (file != target && !await Dialogs.ReplaceAddedAsync(Window, file) || _closed || _docUrl != url)
			return;
		// Writing over a file that this or another window has open is refused.
		if (AppSettings.SamePath(file, path)
			|| _app.Windows.Any(w => w.DocumentPath is { } p && AppSettings.SamePath(p, file)))
		{
			await Dialogs.InfoAsync(Window, "Couldn't export the markups",
				$"\"{Path.GetFileName(file)}\" is open. Choose another name for the export.");
			return;
		}

		// A null list asks the page for every markup.
		var ids = format.SelectedOnly ? _selection.ToList() : null;
		// The file must be set before the page is asked, because the page writes the export
		// through the document scheme while the call runs.
		DocumentScheme.SetExportTarget(url, file, true);
		PageCallResult res;
		try
		{
			res = await PageAsync(
				"if (window.allelin.ensureLabels) await window.allelin.ensureLabels();" +
				" return await window.allelin.exportMarkups(ids, { format });",
				MarkupExchange.ExportArgs(ids, exportFormat),
				timeout: TimeSpan.FromMinutes(5));
		}
		finally
		{
			// Cleared in finally, so a thrown call or a timeout still doesn't leave this
			// document's later writes pointed at the export file.
			DocumentScheme.SetExportTarget(url, null, false);
		}

		var error = MarkupExchange.ExportError(res, DocumentScheme.LastError(url));
		if (error == null)
			Telemetry.Capture("export_completed", new Dictionary<string, object>
			{
				["export_kind"] = exportFormat == MarkupFormat.Bax ? "bluebeam" : "markups_json",
				["file_count"] = 1,
			});
		if (!_closed && error != null)
			await Dialogs.InfoAsync(Window, "Couldn't export the markups", error);
	}

	/// <summary>Ask for the export's format and whether it holds every markup or only the
	/// selected ones; null when the sheet was cancelled.</summary>
	private async Task<ExportChoice> AskExportChoiceAsync(int all, int selected)
	{
		var format = DropDown.NewFromStrings(
			[MarkupExchange.FormatName(MarkupFormat.Bax), MarkupExchange.FormatName(MarkupFormat.Json)]);
		var scope = DropDown.NewFromStrings(
			[MarkupExchange.AllLabel(all), MarkupExchange.SelectedLabel(selected)]);
		// The selected-only scope is preselected whenever something is selected.
		scope.SetSelected(selected > 0 ? 1u : 0u);
		if (selected == 0)
			// A DropDown can't disable one of its items, so a selection that doesn't exist
			// is taken back the moment it appears.
			scope.OnNotify += (_, e) =>
			{
				if (e.Pspec.GetName() == "selected" && scope.GetSelected() != 0)
					scope.SetSelected(0);
			};

		var style = FormStyle.Sheet;
		var rows = new FormGrid(style);
		var grid = rows.Grid;
		var drops = SizeGroup.New(SizeGroupMode.Horizontal);
		foreach (var value in (DropDown[])[format, scope])
		{
			value.SetSizeRequest(style.Wide, -1);
			value.SetHalign(Align.Start);
			drops.AddWidget(value);
		}

		rows.Row("Format:", format, FormWidth.Natural);
		var note = FormGrid.Note(
			"A .bax goes to any app that imports .bax markups. The Allelin PDF file keeps everything, for another Allelin PDF user.");
		note.SetWrap(true);
		// Wrapping plus a one-character maximum width stops the note's long text from widening the
		// sheet. The label takes the width the drop-downs give it.
		note.SetMaxWidthChars(1);
		note.SetHalign(Align.Fill);
		var scopeRow = Box.New(Orientation.Vertical, 0);
		scopeRow.SetHalign(Align.Start);
		scopeRow.Append(scope);
		scopeRow.Append(note);
		var control = rows.Row("Markups:", scopeRow, FormWidth.Natural, labelFor: scope);
		scopeRow.SetValign(Align.Start);
		control.SetValign(Align.Start);
		control.SetSizeRequest(style.LabelWidth, style.FieldHeight);

		var answer = await AskSheetAsync("Export Markups", "", grid, [],
			[("cancel", "Cancel"), ("export", "Export…")], "export");
		// Index 1 is JSON and the selected-only scope, matching the order the drop-downs were
		// built in.
		return answer != "export" ? null : new ExportChoice(
			format.GetSelected() == 1 ? MarkupFormat.Json : MarkupFormat.Bax,
			scope.GetSelected() == 1);
	}

	private async Task ImportMarkupsAsync()
	{
		if (!_loaded || !_hasImportMarkups || !Allowed(Command.Exchange))
			return;

		var file = await Dialogs.OpenFileAsync(Window,
			"Choose a markups file (.bax) or markups exported from Allelin PDF (.json).",
			_path != null ? Path.GetDirectoryName(_path) : null,
			Dialogs.Filter("Markups", "*.bax", "*.BAX", "*.xml", "*.XML", "*.json", "*.JSON"),
			Dialogs.Filter("All files", "*"));
		if (file == null || _closed)
			return;

		await ImportMarkupFileAsync(file);
	}

	/// <summary>Import a markup file's records into the open document; the shared sending and
	/// reporting behind both the Import command and a dropped markups file: read it off the
	/// main loop, ask the page for the import, and report what came of it.</summary>
	private async Task ImportMarkupFileAsync(string path)
	{
		var name = Path.GetFileName(path);
		// The file is read on a worker thread. The window may have closed by the time the read
		// ends.
		var (text, error) = await Task.Run(() => MarkupExchange.ReadImportFile(path));
		if (_closed)
			return;

		// A file that couldn't be read is reported with its error, and the page is never asked.
		var report = text == null
			? ImportReport.From(null, name, error)
			: ImportReport.FromAnswer(
				await PageAsync(
					"if (window.allelin.ensureLabels) await window.allelin.ensureLabels();" +
					" return await window.allelin.importMarkups(text, options);",
					MarkupExchange.ImportArgs(text),
					timeout: TimeSpan.FromMinutes(5)),
				name);
		if (!_closed)
			await Dialogs.InfoAsync(Window, report.Title, report.Body);
	}

	/// <summary>The answer to an import once the page has sent it back; nothing at all once
	/// the window is closed.</summary>
	private async void OnMarkupsImported(ImportReport report)
	{
		if (_closed)
			return;
		// The gate is checked again when the answer arrives, not only when the import was asked.
		if (!Allowed(Command.Exchange))
		{
			// The gate is shut: show the same upgrade prompt as every other exchange command.
			await UpgradePrompt.ShowAsync(Window, "gated_command", null);
			return;
		}
		await Dialogs.InfoAsync(Window, report.Title, report.Body);
	}

	/// <summary>Dropped files: PDFs and pictures open as documents of their own, and markups
	/// files are imported into the open sheet exactly as the Import command does. Anything
	/// else, or markups while no sheet is loaded, is refused.</summary>
	private void InitExchangeDrop()
	{
		var drop = DropTarget.New(FileList.GetGType(), Gdk.DragAction.Copy);
		// Capture phase lets the overlay see the drop before any child widget beneath the pointer
		// can take it.
		drop.SetPropagationPhase(Gtk.PropagationPhase.Capture);
		drop.OnEnter += (_, _) => Gdk.DragAction.Copy;
		drop.OnDrop += (dropTarget, e) =>
		{
			var opening = WelcomeWindow.FileListPaths(e.Value.GetBoxed()).ToList();
			// Only a drop made wholly of PDFs and pictures opens as documents. A mixed drop falls
			// through and keeps just its importable markups files.
			if (opening.Count > 0 && opening.All(f =>
					f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || PictureDocs.IsPicture(f)))
			{
				// The opening is deferred until the drop signal has returned. The window is
				// checked again for each file, since it may close in between.
				GLib.Functions.IdleAdd(IdlePriority, () =>
				{
					foreach (var path in opening)
						if (!_closed)
							OpenDocument(path);
					return false;
				});
				// Returning true accepts the drop, and returning false refuses it.
				return true;
			}
			if (!_loaded || !_hasImportMarkups)
				return false;

			var files = opening
				.Where(MarkupExchange.IsImportable)
				.ToList();
			if (files.Count == 0)
				return false;

			GLib.Functions.IdleAdd(IdlePriority, () =>
			{
				_ = ImportDroppedAsync(files);
				return false;
			});
			return true;
		};
		_rootOverlay.AddController(drop);
	}

	/// <summary>Import every dropped markups file in turn, each reported on its own; stops
	/// once the window is closed.</summary>
	private async Task ImportDroppedAsync(List<string> files)
	{
		// The gate is checked once per drop, so a refused drop of several files shows a single
		// prompt.
		if (!Allowed(Command.Exchange))
		{
			await UpgradePrompt.ShowAsync(Window, "gated_command", null);
			return;
		}
		foreach (var path in files)
		{
			if (_closed)
				return;
			await ImportMarkupFileAsync(path);
		}
	}

	private void ManageToolChest()
	{
		if (!CanManageToolChest)
			return;

		ToolChestManagerDialog.Show(Window,
			(body, args, timeout) => PageAsync(body, args, timeout),
			_hasExportToolSet,
			_hasImportToolSet,
			_path != null ? Path.GetDirectoryName(_path) : null,
			() => new ProjectToolsContext(
				_syncLink != null,
				_syncLink?.ProjectName ?? "",
				_projectTools.Tools
			));
	}

	/// <summary>The page call behind a flattened or summary copy; a rejection is sent back to
	/// the window as a failed copy.</summary>
	private static string CopyScript(string fn)
	{
		// The script ends on "0", so the page's answer is a plain number and not the pending
		// promise. A rejected export reaches the window only through the 'shellCopyFailed'
		// message; a finished one arrives later as a written copy.
		return PageLabels.Then("window.allelin." + fn + "()")
			+ ".catch(function (e) { window.webkit.messageHandlers.allelin.postMessage({ type: 'shellCopyFailed', fn: '"
			+ fn + "', text: String(e && e.message || e) }); }); 0";
	}

	/// <summary>Export a flattened copy of the drawing, or the markups summary, as a PDF under
	/// a name the user chooses.</summary>
	private async Task ExportCopyAsync(bool summary)
	{
		if (!_loaded || _docUrl == null || _path == null || !_hasExports ||
			!Allowed(summary ? Command.ExportSummary : Command.ExportFlattened))
			return;

		var path = _path;
		var target = await Dialogs.SaveFileAsync(Window,
			summary ? "Export Markups Summary PDF" : "Export Flattened Copy",
			Path.GetDirectoryName(path),
			summary ? Exports.SummaryName(path) : Exports.FlattenedName(path),
			Dialogs.PdfFilter());
		var chosen = target;
		// The document is compared against the path captured before the save dialog, so a change
		// of document drops the export.
		if (chosen == null || _closed || _path != path || _docUrl == null)
			return;
		// ".pdf" is added only when the name lacks it and no file by that exact name exists. For
		// example, "A-101 plan" becomes "A-101 plan.pdf", but an existing "notes" picked in the
		// dialog is kept as chosen.
		if (!chosen.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(chosen))
			chosen += ".pdf";
		if (chosen != target && !await Dialogs.ReplaceAddedAsync(Window, chosen) || _closed || _path != path || _docUrl == null)
			return;

		// A document that is open would be written over rather than copied.
		if (AppSettings.SamePath(chosen, path) || _app.Windows.Any(w =>
			w.DocumentPath is { } p && AppSettings.SamePath(p, chosen)))
		{
			await Dialogs.InfoAsync(Window, "Couldn't export",
				$"\"{Path.GetFileName(chosen)}\" is open. Choose another name for the export.");
			return;
		}

		// Handed over before the page is asked, so the file the page writes lands there.
		DocumentScheme.SetExportTarget(_docUrl, chosen, false);
		// Nothing is awaited beyond starting the script. The outcome comes back later through
		// OnCopyWritten or OnCopyFailed.
		await RunScriptAsync(CopyScript(summary ? "exportSummary" : "exportFlattened"));
	}

	/// <summary>Export the markups of this sheet, or of every sheet, as DXF drawings in each
	/// sheet's model units, with layers by subject or by the document's own layers.</summary>
	private async Task ExportDxfAsync()
	{
		if (!_loaded || !Allowed(Command.ExportCsv))
			return;

		var bySubject = CheckButton.NewWithLabel("One layer per subject (else one per Allelin PDF layer)");
		var answer = await Dialogs.ChooseAsync(Window, "Export Markups to DXF",
			"Markups in each sheet's model units from its scale (feet, inches, metres…), origin at the sheet's lower-left corner. A sheet without a scale is written in points.",
			[("cancel", "Cancel"), ("every", "Every Sheet…"), ("one", "This Sheet…")],
			"one", null, bySubject);
		// && binds tighter than ||, so this returns on any answer but "one" or "every", and on a
		// closed window whatever the answer.
		if (answer != "one" && answer != "every" || _closed)
			return;

		var all = answer == "every";
		var target = await Dialogs.SaveFileAsync(Window, "Export Markups to DXF",
			_path != null ? Path.GetDirectoryName(_path) : null,
			DxfExport.FileName(_path, _model.LabelFor(_pageIndex), all),
			Dialogs.Filter("DXF drawings", "*.dxf", "*.DXF"));
		if (target == null || _closed)
			return;

		var res = await PageAsync(
			"if (window.allelin.ensureLabels) await window.allelin.ensureLabels();" +
			" return window.allelin.exportDxf(o);",
			DxfExport.Args(all, bySubject.GetActive(), DxfExport.SheetNames(_model)));
		if (_closed)
			return;

		var files = DxfExport.Parse(res, out var error);
		// A null list means the page's answer couldn't be read. Write can also fail after writing
		// some files, and the same message covers both.
		if (files == null || !DxfExport.Write(target, files, all, out var written, out error))
		{
			ReportFailureMessage("export", error);
			await Dialogs.InfoAsync(Window, "Couldn't export to DXF", error);
			return;
		}

		// Telemetry counts only files actually written. A run that wrote nothing records no
		// export.
		if (written.Count > 0)
			Telemetry.Capture("export_completed", new Dictionary<string, object>
			{
				["export_kind"] = "dxf",
				["file_count"] = written.Count,
			});
		if (DxfExport.Report(files, written, all) is { } report)
			await Dialogs.InfoAsync(Window, report.Item1, report.Item2);
	}

	/// <summary>Export the markups, or the trace sheet, as SVG at the sheet's real size, over
	/// the chosen drawing underneath.</summary>
	private async Task ExportSvgAsync(bool trace)
	{
		if (!_loaded || !Allowed(Command.ExportCsv))
			return;

		var choices = DropDown.NewFromStrings(SvgExport.DrawingChoices.Select(c => c.Item1).ToArray());
		A11y.Label(choices, "Drawing underneath", null);
		var caption = Label.New("Drawing underneath:");
		caption.SetXalign(0f);
		var box = Box.New(Orientation.Vertical, FormStyle.Sheet.CaptionSpacing);
		box.AddCssClass(FormStyle.Sheet.CssClass);
		choices.SetHalign(Align.Start);
		box.Append(caption);
		box.Append(choices);

		var title = trace ? "Export Trace Sheet as SVG" : "Export Markups as SVG";
		if (await Dialogs.ChooseAsync(Window, title,
				"At the sheet's real size in its units, pen widths and colours as drawn. A sheet without a scale is written at its paper size.",
				[("cancel", "Cancel"), ("go", "Export…")], "go", null, box) != "go" || _closed)
			return;

		// The choice is read here, while the drop-down still holds it, before the save dialog is
		// awaited.
		var choice = (int)choices.GetSelected();
		var target = await Dialogs.SaveFileAsync(Window, title,
			_path != null ? Path.GetDirectoryName(_path) : null,
			SvgExport.FileName(_path, _model.LabelFor(_pageIndex), trace),
			Dialogs.Filter("SVG drawings", "*.svg", "*.SVG"));
		if (target == null || _closed)
			return;

		var res = await PageAsync(
			"if (window.allelin.ensureLabels) await window.allelin.ensureLabels();" +
			" return await window.allelin.exportSvg(o);",
			SvgExport.Args(trace, choice, DxfExport.SheetNames(_model)));
		if (_closed)
			return;

		var svg = SvgExport.Parse(res, out var notice, out var error);
		if (svg == null || !SvgExport.Write(target, svg, out error))
		{
			ReportFailureMessage("export", error);
			await Dialogs.InfoAsync(Window, "Couldn't export as SVG", error);
			return;
		}

		Telemetry.Capture("export_completed", new Dictionary<string, object>
		{
			["export_kind"] = "svg",
			["file_count"] = 1,
		});
		if (notice != null)
			await Dialogs.InfoAsync(Window, $"Exported “{Path.GetFileName(target)}”", notice);
	}

	private void OnCopyWritten(string url, PutKind kind, string path)
	{
		if (_closed)
			return;

		// This check must come before the document-URL filter below. A set sheet's print copy
		// carries that sheet's URL, not this window's, so the filter would drop it.
		if (kind == PutKind.Print && _printSetCopies != null && _setDocUrls.ContainsValue(url))
		{
			// A print copy of one of the set's sheets, gathered for the set's print.
			_printSetCopies.Add(PrintComposer.MoveAside(path));
			return;
		}
		if (url != _docUrl)
			return;

		if (kind == PutKind.Print)
		{
			// The print flow takes the copy, or it is handed to the system's own app.
			if (!Composer.OnCopy(path))
				OpenForPrint(path, unsaved: true);
		}
		else if (Program.Debug)
			Console.Error.WriteLine($"[export] {path}");
	}

	/// <summary>A copy or print copy that couldn't be written. The document scheme's own
	/// record of the failure, when there is one, is the better account.</summary>
	private async void OnCopyFailed(bool print, string reason)
	{
		if (_closed)
			return;

		// The scheme's own error replaces the reason the page gave.
		if (_docUrl != null && DocumentScheme.LastError(_docUrl) is { } schemeReason)
			reason = schemeReason;

		if (print && Composer.OnFailed(reason))
			return;

		await Dialogs.InfoAsync(Window, print ? "Couldn't print" : "Couldn't export",
			reason.Length > 0 ? reason : "The drawing view reported an error.");
	}

	/// <summary>Print through the print dialog where a print copy can be made; otherwise the
	/// saved file is opened in the system's own app for printing.</summary>
	private Task PrintAsync()
	{
		if (!_loaded || _path == null)
			return Task.CompletedTask;
		// Without a print copy, or with unsaved edits that may not be printed, the saved file on
		// disk is opened instead. That file doesn't hold the unsaved edits.
		if (!_hasPrintCopy)
			OpenForPrint(_path, unsaved: false);
		else if (_dirty && !Allowed(Command.PrintUnsaved))
			OpenForPrint(_path, unsaved: false);
		else
			return ShowPrintDialogAsync();
		return Task.CompletedTask;
	}

	/// <summary>Open the file in the app the system knows for it, so it can be printed from
	/// there.</summary>
	private async void OpenForPrint(string path, bool unsaved)
	{
		if (!Xdg.Open(path))
		{
			await Dialogs.InfoAsync(Window, "Couldn't print", $"No app to open \"{Path.GetFileName(path)}\" was found.");
			return;
		}
		await Dialogs.InfoAsync(Window, "Opened for printing", Exports.OpenedForPrintBody(unsaved));
	}

	/// <summary>Auto-link: after a confirmation, link the sheet references in the open document
	/// to the sheets they name, the other files of the set included.</summary>
	private async Task LinkSheetReferencesAsync()
	{
		if (!_loaded || _path == null || !_hasAutoLink || !Allowed(Command.AutoLink))
			return;

		// Without a set folder there are no other files to link to, so only this document's
		// references are linked.
		var external = _setFolder != null
			? AutoLink.External(_setFiles, _path, AppSettings.SamePath)
			: new Dictionary<string, string>();

		if (!await Dialogs.ConfirmAsync(Window, "Link sheet references?", AutoLink.ConfirmBody(external.Count > 0), "Link"))
			return;

		var res = await PageAsync(
			"if (window.allelin.ensureLabels) await window.allelin.ensureLabels();" +
			" return JSON.parse(await window.allelin.autoLink({ external: external }));",
			AutoLink.Args(external));
		if (_closed)
			return;
		if (!res.Ok)
		{
			await Dialogs.InfoAsync(Window, "Couldn't link", res.Error);
			return;
		}
		var outcome = AutoLinkResult.Parse(res.Value);
		await Dialogs.InfoAsync(Window, AutoLink.DoneTitle(outcome), AutoLink.DoneBody(outcome));
	}

	private void BuildFormActions()
	{
		Toggle("form-highlight", ToggleFormHighlight);
		DocAction("clear-form", Gated(Command.FillForms, () => _ = ClearFormAsync()));
		DocAction("flatten-form", Gated(Command.FillForms, () => _ = FlattenFormAsync()));
		DocAction("export-form-data", Gated(Command.FillForms, () => _ = ExportFormDataAsync()));
		DocAction("import-form-data", Gated(Command.FillForms, () => _ = ImportFormDataAsync()));
	}

	private static Gio.Menu FormsMenu(bool pro)
	{
		var menu = Gio.Menu.New();
		menu.AppendSection(null, Section([("Highlight Fields", FormActionNames[FormItem.Highlight], null)]));
		AppendGated(menu, pro,
		[
			Section(
			[
				("Clear Form…", FormActionNames[FormItem.Clear], null),
				("Flatten Form…", FormActionNames[FormItem.Flatten], null),
			]),
			Section(
			[
				("Export Form Data…", FormActionNames[FormItem.Export], null),
				("Import Form Data…", FormActionNames[FormItem.Import], null),
			]),
		]);
		return menu;
	}

	/// <summary>The form functions the page offers, out of those the form menu knows.</summary>
	private void DetectFormFeatures(HashSet<string> names)
	{
		// Only functions that both the form menu knows and the page offers are kept.
		_formFunctions = Enum.GetValues<FormItem>()
			.Select(FormMenu.Function)
			.Where(names.Contains)
			.ToHashSet();
	}

	private void SyncFormActions(Action<string, bool> enable, Action<string, bool> check)
	{
		var loaded = _loaded;
		var pro = Edition.IsPro;
		foreach (var (item, action) in FormActionNames)
			enable(action, FormMenu.Enabled(item, loaded, pro,
				_formFunctions.Contains(FormMenu.Function(item)), _form.Fields));
		check(FormActionNames[FormItem.Highlight], AppSettings.FormHighlight);

		// While a field is being typed into, the commands that would act on it stand aside.
		var typing = _form.FieldFocused || _formEditing;
		// This runs after the enable pass so it has the last word. Doing it first would let that
		// pass turn the typed-into commands back on.
		foreach (var (command, action) in FormAsideActions)
			if (FormMenu.StandsAside(command, typing))
				enable(action, false);
	}

	private void ToggleFormHighlight()
	{
		if (_loaded)
			AppSettings.FormHighlight = !AppSettings.FormHighlight;
	}

	private void ApplyFormHighlight()
	{
		// Nothing is sent before the page is ready or when the page has no highlight function.
		if (_pageReady && _formFunctions.Contains(FormMenu.Function(FormItem.Highlight)))
			Call(FormMenu.Function(FormItem.Highlight) + "(" + Js(AppSettings.FormHighlight) + ")");
	}

	private bool CanFillForm(FormItem item)
	{
		return _loaded && _formFunctions.Contains(FormMenu.Function(item)) && _form.HasForm
			&& Allowed(Command.FillForms);
	}

	private async Task ClearFormAsync()
	{
		if (!CanFillForm(FormItem.Clear))
			return;

		if (!await Dialogs.ConfirmAsync(Window, "Clear every field of this form?",
				"Text fields are emptied, check boxes and choices turned off. Read-only fields keep their values. Save to keep the cleared form; until then Revert brings the values back.",
				"Clear Form", true) || _closed)
			return;

		// The clear is fired without awaiting a result, so a failure is not reported here.
		Call(FormMenu.Function(FormItem.Clear) + "()");
	}

	private async Task FlattenFormAsync()
	{
		if (!CanFillForm(FormItem.Flatten))
			return;

		if (!await Dialogs.ConfirmAsync(Window, "Flatten the form?", FormText.FlattenBody(_form.Fields),
				"Flatten Form", true) || _closed)
			return;

		var res = await PageAsync("return await window.allelin.flattenForm();", FormScripts.NoArgs());
		// A successful flatten is silent, and only a failure is reported.
		if (_closed || res.Ok)
			return;

		await Dialogs.InfoAsync(Window, "The form couldn't be flattened", res.Error);
	}

	/// <summary>Export the form's field values as JSON or FDF to a file the user chooses.</summary>
	private async Task ExportFormDataAsync()
	{
		if (!CanFillForm(FormItem.Export))
			return;

		var pick = await Dialogs.ChooseAsync(Window, "Export Form Data",
			"JSON is { \"name\": value } for scripts and spreadsheets; FDF is what Acrobat imports.",
			[
				("cancel", "Cancel"),
				(FormFiles.Json.Key, FormFiles.Json.Title),
				(FormFiles.Fdf.Key, FormFiles.Fdf.Title),
			],
			FormFiles.Json.Key, null, null);
		// Cancel, or any key that isn't a known format, gives null and ends the export.
		var format = FormFiles.Formats.FirstOrDefault(f => f.Key == pick);
		if (format == null || _closed)
			return;

		var chosen = await Dialogs.SaveFileAsync(Window, "Export Form Data",
			_path != null ? Path.GetDirectoryName(_path) : null,
			FormFiles.Renamed(FormFiles.DefaultName(_path), format),
			Dialogs.Filter(format.Title, "*" + format.Extension));
		if (chosen == null || _closed)
			return;

		// The format's extension is made sure of here, whatever name was typed.
		var target = FormFiles.WithExtension(chosen, format);
		if (target != chosen && !await Dialogs.ReplaceAddedAsync(Window, target) || _closed)
			return;
		var res = await PageAsync("return window.allelin.exportFormData(format);", FormScripts.ExportArgs(format));
		if (_closed)
			return;

		// A call that succeeded but carried no text is reported as no data, not as the page's
		// error.
		var text = res.Ok ? FormText.ExportedText(res.Value) : null;
		if (text == null)
		{
			await Dialogs.InfoAsync(Window, "The form data couldn't be exported",
				res.Ok ? "The drawing view sent no data." : res.Error);
			return;
		}

		try
		{
			await File.WriteAllBytesAsync(target, FormFiles.Encode(text, format));
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
		{
			await Dialogs.InfoAsync(Window, "The form data couldn't be exported", e.Message);
		}
	}
}
