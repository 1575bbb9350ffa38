using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Adw;
using Gtk;

namespace Allelin;

// MainWindow's side of the custom columns: the markup's columns as rows in the Properties pane —
// a free field edits its one cell (Return applies; an empty cell clears it), a choice is a combo
// of its options, a tick box writes "Yes"/"". Reading the model's columns list, committing through
// a script patch on the selected markups, and the editor's sheet dialog stay native.
internal sealed partial class MainWindow
{
	private List<ColumnDef> _columnRowDefs;
	private bool _hasCheckFormula;
	// Where a cloud document came from, and its upload after a save (one at a time, again once if asked meanwhile).
	private CloudOrigin? _cloudOrigin;
	private TaskCompletionSource<bool>? _cloudUpload;
	private bool _cloudUploading, _cloudUploadAgain;
	/// <summary>Quitting asked once about uploads still running, for every window.</summary>
	private static bool _cloudQuitAnswered;

	// Files above this size show a progress sheet while they download or upload.
	private const long LargeCloudFile = 20_000_000;

	private void DetectColumnFeatures(HashSet<string> names)
	{
		_hasCheckFormula = names.Contains("checkFormula");
		_hasCutOut = names.Contains("cutOut");
	}

	// The per-markup Cut Out action, gated like the other Pro commands.
	private void BuildColumnActions()
		=> DocAction("cut-out", Gated(Command.CutOut, () => CutOutFromAreaAsync()), Array.Empty<string>());

	private void SyncColumnActions(Action<string, bool> enable)
		=> enable("cut-out", _loaded && _hasCutOut);

	// — dialog plumbing —

	// A small dialog with a row of buttons on the left and one on the right, the suggested one
	// the default. The reply task completes exactly once — the first button to fire, or "" when
	// the user closed it some other way.
	private Task<string> AskSheetAsync(string title, string lead, Widget body,
		IReadOnlyList<(string Response, string Label)> left, IReadOnlyList<(string Response, string Label)> right,
		string suggested = null)
	{
		var style = FormStyle.Sheet;
		var dialog = Adw.Dialog.New();
		var reply = new TaskCompletionSource<string>();
		// Closing from a button also fires OnClosed. TrySetResult is then a no-op, so the button's
		// response stands.
		dialog.OnClosed += (_, _) => reply.TrySetResult("");
		Button fallback = null;
		Button Clicked((string Response, string Label) item)
		{
			var button = Button.NewWithLabel(item.Label);
			button.OnClicked += (_, _) =>
			{
				reply.TrySetResult(item.Response);
				dialog.Close();
			};
			// The suggested response is matched ordinally. If no button matches, the dialog has no
			// default widget.
			if (string.Equals(item.Response, suggested, StringComparison.Ordinal)) fallback = button;
			return button;
		}
		var leftButtons = left.Select(Clicked).ToArray();
		var rightButtons = right.Select(Clicked).ToArray();
		dialog.SetTitle(title);
		dialog.AddCssClass(style.CssClass);
		dialog.SetChild(FormGrid.SheetContent(
			FormGrid.Head(title, lead, 60),
			body,
			FormGrid.ButtonRow(style, leftButtons, rightButtons)));
		dialog.SetFollowsContentSize(true);
		if (fallback is not null) dialog.SetDefaultWidget(fallback);
		A11y.Present(dialog, Window);
		return reply.Task;
	}

	// A column's formula's error text ("" = fine) for the editor's check, null where the build
	// has no checker or its call couldn't read an answer.
	private async Task<string> CheckFormulaAsync(string formula, IReadOnlyList<ColumnDef> defs, string key)
		=> _hasCheckFormula ? await ScriptStringAsync(CustomColumns.CheckScript(formula, defs, key)) : null;

	// — manage, and the inspector's custom-column rows —

