/*
 * A dialog that asks only which sheets should receive the copied markups. Paste closes it with the
 * scope kind read from the popup at click time.
 */
namespace Allelin;

/// <summary>Copy the selected markups and paste them in the chosen sheets.</summary>
sealed class PasteOnSheetsSheet : PageToolSheet<PasteOnSheetsSheet.Answer>
{
	public sealed record Answer(SheetScopeKind Scope);

	PasteOnSheetsSheet(SheetScopeModel scope)
	{
		var scopeBox = ScopePopup(scope, "Sheets");
		var paste = Gtk.Button.NewWithLabel("Paste");

		Form.Row("Sheets:", scopeBox);
		Build("Paste in Place on Sheets", "The copied markups land where they were on "
			+ "their sheet, at the same spot on each sheet chosen. The sheet they were "
			+ "copied from is left as it is. Edit ▸ Undo removes them all.", 460, primary: paste);

		// Only the scope kind is returned, not page indexes.
		paste.OnClicked += (_, _) => Finish(new Answer(scope.KindAt(Index(scopeBox))));
	}

	public static Task<Answer?> AskAsync(Gtk.Window parent, SheetScopeModel scope) =>
		new PasteOnSheetsSheet(scope).Show(parent);
}
