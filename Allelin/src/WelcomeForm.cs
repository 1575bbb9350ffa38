/*
 * Draws a borderless welcome window by hand and routes every open request from it to the shared
 * window context. The constructor wires the child controls, key shortcuts, drag-and-drop and
 * recent-item events to a small set of actions that all end in `_context.OpenFromWelcome` with
 * this form as owner. It also subscribes to the static recents, settings and edition change
 * events, and unsubscribes when the form closes. `LayoutWelcome` places every control in point
 * units scaled by `DeviceDpi / 96` and decides whether the beta and sample cards show. It caches
 * that decision in `_beta` and `_sample`, which `OnPaint` reads so the painted cards match the
 * laid-out links. Colours come from `Chrome` on each `ApplyColors` call and each paint, and a
 * fader driven by a stopwatch and a 15 ms timer animates the drop-zone highlight.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
namespace Allelin;
/// <summary>The Welcome window (docs/welcome.md): drawn by hand, matching the macOS app pixel for
/// pixel. Every colour resolves from <see cref="Chrome"/> at paint time, so the blue print follows
/// edits and the system theme live.</summary>
internal sealed class WelcomeForm : Form
{
    /// <summary>
    /// Receives every open request plus the sync-join and bug-report actions; this form is passed
    /// along so dialogs and new windows can be parented to it.
    /// </summary>
    private readonly MultiWindowContext _context;
    private readonly WelcomeButton _openPdf = new(WelcomeButton.Kind.Primary, "\uE8A5", "Open PDF…", "Ctrl+O");
    private readonly WelcomeButton _openFolder = new(WelcomeButton.Kind.Secondary, "\uE8B7", "Open Folder as Set…", "Ctrl+Shift+O");
    /// <summary>
    /// Mirrors `AppSettings.ShowWelcomeAtLaunch` in both directions: the constructor loads it,
    /// `CheckedChanged` writes it, and `OnSettingsChanged` reloads it when the setting changes
    /// elsewhere.
    /// </summary>
    private readonly CheckBox _showAtLaunch = new() { Text = "Show this window at launch", AutoSize = false, FlatStyle = FlatStyle.System };
    private readonly Label _profile = new() { AutoSize = false, AutoEllipsis = true, UseMnemonic = false };
    private readonly RecentGrid _grid = new();
    /// <summary>
    /// The badge is set when the edition is not Pro; `OnEditionChanged` recomputes the same
    /// expression and re-lays out, because the badge changes the link's measured width.
    /// </summary>
    private readonly WelcomeLink _join = new("Join a sync server…", "\uE968", true, Edition.IsPro ? null : "LICENSE");
    private readonly WelcomeLink _guide = new("User Guide");
    private readonly WelcomeLink _notes = new("Release Notes");
    private readonly WelcomeLink _betaGuide = new("Beta guide");
    private readonly WelcomeLink _betaReport = new("Report a Bug…");
    private readonly WelcomeLink _betaWhatsNew = new("What’s new");
    /// <summary>
    /// Bound to `AppSettings.BetaCardHidden`; the `CheckedChanged` handler skips the write when the
    /// box already matches the setting.
    /// </summary>
    private readonly CheckBox _betaHide = new() { Text = "Don’t show again", AutoSize = false, FlatStyle = FlatStyle.System };
    // Create-once card (docs/sample-set.md): opens the bundled RC review set for hands-on feedback.
    private readonly WelcomeLink _sampleDrawing = new("Open the sample drawing");
    private readonly WelcomeLink _sampleSet = new("Open the sample set");
    /// <summary>
    /// Null when no sample bundle sits beside the executable; the sample card then never shows, and
    /// `OpenSample` returns without doing anything.
    /// </summary>
    private readonly string? _sampleRoot = SampleSet.BundledRoot(AppContext.BaseDirectory);
    /// <summary>
    /// Set only by `LayoutWelcome` and read by `PaintPanel`, so cards are painted exactly when
    /// their links were made visible; `OnSettingsChanged` compares `_sample` with a fresh answer to
    /// detect a change.
    /// </summary>
    private bool _beta, _sample;
    private readonly GlyphButton _close = new(GlyphButton.Glyph.Close);
    private readonly ToolTip _tips = new() { ShowAlways = true };
    /// <summary>
    /// Holds the drop-zone highlight level as a function of time, read in milliseconds from
    /// `_clock`; `SetDropActive` sets its target to 1 or 0, and `PaintDropZone` reads the current
    /// value.
    /// </summary>
    private readonly Fader _drop = new(90);
    /// <summary>
    /// While the fader runs, each tick repaints only the drop-zone rectangle, so the animation
    /// costs one small invalidation about every 15 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _dropTimer = new() { Interval = 15 };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Loaded lazily in `OnPaint` at the current pixel size and released in `Dispose`.
    /// </summary>
    private Bitmap? _icon;
    /// <summary>
    /// Replaced as a whole rather than changed in place; every control that holds it gets the new
    /// instance through `LayoutWelcome`.
    /// </summary>
    private WelcomeFonts _fonts;

    public WelcomeForm(MultiWindowContext context)
    {
        _context = context;
        Text = "Welcome to Allelin PDF";
        FormBorderStyle = FormBorderStyle.None;        // the hand-drawn window: shadow, no chrome
        StartPosition = FormStartPosition.Manual;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = true;
        KeyPreview = true;
        AllowDrop = true;                              // macOS parity: drop onto the whole window
        // All sizes are scaled by hand through `Px` and `Scaled`, so the framework must not scale
        // the bounds a second time.
        AutoScaleMode = AutoScaleMode.None;
        // `UserPaint` together with `AllPaintingInWmPaint` sends all drawing through `OnPaint`
        // into the double buffer, avoiding a separate background erase; `ResizeRedraw` repaints
        // the whole surface on resize.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch { /* icon is garnish */ }
        // Must exist before `LayoutWelcome` runs, because layout hands these fonts to every child
        // and measures links with them.
        _fonts = new WelcomeFonts(DeviceDpi);

        _openPdf.Click += (_, _) => OpenPdf();
        _openFolder.Click += (_, _) => OpenFolder();
        _showAtLaunch.Checked = AppSettings.ShowWelcomeAtLaunch;
        // When `OnSettingsChanged` later assigns the same value, `CheckBox` raises no
        // `CheckedChanged`, so this write does not loop.
        _showAtLaunch.CheckedChanged += (_, _) => AppSettings.ShowWelcomeAtLaunch = _showAtLaunch.Checked;
        _join.Click += (_, _) => _context.JoinSyncFromWelcome(this);
        // Guide → the HTML manual shipped beside the exe, the web copy when none ships (WelcomeText).
        _guide.Click += (_, _) => OpenBundled(WelcomeText.UserGuideFiles, "https://www.vendor.example/software/allelin/docs/");
        _notes.Click += (_, _) => OpenBundled(WelcomeText.ReleaseNotesFiles, "https://www.vendor.example/software/allelin/#whats-new");
        _betaGuide.Click += (_, _) => OpenBundled(WelcomeText.BetaGuideFiles, "https://www.vendor.example/software/allelin/docs/");
        _betaReport.Click += (_, _) => _context.ReportBugFromWelcome();
        _betaWhatsNew.Click += (_, _) => OpenBundled(WelcomeText.WhatsNewFiles, "https://www.vendor.example/software/allelin/#whats-new");
        _betaHide.Checked = AppSettings.BetaCardHidden;
        // Writes the setting, then re-lays out, because the beta card's visibility changes the
        // grid's offset and height as well as which links show.
        _betaHide.CheckedChanged += (_, _) =>
        {
            if (_betaHide.Checked == AppSettings.BetaCardHidden) return;   // settings-sync echo
            AppSettings.BetaCardHidden = _betaHide.Checked;
            LayoutWelcome();
        };
        _sampleDrawing.Click += (_, _) => OpenSample(drawing: true);
        _sampleSet.Click += (_, _) => OpenSample(drawing: false);
        _close.Click += (_, _) => Close();     // the bail-out for a launch screen
        _close.AccessibleName = "Close";
        _close.Backdrop = () => Chrome.Canvas;   // the window is drawn by hand — no panel to match
        _tips.SetToolTip(_close, "Close (Esc)");
        // The grid only raises requests; opening and removing recent items are handled by this
        // form.
        _grid.OpenItem += OpenRecent;
        _grid.RemoveItem += RemoveRecent;
        Controls.AddRange([_openPdf, _openFolder, _showAtLaunch, _profile, _grid,
            _join, _guide, _notes, _betaGuide, _betaReport, _betaWhatsNew, _betaHide,
            _sampleDrawing, _sampleSet, _close]);
        // `AcceptDrops` recurses into each child's own children, so a drag over any part of the
        // window reaches the same four handlers.
        foreach (Control child in Controls) AcceptDrops(child);
        // Keeps repainting the drop zone until the fader reports it has finished, then stops
        // itself; `SetDropActive` restarts it.
        _dropTimer.Tick += (_, _) =>
        {
            Invalidate(DropZoneRect());
            if (!_drop.Running(_clock.Elapsed.TotalMilliseconds)) _dropTimer.Stop();
        };
        // These are shared static events, so the `FormClosed` handler below detaches them and each
        // handler also checks `IsDisposed`.
        RecentsStore.Shared.Changed += OnRecentsChanged;
        AppSettings.Changed += OnSettingsChanged;
        Edition.Changed += OnEditionChanged;
        // Refresh when the user returns to this window (matches the app, which reloads on open).
        Activated += (_, _) => Reload();
        FormClosed += (_, _) =>
        {
            RecentsStore.Shared.Changed -= OnRecentsChanged;
            AppSettings.Changed -= OnSettingsChanged;
            Edition.Changed -= OnEditionChanged;
        };
        // Layout runs first because it sets fonts, bounds and the card flags; `ApplyColors` and
        // `Reload` then invalidate regions computed from that same layout.
        LayoutWelcome();
        ApplyColors();
        Reload();
        ShowProfile();
    }

    // ---- P/Invoke ----------------------------------------------------------

    // Drop shadow: CS_DROPSHADOW on the class gives the rounded window the system shadow it got on
    // macOS (the caption-less window has no shadow from a title bar to suggest it).
    private const int CsDropShadow = 0x00020000;
    /// <summary>
    /// DWM corner-preference attribute and its rounded value, applied in `OnHandleCreated`.
    /// </summary>
    private const int DwmwaWindowCornerPreference = 33, DwmwcpRound = 2;
    /// <summary>
    /// Sending a non-client left-button press with a caption hit-test makes the system run its
    /// normal window-move loop, as if the press landed on a title bar.
    /// </summary>
    private const int WmNcLButtonDown = 0x00A1, HtCaption = 2;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    protected override CreateParams CreateParams
    {
        // Adds the shadow bit to the window class style each time the handle is created.
        get { var p = base.CreateParams; p.ClassStyle |= CsDropShadow; return p; }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ActiveControl = _openPdf;   // macOS defaultButtonCell
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The return code from `DwmSetWindowAttribute` is not checked; only a missing DLL or entry
        // point is caught.
        try
        {
            int round = DwmwcpRound;
            DwmSetWindowAttribute(Handle, DwmwaWindowCornerPreference, ref round, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        { /* pre-11: square corners */ }
    }

    /// <summary>Brings the window up centred on the screen under the pointer, or to the front if it
    /// is already showing.</summary>
    public void ShowCentered()
    {
        // Reloads first, so the recent list is current even when the window is already showing and
        // only needs to be raised.
        Reload();
        if (!Visible)
        {
            // Centres on the working area of the screen under the pointer. For example, a
            // 1920×1040 work area at the origin and a 760×480 window give a location of (580,
            // 280).
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            Show();
        }
        // Restores a minimized window so that `Activate` brings it back into view.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            // Escape always closes, even when a child control has focus.
            case Keys.Escape:
                Close();
                return true;
            case Keys.Enter:
                // Enter opens the file dialog only when no child has focus; otherwise it falls
                // through to the base class, so a focused button or link handles it.
                if (ActiveControl == null || ActiveControl == this)
                {
                    OpenPdf();
                    return true;
                }
                break;
            case Keys.Control | Keys.O:
                OpenPdf();
                return true;
            case Keys.Control | Keys.Shift | Keys.O:
                OpenFolder();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // Caption-less: a press on the canvas drags the window like a title bar.
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button drags. `OnMouseDown` fires only for presses on the form's own
        // surface, so presses on child controls keep their normal behaviour.
        if (e.Button != MouseButtons.Left) return;
        try
        {
            // Releasing capture first lets the system take the mouse for the move loop started by
            // the message below.
            ReleaseCapture();
            SendMessage(Handle, WmNcLButtonDown, HtCaption, IntPtr.Zero);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        { /* no user32 (Mono): the window stays where it is */ }
    }

    void OnDpiChanged(DpiChangedEventArgs e)
    {
        _fonts.Dispose();
        _fonts = new WelcomeFonts(e.DeviceDpiNew);
        _icon?.Dispose();
        _icon = null;
        LayoutWelcome();
    }

    // ---- Layout (geometry in points, DPI-scaled here) ----------------------

    private float S => DeviceDpi / 96f;
    /// <summary>
    /// Converts points to pixels and rounds. For example, at 144 DPI, `S` is 1.5, so `Px(760)` is
    /// 1140 and `Px(480)` is 720.
    /// </summary>
    private int Px(double v) => (int)Math.Round(v * S);
    private RectangleF Scaled(LookRect r) => new((float)(r.X * S), (float)(r.Y * S), (float)(r.Width * S), (float)(r.Height * S));
    private Rectangle Round(LookRect r) => Rectangle.Round(Scaled(r));

    private void LayoutWelcome()
    {
        // The client area is fixed at 760×480 points; nothing else in the form resizes it.
        ClientSize = new Size(Px(760), Px(480));
        foreach (Control c in new Control[] { _openPdf, _openFolder, _grid, _join, _guide, _notes })
            c.Font = _fonts.Body;
        _openPdf.Fonts = _openFolder.Fonts = _join.Fonts = _guide.Fonts = _notes.Fonts = _grid.Fonts = _fonts;
        _betaGuide.Fonts = _betaReport.Fonts = _betaWhatsNew.Fonts = _fonts;
        _sampleDrawing.Fonts = _sampleSet.Fonts = _fonts;
        // The card decisions are made once here and cached for painting; `Shift` and
        // `GridHeightFor` below depend on both.
        _beta = WelcomeText.ShowsBetaCard(AppSettings.BetaCardHidden);
        _sample = SampleSet.ShowsCard(AppSettings.SampleCardHidden, _sampleRoot != null);

        _openPdf.Bounds = Round(WelcomeLayout.OpenPdf);
        _openFolder.Bounds = Round(WelcomeLayout.OpenFolder);
        _showAtLaunch.Font = _fonts.Small;
        _showAtLaunch.Bounds = Round(WelcomeLayout.ShowAtLaunch);
        _profile.Font = _fonts.Small;
        _profile.Bounds = Round(WelcomeLayout.Profile);
        var panel = WelcomeLayout.Panel;
        double shift = WelcomeLayout.Shift(_beta, _sample);
        // Insets the grid 1pt on each side so it sits inside the panel's hairline border, and 40pt
        // down for the caption row, plus the room the cards take.
        _grid.Bounds = Round(new LookRect(panel.X + 1, panel.Y + 40 + shift,
            panel.Width - 2, WelcomeLayout.GridHeightFor(_beta, _sample)));

        var card = WelcomeLayout.BetaCard;
        double x = card.X + 4, y = card.Y + 48;   // card row 2: the links, side by side
        foreach (var link in new[] { _betaGuide, _betaReport, _betaWhatsNew })
        {
            // `PreferredWidth` is in pixels, so it is divided by `S` to get points, and `Round`
            // scales it back. For example, at S=1.5 a 90px link becomes 60pt, and the next link
            // starts 62pt further right.
            double w = link.PreferredWidth / S;
            link.Bounds = Round(new LookRect(x, y, w, 28));
            x += w + 2;
            // Hidden links still receive bounds, so showing the card later needs only a visibility
            // change plus this same layout pass.
            link.Visible = _beta;
        }
        // Sample card — same two-row layout, sitting under the beta card's space.
        var sample = WelcomeLayout.SampleCard(_beta);
        // The sample links sit 28pt below the card top, leaving the first row for the headline
        // that `PaintSampleCard` draws.
        double sx = sample.X + 4, sy = sample.Y + 28;
        foreach (var link in new[] { _sampleDrawing, _sampleSet })
        {
            double w = link.PreferredWidth / S;
            link.Bounds = Round(new LookRect(sx, sy, w, 28));
            sx += w + 2;
            link.Visible = _sample;
        }
        _betaHide.Font = _fonts.Small;
        _betaHide.Visible = _beta;
        // The checkbox is 128pt wide and right-aligned 10pt inside the beta card's right edge,
        // beside the links on the card's second row.
        _betaHide.Bounds = Round(new LookRect(card.Right - 128 - 10, card.Y + 53, 128, 18));
        // `panel.Bottom - 49` is the divider line that `PaintPanel` draws, and the extra 11pt
        // places the 28pt-tall footer links within the 49pt band below it.
        double rowY = panel.Bottom - 49 + 11;   // footer row
        _join.Bounds = Round(new LookRect(panel.X + 21, rowY,
            _join.PreferredWidth / S, 28));
        // Measured footer links, right-aligned: notes last, guide before it.
        double noW = _notes.PreferredWidth / S, guideW = _guide.PreferredWidth / S;
        _notes.Bounds = Round(new LookRect(panel.Right - 21 - noW, rowY, noW, 28));
        // Sits 4pt left of the notes link. For example, with a panel right of 740, a notes width
        // of 80 and a guide width of 70, notes starts at 639 and guide at 565.
        _guide.Bounds = Round(new LookRect(panel.Right - 21 - noW - 4 - guideW,
            rowY, guideW, 28));
        // Placed in pixels directly through `Px`, as a 22pt square 10pt in from the top-left
        // corner.
        _close.Bounds = new Rectangle(Px(10), Px(10), Px(22), Px(22));
        // Passing true also repaints the children, which picked up new fonts and bounds.
        Invalidate(true);
    }

    private void ApplyColors()
    {
        // Called again from `OnSettingsChanged`, so a theme change reaches the child controls'
        // colours; the hand-painted parts read `Chrome` themselves in `OnPaint`.
        BackColor = Chrome.Canvas;
        _showAtLaunch.BackColor = Chrome.Canvas;
        _showAtLaunch.ForeColor = Chrome.TextMuted;
        _profile.BackColor = Chrome.Canvas;
        _profile.ForeColor = Chrome.TextFaint;
        _grid.BackColor = Chrome.Surface;
        // The footer links sit on the panel surface, while the card links below use the card fill
        // so they blend into the painted card.
        foreach (Control c in new Control[] { _join, _guide, _notes }) c.BackColor = Chrome.Surface;
        foreach (Control c in new Control[] { _betaGuide, _betaReport, _betaWhatsNew, _sampleDrawing, _sampleSet })
            c.BackColor = Chrome.BetaCardBack;   // border is painted in OnPaint
        _betaHide.BackColor = Chrome.BetaCardBack;
        _betaHide.ForeColor = Chrome.TextMuted;
        foreach (Control c in new Control[] { _openPdf, _openFolder, _close }) c.BackColor = Chrome.Canvas;
        Invalidate(true);
    }

    private void ShowProfile()
    {
        string? label = ProfileText.WelcomeLabel(AppSettings.ActiveProfile, AppSettings.ProfileFirm);
        string? standards = Standards.Readout;
        // Joins both parts with a spaced dot, giving "label  ·  standards". When both are null,
        // the label is hidden and its text is emptied.
        if (standards != null) label = label == null ? standards : label + "  ·  " + standards;
        _profile.Text = label ?? "";
        _profile.Visible = label != null;
        // An empty tooltip string shows nothing, so there is no tooltip when no firm profile path
        // is set.
        _tips.SetToolTip(_profile,
            AppSettings.FirmProfilePath.Length > 0 ? "Firm profile: " + AppSettings.FirmProfilePath : "");
    }

    private void OnSettingsChanged()
    {
        // The guard is needed because the event is static and can be raised after this form has
        // been disposed.
        if (IsDisposed) return;
        _showAtLaunch.Checked = AppSettings.ShowWelcomeAtLaunch;
        // Assigns only on a real difference, together with the echo check in the checkbox handler.
        if (_betaHide.Checked != AppSettings.BetaCardHidden) _betaHide.Checked = AppSettings.BetaCardHidden;
        // Re-lays out only when the sample card's visibility would change; otherwise colours and
        // the profile line refresh without moving anything.
        if (_sample != SampleSet.ShowsCard(AppSettings.SampleCardHidden, _sampleRoot != null))
            LayoutWelcome();   // the sample card appears or hides (docs/sample-set.md)
        ApplyColors();
        ShowProfile();
    }

    private void OnEditionChanged()
    {
        if (IsDisposed) return;
        // The badge changes the link's measured width, so layout must run again for the footer
        // bounds.
        _join.Badge = Edition.IsPro ? null : "LICENSE";
        LayoutWelcome();
    }

    private void OnRecentsChanged()
    {
        if (IsDisposed) return;
        // The recents store may raise its event from another thread, so the reload is marshalled
        // onto the UI thread; the disposed check comes first, because `InvokeRequired` and
        // `BeginInvoke` need a live handle.
        if (InvokeRequired) { BeginInvoke(Reload); return; }
        Reload();
    }

    private void Reload()
    {
        if (IsDisposed) return;
        _grid.SetItems(RecentsStore.Shared.ShownItems);
        // Repaints only the panel, where the grid and the painted item count live.
        Invalidate(Round(WelcomeLayout.Panel));
    }

    /// <summary>
    /// Inflated by 2pt on each side so the repaint also covers the antialiased edge of the dashed
    /// stroke.
    /// </summary>
    private Rectangle DropZoneRect() => Rectangle.Inflate(Round(WelcomeLayout.DropZone), Px(2), Px(2));

    // ---- Painting: the blue print ------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Chrome.Canvas);          // clear wins over any wrapper's theme
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;   // the macOS PNG scale
        bool dark = Chrome.IsDark;
        PaintBlueprint(g, dark);
        // The icon is sized to the icon box at the current DPI. A failed load returns null,
        // nothing is drawn, and the next paint tries again.
        _icon ??= LoadIcon(Px(WelcomeLayout.Icon.Width));
        if (_icon != null) g.DrawImage(_icon, Round(WelcomeLayout.Icon));
        // Allelin PDF — the brand type, left-aligned in its box.
        TextRenderer.DrawText(g, "Allelin PDF", _fonts.Name, Round(WelcomeLayout.Name),
            Chrome.Text, TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
        // Edition pill, then the version beside it.
        string pill = WelcomeText.EditionPill(Edition.IsPro && !Edition.InTrial, Edition.InTrial);
        // Pill width is the tracked text width plus 14pt, which `DrawTracked` splits evenly as
        // side padding by centring.
        float pillW = TrackedWidth(g, pill, _fonts.Pill, 0.9) + Px(14);
        var pillBox = new RectangleF(Px(30), Px(166), pillW, Px(18));
        Chrome.FillRounded(g, Chrome.AccentTint, pillBox, pillBox.Height / 2);
        DrawTracked(g, pill, _fonts.Pill, pillBox, Chrome.Accent, 0.9);
        string version = WelcomeText.Version(
            Application.ProductVersion.Split('+', StringSplitOptions.None)[0], null,
            Edition.DeveloperBuild, pill);
        // The version text takes the rest of a 222pt row after the pill and an 8pt gap, and is
        // ellipsized if it runs longer.
        var verifyBox = Rectangle.Round(new RectangleF(pillBox.Right + Px(8), pillBox.Y,
            Px(222) - pillW - Px(8), pillBox.Height));
        TextRenderer.DrawText(g, version, _fonts.Small, verifyBox, Chrome.TextFaint,
            TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        // The drop zone and panel are painted after the blueprint, so they cover the grid lines
        // beneath them.
        PaintDropZone(g);
        PaintPanel(g);
    }

    /// <summary>Engineering-grid mesh faded from a focal point + soft centre glow, clipped to the
    /// left 272pt (welcome.md). The mesh lines are stroked with a radial PathGradientBrush.</summary>
    private void PaintBlueprint(Graphics g, bool dark)
    {
        // Grid lines start at the focal coordinate modulo the spacing, so one line passes through
        // the focal point. For example, at S=1 a focal x of 136 gives 136 % 16 = 8, putting lines
        // at 8.5, 24.5 and so on up to 136.5; the half pixel centres a thin stroke on a pixel.
        float spacing = (float)(16 * S);
        var (gridX, gridY) = WelcomeLayout.GlowCenter;
        var p = new PointF((float)(gridX * S), (float)(gridY * S));
        // The 230pt ellipse sets the fade: line colour runs from `GridAlpha` at the focal point to
        // fully transparent at the ellipse edge.
        float radius = (float)(230 * S);
        float glowRadius = (float)(120 * S);
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            path.AddEllipse(p.X - radius, p.Y - radius, 2 * radius, 2 * radius);
            using var gradient = new System.Drawing.Drawing2D.PathGradientBrush(path)
            {
                CenterPoint = p,
                CenterColor = Chrome.Alpha(Chrome.Accent, WelcomeLayout.GridAlpha(dark)),
                SurroundColors = [Chrome.Alpha(Chrome.Accent, 0)],
            };
            // The pen never drops below half a pixel wide at low DPI.
            using var pen = new Pen(gradient, Math.Max(0.5f, 0.5f * S));
            // Vertical lines stop before x = 272pt, and horizontal lines span only that width,
            // which confines the mesh to the left strip.
            for (float x = p.X % spacing + 0.5f; x < 272 * S; x += spacing)
                g.DrawLine(pen, x, 0, x, ClientSize.Height);
            for (float y = p.Y % spacing + 0.5f; y < ClientSize.Height; y += spacing)
                g.DrawLine(pen, 0, y, 272 * S, y);
        }
        using (var path = new System.Drawing.Drawing2D.GraphicsPath())
        {
            // A separate 120pt radial fill adds the soft glow over the mesh, centred on the same
            // point.
            path.AddEllipse(p.X - glowRadius, p.Y - glowRadius, 2 * glowRadius, 2 * glowRadius);
            using var glow = new System.Drawing.Drawing2D.PathGradientBrush(path)
            {
                CenterPoint = p,
                CenterColor = Chrome.Alpha(Chrome.Accent, WelcomeLayout.GlowAlpha(dark)),
                SurroundColors = [Chrome.Alpha(Chrome.Accent, 0)],
            };
            g.FillPath(glow, path);
        }
    }

    /// <summary>Drop zone: radius 10, dash 5/4 over a 1.2pt stroke; fill, border and title blend
    /// toward the accent as a drag fades in.</summary>
    private void PaintDropZone(Graphics g)
    {
        // `t` is the current highlight level from the fader; at 0 the zone shows its resting look.
        double t = _drop.Value(_clock.Elapsed.TotalMilliseconds);
        var zone = Scaled(WelcomeLayout.DropZone);
        // Insets 1pt per side so the stroke stays inside the zone's bounds.
        zone.Inflate(-S, -S);   // 1pt inset each side, DPI-scaled
        float r = (float)(10 * S);
        Chrome.FillRounded(g, Chrome.Alpha(Chrome.Surface, 0.35), zone, r);   // whisper fill
        // The accent tint is laid over the resting fill with alpha `t`, so the highlight fades in
        // rather than switching.
        if (t > 0) Chrome.FillRounded(g, Chrome.Alpha(Chrome.AccentTint, t), zone, r);
        using (var dash = new Pen(Chrome.Mix(Chrome.BorderStrong, Chrome.Accent, t), S * 1.2f))
        {
            // `DashPattern` lengths are multiples of the pen width. The pen is 1.2×S pixels wide,
            // so 5/1.2 gives a 5pt dash and 4/1.2 gives a 4pt gap at any DPI.
            dash.DashPattern = [(float)(5.0 / 1.2), (float)(4.0 / 1.2)];   // point units over a 1.2pt stroke
            using var path = Chrome.RoundedRect(zone, r);
            g.DrawPath(dash, path);
        }
        var titleColor = Chrome.Mix(Chrome.TextFaint, Chrome.Accent, t);
        var rect = Round(WelcomeLayout.DropZone);
        // The glyph's top is `Px(16 - 4t)`, so it sits 16pt down at rest and rises to 12pt as the
        // highlight reaches full.
        TextRenderer.DrawText(g, "\uE896", _fonts.DropGlyph,
            new Rectangle(rect.X, rect.Y + Px(16 - 4 * t), rect.Width, Px(30)), titleColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, "Drop a PDF or a folder here", _fonts.DropTitle,
            new Rectangle(rect.X + Px(8), rect.Y + Px(56), rect.Width - Px(16), Px(18)),
            t > 0.5 ? Chrome.Accent : Chrome.TextMuted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, "A folder opens as a set", _fonts.Small,
            new Rectangle(rect.X + Px(8), rect.Y + Px(74), rect.Width - Px(16), Px(16)), Chrome.TextFaint,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    /// <summary>Recent panel: 10pt corner, 1pt hairline, caption + count, divider above the footer
    /// row (welcome.md).</summary>
    private void PaintPanel(Graphics g)
    {
        var panel = Scaled(WelcomeLayout.Panel);
        float r = (float)(10 * S);
        Chrome.FillRounded(g, Chrome.Surface, panel, r);
        // The border path is inset half a pixel so the hairline lands inside the filled panel
        // instead of straddling its edge.
        using (var border = new Pen(Chrome.Border, Math.Max(1f, S)))
        using (var path = Chrome.RoundedRect(RectangleF.Inflate(panel, -0.5f, -0.5f), r))
            g.DrawPath(border, path);
        // The cards are painted inside the panel before the caption, and their visibility follows
        // the flags cached by `LayoutWelcome`.
        if (_beta) PaintBetaCard(g);
        if (_sample) PaintSampleCard(g);
        double shift = WelcomeLayout.Shift(_beta, _sample);
        // The caption moves down by the same `shift` as the grid, staying directly above it.
        var cap = Round(WelcomeLayout.Caption.Offset(WelcomeLayout.Panel.X, WelcomeLayout.Panel.Y + shift - 3));
        cap.Height += Px(6);   // CAPTION's own surplus is above/below; the panel wants text-box leading
        Chrome.DrawCaption(g, "Recent", Chrome.CaptionFont, cap, Chrome.TextFaint, true, DeviceDpi,
            ContentAlignment.MiddleLeft);
        string count = RecentCard.CountText(_grid.Count);
        // An empty count string draws nothing; otherwise the count is right-aligned in a 120pt box
        // ending 27pt from the panel's right edge.
        if (count.Length > 0)
            TextRenderer.DrawText(g, count, _fonts.Count,
                new Rectangle(Px(WelcomeLayout.Panel.Right - 27 - 120), cap.Y,
                    Px(120), cap.Height), Chrome.TextFaint,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        // Same y as the top of the footer band that `LayoutWelcome` uses for the footer links.
        float dividerY = (float)((WelcomeLayout.Panel.Bottom - 49) * S);
        using var divider = new SolidBrush(Chrome.BorderSubtle);
        g.FillRectangle(divider, panel.X + 1, dividerY, panel.Width - 2, Math.Max(1f, S));
    }

    /// <summary>The beta card: an accent pill reading BETA, the bold headline beside it and the
    /// detail line below, on the card fill with a hairline ring.</summary>
    private void PaintBetaCard(Graphics g)
    {
        var card = Scaled(WelcomeLayout.BetaCard);
        float r = (float)(9 * S);
        Chrome.FillRounded(g, Chrome.BetaCardBack, card, r);
        using (var border = new Pen(Chrome.Border, Math.Max(1f, S)))
        using (var path = Chrome.RoundedRect(RectangleF.Inflate(card, -0.5f, -0.5f), r))
            g.DrawPath(border, path);
        // Chip: the tracked tag centred in an accent pill.
        float chipW = TrackedWidth(g, "BETA", _fonts.Pill, 0.9) + Px(14);
        var chip = new RectangleF(card.X + Px(10), card.Y + Px(10), chipW, Px(18));
        Chrome.FillRounded(g, Chrome.AccentTint, chip, chip.Height / 2);
        DrawTracked(g, "BETA", _fonts.Pill, chip, Chrome.Accent, 0.9);
        // Bold headline beside the chip, then the detail on the row below.
        var tf = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        // The headline runs from 8pt after the chip to 10pt short of the card's right edge, with
        // ellipsis when it is too long.
        float textX = chip.Right + Px(8);
        TextRenderer.DrawText(g, "Thanks for testing Allelin PDF 1.1", _fonts.Strong,
            Rectangle.Round(new RectangleF(textX, chip.Y, card.Right - textX - Px(10), chip.Height)), Chrome.Text, tf);
        TextRenderer.DrawText(g, WelcomeText.BetaDetail, _fonts.Small,
            Rectangle.Round(new RectangleF(card.X + Px(10), card.Y + Px(32), card.Width - Px(20), Px(16))),
            Chrome.TextMuted, tf);
    }

    /// <summary>The create-once sample card: bold headline and caption detail on one line, the links below.</summary>
    private void PaintSampleCard(Graphics g)
    {
        var card = Scaled(WelcomeLayout.SampleCard(_beta));
        float r = (float)(9 * S);
        Chrome.FillRounded(g, Chrome.BetaCardBack, card, r);
        using (var border = new Pen(Chrome.Border, Math.Max(1f, S)))
        using (var path = Chrome.RoundedRect(RectangleF.Inflate(card, -0.5f, -0.5f), r))
            g.DrawPath(border, path);
        // Headline then detail in one flowing line (reference-parity: “Try the sample set · 27 review markups and a 12-sheet set.”).
        var tf = TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        // Measured once for its width; the detail line is positioned right after this width.
        float hw = TextRenderer.MeasureText(g, "Try the sample set", _fonts.Strong, Size.Empty, TextFormatFlags.NoPadding).Width;
        float textX = card.X + Px(10);
        float rowY = card.Y + Px(8), rowH = Px(18);
        // Centre the headline in the row and baseline-align the smaller detail to it.
        int headlineH = TextRenderer.MeasureText(g, "Try the sample set", _fonts.Strong, Size.Empty, TextFormatFlags.NoPadding).Height;
        int detailH = TextRenderer.MeasureText(g, "27 review markups and a 12-sheet set.", _fonts.Small, Size.Empty, TextFormatFlags.NoPadding).Height;
        // Centres the headline in an 18pt row, then shifts the detail down by the difference in
        // baseline offsets so both baselines meet. For example, offsets of 12 and 10 put the
        // detail 2px lower.
        float headlineY = rowY + (rowH - headlineH) / 2;
        float detailY = headlineY + BaselineOffset(_fonts.Strong) - BaselineOffset(_fonts.Small);
        TextRenderer.DrawText(g, "Try the sample set", _fonts.Strong,
            Rectangle.Round(new RectangleF(textX, headlineY, Math.Min(hw + 2, card.Right - textX), headlineH)), Chrome.Text, tf);
        // The detail starts 6pt after the headline; its width clamps to zero when no room is left.
        float detailX = textX + hw + Px(6);
        TextRenderer.DrawText(g, "27 review markups and a 12-sheet set.", _fonts.Small,
            Rectangle.Round(new RectangleF(detailX, detailY, Math.Max(0, card.Right - Px(10) - detailX), detailH)), Chrome.TextMuted, tf);
    }

    /// <summary>How far a font's glyph baseline sits below its box's top — the anchor for
    /// baseline-aligning two fonts of different sizes.</summary>
    private float BaselineOffset(Font font)
    {
        var family = font.FontFamily;
        // Uses the ascent share of ascent plus descent as the baseline's fraction of the line
        // height. For example, an ascent of 1800 and a descent of 450 give 0.8, so a 20px line
        // puts the baseline 16px down. An em height of zero falls back to 0.8 directly.
        int emHeight = family.GetEmHeight(font.Style);
        float lineHeight = font.GetHeight(DeviceDpi);
        return emHeight == 0 ? lineHeight * 0.8f
            : lineHeight * family.GetCellAscent(font.Style) / (family.GetCellAscent(font.Style) + family.GetCellDescent(font.Style));
    }

    private Bitmap? LoadIcon(int size)
    {
        try
        {
            using Icon? best = Icon.ExtractIcon(Environment.ProcessPath ?? Application.ExecutablePath, 0, size);
            return best?.ToBitmap();
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or ExternalException)
        { return null; }
    }

    /// <summary>Width of text with per-glyph tracking, measured with the same GDI metrics the painter
    /// uses, so centring is the same arithmetic as drawing.</summary>
    private static float TrackedWidth(Graphics g, string text, Font font, double tracking)
    {
        float width = 0;
        foreach (char c in text)
            width += TextRenderer.MeasureText(g, c.ToString(), font, Size.Empty, TextFormatFlags.NoPadding).Width;
        return width + (float)tracking * g.DpiX / 96 * Math.Max(0, text.Length - 1);
    }

    internal static void DrawTracked(Graphics g, string text, Font font, RectangleF box,
        Color color, double tracking)
    {
        // Centres by the same `TrackedWidth`, then draws one character at a time, advancing by
        // that character's width plus the tracking, so the drawn run matches the measured width.
        // Vertical centring uses the cell height of "X".
        float x = box.X + (box.Width - TrackedWidth(g, text, font, tracking)) / 2;
        int cellH = TextRenderer.MeasureText(g, "X", font, Size.Empty, TextFormatFlags.NoPadding).Height;
        int y = (int)Math.Round(box.Y + (box.Height - cellH) / 2);
        foreach (char c in text)
        {
            string piece = c.ToString();
            TextRenderer.DrawText(g, piece, font, new Point((int)Math.Round(x), y), color, TextFormatFlags.NoPadding);
            x += TextRenderer.MeasureText(g, piece, font, Size.Empty, TextFormatFlags.NoPadding).Width
                + (float)tracking * g.DpiX / 96;
        }
    }

    // ---- Drag & drop (docs/windows.md parity table) -------------------------

    private void AcceptDrops(Control c)
    {
        // Every control in the tree gets the same handlers; the form's own drag events are routed
        // through the overrides below.
        c.AllowDrop = true;
        c.DragEnter += OnDragEnterAny;
        c.DragOver += OnDragOverAny;
        c.DragLeave += OnDragLeaveAny;
        c.DragDrop += OnDragDropAny;
        foreach (Control child in c.Controls) AcceptDrops(child);
    }

    /// <summary>
    /// Drags over the bare canvas go through these overrides to the same handlers as drags over
    /// children.
    /// </summary>
    protected override void OnDragEnter(DragEventArgs e) { base.OnDragEnter(e); OnDragEnterAny(this, e); }
    protected override void OnDragOver(DragEventArgs e) { base.OnDragOver(e); OnDragOverAny(this, e); }
    protected override void OnDragLeave(EventArgs e) { base.OnDragLeave(e); OnDragLeaveAny(this, e); }
    protected override void OnDragDrop(DragEventArgs e) { base.OnDragDrop(e); OnDragDropAny(this, e); }

    /// <summary>The dropped paths, files before folders, each group in drop order.</summary>
    private static IReadOnlyList<string> DroppedPaths(DragEventArgs e)
    {
        // Data without a file list yields an empty list, which the handlers turn into
        // `DragDropEffects.None`.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths) return [];
        // `Directory.Exists` decides whether each path is a folder or a file.
        var (files, folders) = WelcomeText.Sort(paths, Directory.Exists);
        return [.. files, .. folders];
    }

    private void OnDragEnterAny(object? sender, DragEventArgs e)
    {
        // The highlight turns on only when the drag carries at least one path.
        bool any = DroppedPaths(e).Count > 0;
        e.Effect = any ? DragDropEffects.Copy : DragDropEffects.None;
        SetDropActive(any);
    }

    private void OnDragOverAny(object? sender, DragEventArgs e)
    {
        e.Effect = DroppedPaths(e).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
    }

    // DragLeave bubbles from children: clear only when the pointer left the window entirely.
    private void OnDragLeaveAny(object? sender, EventArgs e)
    {
        if (!ClientRectangle.Contains(PointToClient(Cursor.Position))) SetDropActive(false);
    }

    private void OnDragDropAny(object? sender, DragEventArgs e)
    {
        SetDropActive(false);
        // The highlight is cleared before reading the paths, so it also clears when a drop carries
        // nothing usable.
        var paths = DroppedPaths(e);
        if (paths.Count == 0) return;
        // Posts the open to the message loop, so it runs after this drop handler has returned.
        BeginInvoke(() => _context.OpenFromWelcome(paths, this));
    }

    private void SetDropActive(bool on)
    {
        double now = _clock.Elapsed.TotalMilliseconds;
        // Passes `Chrome.ReduceMotion` to the fader, then invalidates once for the new state; the
        // timer starts only while the fader reports it is still running.
        _drop.Set(on ? 1 : 0, now, Chrome.ReduceMotion);
        Invalidate(DropZoneRect());
        if (_drop.Running(now)) _dropTimer.Start();
    }

    // ---- Actions: same calls the main window uses, parented to the welcome -

    private void OpenPdf()
    {
        using var dialog = Program.MakeOpenDialog();
        // A cancelled dialog does nothing; otherwise every selected file name goes to the context.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _context.OpenFromWelcome(dialog.FileNames, this);
    }

    private void OpenSample(bool drawing)
    {
        // Without a bundle there is nothing to install, so the click does nothing.
        if (_sampleRoot == null) return;
        // ALLELIN_SAMPLES_DEST overrides the destination for smoke runs.
        string dest = SampleSet.Destination(SampleSet.DocumentsFolder(),
            Environment.GetEnvironmentVariable("ALLELIN_SAMPLES_DEST"));
        // Copies the chosen sample into the destination and gets back the path to open.
        string path = drawing ? SampleSet.InstallDrawing(_sampleRoot, dest) : SampleSet.InstallSet(_sampleRoot, dest);
        // Hiding the card raises the settings change, and `OnSettingsChanged` then re-lays out
        // without the card.
        AppSettings.SampleCardHidden = true;
        _context.OpenFromWelcome([path], this);
    }

    private void OpenFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Choose a folder of sheets to open as a set", UseDescriptionForTitle = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _context.OpenFromWelcome([dialog.SelectedPath], this);
    }

    private void OpenRecent(RecentItem item)
    {
        // A missing item opens a task dialog instead of the document; Cancel or closing the dialog
        // leaves the item listed.
        if (!item.Exists)
        {
            var remove = new TaskDialogButton("Remove from Recents", enabled: true, allowCloseDialog: true);
            var page = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = RecentCard.MissingTitle(item),
                Text = RecentCard.MissingBody(item),
                Icon = TaskDialogIcon.Warning,
                Buttons = { remove, TaskDialogButton.Cancel },
            };
            // `ShowDialog` returns the button that closed the dialog, so comparing it with
            // `remove` detects the removal choice.
            if (TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner) == remove)
                RemoveRecent(item);
            return;
        }
        _context.OpenFromWelcome([item.Path], this);
    }

    private static void RemoveRecent(RecentItem item)
    {
        // Removes the item from the shared store. Items that are not sets are also removed from
        // the recent list kept in `AppSettings`.
        RecentsStore.Shared.Remove(item);
        if (!item.IsSet) AppSettings.RemoveRecent(item.Path);
    }

    /// <summary>Open the guide/release notes that ship beside the exe (first file that exists),
    /// falling back to the web copy only when none is on disk.</summary>
    private static void OpenBundled(IEnumerable<string> files, string url)
    {
        // Looks up candidates relative to the executable's folder and takes the first that exists;
        // when none does, the web address is opened instead.
        string? path = files.Select(f => Path.Combine(AppContext.BaseDirectory, f))
            .FirstOrDefault(File.Exists) ?? url;
        // Shell execute opens the file or web address with its registered handler.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { /* no registered handler: the click does nothing, as on macOS */ }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Releases only resources this form created itself; the child controls in `Controls`
            // are disposed by the base class.
            _icon?.Dispose();
            _fonts.Dispose();
            _tips.Dispose();
            _dropTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
