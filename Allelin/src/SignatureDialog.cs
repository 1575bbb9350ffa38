/*
 * Collects a signature in one of three modes (drawn on a pad, typed and rendered in an installed
 * font, or loaded from a picture with the paper removed), optionally with initials, and returns it
 * as a list of JSON entries through a task. AskAsync builds and presents the dialog, and the
 * caller awaits the task, which completes when the dialog closes. While the constructor builds
 * widgets, `_building` suppresses the signal handlers that fire on initial SetActive and SetValue
 * calls, and ModeChanged then runs once to show the right page. Edits to the name, font,
 * threshold, ink and initials checkbox lead to RefreshPreviews, which re-renders only the current
 * mode's previews and updates the Save button. Save builds the entries with MakeEntries, marks the
 * dialog saved and closes it; the close handler completes the task with those entries, or with
 * null if the dialog was closed without saving.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using Cairo;
using Gdk;
using GdkPixbuf;
using Gtk;
using Pango;

namespace Allelin;

/// Draw, type, or scan one's signature, optionally with initials, and hand
/// the result back to be saved.
internal sealed class SignatureDialog
{
    /// <summary>
    /// Parent window for the dialog, the file chooser and the error message, and the display used
    /// for beeps.
    /// </summary>
    private readonly Window _owner;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    /// <summary>
    /// Mode buttons in the order Draw, Type, Image; CurrentMode casts the active button's index
    /// straight to Signatures.Mode.
    /// </summary>
    private readonly ToggleButton[] _modes = new ToggleButton[3];
    private readonly Gtk.Stack _stack = Gtk.Stack.New();
    private readonly Entry _name = Entry.New();
    private readonly InkPadArea _pad = new(450, 140);
    private readonly InkPadArea _initialsPad = new(150, 96) { Placeholder = "Initials (optional)" };
    private readonly DropDown _face = A11y.Named(DropDown.New(null, null), "Handwriting style");
    private readonly Picture _typedPreview = Picture.New();
    private readonly Picture _initialsPreview = Picture.New();
    private readonly Picture _imagePreview = Picture.New();
    /// <summary>
    /// Paper-removal threshold from 150 to 254 in steps of 1; it is passed to RemovePaper truncated
    /// to an int.
    /// </summary>
    private readonly Gtk.Scale _threshold = Gtk.Scale.NewWithRange(Orientation.Horizontal, 150, 254, 1);
    private readonly Label _thresholdValue = Label.New("");
    /// <summary>
    /// One toggle per entry in Signatures.Inks, in the same order, so the active button's index
    /// selects the ink.
    /// </summary>
    private readonly ToggleButton[] _inks = new ToggleButton[Signatures.Inks.Count];
    private readonly CheckButton _withInitials = CheckButton.New();
    private readonly Box _inkRow = Box.New(Orientation.Horizontal, FormStyle.Sheet.PairGap);
    private readonly Button _save = Button.NewWithLabel("Save Signature");
    /// <summary>
    /// Font names in the same order as the drop-down's model; SelectedFace indexes into this list,
    /// so both must stay in step.
    /// </summary>
    private readonly List<string> _faces = [];
    /// <summary>
    /// Completed once, from the close handler, with the saved entries or null.
    /// </summary>
    private readonly TaskCompletionSource<List<JsonObject>?> _result = new();
    /// <summary>
    /// The loaded picture as tightly packed 4-byte pixels, `_scanWidth` * `_scanHeight` * 4 bytes,
    /// kept without the threshold applied so the slider can be moved back.
    /// </summary>
    private byte[]? _scan;
    private int _scanWidth, _scanHeight;
    /// <summary>
    /// `_saved` is set only by a successful Save; `_building` stays true until Build returns.
    /// </summary>
    private bool _saved, _building = true;

    private SignatureDialog(Window owner, string who)
    {
        _owner = owner;
        // Initialises the PangoCairo binding before FillFaces and RenderTyped use its font map and
        // layouts.
        PangoCairo.Module.Initialize();
        AddStyle();
        Build(who);
        // Cleared before ModeChanged so that first call is not skipped and the previews and Save
        // state match the default Draw mode.
        _building = false;
        ModeChanged();
        // TrySetResult ignores any later completion attempt; a cancelled or failed dialog yields
        // null.
        _dialog.OnClosed += (_, _) => _result.TrySetResult(_saved ? _entries : null);
    }

    /// <summary>
    /// The returned task finishes only when the dialog closes, so callers get null for Cancel and a
    /// list with one or two entries for Save.
    /// </summary>
    public static Task<List<JsonObject>?> AskAsync(Window owner, string who)
    {
        var dialog = new SignatureDialog(owner, who);
        A11y.Present(dialog._dialog, owner);
        dialog._name.GrabFocus();
        return dialog._result.Task;
    }

    /// <summary>
    /// FindIndex gives -1 if no button is active, which the Max clamps to 0, so the mode falls back
    /// to Draw.
    /// </summary>
    private Signatures.Mode CurrentMode =>
        (Signatures.Mode)Math.Max(0, Array.FindIndex(_modes, m => m.GetActive()));

    /// <summary>
    /// Same clamp as CurrentMode: with no active ink button, the first ink is used.
    /// </summary>
    private string InkHex => Signatures.Inks[Math.Max(0, Array.FindIndex(_inks, i => i.GetActive()))].Hex;

    /// <summary>
    /// The static flag means the stylesheet is added to the display only once per process, however
    /// many dialogs are opened.
    /// </summary>
    private static void AddStyle()
    {
        if (_cssAdded) return;
        _cssAdded = true;
        var css = CssProvider.New();
        css.LoadFromString("picture.rs-paper { background-color: white; border-radius: 6px; " +
                           "border: 1px solid alpha(black, 0.18); }");
        StyleContext.AddProviderForDisplay(Display.GetDefault()!, css, Gtk.Constants.STYLE_PROVIDER_PRIORITY_APPLICATION);
    }
    private static bool _cssAdded;

    private void Build(string who)
    {
        FormStyle s = FormStyle.Sheet;
        Box modes = Box.New(Orientation.Horizontal, 0);
        modes.AddCssClass("linked");
        modes.SetHalign(Align.Start);
        string[] names = ["Draw", "Type", "Image"];
        for (int i = 0; i < 3; i++)
        {
            ToggleButton m = ToggleButton.NewWithLabel(names[i]);
            // Grouping makes the buttons exclusive, so exactly one mode is active once the first
            // is set.
            if (i > 0) m.SetGroup(_modes[0]);
            // Toggling one button on switches another off; the GetActive test reacts only to the
            // one turning on, so ModeChanged runs once per switch.
            m.OnToggled += (_, _) => { if (m.GetActive() && !_building) ModeChanged(); };
            _modes[i] = m;
            modes.Append(m);
        }
        _modes[0].SetActive(true);

        _name.SetPlaceholderText("Your name");
        _name.SetMaxLength(80);
        _name.SetText(who);
        _name.SetWidthChars(30);
        // Keeps Enter in the name field from activating Save, the default widget.
        _name.SetActivatesDefault(false);
        _name.OnChanged += (_, _) => RefreshPreviews();
        Widget nameRow = Labelled("Name:", _name);

        // Drawing changes only whether Save is allowed; draw mode has no separate preview to
        // refresh.
        _pad.Pad.Changed += UpdateSave;
        _initialsPad.Pad.Changed += UpdateSave;
        Button clear = Button.NewWithLabel("Clear");
        clear.SetValign(Align.End);
        // Clears both pads together; each pad's Changed event then updates Save.
        clear.OnClicked += (_, _) => { _pad.Pad.Clear(); _initialsPad.Pad.Clear(); };
        Box stampRow = Box.New(Orientation.Horizontal, s.PairGap);
        stampRow.Append(_initialsPad.Area);
        stampRow.Append(clear);
        Box drawpage = Box.New(Orientation.Vertical, s.RowSpacing);
        drawpage.Append(_pad.Area);
        drawpage.Append(stampRow);

        FillFaces();
        // The drop-down reports a new choice through its "selected" property notification, not a
        // dedicated signal.
        _face.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") RefreshPreviews(); };
        (Picture picture, int preferredWidth, int height, string description)[] previews =
        [
            (_typedPreview, 450, 110, "Preview of the typed signature"),
            (_initialsPreview, 120, 70, "Preview of the initials"),
            (_imagePreview, 450, 140, "Preview of the scan"),
        ];
        foreach (var (picture, preferredWidth, height, description) in previews)
        {
            picture.SetSizeRequest(preferredWidth, height);
            picture.SetHalign(Align.Start);
            picture.SetContentFit(ContentFit.ScaleDown);
            picture.SetCanShrink(true);
            picture.AddCssClass("rs-paper");
            A11y.Label(picture, description);
        }
        Box stampRowPreview = Box.New(Orientation.Horizontal, s.PairGap);
        stampRowPreview.Append(_initialsPreview);
        Label stampRowLabel = Label.New("Initials");
        stampRowLabel.AddCssClass("rs-form-note");
        stampRowLabel.SetValign(Align.Center);
        stampRowPreview.Append(stampRowLabel);
        Box typepage = Box.New(Orientation.Vertical, s.RowSpacing);
        typepage.Append(Labelled("Font:", _face));
        typepage.Append(_typedPreview);
        typepage.Append(stampRowPreview);

        Button choose = Button.NewWithLabel("Choose Image…");
        choose.SetHalign(Align.Start);
        choose.OnClicked += (_, _) => ChooseImageAsync();
        // Default threshold; set while `_building` is true, so its value-changed handler does
        // nothing yet.
        _threshold.SetValue(205);
        _threshold.SetDrawValue(false);
        _threshold.SetSizeRequest(200, -1);
        _threshold.OnValueChanged += (_, _) => RefreshPreviews();
        A11y.Label(_threshold, "Remove paper lighter than");
        _thresholdValue.AddCssClass("rs-form-note");
        _thresholdValue.AddCssClass("numeric");
        Widget level = FormGrid.Line(s.SubGap, FormGrid.SubLabel("Remove paper lighter than"), _threshold, _thresholdValue);
        Box imagepage = Box.New(Orientation.Vertical, s.RowSpacing);
        imagepage.Append(choose);
        imagepage.Append(_imagePreview);
        imagepage.Append(level);

        // These page names must match the strings chosen in ModeChanged.
        _stack.AddNamed(drawpage, "draw");
        _stack.AddNamed(typepage, "type");
        _stack.AddNamed(imagepage, "image");
        _stack.SetHhomogeneous(false);
        _stack.SetVhomogeneous(false);

        Box inks = Box.New(Orientation.Horizontal, 0);
        inks.AddCssClass("linked");
        for (int i = 0; i < _inks.Length; i++)
        {
            ToggleButton m = ToggleButton.NewWithLabel(Signatures.Inks[i].Name);
            if (i > 0) m.SetGroup(_inks[0]);
            m.OnToggled += (_, _) => { if (m.GetActive() && !_building) InkChanged(); };
            _inks[i] = m;
            inks.Append(m);
        }
        _inks[0].SetActive(true);
        _inkRow.Append(inks);
        // Initials are included by default in the modes that offer them.
        _withInitials.SetActive(true);
        _withInitials.OnToggled += (_, _) => RefreshPreviews();
        _inkRow.Append(_withInitials);
        Widget inkRow = Labelled("Ink:", _inkRow);

        Button cancel = Button.NewWithLabel("Cancel");
        cancel.OnClicked += (_, _) => _dialog.Close();
        _save.AddCssClass("suggested-action");
        _save.OnClicked += (_, _) => Save();
        Widget footer = FormGrid.ButtonRow(s, [], [cancel, _save]);

        Box body = Box.New(Orientation.Vertical, s.RowSpacing + 2);
        body.AddCssClass(s.CssClass);
        body.SetMarginTop(s.MarginTop); body.SetMarginBottom(s.MarginBottom);
        body.SetMarginStart(s.MarginStart); body.SetMarginEnd(s.MarginEnd);
        Widget head = FormGrid.Head("Add Signature", "Saved in the Tool Chest under Signatures. Placed, it is " +
                                    "a picture of your signature, not a certified digital signature.");
        // The body box already spaces children by RowSpacing + 2, so these margins top the gap up
        // to SectionSpacing before the mode buttons and the footer.
        modes.SetMarginTop(s.SectionSpacing - (s.RowSpacing + 2));
        footer.SetMarginTop(s.SectionSpacing - (s.RowSpacing + 2));
        foreach (Widget w in new Widget[] { head, modes, nameRow, _stack, inkRow, footer })
            body.Append(w);

        ScrolledWindow scroll = ScrolledWindow.New();
        scroll.SetChild(body);
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetPropagateNaturalHeight(true);
        _dialog.SetTitle("Add Signature");
        _dialog.AddCssClass(s.CssClass);
        _dialog.SetChild(scroll);
        _dialog.SetContentWidth(520);
        _dialog.SetFollowsContentSize(true);
        // Enter activates Save unless focus is in the name field.
        _dialog.SetDefaultWidget(_save);
        // Pushes the default ink into both pads; the refresh inside InkChanged is skipped because
        // `_building` is still true.
        InkChanged();
    }

    private static Widget Labelled(string label, Widget control)
    {
        var grid = new FormGrid(FormStyle.Sheet);
        grid.Row(label, control);
        return grid.Grid;
    }

    private void ModeChanged()
    {
        Signatures.Mode mode = CurrentMode;
        // The default branch covers Image and any other value the cast could produce.
        _stack.SetVisibleChildName(mode switch
        {
            Signatures.Mode.Draw => "draw",
            Signatures.Mode.Type => "type",
            _ => "image",
        });
        foreach (ToggleButton i in _inks)
            i.SetSensitive(Signatures.UsesInk(mode));
        _withInitials.SetVisible(Signatures.OffersInitials(mode));
        _withInitials.SetLabel(Signatures.InitialsCheckText(mode));
        RefreshPreviews();
    }

    private void InkChanged()
    {
        _pad.Ink = _initialsPad.Ink = InkHex;
        if (!_building) RefreshPreviews();
    }

    /// <summary>
    /// Only the main pad and the scan count toward saving; an empty initials pad never blocks Save.
    /// </summary>
    private void UpdateSave()
    {
        _save.SetSensitive(Signatures.CanSave(CurrentMode, _name.GetText(), !_pad.Pad.IsEmpty, _scan != null));
    }

    // MARK: - Font

    /// Installed font families, handwriting ones first.
    private void FillFaces()
    {
        // Reads every family in PangoCairo's default font map; an unnamed family is kept as an
        // empty string.
        var names = new List<string>();
        FontMap? map = PangoCairo.Functions.FontMapGetDefault();
        for (uint i = 0; map != null && i < map.GetNItems(); i++)
            if (map.GetObject(i) is FontFamily family)
                names.Add(family.GetName() ?? "");
        (List<string> script, List<string> other) = Signatures.Faces(names);
        _faces.AddRange(script);
        _faces.AddRange(other);
        // A fallback name is added if no families were found, so the model and SelectedFace are
        // never empty.
        if (_faces.Count == 0) _faces.Add("Segoe UI");
        _face.SetModel(StringList.New([.. _faces]));
        // Selects the default face from Signatures.DefaultFace, or the first entry if it is not in
        // the list.
        _face.SetSelected((uint)Math.Max(0, _faces.IndexOf(Signatures.DefaultFace(names))));
        _face.SetEnableSearch(true);

        var factory = SignalListItemFactory.New();
        factory.OnSetup += (_, e) =>
        {
            Label label = Label.New("");
            label.SetXalign(0);
            label.SetEllipsize(EllipsizeMode.End);
            ((ListItem)(object)e.Object).SetChild(label);
        };
        factory.OnBind += (_, e) =>
        {
            var item = (ListItem)(object)e.Object;
            if (item.GetChild() is not Label label || item.GetItem() is not StringObject obj) return;
            string name = obj.GetString() ?? "";
            // The name is escaped for both the attribute and the text, so each row is shown in its
            // own font without breaking the markup.
            label.SetMarkup($"<span font_family=\"{GLib.Functions.MarkupEscapeText(name, -1)}\" size=\"large\">" +
                            $"{GLib.Functions.MarkupEscapeText(name, -1)}</span>");
        };
        _face.SetFactory(factory);
    }

    /// <summary>
    /// The bounds check also covers GTK's invalid-position value when nothing is selected, which
    /// falls back to the same default name.
    /// </summary>
    private string SelectedFace =>
        _face.GetSelected() is { } index && index < _faces.Count ? _faces[(int)index] : "Segoe UI";

    // MARK: - Previews

    private SignaturePicture? RenderTyped(string text, string inkHex)
    {
        // Returns null for blank text, so an empty name or empty initials give no preview and no
        // entry.
        text = text.Trim();
        if (text.Length == 0) return null;
        const int pad = 80;
        // Measure with a throwaway context, then draw on a surface with room
        // left over, since Pango anchors the ink off the pen position.
        Pango.Layout MakeLayout(Cairo.Context cr)
        {
            Pango.Layout layout = PangoCairo.Functions.CreateLayout(cr);
            layout.SetFontDescription(Pango.FontDescription.FromString(SelectedFace + " 90"));
            layout.SetText(text, -1);
            return layout;
        }
        // Sized at 90 points, the layout is measured on a 1×1 surface to learn its pixel size
        // before the real surface is made.
        int ink, h;
        using (var probe = new ImageSurface(Format.Argb32, 1, 1))
        using (var cr = new Cairo.Context(probe))
            MakeLayout(cr).GetPixelSize(out ink, out h);
        // Example: a layout measuring 600×120 gives a 760×240 surface, with text drawn from (80,
        // 60).
        int width = ink + pad * 2, height = h + pad * 3 / 2;
        // Very long text that would exceed 8000×4000 pixels yields null, which leaves the preview
        // blank and makes Save beep.
        if (width > 8000 || height > 4000) return null;
        ImageSurface surface = new(Format.Argb32, width, height);
        try
        {
            using (var cr = new Cairo.Context(surface))
            {
                (byte r, byte g, byte b) = InkPad.Hex(inkHex);
                cr.SetSourceRgb(r / 255.0, g / 255.0, b / 255.0);
                cr.MoveTo(pad, pad * 3.0 / 4.0);
                PangoCairo.Functions.ShowLayout(cr, MakeLayout(cr));
            }
            surface.Flush();
            int stride = surface.Stride;
            // The pixels are copied out because the surface is disposed in the finally block.
            byte[] pixels = (byte[])surface.GetData().ToArray().Clone();
            // Cairo is premultiplied; convert back to straight alpha.
            for (int i = 0; i + 3 < pixels.Length; i += 4)
            {
                // Fully clear and fully opaque pixels need no change. Example: alpha 128 with a
                // premultiplied channel of 64 becomes 64 * 255 / 128 = 127.
                int alpha = pixels[i + 3];
                if (alpha is 0 or 255) continue;
                for (int c = 0; c < 3; c++)
                    pixels[i + c] = (byte)Math.Min(255, pixels[i + c] * 255 / alpha);
            }
            // Cairo's ARGB32 is stored native-endian, which on little-endian machines puts bytes
            // in B, G, R, A order; this is why previews pass bgra: true.
            return SignaturePixels.Trim(pixels, width, height, stride);
        }
        finally
        {
            surface.Dispose();
        }
    }

    /// Wrap a picture's pixels in a texture for display.
    internal static Gdk.Texture Texture(SignaturePicture picture, bool bgra) =>
        MemoryTexture.New(picture.Width, picture.Height,
            bgra ? MemoryFormat.B8g8r8a8 : MemoryFormat.R8g8b8a8,
            GLib.Bytes.New(picture.Pixels), (nuint)(picture.Width * 4));

    /// <summary>
    /// Works on a clone, so each threshold change starts again from the stored, unthresholded scan.
    /// </summary>
    private SignaturePicture? ScanPicture()
    {
        if (_scan == null) return null;
        var pixels = (byte[])_scan.Clone();
        SignaturePixels.RemovePaper(pixels, (int)_threshold.GetValue());
        return SignaturePixels.Trim(pixels, _scanWidth, _scanHeight, _scanWidth * 4);
    }

    private void RefreshPreviews()
    {
        if (_building) return;
        // The numeric label beside the slider is updated on every refresh, whatever the mode.
        _thresholdValue.SetLabel(((int)_threshold.GetValue()).ToString(CultureInfo.CurrentCulture));
        Signatures.Mode mode = CurrentMode;
        // Only the visible mode's previews are re-rendered; draw mode has none, and only Save's
        // state is updated.
        if (mode == Signatures.Mode.Type)
        {
            SignaturePicture? word = RenderTyped(_name.GetText(), InkHex);
            _typedPreview.SetPaintable(word != null ? Texture(word, bgra: true) : null);
            // With the checkbox off, the initials preview is cleared instead of rendered.
            SignaturePicture? initials = _withInitials.GetActive()
                ? RenderTyped(Signatures.InitialsOf(_name.GetText()), InkHex) : null;
            _initialsPreview.SetPaintable(initials != null ? Texture(initials, bgra: true) : null);
        }
        if (mode == Signatures.Mode.Image)
        {
            SignaturePicture? picture = ScanPicture();
            _imagePreview.SetPaintable(picture != null ? Texture(picture, bgra: false) : null);
        }
        UpdateSave();
    }

    // MARK: - Scan

    private async Task ChooseImageAsync()
    {
        // The chooser opens in the last folder used for pictures; a null path means the user
        // cancelled.
        string? path = await Dialogs.OpenFileAsync(_owner,
            "Choose a scan or photo of your signature on white paper.",
            Stamps.PictureFolder(AppSettings.StampPictureFolder),
            Dialogs.Filter("Pictures", "*.png", "*.PNG", "*.jpg", "*.jpeg", "*.JPG", "*.JPEG"),
            Dialogs.Filter("All files", "*"));
        if (path == null) return;
        // Remembers the folder only after a file is chosen, even if the file later fails to load.
        AppSettings.StampPictureFolder = System.IO.Path.GetDirectoryName(path) ?? "";
        LoadImage(path);
    }

    private void LoadImage(string path)
    {
        try
        {
            // Scale the scan before removing the paper, so the smooth edge
            // is made after the last interpolation rather than before it.
            Pixbuf image = Pixbuf.NewFromFile(path)
                ?? throw new ArgumentException("not a picture");
            (int width0, int height0) = SignaturePixels.Fit(image.GetWidth(), image.GetHeight());
            // Rescales only when Fit asks for a different size; if ScaleSimple returns null, the
            // unscaled picture is used.
            Pixbuf bigger = width0 != image.GetWidth() || height0 != image.GetHeight()
                ? image.ScaleSimple(width0, height0, InterpType.Hyper) ?? image
                : image;
            int width = bigger.GetWidth(), height = bigger.GetHeight();
            int channels = bigger.GetNChannels(), stride = bigger.GetRowstride();
            // The pixel buffer runs to the last row's real width, which is
            // less than one stride.
            byte[] source = new byte[stride * (height - 1) + width * channels];
            System.Runtime.InteropServices.Marshal.Copy(
                bigger.ReadPixels(), source, 0, source.Length);
            var pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    // `s` steps by the source's stride and channel count; `d` steps by the packed
                    // 4-byte destination.
                    int s = y * stride + x * channels, d = (y * width + x) * 4;
                    pixels[d] = source[s];
                    pixels[d + 1] = source[s + 1];
                    pixels[d + 2] = source[s + 2];
                    // Pictures without an alpha channel get fully opaque pixels.
                    pixels[d + 3] = channels >= 4 ? source[s + 3] : (byte)255;
                }
            SignaturePixels.OverWhite(pixels);
            // All three scan fields are set together and only after the picture has loaded without
            // error.
            _scan = pixels; _scanWidth = width; _scanHeight = height;
        }
        catch (Exception ex) when (ex is GLib.GException or ArgumentException or InvalidOperationException or System.IO.IOException)
        {
            _owner.GetDisplay().Beep();
            Dialogs.InfoAsync(_owner, "That picture couldn't be opened.", "");
            return;
        }
        // A blank name is filled from the picture's file name, so a scan can be saved without
        // typing.
        if (_name.GetText().Trim().Length == 0)
            _name.SetText(System.IO.Path.GetFileNameWithoutExtension(path));
        RefreshPreviews();
    }

    // MARK: - Saving

    /// What Save made: the signature, and its initials if any.
    private List<JsonObject>? _entries;

    /// <summary>
    /// Returns null when the trimmed name is empty or the main picture cannot be made. The
    /// signature always comes first in the list; initials, when present, come second and are
    /// flagged true.
    /// </summary>
    private List<JsonObject>? MakeEntries()
    {
        string name = _name.GetText().Trim();
        if (name.Length == 0) return null;
        var entries = new List<JsonObject>();
        switch (CurrentMode)
        {
            case Signatures.Mode.Draw:
                SignaturePicture? word = _pad.Pad.Render(InkHex);
                if (word == null) return null;
                entries.Add(Signatures.Entry(name, word.ToPng(alreadyTrimmed: false),
                    word.Aspect, "drawn", false, InkHex));
                // Drawn initials are added only if the initials pad renders something, so an empty
                // initials pad is skipped silently.
                if (_withInitials.GetActive() && _initialsPad.Pad.Render(InkHex) is { } mark)
                    entries.Add(Signatures.Entry(name, mark.ToPng(false), mark.Aspect,
                        "drawn", true, InkHex));
                break;
            case Signatures.Mode.Type:
                // Uses the trimmed name, so what is saved can differ from the preview only by
                // surrounding spaces, which RenderTyped trims anyway.
                SignaturePicture? typed = RenderTyped(name, InkHex);
                if (typed == null) return null;
                entries.Add(Signatures.Entry(name, typed.ToPng(alreadyTrimmed: true),
                    typed.Aspect, "typed", false, InkHex));
                if (_withInitials.GetActive() &&
                    RenderTyped(Signatures.InitialsOf(name), InkHex) is { } initials)
                    entries.Add(Signatures.Entry(name, initials.ToPng(true), initials.Aspect,
                        "typed", true, InkHex));
                break;
            // Image mode never adds initials.
            default:
                if (ScanPicture() is not { } scan) return null;
                entries.Add(Signatures.Entry(name, scan.ToPng(alreadyTrimmed: false),
                    scan.Aspect, "image", false, Signatures.Inks[0].Hex));
                break;
        }
        return entries;
    }

    /// <summary>
    /// If nothing can be built, Save beeps and leaves the dialog open with `_saved` still false.
    /// </summary>
    private void Save()
    {
        _entries = MakeEntries();
        if (_entries == null || _entries.Count == 0) { _owner.GetDisplay().Beep(); return; }
        _saved = true;
        _dialog.Close();
    }
}
