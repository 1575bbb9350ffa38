using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// One pane of the overlay pick window: a header row (a 12px chip filled with
// the source colour, the source name, the point count, - Fit + zoom buttons and
// Clear) over a scrolled sheet showing the source picture. The markers are
// drawn with Cairo on a drawing area laid over the picture; points are kept in
// image pixels and scaled by the current zoom. Ctrl+wheel zooms; until the
// user zooms, the sheet refits whenever the viewport changes size.
internal sealed class OverlayPickPane
{
    private readonly int _index;
    private readonly OverlayPickModel _pick;
    private readonly string _color;
    private readonly Action _changed;
    private double _width;
    private double _height;
    private double _startX;
    private double _startY;
    private bool _userZoomed;
    private readonly Gtk.Box _box = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
    private readonly Gtk.Label _name = Gtk.Label.New("Loading…");
    private readonly Gtk.Label _count = Gtk.Label.New("");
    private readonly Gtk.ScrolledWindow _scroll = Gtk.ScrolledWindow.New();
    private readonly Gtk.Overlay _sheet = Gtk.Overlay.New();
    private readonly Gtk.Picture _picture = Gtk.Picture.New();
    private readonly Gtk.DrawingArea _markers = Gtk.DrawingArea.New();
    private double _zoom = 1d;
    /// <summary>
    /// -1 means no marker is being dragged.
    /// </summary>
    private int _dragging = -1;

