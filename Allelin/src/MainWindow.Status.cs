/*
 * Builds and refreshes the window's status band, a single row of labels and buttons inside a
 * horizontally scrolling holder. BuildStatusBar appends the cells in their on-screen order and
 * hooks two kinds of change notice: a change in the band's visible width, and a new label on any
 * text cell. Either notice respaces the band and queues a refit. UpdateStatusBar recomputes each
 * cell's text, visibility and sensitivity from the window's state, then queues the same refit.
 * SetBandPieces and PieceInk together lay out the joined notes so that each gap between them has
 * an even width.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// Builds the status band: sheet, label, scale, form and notes on the left,
    /// sync, selection, trial, presence and help on the right, all in a
    /// scroller that refits the band as its width or any text changes.
    void BuildStatusBar()
    {
        _statusBar.AddCssClass("rs-statusbar");
        _statusSheet.SetTooltipText("The sheet on screen and how many the document has");
        _statusLabel.SetTooltipText("The sheet's label and title (Sheet Index)");
        _statusExtra.SetTooltipText("The comparison, batch or note in progress");
        _statusSelection.SetTooltipText("How many markups are selected");
        _statusSync.SetTooltipText("Sync: whether this document is up to date with its project");
        A11y.Role(_statusBar, AccessibleRole.Group);
        _statusSheet.SetXalign(0f);
        _statusSheet.SetEllipsize(Pango.EllipsizeMode.End);
        _statusForm.SetEllipsize(Pango.EllipsizeMode.End);
        _statusSheet.AddCssClass("rs-band-strong");
        _statusBar.Append(_statusSheet);
        BuildSheetNav();
        _statusLabel.SetEllipsize(Pango.EllipsizeMode.End);
        _statusLabel.SetXalign(0f);
        _statusBar.Append(_statusLabel);
        _statusScale = TextButton("", "The sheet's scale — click to calibrate", () => ActivateToolAsync("calibrate", false));
        _statusScale.AddCssClass("rs-band-scale");
        _statusScale.SetValign(Align.Center);
        if (_statusScale.GetChild() is Gtk.Label scaleText) scaleText.SetEllipsize(Pango.EllipsizeMode.End);
        _statusBar.Append(_statusScale);
        _statusBar.Append(_statusForm);
        _statusExtra.SetEllipsize(Pango.EllipsizeMode.End);
        _statusExtra.SetXalign(0f);
        _statusBar.Append(_statusExtra);
        // An expanding empty box between the left cells and the right-hand group, so the
        // right-hand group is pushed to the far edge when there is spare width.
        var spring = Gtk.Box.New(Orientation.Horizontal, 0);
        spring.SetHexpand(true);
        _statusBar.Append(spring);
        _statusSync.AddCssClass("rs-band-muted");
        _statusSync.SetVisible(false);
        _bandSelection.Append(_statusSync);
        _statusSelection.AddCssClass("rs-band-muted");
        _statusSelection.SetVisible(false);
        _bandSelection.Append(_statusSelection);
        _statusBar.Append(_bandSelection);
        _trialButton = Gtk.Button.NewWithLabel("");
        _trialButton.AddCssClass("flat");
        _trialButton.AddCssClass("rs-trial");
        _trialButton.SetValign(Align.Center);
        _trialButton.SetMarginStart(BandGlyphGap);
        _trialButton.SetTooltipText("Your free trial: click for license options");
        _trialButton.OnClicked += (_, _) => LicenseWindow.ShowShared(Window);
        _statusBar.Append(_trialButton);
        BuildPresence();
        _statusBar.Append(_bandPresence);
        _statusBar.Append(_bandGlyphsStart);
        var help = Gtk.Button.NewWithLabel("?");
        help.AddCssClass("flat");
        help.AddCssClass("rs-band-help");
        help.SetValign(Align.Center);
        help.SetMarginStart(BandGlyphGap);
        help.SetFocusOnClick(false);
        help.SetTooltipText("Keyboard Shortcuts (Ctrl+/)");
        A11y.Label(help, AccessibleText.Button("Keyboard Shortcuts", "Ctrl+/"), "Show every keyboard shortcut");
        help.OnClicked += (_, _) =>
        {
            Toolbar("help.keyboardShortcuts");
            ToggleKeyboardShortcuts();
        };
        _statusBar.Append(help);
        _bandHelp = help;
        _statusBar.Append(BuildBandGroup());
        // Horizontal policy External lets the band scroll without showing a scrollbar, and Never
        // keeps it to one row; the natural-height setting makes the holder as tall as the band.
        _bandScroller = Gtk.ScrolledWindow.New();
        _bandScroller.SetPolicy(PolicyType.External, PolicyType.Never);
        _bandScroller.SetPropagateNaturalHeight(true);
        _bandScroller.SetChild(_statusBar);
        // The horizontal adjustment's page size is the visible width, so a resize of the holder
        // notifies here and the band is fitted again.
        _bandScroller.GetHadjustment().OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "page-size") QueueFitBand();
        };
        // Each text cell reports a new "label" through notify, so any text change respaces and
        // refits the band.
        foreach (Widget cell in new Widget[] { _statusSheet, _statusLabel, _statusScale, _statusForm, _statusExtra, _sheetMiss, _statusSync, _statusSelection })
            cell.OnNotify += (sender, e) =>
            {
                if (e.Pspec.GetName() == "label") BandTextChanged(sender);
            };
    }

    void BandTextChanged(GObject.Object text)
    {
        // Label notices can arrive while BuildStatusBar is still running, before the scroller or
        // band group exist, and also after close; those notices are ignored.
        if (_closed || _bandScroller == null || _bandGroup == null) return;
        if (text is Widget w && Same(w, _statusSheet))
            _statusSheet.SetSizeRequest(-1, -1); // the region-ready notice may add words
        SpaceBand();
        QueueFitBand();
    }

    /// Sets the band's text from pieces split on an em space and thin space:
    /// they're joined by plain spaces, and each space is shaped so the gap
    /// measures the same 14 units from one piece's ink to the next one's.
    static void SetBandPieces(Gtk.Label label, string text)
    {
        // The em space followed by a thin space is the separator that UpdateStatusBar joins the
        // notes with; RemoveEmptyEntries drops empty runs between separators.
        string[] pieces = text.Split("\u2003\u2009", StringSplitOptions.RemoveEmptyEntries);
        string joined = string.Join(" ", pieces);
        // Setting the label only when it differs avoids a "label" notify, and so a respace and
        // refit, on every refresh.
        if (label.GetLabel() != joined) label.SetLabel(joined);
        var attrs = Pango.AttrList.New();
        // Pango measures in units of 1/1024 of a point, which is what PieceInk returns.
        const int pangoScale = 1024;
        int at = 0;
        // One gap for each pair of neighbouring pieces: three pieces give two shaped spaces.
        for (int i = 0; i + 1 < pieces.Length; i++)
        {
            // Pango attribute indices are UTF-8 byte offsets, so after this line `at` points at
            // the space that follows piece i.
            at += Encoding.UTF8.GetByteCount(pieces[i]);
            int trailing = PieceInk(label, pieces[i]).Right;
            var next = PieceInk(label, pieces[i + 1]);
            // Example: a trailing bearing of 1024 and a next left bearing of 2048 give 14336 −
            // 1024 − 2048 = 11264 units. The ink-to-ink gap is then 14 points. The Y and Height
            // values copy the next piece's logical box so the line height stays the same.
            var logical = new Pango.Rectangle
            {
                X = 0,
                Y = next.Top,
                Width = Math.Max(0, (int)Math.Round(14d * pangoScale) - trailing - next.Left),
                Height = next.Height
            };
            // The shape attribute draws no ink and only reserves the logical width of the one
            // space byte it covers.
            var shape = Pango.Functions.AttrShapeNew(new Pango.Rectangle(), logical);
            shape.StartIndex = (uint)at;
            shape.EndIndex = (uint)(at + 1);
            attrs.Insert(shape);
            // Steps past the one-byte space to the start of the next piece.
            at++;
        }
        label.SetAttributes(attrs);
    }

    /// A piece's blank bearings left and right of its ink, and its logical top
    /// (from the baseline) and height, in Pango units.
    static (int Left, int Right, int Top, int Height) PieceInk(Gtk.Label label, string piece)
    {
        // The piece is laid out on its own with the label's font, separate from the label's own
        // text.
        var layout = label.CreatePangoLayout(piece);
        layout.GetExtents(out var ink, out var logical);
        int baseline = layout.GetBaseline();
        // A piece with no ink, such as blank text, has no bearings to subtract.
        if (ink.Width <= 0) return (0, 0, logical.Y - baseline, logical.Height);
        return (Math.Max(0, ink.X - logical.X),
                Math.Max(0, logical.X + logical.Width - (ink.X + ink.Width)),
                logical.Y - baseline,
                logical.Height);
    }

    /// Refreshes every cell of the status band.
    void UpdateStatusBar()
    {
        string sheetText = "";
        string extraText = "";
        if (_loaded)
        {
            // The sheet number shown is 1-based; page index 0 is "1".
            string number = (_pageIndex + 1).ToString(CultureInfo.InvariantCulture);
            string page = _model.LabelFor(_pageIndex);
            // A sheet label is used only when it is non-empty and is not just the sheet number.
            if (_pageLabel.Length > 0 && _pageLabel != number) page = _pageLabel;
            _statusSheet.SetLabel(BandRules.SheetPlace(_pageIndex, _pageCount, _bandShort));
            A11y.Label(_statusSheet, "Sheet, " + BandRules.SheetPlace(_pageIndex, _pageCount, false), "Click to type a sheet number or label and go there");
            // The label cell stays empty when the sheet's label is only its number, unless the
            // sheet has a title.
            if (page != number) sheetText = page;
            string title = _model.TitleFor(_pageIndex);
            if (!string.IsNullOrEmpty(title)) sheetText = SheetIndexText.Band(page, title);
            // Notes are joined by the separator that SetBandPieces splits on. A leading " · " is
            // removed first, so " · Comparing" becomes "Comparing", and empty notes are left out.
            extraText = string.Join("\u2003\u2009", new[]
                {
                    CompareStatus, BatchStatus, _fillNote, OrthoStatus, TextStyleBand, _rasterizeNote,
                    _editTextNote, _compactNote, _toolDefaultsNote, _cloudNote
                }
                .Select(s => s.StartsWith(" · ", StringComparison.Ordinal) ? s.Substring(3) : s)
                .Where(s => s.Length > 0));
        }
        else
            _statusSheet.SetLabel(_path == null ? _cloudNote : _openError ? "Couldn't open this drawing" : "Opening…");
        _statusLabel.SetLabel(sheetText);
        BandOwnerShows(sheetText.Length > 0, new Widget[] { _statusLabel });
        SetBandPieces(_statusExtra, extraText);
        BandOwnerShows(extraText.Length > 0, new Widget[] { _statusExtra });
        // An index past the model's pages counts as having no scale, as does a page that uses the
        // default scale.
        bool noScale = _pageIndex >= _model.PageCount || _model.UsesDefaultScale(_pageIndex);
        _statusScale.SetLabel(noScale ? "No scale" : ScaleText(_pageIndex));
        if (_statusScale.GetChild() is Gtk.Label scaleText && scaleText.GetEllipsize() != Pango.EllipsizeMode.End)
            scaleText.SetEllipsize(Pango.EllipsizeMode.End);
        A11y.Label(_statusScale, "Sheet scale, " + _statusScale.GetLabel(), null);
        // The scale cell shows on a loaded drawing when the sheet has a scale of its own, or in
        // Pro even when it reads "No scale".
        BandOwnerShows(_loaded && (!noScale || Edition.IsPro), new Widget[] { _statusScale });
        bool canCalibrate = EditionRules.Allowed(Command.Calibrate, Edition.IsPro);
        _statusScale.SetSensitive(canCalibrate);
        _statusScale.SetTooltipText(canCalibrate
            ? "The sheet's scale — click to calibrate"
            : "The sheet's scale. Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
        UpdateSheetNav();
        UpdateFormStatus();
        SpaceBand();
        // The right-hand text comes from the link under the pointer or the selection count, passed
        // through BandRightOrHint; when that text is empty the cell is hidden.
        string right = BandRightOrHint(Links.Band(_linkHover, Look.BandRight(null, _selection.Length)));
        _statusSelection.SetLabel(right);
        _statusSelection.SetVisible(right.Length > 0);
        _trialButton.SetVisible(Edition.InTrial);
        _trialButton.SetLabel(Edition.Trial.Label);
        A11y.Label(_trialButton, Edition.Trial.Label.Length > 0 ? Edition.Trial.Label : "Free trial", null);
        UpdateSyncStatus();
        UpdatePresence();
        QueueFitBand();
    }

    /// <summary>
    /// Respaces and refits the band without recomputing any cell's text, for when only the
    /// right-hand cells have changed.
    /// </summary>
    void UpdateBandRight()
    {
        SpaceBand();
        QueueFitBand();
    }
}