	// Custom Columns…: open the shared editor over the effective list and, on save, hand the
	// new list to setColumns and refresh the model.
	private async Task ManageColumnsAsync()
	{
		if (!_loaded || !_hasSetColumns || !EditionRules.Allowed(Command.ManageColumns, Edition.IsPro)) return;
		var visible = CustomColumns.Effective(
			_model.Columns,
			from markup in _model.Markups from name in Markup.Columns(markup).Keys select name);
		var editor = new ColumnsEditor(visible, CheckFormulaAsync);
		var answer = AskSheetAsync(
			"Custom Columns",
			"Every markup gets these columns in the Markups List, the Properties pane and the PDF's " +
				"custom column data. Formula columns are computed from the markup's length, area, " +
				"volume and count and the other columns. Removing a column drops its values.",
			editor.Root,
			[],
			[("cancel", "Cancel"), ("save", "Save Columns")],
			suggested: "save");
		editor.FocusName();
		var response = await answer;
		editor.Close();
		// The window may have closed or unloaded while the sheet was open, so that is checked
		// again before writing.
		if (response != "save" || _closed || !_loaded) return;
		// The columns JSON text is passed as the JavaScript argument literal.
		await Call("setColumns(" + CustomColumns.ToJson(editor.Result()).ToJsonString() + ")");
		ScheduleModelRefresh(true);
	}

	// — the inspector's rows —

	// The columns' FormList rows — hidden when there is no selection or no column; otherwise
	// built per the effective columns in the model's column order, rebuilt when that list
	// changes, and filled from the first selected markup.
	private void ShowColumnRows(IReadOnlyList<JsonObject> selected, bool show)
	{
		var first = selected.FirstOrDefault();
		var columns = CustomColumns.Effective(
			_model.Columns,
			first is null ? Array.Empty<string>() : Markup.Columns(first).Keys);
		// The rows are rebuilt only when the effective column list changes. Otherwise the existing
		// rows are kept and only refilled below.
		if (_columnRowDefs is null || !columns.SequenceEqual(_columnRowDefs))
		{
			foreach (var row in _columnRowsTyped) _columnsGroup.Remove(row.Row);
			_columnRowsTyped.Clear();
			_columnRowDefs = columns;
			foreach (var def in columns)
			{
				var row = NewColumnRow(def);
				_columnRowsTyped.Add(new ColumnRow(def, row));
				_columnsGroup.Add(row);
			}
		}
		// The group stays hidden with no selection or no columns, even when asked to show.
		_columnsGroup.SetVisible(show && first is not null && columns.Count > 0);
		if (first is null) return;
		var editable = EditionRules.InspectorEditable(Edition.IsPro);
		foreach (var (def, row) in _columnRowsTyped.Select(row => (row.Def, row.Row)))
		{
			var value = ColumnValues.Stored(first, def.Key); // the raw stored value (its number text, for a number column)
			switch (row)
			{
				case FormCombo combo:
					var items = ColumnValues.ChoiceItems(def, value).ToList();
					combo.SetModel(StringList.New(items.ToArray()));
					// An empty value and a value missing from the items both select index 0, the
					// leading blank; IndexOf's -1 is clamped to 0. For example, items ["", "A",
					// "B"] with "B" select 2.
					combo.SetSelected((uint)(value.Length == 0 ? 0 : Math.Max(0, items.IndexOf(value))));
					combo.SetSensitive(editable);
					break;
				case FormSwitch check:
					check.SetActive(ColumnValues.IsChecked(value));
					check.SetSensitive(editable);
					break;
				case FormEntry entry:
					entry.SetText(value);
					entry.SetEditable(editable);
					entry.SetShowApplyButton(editable);
					break;
				case FormAction action:
					var shown = ColumnValues.Shown(first, def.Key);
					// The subtitle is read as Pango markup, so the shown text is escaped first.
					action.SetSubtitle(GLib.Markup.EscapeText(shown));
					// "#ERR" is the formula error value, and it styles the row as an error.
					if (shown == "#ERR") action.AddCssClass("error"); else action.RemoveCssClass("error");
					break;
			}
		}
	}

