using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>
///   Markup layers: the text of the Layers panel, the Layers menu and the band's tooltip, and the page calls that
///   change layers.
/// </summary>
internal static class MarkupLayers {
	/// <summary>What the panel says when there are no layers yet.</summary>
	public static string Empty => TourGuide.Shared.Empty("layers") is { } tip && tip.Item1 is { Length: > 0 }
		? $"{tip.Item1}. {tip.Item2}"
		: "No markup layers yet. New Layer adds one; what you draw next goes on it.";

	public const string MenuPanel = "Layers Panel";
	public const string MenuNew = "New Layer…";
	public const string MenuPanelTip = "List the markup layers: add, rename and delete them, show, hide and lock them, and choose the one new markups go on";
	public const string MenuNewTip = "Add a markup layer; what you draw next goes on it";
	public const string BandTip = "Show or hide the Layers panel";
	public const string PanelTitle = "Layers";
	public const string NewButton = "New Layer";
	public const string Rename = "Rename…";
	public const string Delete = "Delete…";
	/// <summary>
	/// NoLayerTip and NewBody quote this label, and DrawHereTip quotes NoLayer, so renaming either
	/// means changing those texts too.
	/// </summary>
	public const string DrawHere = "Draw on This Layer";
	public const string MoveHere = "Move Selected Here";
	public const string NoLayer = "No layer";
	public const string DrawHereTip = "New markups go on the chosen layer (No layer: on none)";
	public const string MoveHereTip = "Put the selected markups on the chosen layer";
	public const string SelectFirstTip = "Select markups on the drawing first";
	public const string ChooseHint = "Choose a layer to rename, delete or draw on it.";
	public const string NoLayerTip = "Markups on no layer. Choose it, then Draw on This Layer, to draw on no layer.";
	public const string RowTip = "Double-click to rename. Right-click for more.";
	public const string CurrentTip = "New markups go here";
	public const string Show = "Show";
	public const string Hide = "Hide";
	public const string LockMarkups = "Lock Markups";
	public const string UnlockMarkups = "Unlock Markups";
	/// <summary>
	/// Same wording as LayerResult.Failed's message.
	/// </summary>
	public const string Failed = "That didn't work.";

	/// <summary>The title of the choice where a new layer is named.</summary>
	public const string NewTitle = "New Layer";
	/// <summary>What Add does, where a new layer is named.</summary>
	public const string NewBody = "What you draw next goes on this layer. Draw on This Layer in the Layers panel changes that.";
	/// <summary>The button that adds the new layer.</summary>
	public const string Add = "Add";
	/// <summary>The choice to rename a layer.</summary>
	public const string RenameTitle = "Rename Layer";
	/// <summary>The choice to keep a layer's own markups, on no layer, when it is deleted.</summary>
	public const string KeepMarkups = "Keep Markups";
	/// <summary>The other choice: its markups go too.</summary>
	public const string DeleteMarkups = "Delete Markups";
	/// <summary>Asks the page whether it has the layer functions.</summary>
	public const string DetectScript = "(window.allelin && window.allelin.layers && typeof window.allelin.layers.add === 'function') ? '1' : '0'";
	/// <summary>The page function the detection looks for.</summary>
	public const string Function = "layers.add";

	/// <summary>A number of markups in words.</summary>
	public static string Count(int n) => n == 1 ? "1 markup" : $"{n} markups";

	/// <summary>The body of the rename choice.</summary>
	public static string RenameBody(string name) => $"Every markup on “{name}” moves to the new name.";

	/// <summary>The title of the delete choice.</summary>
	public static string DeleteTitle(string name) => $"Delete the layer “{name}”?";

	/// <summary>Says what the delete will do to the layer's own markups.</summary>
	public static string DeleteBody(int count) => $"It has {Count(count)}. Keep Markups puts them on no layer; Delete Markups deletes them too (locked markups are kept, on no layer). Undo puts it all back.";

	/// <summary>The show/hide button's tip for a layer.</summary>
	public static string ShowTip(string name, bool visible) => visible ? $"Hide “{name}”" : $"Show “{name}”";

	/// <summary>The padlock's.</summary>
	public static string LockTip(string name, bool locked) => locked ? $"Unlock the markups on “{name}”" : $"Lock the markups on “{name}”";

	/// <summary>The Layers panel's layer rows: every layer but the pdf's own and trace layers.</summary>
	public static IReadOnlyList<LayerInfo> Rows(IEnumerable<LayerInfo> layers) => layers.Where(l => !l.IsPdf && !l.Trace).ToList();

