/*
 * Shows a modal sheet that collects the choices for sealing one document or a set of files, and
 * returns them through a task. AskAsync builds the sheet, presents it and returns the task held in
 * Done. That task ends with null when the dialog closes without a choice, or with an Answer from
 * Seal or Edit Presets. The constructor restores each control from the last choices. Build then
 * routes each drop-down's "selected" change to Sync, which recomputes the dependent state: the
 * sheet-list field, the Write wording, signing availability and whether Seal is enabled.
 */
namespace Allelin;

using Adw;
using Gtk;

/// <summary>Seal Set: the preset, which sheets, what gets written.</summary>
internal sealed class SealSetSheet
{
	readonly Adw.Dialog Dialog = Adw.Dialog.New();

	readonly DropDown PresetDropDown;
	readonly DropDown Scope;
	readonly DropDown Sheets;
	readonly Entry SheetsText = Entry.New();
	readonly DropDown Write = DropDown.NewFromStrings(["In place (this document)", "A copy…"]);
	readonly CheckButton SkipCovers = CheckButton.NewWithLabel("Skip cover and general sheets (G, T, CS, 00)");
	readonly CheckButton Sign = CheckButton.NewWithLabel("Sign each file digitally");
	readonly CheckButton Verification = CheckButton.NewWithLabel("Add a verification page");
	readonly Button SealButton = Button.NewWithLabel("Seal");
	readonly Button Cancel = Button.NewWithLabel("Cancel");
	readonly Button EditButton = Button.NewWithLabel("Edit Presets…");

	/// <summary>
	/// Set at most once: Finish and the OnClosed handler both use TrySetResult, so the first result
	/// wins. Because Finish sets the answer before closing, the later null from OnClosed is
	/// ignored.
	/// </summary>
	readonly TaskCompletionSource<Answer?> Done = new();

	readonly IReadOnlyList<SealPreset> Presets;
	readonly IReadOnlyList<string> Certificates;
	readonly bool HasSet;
	/// <summary>
	/// Re-entry guard. Replacing the Write model inside Sync raises "selected" on Write, which
	/// would call Sync again.
	/// </summary>
	bool Syncing = false;

	/// <summary>Asks once. Null on cancel; EditPresets when that's what was asked.</summary>
	public static Task<Answer?> AskAsync(
		Gtk.Window parent,
		IReadOnlyList<SealPreset> presets,
		SealSetChoices last,
		string file,
		int setFiles,
		IReadOnlyList<string> certificates)
	{
		SealSetSheet sheet = new(presets, last, file, setFiles, certificates);
		A11y.Present(sheet.Dialog, parent);
		return sheet.Done.Task;
	}

	SealSetSheet(
		IReadOnlyList<SealPreset> presets,
		SealSetChoices last,
		string file,
		int setFiles,
		IReadOnlyList<string> certificates)
	{
		Presets = presets;
		Certificates = certificates;
		// Scope gets a second entry only when this is true, and IsSet checks it again.
		HasSet = setFiles > 0;

		PresetDropDown = DropDown.NewFromStrings([.. presets.Select(p => p.Name)]);
		// When last.Preset is no longer in the list, FindIndex returns -1 and Math.Max turns it
		// into the first preset.
		PresetDropDown.SetSelected(
			(uint)Math.Max(0, presets.ToList().FindIndex(p => p.Name == last.Preset)));
		Scope = DropDown.NewFromStrings(
			HasSet ? [SealText.ThisDocument(file), SealText.TheSet(setFiles)] : [SealText.ThisDocument(file)]);
		// Restores "the set" only if the last run used a set and a set exists now.
		Scope.SetSelected(last.Set && HasSet ? 1u : 0u);
		Sheets = DropDown.NewFromStrings([.. SealSheets.Modes.Select(m => m.Label)]);
		Sheets.SetSelected(
			(uint)Math.Max(0, SealSheets.Modes.ToList().FindIndex(m => m.Mode == last.SheetsMode)));
		SheetsText.SetText(last.SheetsText);
		SkipCovers.SetActive(last.SkipCovers);
		Write.SetSelected(last.Copies ? 1u : 0u);
		Sign.SetActive(last.Sign);
		Verification.SetActive(last.Verification);

		Build();
		// Every close tries to end the task with null; after Finish has already set an Answer,
		// this does nothing.
		Dialog.OnClosed += (_, _) => Done.TrySetResult(null);
	}

