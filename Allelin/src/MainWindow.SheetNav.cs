using System;
using Gdk;
using Gtk;
using Cairo;

namespace Allelin;

internal sealed partial class MainWindow
{
    private Button _sheetBack, _sheetForward;
    private bool _sheetEnding;
    private uint _sheetMissSource, _sheetShakeSource;
    private const uint KeyEscape = (uint)Gdk.Constants.KEY_Escape, KeyF2 = (uint)Gdk.Constants.KEY_F2;

    private void BuildSheetNav()
    {
        _statusSheet.SetTooltipText("Go to Sheet (Ctrl+Alt+G): click to type a sheet number or label");
        _statusSheet.AddCssClass("rs-band-link");
        _statusSheet.SetCursorFromName("pointer");
        A11y.Label(_statusSheet, "Sheet",
            "Click to type a sheet number or label and go there");
        var gesture = GestureClick.New();
        gesture.OnReleased += (_, _) => BeginSheetField();
        _statusSheet.AddController(gesture);

        _sheetField.AddCssClass("rs-band-field");
        _sheetField.SetPlaceholderText("Number or label");
        _sheetField.SetSizeRequest(104, -1);
        // Width-chars of 1 stops the entry's natural width from following its text, so the 104 px
        // request alone sets its width in the band.
        _sheetField.SetWidthChars(1); _sheetField.SetMaxWidthChars(1);
        _sheetField.SetValign(Align.Center);
        _sheetField.SetVisible(false);
        A11y.Label(_sheetField, "Go to sheet",
            "A sheet number or label; Enter goes there, Esc cancels");
        _sheetField.OnActivate += (_, _) => CommitSheetField();
        _sheetField.OnChanged += (_, _) => HideSheetMiss();
        var escape = EventControllerKey.New();
        // Capture phase lets Escape reach this handler before the entry acts on it; returning true
        // stops it there.
        escape.SetPropagationPhase(PropagationPhase.Capture);
        escape.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != KeyEscape) return false;
            EndSheetField();
            return true;
        };
        _sheetField.AddController(escape);
        var focus = EventControllerFocus.New();
        focus.OnLeave += (_, _) =>
        {
            // EndSheetField moves focus itself, which fires this leave; the flag keeps that from
            // queuing a second close.
            if (_sheetEnding) return;
            // 200 is the idle priority, so the check runs once focus has settled; returning false
            // runs it only once.
            GLib.Functions.IdleAdd(IdlePriority, () =>
            {
                // Focus that came back to the field, or landed inside it, keeps the field open.
                if (!_closed && !_sheetField.HasFocus
                    && !(Window.GetFocus()?.IsAncestor(_sheetField) ?? false))
                    EndSheetField();
                return false;
            });
        };
        _sheetField.AddController(focus);

        _sheetMiss.SetVisible(false);
        _sheetMiss.SetMarginStart(6);

        _sheetBack = SheetArrow("Previous Sheet (Ctrl+Up)", "Previous Sheet", "Ctrl+Up", -1);
        _sheetForward = SheetArrow("Next Sheet (Ctrl+Down)", "Next Sheet", "Ctrl+Down", 1);
        _sheetArrows.Append(_sheetBack);
        _sheetArrows.Append(_sheetForward);
        _sheetArrows.SetValign(Align.Center);

        _statusBar.Append(_sheetField);
        _statusBar.Append(_sheetMiss);
        _statusBar.Append(_sheetArrows);
    }

    // Fixed-size glyph in a flat button, with its accessible name registered
    // like any button's.
    private Button SheetArrow(string tip, string name, string keys, int step)
    {
        var glyph = DrawingArea.New();
        glyph.SetContentWidth(20);
        glyph.SetContentHeight(20);
        glyph.SetDrawFunc((_, cr, w, h) => DrawChevron(cr, w, h, step < 0));
        var button = Button.New();
        button.SetChild(glyph);
        button.AddCssClass("flat");
        button.AddCssClass("rs-band-arrow");
        // Clicking an arrow leaves keyboard focus where it was.
        button.SetFocusOnClick(false);
        button.SetTooltipText(tip);
        A11y.Label(button, AccessibleText.Button(name, keys));
        button.OnClicked += (_, _) =>
        {
            Toolbar(step < 0 ? "view.previousSheet" : "view.nextSheet");
            // The arrows are insensitive at either end (see UpdateSheetNav), so a click here stays
            // within the sheets.
            GoToSheet(_pageIndex + step);
        };
        return button;
    }

    private void UpdateSheetNav()
    {
        bool pages = _loaded && _pageCount > 0;
        _statusSheet.SetCursorFromName(pages ? "pointer" : "default");
        if (pages) _statusSheet.AddCssClass("rs-band-link"); else _statusSheet.RemoveCssClass("rs-band-link");
        _sheetBack.SetSensitive(pages && SheetJump.CanGoBack(_pageIndex, _pageCount));
        _sheetForward.SetSensitive(pages && SheetJump.CanGoForward(_pageIndex, _pageCount));
        _sheetArrows.SetVisible(pages && _sheetArrowsRoom);
        // With no document there is nothing to seek, so an open field is closed.
        if (!pages && _sheetField.GetVisible()) EndSheetField();
    }

    // Everything from the sheet slot rightward, in band order.
    private Widget[] BandLeftItems() =>
        [_statusSheet, _sheetField, _sheetMiss, _sheetArrows,
         _statusLabel, _statusScale, _statusForm, _statusExtra];

    private static void DrawChevron(Context cr, int width, int height, bool back)
    {
        // White is the fallback when the theme colour cannot be read.
        var ink = Theme.Rgb(Theme.For(Chrome.IsDark).BarForeground)
            ?? (255, 255, 255);
        double cx = width / 2.0, cy = height / 2.0;
        // For a 20×20 area going back: tip at x 7.75, wings at x 12.25, from y 5.75 to 14.25.
        double d = 2.25, span = 4.25;
        double tip = back ? cx - d : cx + d, wings = back ? cx + d : cx - d;
        cr.NewPath();
        cr.MoveTo(wings, cy - span);
        cr.LineTo(tip, cy);
        cr.LineTo(wings, cy + span);
        cr.SetSourceRgb(ink.Item1 / 255.0, ink.Item2 / 255.0, ink.Item3 / 255.0);
        cr.LineWidth = ChevronStroke;
        cr.LineCap = LineCap.Round;
        cr.LineJoin = LineJoin.Round;
        cr.Stroke();
    }

    // What you SEE between the left items is what it is: each visible item
    // gets the margin that leaves 14 px between its ink and its neighbour's,
    // the first sits 2 px in, and the items after the sheet field hug it
    // (6 for the miss note). Hidden items claim no gap.
    private void SpaceBand()
    {
        Widget? prev = null;
        foreach (var w in BandLeftItems())
        {
            if (!w.GetVisible()) continue;
            // For example, a trailing ink room of 1.2 and a leading room of 2 give 14 − 1.2 − 2 =
            // 10.8, which rounds to 11.
            int gap = prev is null ? (int)Math.Round(2 - InkRoom(w).Lead)
                : ReferenceEquals(prev, _sheetField)
                    ? (int)Math.Round((ReferenceEquals(w, _sheetMiss) ? 6.0 : 14.0) - InkRoom(w).Lead)
                    : (int)Math.Round(14 - InkRoom(prev).Trail - InkRoom(w).Lead);
            // Ink rooms wider than the target gap would give a negative margin, which GTK does not
            // accept.
            gap = Math.Max(0, gap);
            if (w.GetMarginStart() != gap) w.SetMarginStart(gap);
            if (w.GetMarginEnd() != 0) w.SetMarginEnd(0);
            prev = w;
        }
        // Sync and selection get a gap only when both are shown; otherwise the margin drops to 0.
        int selGap = _statusSync.GetVisible() && _statusSelection.GetVisible()
            ? Math.Max(0, (int)Math.Round(14 - InkRoom(_statusSync).Trail - InkRoom(_statusSelection).Lead))
            : 0;
        if (_statusSelection.GetMarginStart() != selGap)
            _statusSelection.SetMarginStart(selGap);
        SpaceBandGlyphs();
    }

    private void SpaceBandGlyphs()
    {
        SetGlyphGap(_trialButton, BandGlyphGap);
        SetGlyphGap(_splitSyncButton, BandGlyphGap);
        SetGlyphGap(_snapButton, BandGlyphGap);
        SetGlyphGap(_moonButton, BandGlyphGap);
        SetGlyphGap(_bandHelp, BandGlyphGap);
    }

    // A glyph's gap from the item before it, set only when it changes.
    private static void SetGlyphGap(Widget glyph, int gap)
    {
        if (glyph.GetMarginStart() != gap) glyph.SetMarginStart(gap);
    }

    // The empty room on each side of what a widget visibly draws, by Pango's
    // own ink measure: a Label reports its ink edges; the minimap reports its
    // label's edges plus a 3-px gap; the arrows report a fixed 7 px; the sheet
    // field and everything else report none.
    private (double Lead, double Trail) InkRoom(Widget w)
    {
        if (ReferenceEquals(w, _sheetArrows))
            return (7, 7);
        if (ReferenceEquals(w, _sheetField)) return (0, 0);
        if (ReferenceEquals(w, _statusScale))
        {
            // A minimap whose child is not a Label counts only the 3-px pad.
            var (cLead, cTrail) = _statusScale.GetChild() is Label l ? LabelInk(l) : (0, 0);
            return (3 + cLead, 3 + cTrail);
        }
        return w is Label la ? LabelInk(la) : (0, 0);
    }

    // Pango measures what the label will paint. When the label requests a
    // width narrower than its text and ellipsizes, the layout is ellipsized to
    // that width first, so the measure matches what is shown.
    private static (double Lead, double Trail) LabelInk(Label label)
    {
        var text = label.GetText();
        if (string.IsNullOrEmpty(text)) return (0, 0);
        var layout = label.CreatePangoLayout(text);
        var attrs = label.GetAttributes();
        if (attrs is not null) layout.SetAttributes(attrs);
        // Logical extents are in pixels here, while the ink extents below are in Pango units and
        // are divided by SCALE.
        layout.GetPixelExtents(out _, out var logical);
        label.GetSizeRequest(out int request, out _);
        if (request > 0 && request < logical.Width
            && label.GetEllipsize() != Pango.EllipsizeMode.None)
        {
            // SetWidth takes Pango units, so the pixel request is multiplied by SCALE.
            layout.SetWidth(request * Pango.Constants.SCALE);
            layout.SetEllipsize(label.GetEllipsize());
            layout.GetPixelExtents(out _, out logical);
        }
        layout.GetExtents(out var ink, out _);
        // Text with no ink, such as spaces only, claims no room.
        if (ink.Width <= 0) return (0, 0);
        double scale = Pango.Constants.SCALE;
        // A request wider than the text still takes up space: with 40 px of text, a 60 px request
        // and ink ending at 38, the trailing room is 22.
        double logW = Math.Max(logical.Width, request);
        double lead = ink.X / scale - logical.X;
        double trail = (ink.X + ink.Width) / scale - logical.X;
        return (Math.Max(0, lead), Math.Max(0, logW - trail));
    }

    private bool BeginSheetField()
    {
        // The field does not open without sheets or while the band is not drawn; false tells the
        // caller nothing happened.
        if (!_loaded || _pageCount <= 0 || _bandScroller is null
            || !_bandScroller.IsDrawable()) return false;
        if (!_sheetField.GetVisible())
        {
            _sheetField.SetText(SheetJump.Start(_pageIndex, _model.LabelFor(_pageIndex)));
            // The field takes the sheet label's place in the band.
            _statusSheet.SetVisible(false);
            _sheetField.SetVisible(true);
            QueueFitBand();
        }
        _sheetField.GrabFocus();
        // Everything is selected, so typing replaces the seeded sheet.
        _sheetField.SelectRegion(0, -1);
        return true;
    }

    private void CommitSheetField()
    {
        var text = _sheetField.GetText();
        if (string.IsNullOrWhiteSpace(text)) { EndSheetField(); return; }
        switch (SheetJump.Find(text, _pageCount, _model.LabelFor))
        {
            case int index:
                Toolbar("view.goToSheet");
                // Closing first hands focus to the document (if the field held it) before the jump
                // runs.
                EndSheetField();
                GoToSheet(index);
                return;
            case null:
                string miss = SheetJump.Miss(text);
                _sheetMiss.SetLabel(miss);
                _sheetMiss.SetVisible(true);
                // Screen readers get the miss through the field's description; HideSheetMiss puts
                // the usual one back.
                A11y.Description(_sheetField, miss);
                // Any pending hide is cancelled, so a repeated miss stays up the full 2.5 s.
                if (_sheetMissSource != 0) GLib.Functions.SourceRemove(_sheetMissSource);
                _sheetMissSource = GLib.Functions.TimeoutAdd(0, 2500, () =>
                { _sheetMissSource = 0; HideSheetMiss(); return false; });
                QueueFitBand();
                _sheetField.SelectRegion(0, -1); // typing replaces the whole miss (#37)
                Shake();
                break;
        }
    }

    // A short horizontal shake on a miss, done by shifting the field's
    // margins; its own margins come back at the end.
    private void Shake()
    {
        // Only one shake runs at a time, and none runs with animations off.
        if (!Chrome.AnimationsEnabled || _sheetShakeSource != 0) return;
        int step = 0;
        // The band's own margins are saved so each way out restores them.
        int start = _sheetField.GetMarginStart(), end = _sheetField.GetMarginEnd();
        // A base of 6 on both sides keeps every offset clamped to ±6 non-negative; start plus end
        // stays 12 while the shake runs.
        _sheetField.SetMarginStart(6); _sheetField.SetMarginEnd(6);
        _sheetShakeSource = GLib.Functions.TimeoutAdd(0, 40, () =>
        {
            // The shake ends when the sequence runs out, the window closes or the field is hidden,
            // and each exit restores the margins.
            if (_closed || step >= SheetJump.Shake.Count || !_sheetField.GetVisible())
            {
                _sheetField.SetMarginStart(start); _sheetField.SetMarginEnd(end);
                _sheetShakeSource = 0; return false;
            }
            int offset = Math.Clamp(SheetJump.Shake[step++], -6, 6);
            _sheetField.SetMarginStart(6 + offset);
            _sheetField.SetMarginEnd(6 - offset);
            return true;
        });
    }

    // Hides the miss note and cancels its timeout.
    private void HideSheetMiss()
    {
        if (_sheetMissSource != 0) { GLib.Functions.SourceRemove(_sheetMissSource); _sheetMissSource = 0; }
        // The timeout is cleared even when the note is already hidden.
        if (!_sheetMiss.GetVisible()) return;
        _sheetMiss.SetVisible(false);
        // This text has to match the description set in BuildSheetNav.
        A11y.Description(_sheetField, "A sheet number or label; Enter goes there, Esc cancels");
        QueueFitBand();
    }

    // Field off, page number back. Focus moves to the document only if it
    // was the field's (#38): a seek ending under the mouse must not take
    // keyboard focus from typing elsewhere in the window.
    private void EndSheetField()
    {
        // The flag blocks re-entry while focus changes below fire handlers that call back in.
        if (!_sheetField.GetVisible() || _sheetEnding || _closed) return;
        _sheetEnding = true;
        try
        {
            // Focus is read before the field is hidden, because hiding it moves focus.
            var focus = Window.GetFocus();
            bool fieldFocused = focus is not null
                && (ReferenceEquals(focus, _sheetField) || focus.IsAncestor(_sheetField));
            HideSheetMiss();
            _sheetField.SetVisible(false);
            _statusSheet.SetVisible(true);
            if (fieldFocused) _web.GrabFocus();
        }
        finally { _sheetEnding = false; }
        QueueFitBand();
    }
}