	// One column's row: a formula is a read-only info row; text/number entries commit on apply
	// (a number that won't parse beeps and snaps back). A combo commits its chosen item when it
	// moves; a tick box its value the same way.
	private FormRowBase NewColumnRow(ColumnDef def)
	{
		switch (def.Type)
		{
			case "formula":
				var formula = InfoRow(def.Name);
				formula.SetTooltipText(ColumnValues.FormulaTipFor(def));
				return formula;
			case "choice":
				var combo = Combo(def.Name, ["—"]);
				OnInspector(combo, "selected", () =>
				{
					var items = combo.GetModel() as StringList;
					var picked = combo.GetSelected();
					// The index is checked against the model's count as well, so a pick beyond the
					// current list commits "" rather than reading past it.
					var value = picked != 0 && items is not null && picked < items.GetNItems() // 0 is the leading blank
						? items.GetString(picked) ?? ""
						: "";
					CommitColumn(def, value);
				});
				return combo;
			case "checkbox":
				var check = SwitchRow(def.Name);
				OnInspector(check, "active", () => CommitColumn(def, check.GetActive() ? "Yes" : ""));
				return check;
			default: // "text" / "number"
				var entry = EntryRow(def.Name);
				if (def.Type == "number") entry.SetTooltipText(ColumnValues.NumberTip(def));
				entry.OnApply += (_, _) =>
				{
					if (_inspLoading) return;
					var trimmed = entry.GetText().Trim();
					// On success TryParseNumber replaces `trimmed` with the text that gets stored.
					// On failure the entry shows the first selected markup's stored value again.
					if (def.Type == "number" && !ColumnValues.TryParseNumber(trimmed, out trimmed))
					{
						Window.GetDisplay().Beep();
						entry.SetText(_selected.Count > 0 ? ColumnValues.Stored(_selected[0], def.Key) : "");
						return;
					}
					CommitColumn(def, trimmed);
				};
				return entry;
		}
	}

	// A column row edited to `value`: a patch on every selected markup, unless the selection
	// already shows that value for all of them (a programmatic refill).
	private void CommitColumn(ColumnDef def, string value)
	{
		if (_inspLoading || _selected.Count == 0) return;
		var key = def.Key;
		// A refill that lands on values every selected markup already holds writes nothing, so it
		// neither creates an edit nor changes `modified`.
		if (_selected.All(markup => ColumnValues.Stored(markup, key) == value)) return;
		PatchColumn(key, value);
	}

	// Every selected markup's column written to `value` through the page's edit ops (the 0 tail
	// keeps the script's result plain), the inspector refreshed right away.
	private void PatchColumn(string key, string value)
	{
		if (_selection.Length == 0 || !_loaded || !EditionRules.Allowed(Command.EditProperties, Edition.IsPro)) return;
		// An empty value removes the key instead of storing "". Each markup's columns object is
		// copied before it is changed. Edits are sent only when at least one markup matched,
		// through applyEdits where the page has it and applyOps otherwise.
		RunScriptAsync($$"""
			(function (ids, key, value) {
			  var d = JSON.parse(window.allelin.getModel()), now = new Date().toISOString(), ops = [];
			  d.markups.forEach(function (m) {
			    if (ids.indexOf(m.id) < 0) return;
			    delete m.measureText; delete m.columnText; delete m.length3dText; delete m.slopeText; delete m.slopeSegments;
			    var cols = Object.assign({}, m.columns || {});
			    if (value === '') delete cols[key]; else cols[key] = value;
			    m.columns = cols;
			    m.modified = now;
			    ops.push({ op: 'put', markup: m });
			  });
			  if (ops.length) { var r = window.allelin; if (r.applyEdits) r.applyEdits(ops); else r.applyOps(ops); }
			})({{Js(_selection)}}, {{Js(key)}}, {{Js(value)}}); 0
			""");
		UpdateInspectorSoon();
	}

	// — cloud documents —

	private void RefreshCloudOrigin(bool opened = false)
	{
		var cache = _path is null ? null : CloudCache.Shared;
		_cloudOrigin = cache is null ? null
			: opened ? cache.Origins.Update(_path, origin => origin with { OpenedAt = DateTimeOffset.UtcNow })
			: cache.Origins.Origin(_path);
	}

	private string CloudSubtitle => _cloudOrigin?.Where;

	public string TabTooltip => _cloudOrigin is { } origin ? origin.Where : TabText.Tooltip(DocumentPath);

	private void ShowCloudNote(string note)
	{
		if (_closed) return;
		_cloudNote = note;
		UpdateStatusBar();
	}

	private async Task OpenFromCloudAsync()
	{
		if (!CloudReady(out var accounts, out var cache)) return;
		var pick = await CloudPickerDialog.RunAsync(Window, Window, CloudPickerMode.Open, "");
		if (pick?.File is null) return;
		foreach (var item in pick.FilesToOpen)
			if (!_closed) await OpenCloudFileAsync(accounts, cache, pick.Account, item);
	}