	/// <summary>Starts a new section: extra space above the label and the control.</summary>
	internal static void Section(Widget? label, Widget control)
	{
		// Rows already get RowSpacing, so only the difference is added. With a SectionSpacing of
		// 18 and a RowSpacing of 6, the extra margin is 12.
		int gap = FormStyle.Sheet.SectionSpacing - FormStyle.Sheet.RowSpacing;
		label?.SetMarginTop(gap);
		control.SetMarginTop(gap);
	}

	static int Index(DropDown dropDown)
	{
		// uint.MaxValue means no selection; it is read as index 0.
		if (dropDown.GetSelected() != uint.MaxValue)
		{
			return (int)dropDown.GetSelected();
		}
		return 0;
	}

	static void OnSelected(DropDown dropDown, Action changed)
	{
		dropDown.OnNotify += (_, e) =>
		{
			if (e.Pspec.GetName() == "selected")
			{
				changed();
			}
		};
	}

	void Build()
	{
		A11y.Label(PresetDropDown, "Preset", null);
		A11y.Label(Scope, "Apply to", null);
		A11y.Label(Sheets, "Sheets", null);
		A11y.Label(SheetsText, "Which sheets", null);
		A11y.Label(Write, "Write", null);
		SkipCovers.SetTooltipText("Leaves out sheets whose number starts with G, T, CS or 00, or whose title says cover or title sheet");

		OnSelected(PresetDropDown, Sync);
		OnSelected(Scope, Sync);
		OnSelected(Sheets, Sync);
		// Write also triggers Sync because the Verification tooltip depends on whether a copy is
		// chosen.
		OnSelected(Write, Sync);
		EditButton.OnClicked += (_, _) => Finish(editPresets: true);
		Cancel.OnClicked += (_, _) => Dialog.Close();
		SealButton.AddCssClass("suggested-action");
		SealButton.OnClicked += (_, _) => Finish(editPresets: false);

		FormStyle style = FormStyle.Sheet;
		PresetDropDown.SetSizeRequest(style.Wide, -1);
		FormGrid grid = new(style);
		grid.Row(
			"Preset:",
			FormGrid.Line(style.PairGap, PresetDropDown, EditButton),
			FormWidth.Natural,
			PresetDropDown);
		grid.Row("Apply to:", Scope, FormWidth.Full);
		Section(grid.Row("Sheets:", Sheets, FormWidth.Full), Sheets);
		grid.Value(SheetsText, FormWidth.Full);
		grid.Value(SkipCovers, FormWidth.Natural);
		Section(grid.Row("Write:", Write, FormWidth.Full), Write);
		grid.Value(Sign, FormWidth.Natural);
		Section(null, Sign);
		grid.Value(Verification, FormWidth.Natural);

		Box content = FormGrid.SheetContent(
			FormGrid.Head(
				"Seal Set",
				"Puts the preset's seal, signature and statement on the chosen sheets, then signs each file once and adds a verification page. The open document is one undo step; a set's files are written as they go.",
				60),
			grid.Grid,
			FormGrid.ButtonRow(style, [], [Cancel, SealButton]));

		Dialog.SetTitle("Seal Set");
		Dialog.AddCssClass(FormStyle.Sheet.CssClass);
		Dialog.SetChild(content);
		Dialog.SetContentWidth(560);
		Dialog.SetFollowsContentSize(true);
		Dialog.SetDefaultWidget(SealButton);

		// Runs once so the derived state matches the restored choices before any change.
		Sync();
	}

