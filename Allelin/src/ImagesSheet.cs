/*
 * A dialog that collects image-export settings (which sheets, format, resolution, whether to
 * include markups, and a target folder) and returns them as an Answer when Export is clicked.
 * Options is rebuilt from the widgets on every read, so it always reflects what is currently
 * shown. Changing the scope, format or resolution sends a plan request through the supplied
 * delegate and shows the reply under the folder row. A generation counter drops any reply that a
 * newer request has overtaken. Export stays insensitive until a folder is known, either passed in
 * or picked.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Export sheets as pictures: one image per sheet in the chosen set.</summary>
sealed class ImagesSheet : PageToolSheet<ImagesSheet.Answer>
{
	public sealed record Answer(ImagesOptions Options, SheetScopeKind Scope,
		IReadOnlyList<int> Pages, string Folder);

	readonly Gtk.Window _parent;
	readonly SheetScopeModel _scope;
	readonly IReadOnlyList<SheetFrame> _frames;
	readonly Func<JsonObject, Task<PageCallResult>> _plan;
	readonly Gtk.DropDown _scopeBox;
	readonly Gtk.DropDown _format = Popup("Format", ImagesOptions.Formats);
	readonly Gtk.DropDown _dpi = Popup("Resolution", ImagesOptions.DpiTitles);
	readonly Gtk.CheckButton _markups = Gtk.CheckButton.NewWithLabel("Include markups");
	readonly Gtk.Label _folderLabel = FolderLabel();
	readonly Gtk.Label _names = Muted("");
	readonly Gtk.Button _export = Gtk.Button.NewWithLabel("Export");
	readonly Gtk.Button _choose = Gtk.Button.NewWithLabel("Choose…");
	string? _folder;
	/// <summary>
	/// Each NamesAsync call takes the next number, and only the call holding the latest one may
	/// write its result.
	/// </summary>
	int _generation;

	ImagesSheet(Gtk.Window parent, ImagesOptions remembered, SheetScopeModel scope,
		IReadOnlyList<SheetFrame> frames, string? folder, Func<JsonObject, Task<PageCallResult>> plan)
	{
		_parent = parent;
		_scope = scope;
		_frames = frames;
		_plan = plan;
		_folder = folder;
		_scopeBox = ScopePopup(scope, "Sheets");

		// Index 1 means JPEG, matching Options, which reads Jpeg back as index 1.
		_format.SetSelected(remembered.Jpeg == false ? 0u : 1u);
		// DpiIndex turns the remembered dpi into a list position, and Options maps it back through
		// Dpis.
		_dpi.SetSelected((uint)ImagesOptions.DpiIndex(remembered.Dpi));
		_markups.SetActive(remembered.Markups);
		_names.SetMaxWidthChars(60);

		Form.Row("Sheets:", _scopeBox);
		Section(Form.Row("Format:", _format), _format);
		Form.Row("Resolution:", _dpi);
		Form.Value(_markups);
		var folderRow = Under(Line(_folderLabel, _choose), _names);
		var folderLine = Form.Row("Folder:", folderRow, FormWidth.Full);
		Top(folderLine);
		Section(folderLine, folderRow);

		Build("Export Sheets as Images", "One picture per sheet, as it reads on screen, "
			+ "named after the file and the sheet. This document stays as it is.", 520, primary: _export);
		ShowFolder(_folderLabel, _folder);
		_export.SetSensitive(_folder is not null);

		_choose.OnClicked += async (_, _) =>
		{
			var folder = await Dialogs.SelectFolderAsync(_parent, "The pictures are written into this folder.", _folder);
			// Cancelling keeps the previous folder. The sheet may also have closed while the
			// folder dialog was open.
			if (folder is null || Closed) return;
			_folder = folder;
			ShowFolder(_folderLabel, _folder);
			_export.SetSensitive(true);
		};
		// Only these three popups trigger a new names query; toggling markups does not.
		foreach (var option in new[] { _scopeBox, _format, _dpi })
			OnSelected(option, () => _= NamesAsync());
		_export.OnClicked += (_, _) =>
		{
			if (_folder is null) return;
			var kind = _scope.KindAt(Index(_scopeBox));
			// The scope kind and its page indexes are both read at click time, so they match what
			// is selected.
			Finish(new Answer(Options, kind, _scope.Indexes(kind), _folder));
		};
		// First query, so the names line is filled before the user changes anything.
		_= NamesAsync();
	}

	public static Task<Answer?> AskAsync(Gtk.Window parent, ImagesOptions remembered,
		SheetScopeModel scope, IReadOnlyList<SheetFrame> frames, string? folder,
		Func<JsonObject, Task<PageCallResult>> plan) =>
		new ImagesSheet(parent, remembered, scope, frames, folder, plan).Show(parent);

	ImagesOptions Options => new()
	{
		Jpeg = Index(_format) == 1,
		Dpi = ImagesOptions.Dpis[Index(_dpi)],
		Markups = _markups.GetActive(),
	};

	// The names the exporter would use, asked of the page. The scope is read when
	// this runs, so changing it reloads them; a reply overtaken by a newer one is dropped.
	async Task NamesAsync()
	{
		// The number is taken before the await, so any call started later raises _generation and
		// marks this reply stale.
		var mine = ++_generation;
		var options = Options;
		var pages = _scope.Indexes(_scope.KindAt(Index(_scopeBox)));
		var reply = await _plan(options.ToPage(pages));
		if (Closed || mine != _generation) return;
		if (!reply.Ok) { _names.SetText(reply.Error); return; }

		// The first chosen sheet is passed only when the scope has pages and its index is inside
		// _frames; otherwise null is passed.
		var first = pages.Count > 0 && pages[0] < _frames.Count ? _frames[pages[0]] : null;
		_names.SetText(ImagesPlan.Parse(reply.Value).NamesLine(first, pages.Count, options.Dpi));
	}
}