	/// <summary>Each layer row reads as one thing out loud: its name, how many markups it has, and what is said of it.</summary>
	public static string RowName(LayerInfo l) => $"{l.Name}, {Count(l.Count)}{(l.Visible ? "" : ", hidden")}{(l.Locked ? ", locked" : "")}{(l.Current ? ", new markups go here" : "")}";

	/// <summary>The current layer's name, or none when new markups go on no layer.</summary>
	public static string? CurrentName(IEnumerable<LayerInfo> layers) => Rows(layers).FirstOrDefault(l => l.Current)?.Name;

	/// <summary>The note that says where new markups will go.</summary>
	public static string CurrentNote(string? name) => string.IsNullOrEmpty(name) ? "New markups go on no layer." : $"New markups go on “{name}”.";

	/// <summary>The note after a lock or unlock.</summary>
	public static string LockNote(string name, bool locked, int changed) => $"{(locked ? "Locked" : "Unlocked")} {Count(changed)} on “{name}”.";

	/// <summary>The note after a delete, saying what went and what stayed.</summary>
	public static string DeleteNote(LayerResult r) => r.Deleted > 0 ? $"Deleted {Count(r.Deleted)}{(r.Moved > 0 ? $"; {r.Moved} locked kept on no layer" : "")}." : $"{Count(r.Moved)} now on no layer.";

	/// <summary>The note after a move: where it went, or why it could not.</summary>
	public static string MoveNote(string? name, LayerResult r) {
		// Checked before Moved, so an empty selection gets this hint rather than the "already on"
		// note.
		if (r.Selected == 0) return "Select markups on the drawing first.";

		// A null or empty name means no layer, as in SetCurrentScript and MoveSelectionScript.
		string where = string.IsNullOrEmpty(name) ? "no layer" : $"“{name}”";

		// With something selected, nothing moved means each selected markup was already there or
		// locked.
		return r.Moved == 0 ? $"The selected markups are already on {where} or locked." : $"Moved {Count(r.Moved)} to {where}.";
	}

	/// <summary>The next name a new layer would take, so Add is one click.</summary>
	public static string NextName(IEnumerable<LayerInfo> layers) {
		// Every layer given counts, pdf and trace layers included, and case is ignored: with
		// "Layer 1" and "layer 2" taken the answer is "Layer 3".
		var taken = new HashSet<string>(layers.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
		// The first free number wins, so a gap is reused: with only "Layer 2" taken the answer is
		// "Layer 1".
		int n = 1;

		while (taken.Contains($"Layer {n}")) n++;

		return $"Layer {n}";
	}

	/// <summary>Trims a layer name: nothing surrounding it, spaces inside it collapsed to one.</summary>
	public static string? Clean(string? name) => string.IsNullOrWhiteSpace(name) ? null : string.Join(" ", name.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries));

	/// <summary>
	/// Each argument goes through Js.Arg, joined with ", "; bools and null are passed the same way,
	/// so setCurrent gets null for no layer.
	/// </summary>
	private static string Value(string fn, params object?[] args) => $"window.allelin.layers.{fn}({string.Join(", ", args.Select(Js.Arg))})";

	/// <summary>A new layer with the given name: it becomes where new markups go.</summary>
	public static string AddScript(string name) => Value("add", name);

	/// <summary>One layer under another name.</summary>
	public static string RenameScript(string from, string to) => Value("rename", from, to);

	/// <summary>One layer gone: its markups kept (on no layer) or removed with it.</summary>
	public static string RemoveScript(string name, bool deleteMarkups) => Value("remove", name, deleteMarkups ? "delete" : "unassign");

	/// <summary>Whether a layer's markups show.</summary>
	public static string SetVisibleScript(string name, bool visible) => Value("setVisible", name, visible);

	/// <summary>Whether a layer's markups can be selected and changed.</summary>
	public static string SetLockedScript(string name, bool locked) => Value("setLocked", name, locked);

	/// <summary>The layer new markups go on, or none.</summary>
	public static string SetCurrentScript(string? name) => Value("setCurrent", string.IsNullOrEmpty(name) ? null : name);

	/// <summary>The markups the drawing has selected, moved onto a layer, or onto none.</summary>
	public static string MoveSelectionScript(string? name) => Value("moveSelection", string.IsNullOrEmpty(name) ? null : name);
}
