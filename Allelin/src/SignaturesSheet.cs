/*
 * Shows a read-only dialog listing each signature from a validation result as a coloured status
 * glyph, the signer's name and wrapped detail lines, inside a scroll area with a capped height.
 * The result's notes form the heading text, and an OK button closes the dialog.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Gtk;

namespace Allelin;

/// <summary>Read-only signature validation results.</summary>
internal static class SignaturesSheet
{
    /// <summary>
    /// Builds one header row and one detail label per signature, then presents the dialog over
    /// parent.
    /// </summary>
    public static void Show(Window parent, JsonObject result)
    {
        var style = FormStyle.Sheet;
        var dialog = Adw.Dialog.New();
        var list = Gtk.Box.New(Orientation.Vertical, style.SectionSpacing);
        foreach (var signature in SignatureRow.All(result))
        {
            var glyph = Label.New("");
            glyph.SetMarkup($"<span foreground=\"{signature.Colour}\" weight=\"bold\">{signature.Glyph}</span>");
            glyph.SetSizeRequest(20, -1);
            glyph.Valign = Align.BaselineFill;
            // The glyph gets the status text as its accessible name, since its meaning otherwise
            // rests on colour and symbol.
            A11y.Label(glyph, signature.StatusText);
            var name = Label.New(signature.Who);
            name.Xalign = 0;
            name.Valign = Align.BaselineFill;
            name.AddCssClass("rs-form-title");
            var header = Gtk.Box.New(Orientation.Horizontal, 8);
            header.SetBaselinePosition(Gtk.BaselinePosition.Center);
            header.Append(glyph);
            header.Append(name);
            var details = Label.New("");
            // The lines are escaped before going into markup; Pango sizes are in 1024ths of a
            // point, so 9216 is 9pt.
            details.SetMarkup("<span size=\"9216\">" + GLib.Functions.MarkupEscapeText(string.Join("\n", signature.Lines), -1) + "</span>");
            details.Xalign = 0;
            details.Wrap = true;
            details.MaxWidthChars = 64;
            details.Selectable = true;
            details.AddCssClass("dim-label");
            // 28 is the glyph's 20-pixel width plus the header's 8-pixel spacing, lining the
            // details up under the name.
            details.MarginStart = 28;
            var item = Gtk.Box.New(Orientation.Vertical, 2);
            item.Append(header);
            item.Append(details);
            list.Append(item);
        }
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The list grows to its natural height up to 440 pixels, then scrolls.
        scroll.PropagateNaturalHeight = true;
        scroll.MaxContentHeight = 440;
        scroll.Child = list;
        var ok = FormSheet.Button("OK", primary: true);
        ok.OnClicked += (_, _) => dialog.Close();
        var notes = string.Join("\n\n", SignatureRow.Notes(result));
        var parts = new List<Widget> { FormGrid.Head("Signatures", notes, 60) };
        // The scroll area is left out when there are no signatures, leaving only the notes and the
        // OK button.
        if (SignatureRow.All(result).Count > 0) parts.Add(scroll);
        parts.Add(FormGrid.ButtonRow(style, [], [ok]));
        dialog.SetTitle("Signatures");
        dialog.AddCssClass(style.CssClass);
        dialog.Child = FormGrid.SheetContent(parts.ToArray());
        dialog.SetContentWidth(540);
        dialog.SetFollowsContentSize(true);
        // Enter activates OK, which closes the dialog.
        dialog.SetDefaultWidget(ok);
        A11y.Present(dialog, parent);
    }
}