	/// <summary>Save to Cloud: the document, saved first when it has changes, goes up as a file in the
	/// folder picked (replacing one of the same name there).</summary>
	private async Task SaveToCloudAsync()
	{
		if (!CloudReady(out var accounts, out _) || _path is not { } path) return;
		if (_dirty && !await SaveAsync()) return;
		var pick = await CloudPickerDialog.RunAsync(Window, Window, CloudPickerMode.Save, Path.GetFileName(path));
		if (pick is null || _closed) return;
		var name = pick.Name.Trim().Length > 0 ? pick.Name.Trim() : Path.GetFileName(path);
		var provider = pick.Account.ProviderName;
		ShowCloudNote(CloudWords.Uploading(provider, 0, null));
		try
		{
			await CloudFlows.ClientFor(accounts, pick.Account).UploadAsync(path, pick.Folder, name,
				pick.Listing.FirstOrDefault(item => item.Name == name), null, CancellationToken.None);
			ShowCloudNote("");
			Telemetry.Count("cloud", "saved_" + pick.Account.ProviderId, 1, true);
		}
		catch (Exception error)
		{
			var failure = CloudException.From(error);
			ShowCloudNote("");
			if (failure.Kind != CloudErrorKind.Cancelled)
				await Dialogs.InfoAsync(Window, CloudWords.UploadFailed(provider), failure.Message);
		}
	}

	// One cloud file downloaded and opened here (when this window is empty) or in a new one;
	// a file already open just brings its window forward.
	private async Task OpenCloudFileAsync(CloudAccounts accounts, CloudCache cache, CloudAccount account, CloudItem item)
	{
		var path = CloudFlows.LocalPath(cache, account, item);
		// Paths are compared exactly. A match only brings the existing window forward.
		if (_app.Windows.FirstOrDefault(window => window.DocumentPath == path) is not null)
		{
			_app.OpenWindow(path);
			return;
		}
		var name = account.ProviderName;
		using var cts = new CancellationTokenSource();
		var sheet = item.Size > LargeCloudFile
			? new CloudProgressSheet("Open from Cloud", CloudWords.DownloadingFile(item.Name, 1, 1), cts)
			: null;
		sheet?.Present(Window);
		var progress = new Progress<CloudProgress>(p => sheet?.Show(
			CloudWords.DownloadingFile(item.Name, 1, 1),
			p.Total is > 0 ? (double)p.Done / p.Total.Value : null));
		ShowCloudNote(CloudWords.Downloading(name));
		try
		{
			path = await CloudFlows.OpenFileAsync(accounts, cache, account, item, progress, cts.Token);
			sheet?.Close();
			ShowCloudNote("");
			Telemetry.Count("cloud", "opened_" + account.ProviderId, 1, true);
			// A window with no document takes the file itself. Otherwise a new window opens it.
			if (_path is null) OpenDocument(path, false, false, true);
			else _app.OpenWindow(path);
		}
		catch (Exception error)
		{
			var failure = CloudException.From(error);
			sheet?.Close();
			ShowCloudNote("");
			if (failure.Kind != CloudErrorKind.Cancelled)
				await Dialogs.InfoAsync(Window, CloudWords.CouldNotOpen(item.Name, name), failure.Message);
		}
	}

