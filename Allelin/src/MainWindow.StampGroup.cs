using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using GdkPixbuf;
using Gtk;
using WebKit;

namespace Allelin;

internal sealed partial class MainWindow
{
    private FormGroup _stampGroup;
    /// A stamp picture fitted to the stamp size, as straight RGBA bytes with its
    /// width and height; null when it can't be read. Pictures without alpha
    /// come out opaque.
    static (byte[] Rgba, int Width, int Height)? LoadStampPicture(string path)
    {
        try
        {
            var raw = Pixbuf.NewFromFile(path)
                ?? throw new ArgumentException("not a picture");
            var (bw, bh) = Stamps.PictureFit(raw.GetWidth(), raw.GetHeight());
            // Scaled only when the fit changes the size; if scaling returns null, the unscaled
            // picture is used.
            var pixbuf = bw == raw.GetWidth() && bh == raw.GetHeight()
                ? raw : raw.ScaleSimple(bw, bh, InterpType.Hyper) ?? raw;
            int width = pixbuf.GetWidth(), height = pixbuf.GetHeight();
            int channels = pixbuf.GetNChannels(), stride = pixbuf.GetRowstride();
            // The last row ends at its pixels, without the row padding.
            var source = new byte[stride * (height - 1) + width * channels];
            // Example: width 10, 3 channels, stride 32, height 5 copies 32 × 4 + 30 = 158 bytes,
            // not 160, so the copy stays within the pixel buffer.
            Marshal.Copy(pixbuf.ReadPixels(), source, 0, source.Length);
            var rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // Rows step by stride and pixels by channels; a 3-channel picture gets alpha
                    // 255, an opaque pixel.
                    int src = y * stride + x * channels, dst = (y * width + x) * 4;
                    rgba[dst] = source[src]; rgba[dst + 1] = source[src + 1];
                    rgba[dst + 2] = source[src + 2];
                    rgba[dst + 3] = channels >= 4 ? source[src + 3] : (byte)255;
                }
            return (rgba, width, height);
        }
        catch (Exception ex) when (ex is GLib.GException or ArgumentException or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    /// The inspector's stamp group: pick, title, subtitle, shape, the field
    /// update button and the stencil rows. Hidden until a stamp is selected.
    FormGroup BuildStampGroup()
    {
        _inspStampSubtitle.SetTooltipText("Second line; {date}, {time}, {author}, {file}, {sheet} and {page} are filled in when the stamp is placed");
        _inspRestamp.SetTooltipText("Fill the stamp's date, time, author and other fields in again, now");
        var update = Gtk.Button.NewWithLabel("Update Fields");
        update.SetValign(Align.Center);
        update.AddCssClass("flat");
        update.OnClicked += (_, _) =>
        {
            // Does nothing without edit rights or when the page has no restamp().
            if (EditionRules.Allowed(Command.EditProperties, Edition.IsPro) && _hasRestamp) Call("restamp()");
        };
        _inspRestamp.AddSuffix(update);
        BuildStampPickRow();
        _stampGroup = Group("", new object[] { _inspStampPick, _inspStampTitle, _inspStampSubtitle, _inspStampShape, _inspRestamp, _inspStencilSize, _inspStencilHand });
        HookStencilHandRow();
        _stampGroup.SetVisible(false);
        _inspStampTitle.OnApply += (_, _) =>
        {
            if (_inspLoading) return;
            string title = Stamps.TitleEdit(_inspStampTitle.GetText());
            // TitleEdit gives null for a title it won't take; the spring-back below happens only
            // with exactly one stamp selected.
            if (title != null)
            {
                EditStamp(Stamps.TitlePatch(title));
                return;
            }
            // Not a usable title: the field springs back to the stamp's own.
            if (_selected.Count == 1 && Stamps.Template(_selected[0]) is { } stamp)
                _inspStampTitle.SetText(Stamps.TitleOf(stamp));
        };
        _inspStampSubtitle.OnApply += (_, _) =>
        {
            if (!_inspLoading) EditStamp(Stamps.SubtitlePatch(_inspStampSubtitle.GetText()));
        };
        OnInspector(_inspStampShape, "selected", () => EditStamp(Stamps.ShapePatch((int)_inspStampShape.GetSelected())));
        return _stampGroup;
    }

    /// Shows the stamp rows for the selected stamp, or hides them for null.
    void ShowStampRows(JsonObject stamp)
    {
        _stampGroup.SetVisible(stamp != null);
        ShowStampPickRow(false);
        foreach (var row in new FormRowBase[] { _inspStampTitle, _inspStampSubtitle, _inspStampShape, _inspRestamp })
            row.SetVisible(stamp != null);
        if (stamp == null) return;
        _inspStampTitle.SetText(Stamps.TitleOf(stamp));
        _inspStampSubtitle.SetText(Stamps.SubtitleOf(stamp));
        _inspStampShape.SetSelected((uint)Stamps.ShapeOf(stamp));
        // Update Fields shows only for a stamp that allows it and a page that has restamp().
        _inspRestamp.SetVisible(Stamps.CanRestamp(stamp, EditionRules.InspectorEditable(Edition.IsPro)) && _hasRestamp);
    }

    /// Patches the one selected stamp, unless the patch changes nothing.
    void EditStamp(JsonObject patch)
    {
        // With several markups selected, the edit is dropped.
        if (_inspLoading || _selected.Count != 1) return;
        var stamp = Stamps.Template(_selected[0]);
        // A patch that changes nothing isn't sent.
        if (stamp == null || Stamps.Unchanged(stamp, patch)) return;
        PatchSelection(patch, "stamp");
    }
}
