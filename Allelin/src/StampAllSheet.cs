/*
 * A dialog that picks a stamp, a sheet scope, a position and a margin. On Apply it writes position
 * and margin into the options object it was given, so the caller sees them there. Changed lets
 * that object adjust the position according to the stamp source and enable or disable the margin
 * popup.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Add a stamp to the chosen sheets.</summary>
sealed class StampAllSheet : PageToolSheet<StampAllSheet.Answer>
{
	/// <summary>A stamp to put on the pages: a named markup file, or the selection.</summary>
	public sealed record StampChoice(string Title, JsonObject Source, bool FromSelected);

	public sealed record Answer(StampChoice Stamp, StampAllOptions Options, SheetScopeKind Scope);

	readonly IReadOnlyList<StampChoice> _stamps;
	readonly StampAllOptions _options;
	readonly Gtk.DropDown _stamp;
	readonly Gtk.DropDown _scopeBox;
	readonly Gtk.DropDown _position = Popup("Position", StampAllOptions.Positions.Select(p => p.title));
	readonly Gtk.DropDown _margin = Popup("Margin", StampAllOptions.Margins.Select(m => m.title));
	readonly Gtk.Button _apply = Gtk.Button.NewWithLabel("Apply");
	/// <summary>
	/// Setting _position inside Changed fires its selected handler again, and this flag stops that
	/// nested call.
	/// </summary>
	bool _loading;

	StampAllSheet(IReadOnlyList<StampChoice> stamps, string? rememberedStamp,
		StampAllOptions options, SheetScopeModel scope)
	{
		_stamps = stamps;
		_options = options;
		// With no stamps, a single placeholder entry is shown and the popup is disabled.
		_stamp = Popup("Stamp", stamps.Count > 0 ? stamps.Select(s => s.Title) : new[] { "No stamps yet" });
		var pick = 0;
		// The remembered title is applied only when the first choice is not the selection. For
		// example, with [selection, A] and A remembered, index 0 stays. If titles repeat, the last
		// match wins.
		if (stamps.Count > 0 && !stamps[0].FromSelected && rememberedStamp is not null)
			for (var i = 0; i < stamps.Count; i++)
				if (stamps[i].Title == rememberedStamp) pick = i;
		_stamp.SetSelected((uint)pick);
		_stamp.SetSensitive(stamps.Count > 0);
		_scopeBox = ScopePopup(scope, "Sheets");
		_position.SetSelected((uint)options.Position);
		_margin.SetSelected((uint)options.Margin);

		Form.Row("Stamp:", _stamp);
		Form.Row("Sheets:", _scopeBox);
		Form.Row("Position:", _position);
		Form.Row("Margin:", _margin);

		Build("Apply Stamp to Every Sheet", "Each sheet gets its own copy, an ordinary "
			+ "stamp markup with its sheet's name and number filled in. "
			+ "Edit ▸ Undo removes them all.", 500, primary: _apply);
		_apply.SetSensitive(stamps.Count > 0);

		OnSelected(_stamp, Changed);
		OnSelected(_position, Changed);
		_apply.OnClicked += (_, _) =>
		{
			// This guards against returning the placeholder entry.
			if (_stamps.Count == 0) return;
			_options.Position = Index(_position);
			_options.Margin = Index(_margin);
			Finish(new Answer(_stamps[Index(_stamp)], _options, scope.KindAt(Index(_scopeBox))));
		};
		Changed();
	}

	public static Task<Answer?> AskAsync(Gtk.Window parent, IReadOnlyList<StampChoice> stamps,
		string? rememberedStamp, StampAllOptions options, SheetScopeModel scope) =>
		new StampAllSheet(stamps, rememberedStamp, options, scope).Show(parent);

	void Changed()
	{
		if (_loading) return;
		_loading = true;
		_options.Position = Index(_position);
		// Position may be changed by Source, so it is copied back to the popup next.
		_options.Source(_stamps.Count > 0 && _stamps[Index(_stamp)].FromSelected);
		_position.SetSelected((uint)_options.Position);
		_margin.SetSensitive(_options.MarginEnabled);
		_loading = false;
	}
}
