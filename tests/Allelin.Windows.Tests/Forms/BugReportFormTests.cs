/*
 * Each test drives the bug report form as a user would, finding its boxes, check boxes and Send
 * button through FormDriver's All lookups. The theory checks that Send stays enabled only with a
 * title or a description and an email that is empty or passes, and that the form closes with OK
 * only then. The draft test feeds small PNG pictures and a retake callback, then reads the draft
 * after Send. The last test gives a path to no file and checks that the document can't be
 * attached.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Report a Bug: Send needs a title or what happened, and an email that looks right; the draft
// holds only what was chosen (the retaken whole-screen picture, the document when it may go).
public class BugReportFormTests
{
    /// <summary>
    /// Encodes a blank bitmap of the given size as PNG bytes; the distinct sizes let the screenshot
    /// label show which picture is current.
    /// </summary>
    static byte[] Png(int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Single throws on no match or on several, so a renamed or duplicated field fails the test at
    /// this lookup.
    /// </summary>
    static TextBox Box(Form form, string name) => All<TextBox>(form).Single(t => t.AccessibleName == name);
    static CheckBox Check(Form form, string text) => All<CheckBox>(form).Single(c => c.Text.StartsWith(text));
    static Button Send(Form form) => All<Button>(form).Single(b => b.Text == "Send");

    [Theory]
    [InlineData("", "", "", false, "Give it a title or say what happened.")]
    [InlineData("", "It froze on open", "", true, "")]
    [InlineData("Tiles vanish", "", "me@example", true, "That email address doesn't look right.")]
    [InlineData("Tiles vanish", "", "me@example.org", true, "")]
    public void Send_needs_a_title_or_what_happened_and_a_right_email(string title, string happened, string email,
        bool sendable, string status)
    {
        using var form = new BugReportForm(null, null, _ => null, null, false, null, "");
        form.Show();
        Box(form, "Title").Text = title;
        Box(form, "What happened").Text = happened;
        Box(form, "Your email").Text = email;

        // The click runs first, so Enabled and the status label are read after Send has checked
        // the fields.
        Send(form).PerformClick();

        Assert.Equal(sendable, Send(form).Enabled);
        Assert.Contains(All<Label>(form), l => l.Text == status);
        // OK comes only from a sendable form with an empty status; otherwise DialogResult stays
        // None and the form stays open.
        Assert.Equal(sendable && status == "" ? DialogResult.OK : DialogResult.None, form.DialogResult);
    }

    [Fact]
    public void The_draft_holds_what_was_chosen()
    {
        var document = Path.GetTempFileName();
        // A real 2048-byte file, so the document exists on disk and its check box is offered.
        File.WriteAllBytes(document, new byte[2048]);
        var retaken = Png(81, 61);
        // The callback returns the 81 × 61 picture only for a whole-screen retake, which sets it
        // apart from the 40 × 30 and 80 × 60 pictures.
        using var form = new BugReportForm(Png(40, 30), Png(80, 60), whole => whole ? retaken : null, document, true, null, "");
        form.Show();
        Box(form, "Title").Text = "Tiles vanish";
        Check(form, "Of the whole screen").Checked = true;
        All<Button>(form).Single(b => b.Text == "Retake").PerformClick();
        Check(form, "Include diagnostics").Checked = false;
        Check(form, "Include “").Checked = true;

        Assert.Contains(All<Label>(form), l => l.Text.Contains("• The screenshot (81 × 61)"));
        Send(form).PerformClick();

        var draft = form.Draft;
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal(("Something went wrong", "Tiles vanish"), (draft.Kind, draft.Title));
        // Same, not Equal: the very array from the callback must reach the draft.
        Assert.Same(retaken, draft.Screenshot);
        Assert.Null(draft.Diagnostics);
        Assert.Equal(document, draft.DocumentPath);
    }

    [Fact]
    public void A_document_not_saved_as_a_file_cannot_go()
    {
        // A fresh GUID name under the temporary folder gives a path that no file has.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        using var form = new BugReportForm(null, null, _ => null, missing, true, null, "");
        form.Show();
        Box(form, "What happened").Text = "The page went blank";

        Assert.False(Check(form, "Include this document").Enabled);
        Assert.Contains(All<Label>(form), l => l.Text == "The document isn't saved as a file, so it can't go with the report.");
        Send(form).PerformClick();
        Assert.Null(form.Draft.DocumentPath);
    }
}