	private async Task OpenSetFromCloudAsync()
	{
		if (!CloudReady(out var accounts, out var cache)) return;
		var pick = await CloudPickerDialog.RunAsync(Window, Window, CloudPickerMode.OpenSet, "");
		if (pick is null) return;
		// Unsaved changes are dealt with after the folder is picked and before anything downloads.
		if (!await SaveBeforeSwitchingAsync()) return;
		var name = pick.Account.ProviderName;
		using var cts = new CancellationTokenSource();
		var sheet = new CloudProgressSheet("Open Set from Cloud", CloudWords.Downloading(name), cts);
		sheet.Present(Window);
		var progress = new Progress<CloudSetProgress>(p => sheet.Show(
			CloudWords.DownloadingFile(p.Name, p.Index, p.Count),
			p.Count <= 0
				? null
				: (p.Index - 1 + (p.Bytes.Total is > 0 ? (double)p.Bytes.Done / p.Bytes.Total.Value : 0)) / p.Count));
		CloudSetResult result;
		try
		{
			result = await CloudFlows.OpenSetAsync(accounts, cache, pick.Account, pick.Folder, pick.Listing, progress, cts.Token);
		}
		catch (Exception error)
		{
			var failure = CloudException.From(error);
			sheet.Close();
			if (failure.Kind != CloudErrorKind.Cancelled)
				await Dialogs.InfoAsync(Window, CloudWords.CouldNotOpenSet(name), failure.Message);
			return;
		}
		sheet.Close();
		if (result.Files == 0)
		{
			// A run that finds no files stays silent if it was cancelled.
			if (!result.Cancelled) await Dialogs.InfoAsync(Window, "No PDFs in this folder", pick.Folder.Name);
			return;
		}
		Telemetry.Count("cloud", "set_opened_" + pick.Account.ProviderId, 1, true);
		await OpenSetAsync(result.Folder);
	}

	// A recent file that came from the cloud: fetched again in the background when it has an origin.
	private bool RestoreCloudRecent(string path)
	{
		if (!CloudReady(out var accounts, out var cache) || cache.Origins.Origin(path) is not { } origin) return false;
		// The download runs in the background, and true tells the caller the recent entry is
		// handled.
		_ = RestoreCloudRecentAsync(accounts, cache, path, origin);
		return true;
	}

	private async Task RestoreCloudRecentAsync(CloudAccounts accounts, CloudCache cache, string path, CloudOrigin origin)
	{
		ShowCloudNote(CloudWords.Downloading(origin.ProviderName));
		try
		{
			// This restore shows no progress sheet, so it can't be cancelled.
			var restored = await CloudFlows.RestoreAsync(accounts, cache, path, CancellationToken.None);
			ShowCloudNote("");
			// False leads to the sign-in message, where the local copy is gone until the user
			// signs in again.
			if (restored)
			{
				_app.OpenWindow(path);
				return;
			}
			await Dialogs.InfoAsync(Window, CloudWords.SignInToOpen(origin.ProviderName),
				"The copy on this computer was removed. It downloads again once you sign in.");
		}
		catch (Exception error)
		{
			ShowCloudNote("");
			await Dialogs.InfoAsync(Window, CloudWords.CouldNotOpen(Path.GetFileName(path), origin.ProviderName),
				CloudException.From(error).Message);
		}
	}

	private void CloudAfterSave()
	{
		RefreshCloudOrigin();
		UpdateTitle();
		// An upload follows a save only for a document with a cloud origin that the edition allows
		// to save to the cloud. It is not awaited.
		if (_cloudOrigin is null || !Allowed(Command.SaveToCloud)) return;
		_ = UploadToCloudAsync(false);
	}

	// One upload at a time: a save during an upload asks for another pass and waits for the running one.
	private async Task<bool> UploadToCloudAsync(bool force)
	{
		if (!CloudReady(out var accounts, out var cache) || _path is not { } path) return false;
		if (_cloudUploading)
		{
			_cloudUploadAgain = true;
			// A save that arrives mid-upload asks for one more pass and shares the running task's
			// result. That result comes from the last pass, which includes this save's content.
			return _cloudUpload is not null && await _cloudUpload.Task;
		}
		_cloudUploading = true;
		// RunContinuationsAsynchronously keeps the waiters from running inside TrySetResult in the
		// finally block. They resume only after the flags are cleared and this method has unwound.
		// The local `done` is completed because `_cloudUpload` is already null by then.
		var done = _cloudUpload = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		var ok = false;
		try
		{
			ok = await UploadOnceAsync(accounts, cache, path, force);
			// Extra passes repeat until no save asked for another. They stop early if the window
			// closed or now holds a different path, and then `ok` is the last finished pass's
			// result.
			while (_cloudUploadAgain && !_closed && _path == path)
			{
				_cloudUploadAgain = false;
				ok = await UploadOnceAsync(accounts, cache, path, false);
			}
		}
		finally
		{
			// The flags are cleared before `done` completes, so an awaiting caller sees no upload
			// running.
			_cloudUploading = false;
			_cloudUploadAgain = false;
			_cloudUpload = null;
			done.TrySetResult(ok);
		}
		return ok;
	}