    public OverlayPickPane(int index, OverlayPickModel pick, string color, Action changed)
    {
        _index = index;
        _pick = pick;
        _color = color;
        _changed = changed;
        _box.SetHexpand(true);
        _box.SetHomogeneous(false);
        _box.SetOverflow(Gtk.Overflow.Hidden);

        var chip = Gtk.DrawingArea.New();
        chip.SetContentWidth(12);
        chip.SetContentHeight(12);
        chip.SetValign(Gtk.Align.Center);
        chip.SetDrawFunc((_, cr, w, h) =>
        {
            // An unparsable colour falls back to black (see Rgb).
            var (r, g, b) = Rgb(color);
            cr.SetSourceRgb(r, g, b);
            cr.Rectangle(0, 0, w, h);
            cr.Fill();
        });

        Gtk.Button Small(string text, string name, Action run)
        {
            var button = Gtk.Button.NewWithLabel(text);
            A11y.Label(button, name);
            button.OnClicked += (_, _) => run();
            return button;
        }

        _name.SetXalign(0f);
        _name.SetHexpand(true);
        _name.SetEllipsize(Pango.EllipsizeMode.Middle);
        _name.AddCssClass("rs-pick-name");
        SheetRows.EnsureCss();
        _count.AddCssClass("rs-dim");
        _count.SetLabel(pick.CountText(index));

        var zoom = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        zoom.AddCssClass("linked");
        zoom.Append(Small("−", OverlayPickModel.ZoomLabel(index) + ", zoom out", () => ZoomStep(false)));
        zoom.Append(Small("Fit", OverlayPickModel.ZoomLabel(index) + ", fit", () =>
        {
            // Fit hands zoom back to the viewport, so later resizes refit again.
            _userZoomed = false;
            Fit();
        }));
        zoom.Append(Small("+", OverlayPickModel.ZoomLabel(index) + ", zoom in", () => ZoomStep(true)));
        var clear = Small("Clear", OverlayPickModel.ClearLabel(index), () =>
        {
            pick.Clear(index);
            _markers.QueueDraw();
            Changed();
        });

        var header = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        header.AddCssClass(FormStyle.Pane.CssClass);
        header.SetBaselinePosition(Gtk.BaselinePosition.Center);
        header.SetMarginTop(8); header.SetMarginBottom(8);
        header.SetMarginStart(12); header.SetMarginEnd(12);
        foreach (var cell in new Gtk.Widget[] { _name, _count, zoom, clear })
            cell.SetValign(Gtk.Align.Baseline);
        foreach (var cell in new Gtk.Widget[] { chip, _name, _count, zoom, clear })
            header.Append(cell);

        // Fill stretches the texture to the sheet's size request of image size × zoom. Picture and
        // markers then share one scale.
        _picture.SetContentFit(Gtk.ContentFit.Fill);
        _picture.SetCanShrink(true);
        _markers.SetCursorFromName("crosshair");
        _markers.SetFocusable(true);
        A11y.Label(_markers, OverlayPickModel.PaneLabel(index));
        _markers.SetDrawFunc((_, cr, _, _) => DrawMarkers(cr));
        _sheet.SetChild(_picture);
        _sheet.AddOverlay(_markers);
        _sheet.SetHalign(Gtk.Align.Center);
        _sheet.SetValign(Gtk.Align.Center);
        _scroll.SetChild(_sheet);
        _scroll.SetVexpand(true);
        _scroll.SetHexpand(true);
        _scroll.SetPolicy(Gtk.PolicyType.Automatic, Gtk.PolicyType.Automatic);
        A11y.Label(_scroll, OverlayPickModel.PaneLabel(index));

        // Pressing places a point or grabs an existing one; dragging moves it.
        var drag = Gtk.GestureDrag.New();
        drag.SetButton(1);
        drag.OnDragBegin += (gesture, e) =>
        {
            _markers.GrabFocus();
            // The start is kept because update events only report offsets from it.
            _startX = e.StartX;
            _startY = e.StartY;
            var alt = (gesture.GetCurrentEventState() & Gdk.ModifierType.AltMask) != 0;
            // Widget pixels become image pixels by dividing by zoom: a press at x 300 with zoom
            // 0.5 lands at image x 600.
            var (press, marker) = _pick.Press(_index, new OverlayPoint(e.StartX / _zoom, e.StartY / _zoom), _zoom, alt);
            if (press is OverlayPress.Placed or OverlayPress.Grabbed)
                _dragging = marker;
            // A full pane only beeps. Nothing changed, so there is no redraw or count update.
            if (press == OverlayPress.Full)
            {
                _markers.GetDisplay().Beep();
                return;
            }
            _markers.QueueDraw();
            Changed();
        };
        drag.OnDragUpdate += (_, e) =>
        {
            // A press that neither added nor grabbed a marker moves nothing.
            if (_dragging < 0) return;
            // The current spot is the start plus the offset, scaled back to image pixels like the
            // press.
            _pick.Drag(_index, _dragging, new OverlayPoint((_startX + e.OffsetX) / _zoom, (_startY + e.OffsetY) / _zoom));
            _markers.QueueDraw();
        };
        drag.OnDragEnd += (_, _) =>
        {
            if (_dragging < 0) return;
            // The count and hint refresh once per drag, not on every move.
            _dragging = -1;
            Changed();
        };
        _markers.AddController(drag);

        // Ctrl+wheel zooms; a plain wheel scrolls the sheet as usual.
        var scroll = Gtk.EventControllerScroll.New(Gtk.EventControllerScrollFlags.Vertical);
        // In the capture phase, Ctrl+wheel is seen before the scrolled window scrolls. Returning
        // false leaves the plain wheel to scroll.
        scroll.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        scroll.OnScroll += (controller, e) =>
        {
            if ((controller.GetCurrentEventState() & Gdk.ModifierType.ControlMask) == 0) return false;
            // Wheel up (negative Dy) zooms in.
            ZoomStep(e.Dy < 0);
            return true;
        };
        _scroll.AddController(scroll);

        _scroll.GetHadjustment().OnNotify += (_, e) =>
        {
            // Page size changes when the viewport is resized. Only a pane the user hasn't zoomed
            // refits.
            if (e.Pspec.GetName() == "page-size" && !_userZoomed) Fit();
        };
        _scroll.GetVadjustment().OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "page-size" && !_userZoomed) Fit();
        };

        _box.Append(header);
        _box.Append(_scroll);
    }

    public Gtk.Widget Widget => _box;

    private void Changed()
    {
        _count.SetLabel(_pick.CountText(_index));
        _changed();
    }

    private static (double R, double G, double B) Rgb(string hex)
    {
        // Cairo wants components from 0 to 1: 255 becomes 1.0 and 128 about 0.502.
        var (r, g, b) = Styles.Rgb(hex) ?? (0, 0, 0);
        return (r / 255d, g / 255d, b / 255d);
    }

    public async Task LoadAsync(OverlayHost host, JsonObject source, IReadOnlyList<OverlayPoint>? points)
    {
        var result = await host.SourceImage(source);
        var picture = result.Ok ? OverlaySourcePicture.Parse(result.Value) : null;
        var png = picture?.Png;
        var texture = png is not null ? OverlayPagesDialog.Texture(png) : null;
        // On failure the error takes the name's place and _width stays 0, so Fit and ZoomStep do
        // nothing for this pane.
        if (picture is null || texture is null)
        {
            _name.SetLabel(result.Ok ? "Couldn't draw the sheet" : result.Error);
            return;
        }
        _width = picture.Width;
        _height = picture.Height;
        _pick.SetImage(_index, picture.Width, picture.Height, picture.Transform);
        if (points is not null) _pick.SetMarkersFromUser(_index, points);
        _name.SetLabel(OverlayPickModel.PaneName(_index, picture.Name));
        _picture.SetPaintable(texture);
        _count.SetLabel(_pick.CountText(_index));
        Fit();
        // The count is already set, so only the window is told.
        _changed();
    }

    private void SetZoom(double zoom)
    {
        // Zoom is held between 5% and 800%. The sheet is asked for image size × zoom, rounded and
        // at least 1px: 1700 × 0.3 asks for 510.
        _zoom = Math.Clamp(zoom, 0.05, 8d);
        _sheet.SetSizeRequest(
            Math.Max(1, (int)Math.Round(_width * _zoom)),
            Math.Max(1, (int)Math.Round(_height * _zoom)));
        _markers.QueueDraw();
    }

    private void Fit()
    {
        // There is nothing to fit before the image has loaded.
        if (_width <= 0) return;
        var w = _scroll.GetWidth();
        var h = _scroll.GetHeight();
        // Before the scroller has a size it reports 0, so 520 stands in for each side.
        var zoom = OverlayPickZoom.Fit(w > 0 ? w : 520, h > 0 ? h : 520, _width, _height);
        // Near-equal zooms are skipped, so page-size notices raised by the new size request don't
        // keep refitting. A sheet not yet sized is still set.
        if (Math.Abs(zoom - _zoom) > 0.0005 || _sheet.GetWidth() <= 1)
            SetZoom(zoom);
    }

    // Zoom one step, keeping the centre of the viewport where it was.
    private void ZoomStep(bool zoomIn)
    {
        if (_width <= 0) return;
        _userZoomed = true;
        var h = _scroll.GetHadjustment();
        var v = _scroll.GetVadjustment();
        // The viewport centre in image pixels: with value 200, page 400 and zoom 2, cx is (200 +
        // 200) / 2 = 200.
        var cx = (h.GetValue() + h.GetPageSize() / 2) / _zoom;
        var cy = (v.GetValue() + v.GetPageSize() / 2) / _zoom;
        SetZoom(zoomIn ? OverlayPickZoom.In(_zoom) : OverlayPickZoom.Out(_zoom));
        // The scroll is restored after 30ms, giving the new size request time to widen the
        // adjustments before their values are set.
        GLib.Functions.TimeoutAdd(0, 30, () =>
        {
            h.SetValue(cx * _zoom - h.GetPageSize() / 2);
            v.SetValue(cy * _zoom - v.GetPageSize() / 2);
            // false makes the timeout run only once.
            return false;
        });
    }

    // Each marker: a crosshair with a small ring on the point, and a numbered
    // badge in the source colour above and to the right of it.
    private void DrawMarkers(Cairo.Context cr)
    {
        var (r, g, b) = Rgb(_color);
        var markers = _pick.Markers(_index);
        cr.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
        cr.SetFontSize(12);
        var extents = default(Cairo.TextExtents);
        for (var n = 0; n < markers.Count; n++)
        {
            var x = markers[n].X * _zoom;
            var y = markers[n].Y * _zoom;
            cr.SetSourceRgb(r, g, b);
            cr.LineWidth = 1.5;
            cr.NewPath();
            cr.MoveTo(x - 22, y);
            cr.LineTo(x + 22, y);
            cr.MoveTo(x, y - 22);
            cr.LineTo(x, y + 22);
            cr.Stroke();
            cr.NewPath();
            cr.Arc(x, y, 4.5, 0, 2 * Math.PI);
            cr.Stroke();

            var badgeX = x + 16;
            var badgeY = y - 16;
            cr.NewPath();
            cr.Arc(badgeX, badgeY, 10, 0, 2 * Math.PI);
            cr.SetSourceRgb(r, g, b);
            // FillPreserve keeps the circle path, so the white ring strokes the same circle.
            cr.FillPreserve();
            cr.SetSourceRgb(1, 1, 1);
            cr.Stroke();
            // Badges number markers from 1 in list order.
            var text = (n + 1).ToString(CultureInfo.InvariantCulture);
            cr.TextExtents(text, out extents);
            // Extents and bearings centre the digits' ink on the badge rather than their origin.
            cr.MoveTo(badgeX - (extents.Width / 2 + extents.XBearing), badgeY - (extents.Height / 2 + extents.YBearing));
            cr.ShowText(text);
        }
    }
}

