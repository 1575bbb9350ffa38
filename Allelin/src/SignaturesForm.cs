/*
 * Builds a fixed-size, auto-sized dialog from a check result. It shows the notes at the top, then
 * one entry per signature: a bold mark and signer name, with the detail lines beneath. An OK
 * button closes it.
 */
using System.Drawing;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Read-only signature validation results (the rows are <see cref="SignatureRow"/>'s).</summary>
internal sealed class SignaturesForm : Form
{
    public SignaturesForm(JsonObject result)
    {
        Text = "Signatures";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        var notes = string.Join("\n\n", SignatureRow.Notes(result));
        // A maximum height of 0 leaves the height free, so the notes wrap at 520 pixels and grow
        // as tall as they need.
        if (notes.Length > 0) layout.Controls.Add(new Label { Text = notes, AutoSize = true, MaximumSize = new Size(520, 0) });
        var rows = SignatureRow.All(result);
        // With no signatures only the notes and the OK button are shown; the list scrolls past 440.
        if (rows.Count > 0)
        {
            // The list starts at height 0, and its real height is set once all its rows are added.
            var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Width = 540, Height = 0 };
            foreach (var signature in rows)
            {
                // The accessible name carries the status words, so a screen reader speaks the
                // status rather than the bare mark.
                var glyph = new Label { Text = signature.Glyph, AutoSize = true, ForeColor = ColorTranslator.FromHtml(signature.Colour), Font = new Font(Font, FontStyle.Bold), AccessibleName = signature.StatusText };
                var name = new Label { Text = signature.Who, AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
                var header = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                header.Controls.Add(glyph);
                header.Controls.Add(name);
                list.Controls.Add(header);
                // The details can be selected and copied, as the Linux sheet's can.
                var details = new TextBox { Text = string.Join(Environment.NewLine, signature.Lines), ReadOnly = true, Multiline = true, BorderStyle = BorderStyle.None, Width = 490, Margin = new Padding(28, 0, 0, 8), ForeColor = SystemColors.GrayText, BackColor = SystemColors.Control };
                // As tall as its lines once wrapped to the box's width, so none is cut off.
                details.Height = TextRenderer.MeasureText(details.Text, details.Font, new Size(details.Width, 0), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height + 4;
                list.Controls.Add(details);
            }
            // Each child's height plus its vertical margins is summed, with 4 added. For example,
            // children 20 and 60 tall with margins of 6 and 8 give 98, so the list shows without a
            // scrollbar.
            list.Height = Math.Min(440, list.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical) + 4);
            layout.Controls.Add(list);
        }
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        layout.Controls.Add(ok);
        Controls.Add(layout);
        // Both Enter and Escape press OK, since the dialog has nothing to cancel.
        AcceptButton = ok;
        CancelButton = ok;
    }
}