	private async Task<bool> UploadOnceAsync(CloudAccounts accounts, CloudCache cache, string path, bool force)
	{
		var origin = cache.Origins.Origin(path);
		if (origin is null) return false;
		var name = origin.ProviderName;
		long size = 0;
		try
		{
			// If the size can't be read it stays 0, so no progress sheet is shown and the fraction
			// is unknown.
			size = new FileInfo(path).Length;
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
		}
		using var cts = new CancellationTokenSource();
		var sheet = size > LargeCloudFile
			? new CloudProgressSheet("Save to Cloud", CloudWords.Uploading(name, 0, size, null), cts)
			: null;
		sheet?.Present(Window);
		var progress = new Progress<CloudProgress>(p =>
		{
			var text = CloudWords.Uploading(name, p.Done, size, null);
			// The fraction is measured against the local file's size. For example, 5 000 000 of 20
			// 000 000 bytes gives 0.25.
			sheet?.Show(text, size > 0 ? (double)p.Done / size : null);
			ShowCloudNote(text);
		});
		ShowCloudNote(CloudWords.Uploading(name, 0, size, null));
		var upload = CloudFlows.UploadAsync(accounts, cache, path, force, progress, cts.Token);
		RefreshCloudOrigin();
		UpdateTitle();
		CloudUploadResult result;
		try
		{
			result = await upload;
		}
		catch (Exception error)
		{
			result = new CloudUploadResult(CloudUploadOutcome.Failed, origin, CloudException.From(error).Message);
		}
		sheet?.Close();
		// A window closed during the upload shows no prompt and only reports whether the upload
		// went through.
		if (_closed) return result.Outcome == CloudUploadOutcome.Uploaded;
		RefreshCloudOrigin();
		UpdateTitle();
		switch (result.Outcome)
		{
			case CloudUploadOutcome.Uploaded:
				ShowCloudNote(CloudWords.Saved(name, DateTimeOffset.Now, null));
				Telemetry.Count("cloud", "uploaded_" + CloudProviders.Id(origin.Provider), 1, true);
				return true;
			case CloudUploadOutcome.Conflict:
			{
				ShowCloudNote(CloudWords.NotUploaded(name, CloudWords.Error(CloudErrorKind.Conflict, "", 0, 0)));
				var answer = await Dialogs.ChooseAsync(Window, CloudWords.Conflict(origin.Name, name),
					"Upload Anyway adds yours as a new version; theirs stays in the version history.",
					[("cancel", "Cancel"), ("copy", "Save a Copy Locally…"), ("anyway", "Upload Anyway")],
					"anyway");
				// Only Upload Anyway retries with force set. Try Again and a fresh sign-in keep
				// the caller's flag. Each retry runs inside the same UploadToCloudAsync pass, so
				// later saves still queue behind it.
				if (answer == "anyway") return await UploadOnceAsync(accounts, cache, path, true);
				if (answer == "copy") await SaveCloudCopyLocallyAsync();
				return false;
			}
			case CloudUploadOutcome.SignedOut:
			{
				ShowCloudNote(CloudWords.NotUploaded(name, CloudWords.SignInToUpload(name)));
				var answer = await Dialogs.ChooseAsync(Window, CloudWords.SignInToUpload(name),
					"The document is saved on this computer. It uploads once you sign in again.",
					[("cancel", "Cancel"), ("copy", "Save a Copy Locally…"), ("signin", "Sign In…")],
					"signin");
				if (answer == "signin")
				{
					var added = false;
					await CloudAccountsPage.ShowDialogAsync(Window, Window, _ => added = true, origin.Provider);
					if (added) return await UploadOnceAsync(accounts, cache, path, force);
				}
				else if (answer == "copy")
				{
					await SaveCloudCopyLocallyAsync();
				}
				return false;
			}
			case CloudUploadOutcome.Failed:
			{
				ShowCloudNote(CloudWords.NotUploaded(name, result.Reason));
				// A cancelled upload is recognised only by its reason text. It must stay equal to
				// the cancelled wording CloudWords gives, or cancelling would bring up the failure
				// prompt.
				if (result.Reason == CloudWords.Error(CloudErrorKind.Cancelled, "", 0, 0)) return false;
				var answer = await Dialogs.ChooseAsync(Window, CloudWords.UploadFailed(name),
					result.Reason + "\n\nYour changes are saved on this device. The next Save tries the upload again.",
					[("ok", "OK"), ("copy", "Save a Copy Locally…"), ("again", "Try Again")],
					"again");
				if (answer == "again") return await UploadOnceAsync(accounts, cache, path, force);
				if (answer == "copy") await SaveCloudCopyLocallyAsync();
				return false;
			}
			default:
				return false;
		}
	}