// The sheet shown while the overlay worker builds: Overlay Pages as the title,
// the worker's own step line, a progress bar, then the one Cancel that stops
// it. Sheet widgets only -- the caller forwards the worker's progress messages
// and closes it when the build finishes or is stopped.
internal sealed class OverlayProgressSheet
{
    private readonly Action _onCancel;
    private bool _stopping;
    private bool _closed;
    private double _fraction;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Gtk.Label _label = Gtk.Label.New("Making the overlay…");
    private readonly Gtk.ProgressBar _bar = Gtk.ProgressBar.New();
    private readonly Gtk.Button _cancel = Gtk.Button.NewWithLabel("Cancel");

    public OverlayProgressSheet(OverlayProgressMessage? latest, Action onCancel)
    {
        _onCancel = onCancel;
        _label.SetEllipsize(Pango.EllipsizeMode.End);
        _cancel.SetTooltipText("Cancel the overlay");
        A11y.Label(_cancel, "Cancel the overlay");
        A11y.Label(_bar, "Overlay progress");
        _cancel.OnClicked += (_, _) => Cancel();
        var content = SheetRows.Progress(_label, _bar, _cancel);

        _dialog.SetTitle("Overlay Pages");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(380);
        _dialog.SetFollowsContentSize(true);
        // Closing is blocked, so Esc or the close button routes through Cancel. Only Close, via
        // ForceClose, removes the sheet.
        _dialog.SetCanClose(false);
        _dialog.OnCloseAttempt += (_, _) => Cancel();
        _dialog.SetDefaultWidget(_cancel);
        if (latest is not null) Update(latest);
    }

