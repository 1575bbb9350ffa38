using Adw;
using Gdk;
using Gtk;

namespace Allelin;

/// <summary>
/// The Recognize Text dialog. It reports its choice through <see cref="OcrChoice"/>.
/// </summary>
/// <remarks>
/// The dialog asks about the invisible text layer just above its buttons, where
/// the choice is made.
/// </remarks>
internal static class OcrDialog
{
    public static Task<OcrChoice?> AskAsync(
        Widget parent, string label, int sheets, int untexted, IOcrEngine engine)
    {
        var can = engine.Unavailable == null;
        var dialog = Adw.Dialog.New();
        var choices = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        var here = CheckButton.NewWithLabel(OcrText.Untexted(untexted));
        var one = CheckButton.NewWithLabel(OcrText.ThisSheet(label));
        var every = CheckButton.NewWithLabel(OcrText.AllSheets(sheets));
        // Grouping makes the three a radio set with exactly one active.
        one.SetGroup(here);
        every.SetGroup(here);
        here.SetSensitive(untexted > 0);
        A11y.Why(here, untexted > 0,
            "Every sheet already has text",
            "Sheets that are pictures only, with no text to search");

        // Recognition usually starts because a sheet is a picture, so that is
        // what the default is; a document with text is asked about page by
        // page. Checking "all" would also change sheets that already read.
        ((OcrScopes.Default(untexted) == OcrScope.Untexted ? here : one))!.SetActive(true);

        var embed = CheckButton.NewWithLabel("Also write an invisible text layer into the file");
        embed.SetTooltipText(
            "Other apps can then search and select the text too. The file is rewritten when it is saved.");
        // The box already puts RowSpacing between children, so this adds only the difference
        // needed to reach SectionSpacing.
        embed.SetMarginTop(FormStyle.Sheet.SectionSpacing - FormStyle.Sheet.RowSpacing);

        var keep = CheckButton.NewWithLabel("Keep my corrections");
        keep.SetTooltipText(
            "A word you corrected or removed stays so when the new run finds a word in the same place.");
        keep.SetActive(true);

        foreach (var item in new Widget[] { here, one, every, embed, keep })
        {
            // Only while the engine is there: the text layer needs it too.
            item.SetSensitive(can && (!ReferenceEquals(item, here) || untexted > 0));
            choices.Append(item);
        }
        var footnote = can
            ? SheetRows.Note(
                "Allelin PDF uses the Tesseract installed on this computer; its results are best-effort.", 48)
            : Label.New(engine.Unavailable ?? "");
        footnote.SetWrap(true);
        footnote.SetXalign(0);
        footnote.SetMaxWidthChars(48);
        footnote.SetMarginTop(FormStyle.Sheet.SectionSpacing - FormStyle.Sheet.RowSpacing);
        choices.Append(footnote);

        var cancel = Button.NewWithLabel("Cancel");
        var begin = Button.NewWithLabel("Recognize Text");
        begin.AddCssClass("suggested-action");
        begin.SetSensitive(can);


        var reply = new TaskCompletionSource<OcrChoice?>();
        cancel.OnClicked += (_, _) => dialog.Close();
        begin.OnClicked += (_, _) =>
        {
            // A second guard alongside the insensitive button.
            if (!can)
            {
                return;
            }
            var scope = here.GetActive() ? OcrScope.Untexted
                : every.GetActive() ? OcrScope.All : OcrScope.Current;
            // The choice is set before Close, so the null result from OnClosed is ignored.
            reply.TrySetResult(
                new OcrChoice(scope, embed.GetActive(), keep.GetActive()));
            dialog.Close();
        };
        // Any close without Recognize Text, whether Cancel, Escape or the close gesture, reports
        // null.
        dialog.OnClosed += (_, _) => reply.TrySetResult(null);

        dialog.SetTitle("Recognize text on scanned sheets?");
        dialog.AddCssClass(FormStyle.Sheet.CssClass);
        dialog.SetChild(FormGrid.SheetContent(
            FormGrid.Head("Recognize text on scanned sheets?",
                OcrText.AskBody("on this computer"), 56),
            choices,
            FormGrid.ButtonRow(FormStyle.Sheet, Array.Empty<Widget>(), cancel, begin)));
        dialog.SetContentWidth(440);
        dialog.SetFollowsContentSize(true);
        // Enter starts recognition only when the engine is there.
        dialog.SetDefaultWidget(can ? begin : cancel);
        A11y.Present(dialog, parent);
        return reply.Task;
    }
}