	private async Task SaveCloudCopyLocallyAsync()
	{
		var source = _path;
		if (source is null) return;
		// The dialog title is the button label without its trailing ellipsis.
		var target = await Dialogs.SaveFileAsync(Window, "Save a Copy Locally…".TrimEnd('…'), Xdg.Home,
			Path.GetFileName(source), new[] { Dialogs.PdfFilter() });
		if (target is null) return;
		try
		{
			// An existing file at the target is overwritten.
			File.Copy(source, target, true);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			await Dialogs.InfoAsync(Window, SaveTexts.CouldntSave(Path.GetFileName(target)), SafeWriter.Describe(error, target));
		}
	}

	// Closing a document whose saved changes haven't reached the cloud yet asks first.
	private async Task<bool> ConfirmCloudCloseAsync()
	{
		// Waiting for a running upload lets PendingUpload reflect that upload's outcome before
		// deciding whether to ask.
		if (_cloudUpload is { } upload) await upload.Task;
		// Once the quit prompt has been answered with Quit Anyway or a full upload, closing each
		// window doesn't ask again.
		if (_cloudQuitAnswered || _path is null) return true;
		RefreshCloudOrigin();
		var origin = _cloudOrigin;
		if (origin is null || !origin.PendingUpload) return true;
		if (!IsCurrentTab) _host.Select(this);
		var answer = await Dialogs.ChooseAsync(Window, CloudWords.CloseQuestion(origin.ProviderName), DisplayName,
			[("cancel", "Cancel"), ("anyway", "Close Anyway"), ("upload", "Upload")],
			"upload");
		if (answer == "anyway") return true;
		if (answer != "upload") return false;
		return await UploadToCloudAsync(false);
	}

	// Quitting with saved changes that haven't reached the cloud yet asks once for all windows.
	public static async Task<bool> ConfirmCloudQuitAsync(IReadOnlyList<MainWindow> windows)
	{
		// The shared answer is reset at the start of every quit attempt, so an earlier answer
		// never carries over.
		_cloudQuitAnswered = false;
		var cache = CloudCache.Shared;
		if (cache is null) return true;
		foreach (var window in windows)
			if (window._cloudUpload is { } upload) await upload.Task;
		var byPath = new Dictionary<string, MainWindow>(CloudOrigins.PathComparer);
		foreach (var window in windows)
			if (window._path is not null) byPath[Path.GetFullPath(window._path)] = window;
		var pending = CloudFlows.Pending(cache, byPath.Keys);
		if (pending.Count == 0) return true;
		// With no active window, the prompt belongs to the window of the first pending file.
		// Pending paths come from these keys, so the lookup finds it.
		var owner = windows.FirstOrDefault(window => window.IsActive) ?? byPath[Path.GetFullPath(pending[0].Item1)];
		var answer = await Dialogs.ChooseAsync(owner.Window, "Upload the saved changes before quitting?",
			CloudWords.QuitDetail(pending.Count) + "\n\n" + string.Join("\n", pending.Select(p => Path.GetFileName(p.Item1))),
			[("cancel", "Cancel"), ("anyway", "Quit Anyway"), ("upload", "Upload")],
			"upload");
		if (answer == "anyway")
		{
			_cloudQuitAnswered = true;
			return true;
		}
		if (answer != "upload") return false;
		foreach (var (path, _) in pending)
			if (!await byPath[Path.GetFullPath(path)].UploadToCloudAsync(false)) return false;
		_cloudQuitAnswered = true;
		return true;
	}

	public static void CloudQuitCancelled()
	{
		_cloudQuitAnswered = false;
	}
}