    public void Present(Gtk.Widget parent) => A11y.Present(_dialog, parent);

    public void Update(OverlayProgressMessage p)
    {
        // Once stopping, later progress is dropped so "Stopping…" stays shown.
        if (_closed || _stopping) return;
        _label.SetText(p.Text);
        _fraction = p.Fraction(_fraction);
        _bar.SetFraction(_fraction);
    }

    private void Cancel()
    {
        // The caller's cancel action runs at most once.
        if (_stopping || _closed) return;
        _stopping = true;
        _cancel.SetSensitive(false);
        _label.SetText("Stopping…");
        _onCancel();
    }

    public void Close()
    {
        // Close can be called more than once; only the first call closes.
        if (_closed) return;
        _closed = true;
        _dialog.ForceClose();
    }
}

// The form and sheets' house grid, sheet-wide: label column, control column,
// spacing and margins all come from FormStyle.Sheet.
internal static class SheetRows
{
    private static bool _css;

    public const int ColourWidth = 38; // colour chip button: swatch + border

    // Everything a sheet grid row needs beyond the stock box rows, collected
    // in one provider: the compact set-point spinners, the colour chips, the
    // column-heading style, the strong and pick-name labels and the chest menu.
    // The rs-sheet-spin class is scoped to just these spinners so normal-height
    // spinbuttons elsewhere keep the stock look.
    public static void EnsureCss()
    {
        // The provider is added once. With no default display it returns without setting the flag,
        // so a later call tries again.
        if (_css || Gdk.Display.GetDefault() is not { } display) return;
        _css = true;
        var provider = Gtk.CssProvider.New();
        var spin = Px(FormStyle.Sheet.FieldHeight);
        var radius = Px(6);
        provider.LoadFromString($$"""
            spinbutton.rs-sheet-spin { min-height: {{spin}}; padding-top: 0; padding-bottom: 0; }
            spinbutton.rs-sheet-spin > text { min-height: 0; padding-top: 0; padding-bottom: 0; }
            spinbutton.rs-sheet-spin > button { min-height: 0; padding-top: 0; padding-bottom: 0; margin-top: 0; margin-bottom: 0; }
            colorbutton.rs-sheet-colour > button { min-height: 0; min-width: 0; padding: 2px; margin: 0; }
            colorbutton.rs-sheet-colour > button > colorswatch,
            colorbutton.rs-sheet-colour > button > colorswatch > overlay { min-width: {{Px(34)}}; min-height: {{Px(FormStyle.Sheet.FieldHeight - 4)}}; }
            label.rs-table-head { font-size: 11px; font-weight: 600; color: @rs_text_muted; }
            label.rs-strong, button.rs-strong label { font-weight: 600; }
            label.rs-pick-name { font-size: 12px; font-weight: 600; }
            .rs-chest-menu, .rs-chest-menu label { font-size: 13px; font-weight: 400; }
            .rs-chest-menu label.rs-chest-empty { color: @rs_text_muted; }
            .rs-chest-menu button.rs-chest-row { min-height: {{spin}}; min-width: 0; padding: 0 8px; margin: 0; border-radius: {{radius}};
                font-size: 13px; font-weight: 400; color: @rs_text; background: none; box-shadow: none; }
            .rs-chest-menu button.rs-chest-row:hover { background-color: alpha(@rs_border, 0.75); }
            .rs-chest-menu button.rs-chest-row:active { background-color: @rs_border; }
            .rs-chest-menu button.rs-chest-row:disabled { color: @rs_text_faint; filter: none; }
            .rs-chest-menu expander-widget > box > title { min-height: {{spin}}; padding: 0 8px; }
            .rs-chest-menu separator { margin: 4px 0; }
            """);
        // The priority is one above GTK's application level of 600, so these rules win over
        // providers at that level.
        Gtk.StyleContext.AddProviderForDisplay(display, provider, 601);
    }