	SealPreset? Preset => Presets.Count == 0
		? null
		: Presets[Math.Clamp(Index(PresetDropDown), 0, Presets.Count - 1)];
	bool IsSet => HasSet && Index(Scope) == 1;
	string Mode => SealSheets.Modes[Math.Clamp(Index(Sheets), 0, SealSheets.Modes.Count - 1)].Mode;

	void Sync()
	{
		if (Syncing)
		{
			return;
		}
		Syncing = true;

		// All sheets needs no list.
		string mode = Mode;
		SheetsText.SetSensitive(mode != "all");
		SheetsText.SetPlaceholderText(SealSheets.Placeholder(mode));
		SheetsText.SetTooltipText(SealSheets.Tip(mode));

		// The write list's wording follows the scope; its position stays. The list is replaced only
		// when the wording changes: a new list raises "selected" again after this call.
		string[] wording = [IsSet ? "In place (the set's own files)" : "In place (this document)",
			IsSet ? "Copies in a folder…" : "A copy…"];
		// Only the first entry is compared. Switching Scope from the document to the set changes
		// "In place (this document)" to "In place (the set's own files)", which triggers a
		// replacement.
		if (Write.GetModel() is not StringList shown || shown.GetString(0) != wording[0])
		{
			// Read before SetModel, since the new model loses the old selection; the same position
			// is then restored.
			int kept = Index(Write);
			Write.SetModel(StringList.New(wording));
			Write.SetSelected((uint)Math.Max(0, kept));
		}

		SealPreset? preset = Preset;
		bool signOn = preset?.SignOn == true;
		// Signing needs a preset that signs and a certificate that is among those available.
		bool certificateOk = signOn && preset is not null && Certificates.Contains(preset.Certificate);
		Sign.SetSensitive(certificateOk);
		Sign.SetLabel(
			certificateOk
				? SealText.SignAs(preset!.Certificate)
				: signOn
					? SealText.SignMissing(preset!.Certificate)
					: "Sign each file digitally (the preset doesn't sign: see Edit Presets…)");
		if (!certificateOk)
		{
			// Cleared so a disabled checkbox cannot carry a stale true into the choices.
			Sign.SetActive(false);
		}
		Verification.SetTooltipText(
			IsSet || Index(Write) == 1
				? "Writes “Seal Verification.pdf” beside the files, listing the sealed sheets, the licensee and the signature"
				: "Appends a page listing the sealed sheets, the licensee and the signature as the document's last sheet, before signing");
		// Without presets Seal stays disabled; Finish also returns early in that case.
		SealButton.SetSensitive(preset is not null);

		Syncing = false;
	}

	void Finish(bool editPresets)
	{
		SealPreset? preset = Preset;
		if (preset is null)
		{
			return;
		}
		SealSetChoices choices = new(
			preset.Name,
			IsSet,
			Mode,
			SheetsText.GetText().Trim(),
			SkipCovers.GetActive(),
			Index(Write) == 1,
			Sign.GetActive(),
			Verification.GetActive());
		// Skipped for Edit Presets, so an incomplete sheet list doesn't block leaving to edit. For
		// Seal, focus moves to the list and the dialog stays open.
		if (!editPresets && !new SealSheets(choices.SheetsMode, choices.SheetsText, choices.SkipCovers).Complete)
		{
			SheetsText.GrabFocus();
			return;
		}
		// Set before Close so that OnClosed's null cannot replace it.
		Done.TrySetResult(new Answer(preset, choices, editPresets));
		Dialog.Close();
	}

	/// <summary>A finished choice: the preset and the choices made;
	/// <c>EditPresets</c> when that's what was asked.</summary>
	public sealed record Answer(SealPreset Preset, SealSetChoices Choices, bool EditPresets);
}
