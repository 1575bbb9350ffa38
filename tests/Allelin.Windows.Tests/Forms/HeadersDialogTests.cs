/*
 * Each test builds a HeadersDialog for five sheets with a preview callback, shows it without
 * blocking, and then works its named controls through the FormDriver helpers. A test then reads
 * the box text, the returned Spec or the preview picture. The callback is the dialog's only source
 * of a picture.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Headers & Footers…: a macro goes into the box last edited, at its cursor; sheets past the end
// hold Apply back; the preview is the page's picture of the first sheet.
public class HeadersDialogTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so FreshSettings runs before every test in this
    /// class.
    /// </summary>
    public HeadersDialogTests() => FreshSettings("allelin-doctools");

    /// <summary>
    /// This callback always answers with a failed result, so the dialog never gets a picture from
    /// it.
    /// </summary>
    static Task<PageCallResult> NoPreview(System.Text.Json.Nodes.JsonObject spec) => Task.FromResult(PageCallResult.Failed("no page"));

    [Fact]
    public void A_macro_goes_into_the_box_last_edited_at_its_cursor()
    {
        using var dialog = new HeadersDialog(new HeadersSpec(), 5, NoPreview);
        dialog.Show();
        var centre = Named<TextBox>(dialog, "Header centre");
        centre.Focus();
        centre.Text = "Job  here";
        // "Job " is four characters, so the caret sits between the two spaces, and the macro turns
        // "Job  here" into "Job <<page>> here".
        centre.SelectionStart = 4;
        Named<ComboBox>(dialog, "Macro").SelectedIndex = 2; // page number
        Named<Button>(dialog, "Insert").PerformClick();

        Assert.Equal("Job <<page>> here", centre.Text);
    }

    [Fact]
    public void Sheets_past_the_end_hold_Apply_back()
    {
        var spec = new HeadersSpec();
        spec.FillStarter(false);
        using var dialog = new HeadersDialog(spec, 5, NoPreview);
        dialog.Show();
        var apply = Named<Button>(dialog, "Apply");

        // Sheet 7 lies past the five sheets given to the constructor.
        Named<TextBox>(dialog, "From").Text = "7";
        Assert.False(apply.Enabled);
        Assert.True(Named<RadioButton>(dialog, "Sheets").Checked); // typing a first sheet means a range

        Named<TextBox>(dialog, "From").Text = "2";
        apply.PerformClick();
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.True(dialog.Spec.Range);
        // From is the sheet typed, and To is 5, the sheet count given to the constructor.
        Assert.Equal(("2", "5"), (dialog.Spec.From, dialog.Spec.To));
        Assert.Equal("<<sheet>>  <<title>>", dialog.Spec.Text[5]);
    }

    [Fact]
    public void The_preview_is_the_pages_picture()
    {
        using var bitmap = new Bitmap(30, 20);
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        // The answer carries a 30 × 20 PNG as a data URL, so the size check at the end can only
        // pass if this picture was used.
        var answer = JsonSerializer.Serialize(new { png = "data:image/png;base64," + Convert.ToBase64String(png.ToArray()) });
        var spec = new HeadersSpec();
        spec.FillStarter(false);
        // Clone gives an element that does not depend on the parsed JsonDocument.
        using var dialog = new HeadersDialog(spec, 5, _ => Task.FromResult(new PageCallResult(true, JsonDocument.Parse(answer).RootElement.Clone(), "")));
        dialog.Show();
        var picture = Named<PictureBox>(dialog, "Preview");
        // The picture only arrives once the callback's task completes, so the test pumps messages
        // until the PictureBox has an image.
        Pump(() => picture.Image != null);

        Assert.Equal(new Size(30, 20), picture.Image!.Size);
    }
}