    private static string Px(int v) => v.ToString(CultureInfo.InvariantCulture) + "px";

    // Tag a spin control so the compact height applies (Track/Index set points).
    public static T Spin<T>(T spin) where T : Gtk.SpinButton
    {
        EnsureCss();
        spin.AddCssClass("rs-sheet-spin");
        return spin;
    }

    // The colour chip: a compact button at the grid-wide field height,
    // vertically centred in its row.
    public static T Colour<T>(T button) where T : Gtk.Widget
    {
        EnsureCss();
        button.AddCssClass("rs-sheet-colour");
        button.SetSizeRequest(ColourWidth, FormStyle.Sheet.FieldHeight);
        button.SetValign(Gtk.Align.Center);
        return button;
    }

    // The column line above a table.
    public static Gtk.Label Heading(string text)
    {
        EnsureCss();
        var label = Gtk.Label.New(text);
        label.AddCssClass("rs-table-head");
        label.SetXalign(0f);
        label.SetSingleLineMode(true);
        return label;
    }

    // Start a section: the top row's cells carry the difference between the
    // section gap and the row gap above them.
    public static void Section(params Gtk.Widget[] cells)
    {
        foreach (var cell in cells)
            cell.SetMarginTop(FormStyle.Sheet.SectionSpacing - FormStyle.Sheet.RowSpacing);
    }

    // Pin a control's note (a colour hint, a reason line) under it at the
    // control's own left edge, with a 2px gap.
    public static Gtk.Box Under(Gtk.Widget control, Gtk.Label note)
    {
        note.SetMarginTop(2);
        note.SetHalign(Gtk.Align.Start);
        note.SetValign(Gtk.Align.Start);
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        box.Append(control);
        box.Append(note);
        return box;
    }

    // Top-align a label so it lines up with the first line of a multi-line
    // value beside it, keeping the grid's fixed label width and one control height.
    public static void Top(Gtk.Label label)
    {
        label.SetValign(Gtk.Align.Start);
        // Height is one field height, so a single-line label still lines up with single-height
        // controls.
        label.SetSizeRequest(FormStyle.Sheet.LabelWidth, FormStyle.Sheet.FieldHeight);
    }

    // A muted, start-aligned value label.
    public static Gtk.Label MutedValue(string text = "")
    {
        var label = Gtk.Label.New(text);
        label.SetXalign(0f);
        label.AddCssClass("rs-form-sublabel");
        return label;
    }

    // Progress rows shared by Collect and Overlay: the sheet margins and
    // outer spacing, the step line and bar at row height, and the standard
    // 80px Cancel button end-aligned under them.
    public static Gtk.Box Progress(Gtk.Label line, Gtk.ProgressBar bar, Gtk.Button cancel)
    {
        var sheet = FormStyle.Sheet;
        line.SetXalign(0f);
        line.SetValign(Gtk.Align.Center);
        line.SetSizeRequest(-1, sheet.FieldHeight);
        var top = Gtk.Box.New(Gtk.Orientation.Vertical, sheet.RowSpacing);
        top.Append(line);
        bar.SetHexpand(true);
        top.Append(bar);
        cancel.SetHalign(Gtk.Align.End);
        cancel.SetSizeRequest(80, -1);
        return FormGrid.SheetContent([top, cancel]);
    }

    // An error line or a note: a wrapping dim label, start-aligned.
    public static Gtk.Label Note(string text = "", int maxChars = 0)
    {
        var label = Gtk.Label.New(text);
        label.SetXalign(0f);
        label.SetWrap(true);
        if (maxChars > 0) label.SetMaxWidthChars(maxChars);
        label.AddCssClass("rs-dim");
        return label;
    }
}
