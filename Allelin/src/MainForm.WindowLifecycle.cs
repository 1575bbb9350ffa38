/*
 * Runs the main window's life: fitting it on screen, laying out and toggling its split panels,
 * bringing up the embedded WebView2 drawing view, following light and dark themes, confirming
 * unsaved markups on close, and driving digital signing. The WebView2 setup wires navigation,
 * pop-up and crash handlers before the first navigation, so every page load is filtered from the
 * start. Signing runs as a round trip: the form asks the page to sign, the page calls back through
 * SignFromPage, and that callback uses the signer held in _signer only while _signing is set.
 * Closing saves the window size as 96-dpi logical pixels so it restores at any scaling.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private void FitOnScreen()
    {
        // Only a normal window is moved or resized; maximized and minimized windows keep the
        // bounds Windows gives them.
        if (WindowState != FormWindowState.Normal)
        {
            return;
        }

        var screen = Screen.FromControl(this).WorkingArea;
        var bounds = Bounds;

        // Shrinking first keeps each clamp range valid, since width <= screen.Width means
        // screen.Right - width >= screen.Left. For example, a 1400x900 window at (600, 200) on a
        // 1920x1040 working area keeps its size and moves to (520, 140).
        var width = Math.Min(bounds.Width, screen.Width);
        var height = Math.Min(bounds.Height, screen.Height);
        var x = Math.Clamp(bounds.X, screen.Left, screen.Right - width);
        var y = Math.Clamp(bounds.Y, screen.Top, screen.Bottom - height);

        // Bounds is assigned only on a real change, which avoids a needless move and layout pass.
        if (width != bounds.Width || height != bounds.Height || x != bounds.X || y != bounds.Y)
        {
            Bounds = new Rectangle(x, y, width, height);
        }
    }

    /// <summary>
    /// Device pixels back to the pixels a 96-dpi setting describes.
    /// </summary>
    private int Logical(int px) => (int)Math.Round(px * 96d / DeviceDpi);

    // MARK: - Layout

    private void ApplyLayout()
    {
        // _laidOut stays false while minimums and distances are being changed, and is set back
        // just before ResolveLayout runs.
        _laidOut = false;

        // Minimums must be set before any distance it exceeds - SplitContainer throws otherwise.
        // Sizes are logical and scaled at the shell's monitor.
        SetMinimum(() => _outer.Panel1MinSize = LogicalToDeviceUnits(120));
        SetMinimum(() => _docSplit.Panel1MinSize = LogicalToDeviceUnits(320));
        SetMinimum(() => _docSplit.Panel2MinSize = LogicalToDeviceUnits(220));
        SetMinimum(() => _rightSplit.Panel1MinSize = LogicalToDeviceUnits(120));
        SetMinimum(() => _rightSplit.Panel2MinSize = LogicalToDeviceUnits(120));
        // The distance for _docSplit is measured from the right edge, so the right column keeps
        // its width. For example, a 1200-pixel split with a 4-pixel splitter and a 280-pixel
        // properties width gives 1200 - 4 - 280 = 916.
        SetDistance(_outer, LogicalToDeviceUnits(AppSettings.SidebarWidth));
        SetDistance(_docSplit,
            _docSplit.Width - _docSplit.SplitterWidth
                - LogicalToDeviceUnits(RightColumnRules.ClampWidth(AppSettings.PropertiesWidth)));
        SetDistance(_rightSplit, DividerDistance());
        // The shown flags are reloaded from settings before the collapsed states are set, because
        // LeftOpen, StripOpen and ColumnOpen derive from them.
        _sidebarShown = AppSettings.SidebarVisible;
        _propertiesShown = AppSettings.PropertiesVisible;
        _listShown = AppSettings.MarkupsListVisible;
        _outer.Panel1Collapsed = !LeftOpen;
        _filmstripHost.Visible = StripOpen;
        ApplyColumnSections();
        _docSplit.Panel2Collapsed = !ColumnOpen;
        _laidOut = true;
        ResolveLayout();

        UpdatePanelToggles();
        UpdateLayoutMenu();
    }

    /// <summary>
    /// A minimum the container rejects is skipped; the next layout sets it again.
    /// </summary>
    private static void SetMinimum(Action set) { try { set(); } catch (Exception e) when (e is ArgumentOutOfRangeException or InvalidOperationException) { } }

    /// <summary>
    /// The divider's own line, drawn on the split container's divider area.
    /// </summary>
    private static void Hairline(SplitContainer split, bool documentAfter)
    {
        // On each paint, the divider area is filled with the canvas color and a one-pixel rule is
        // drawn on it. When documentAfter is set, the rule goes on the right or bottom edge;
        // otherwise it goes on the left or top edge. The brush and pen are disposed after every
        // paint.
        split.Paint += (_, e) =>
        {
            var divider = split.SplitterRectangle;

            using (var brush = new SolidBrush(Chrome.Canvas))
            {
                e.Graphics.FillRectangle(brush, divider);
            }

            using var rule = new Pen(Chrome.Border);

            if (split.Orientation == Orientation.Vertical)
            {
                var x = documentAfter ? divider.Right - 1 : divider.Left;
                e.Graphics.DrawLine(rule, x, divider.Top, x, divider.Bottom);
            }
            else
            {
                var y = documentAfter ? divider.Bottom - 1 : divider.Top;
                e.Graphics.DrawLine(rule, divider.Left, y, divider.Right, y);
            }
        };
    }

    /// <summary>
    /// Clamped to the panels' current minimums. Best-effort - the next layout redoes it.
    /// </summary>
    private static void SetDistance(SplitContainer split, int distance)
    {
        var extent = split.Orientation == Orientation.Vertical ? split.Width : split.Height;
        // Math.Max keeps the upper bound at or above Panel1MinSize, so Math.Clamp never gets min >
        // max. For example, with a 600-pixel extent, minimums of 320 and 220, and a 4-pixel
        // splitter, the maximum is 376, so a requested 500 becomes 376. With a 400-pixel extent,
        // the maximum falls back to 320.
        var maximum = Math.Max(split.Panel1MinSize, extent - split.Panel2MinSize - split.SplitterWidth);

        try { split.SplitterDistance = Math.Clamp(distance, split.Panel1MinSize, maximum); }
        catch (InvalidOperationException) { }
    }

    // PDF pages: the left sidebar, or the filmstrip under the drawing when sheets sit at the bottom.
    private void ToggleSidebar()
    {
        // The new state is saved to settings before the slide starts, so it persists even if the
        // window closes mid-animation.
        _sidebarShown = !_sidebarShown;
        AppSettings.SidebarVisible = _sidebarShown;
        if (SheetsAtBottom) SlideFilmstrip(_sidebarShown);
        else SlideLeft(_sidebarShown);
        UpdatePanelToggles();
    }

    private void UpdatePanelToggles()
    {
        // Each toolbar button and its menu item share one flag, so the two never disagree.
        _sheetsButton!.Checked = _sidebarMenuItem!.Checked = _sidebarShown;
        _sheetsButton.ToolTipText = SheetsAtBottom
            ? "Show or hide the sheets under the drawing (Ctrl+Alt+S)"
            : "Show or hide the sidebar (Ctrl+Alt+S)";

        _propsButton!.Checked = _propertiesMenuItem!.Checked = _propertiesShown;
        _listButton!.Checked = _listMenuItem!.Checked = _listShown;

        PositionPins();
    }

    private void ToggleFullScreen()
    {
        // A stored tuple means full screen is on, and restoring the saved border and state exits
        // it.
        if (_preFullScreen is (var border, var state))
        {
            _preFullScreen = null;
            FormBorderStyle = border;
            WindowState = state;
        }
        else
        {
            // The window returns to Normal before the border is removed. Maximizing again then
            // re-runs with no frame, so the window fills the monitor; a window that was already
            // maximized would otherwise see no state change.
            _preFullScreen = (FormBorderStyle, WindowState);
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }

        _fullScreenMenuItem!.Text = _preFullScreen is null ? "Enter &Full Screen" : "Exit &Full Screen";
    }

    // MARK: - Load

    private async Task InitWebViewAsync()
    {
        try
        {
            // A null browser folder selects the installed runtime, and the data folder keeps this
            // viewer's browser state separate.
            var environment = await CoreWebView2Environment.CreateAsync(
                null,
                WebViewDataFolder);
            await _webView.EnsureCoreWebView2Async(environment);
            // Both awaits can outlast the window, so nothing touches the control once it has been
            // disposed.
            if (IsDisposed)
            {
                // Closed before the engine came up.
                return;
            }

            var core = _webView.CoreWebView2;
            var settings = core.Settings;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.AreDevToolsEnabled = false;

            _webView.DefaultBackgroundColor = Color.FromArgb(90, 94, 99);

            // The handlers are attached before Navigate, so the first load is filtered and watched
            // like every later one.
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            core.ProcessFailed += OnProcessFailed;
            // The shading is applied again after each completed navigation, including reloads
            // after a crash.
            core.NavigationCompleted += (_, _) => ApplyShades();

            await InitBridgeAsync(core);

            // The theme is applied again now that CoreWebView2 exists, because ApplyTheme skips
            // the page's color scheme while it is null.
            ApplyTheme();

            core.Navigate($"{ResourceBase}viewer.html");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Without the runtime the window can't work, so it closes after offering the download
            // page, whether or not the user accepts.
            if (MessageBox.Show(this,
                    "Allelin PDF needs the Microsoft WebView2 runtime, which is part of Windows 11 and most Windows 10 systems but appears to be missing here.\n\nOpen the free download page from Microsoft now?",
                    "Allelin PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) ==
                DialogResult.Yes)
            {
                OpenExternal("https://developer.microsoft.com/en-us/microsoft-edge/webview2/");
            }

            Close();
        }
    }

    /// <summary>
    /// Where the engine keeps its browser state, under the local application data folder.
    /// </summary>
    private static string WebViewDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Allelin", "WebView2");

    // Off-site only: hand any web link to the user's real browser and keep this viewer on
    // its document.
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // The prefix is compared case-insensitively, and any address under ResourceBase loads in
        // place.
        if (e.Uri.StartsWith(ResourceBase, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Every other navigation is cancelled. Only absolute http and https addresses are passed
        // to the shell; other schemes are dropped silently.
        e.Cancel = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
            uri.Scheme is "https" or "http")
        {
            OpenExternal(e.Uri);
        }
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled stops WebView2 from opening a window of its own.
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
            uri.Scheme is "https" or "http")
        {
            OpenExternal(e.Uri);
        }
    }

    /// <summary>
    /// Browser and renderer failures. Unsaved markup lives in the page, so say so when it's lost.
    /// </summary>
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // Other failures are survivable; these mean the view is gone.
        if (e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive))
        {
            return;
        }

        // The unsaved state is captured before SetDirty(false) clears it, so the message can still
        // say that changes were lost.
        var lost = _dirty;

        // Assume the page is gone.
        _ready = false;
        OnPageLost();
        SetDirty(false);

        // Defer: don't close from inside the event.
        BeginInvoke(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            // e is captured by the closure and read after the handler returns, to choose between
            // closing and reloading.
            MessageBox.Show(this,
                "The drawing view stopped working and was restarted."
                + (lost ? " Markup changes made since the last save were lost." : ""),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            // With the browser process gone, the control can't reload, so the window closes.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                Close();
                return;
            }

            try
            {
                // A renderer failure is recovered by reloading. If the reload itself throws, the
                // window closes instead.
                _webView.CoreWebView2?.Reload();
            }
            catch (Exception ex) when (ex is InvalidOperationException or COMException)
            {
                Close();
            }
        });
    }

    // MARK: - Appearance

    /// <summary>
    /// Whether Windows is set to a dark theme for apps.
    /// </summary>
    internal static bool SystemUsesDarkTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A DWORD of 0 means apps use dark. A missing key, a missing value or a non-integer
            // value counts as light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Registry access failures fall back to light instead of stopping the theme update.
            return false;
        }
    }

    internal static bool IsDarkTheme => Theme.IsDark(AppSettings.Theme, SystemUsesDarkTheme);

    private void ApplyTheme()
    {
        // The shared colors are updated first, because ApplyChrome and the floating windows read
        // them.
        Chrome.Update(IsDarkTheme);
        ApplyChrome();

        ToolPalette.ApplyTheme();
        DetachedPanels.ApplyTheme();

        var core = _webView.CoreWebView2;
        if (core is null)
        {
            return;
        }

        var profile = core.Profile;
        // The "light" and "dark" settings map to a fixed page scheme. Any other setting value lets
        // the page follow the system.
        var scheme = AppSettings.Theme switch
        {
            "light" => CoreWebView2PreferredColorScheme.Light,
            "dark" => CoreWebView2PreferredColorScheme.Dark,
            _ => CoreWebView2PreferredColorScheme.Auto
        };

        profile.PreferredColorScheme = scheme;
    }

    // MARK: - System light/dark switch

    private void ApplyChrome()
    {
        // Layout is suspended while many controls are recolored, then resumed once at the end.
        // Invalidate(true) repaints the children as well.
        SuspendLayout();

        BackColor = Chrome.Canvas;

        foreach (var split in new[] { _outer, _docSplit, _rightSplit })
        {
            split.BackColor = Chrome.Canvas;
            split.Panel1.BackColor = split.Panel2.BackColor = Chrome.Canvas;
            split.Invalidate();   // repaint the divider area with the new color
        }

        // The menu bar is shared by every tab: re-tint it in case the appearance changed while
        // this tab wasn't the one in front.
        if (MainMenuStrip != null)
        {
            MainMenuStrip.Renderer = Chrome.Renderer;
            MainMenuStrip.BackColor = Chrome.Surface;
            MainMenuStrip.ForeColor = Chrome.Text;
        }

        _toolbar.BackColor = Chrome.Surface;
        _toolbar.ForeColor = Chrome.Text;
        ApplyOptionsBarChrome();
        ApplySidebarChrome();
        ApplyLayoutChrome();
        ApplyInspectorChrome();
        ApplyListChrome();
        ApplyStatusBarColors();
        ApplySplitChrome();
        ApplyMaterials();

        ResumeLayout(true);
        Invalidate(true);
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only the color, general and visual style categories can carry a theme switch; other
        // preference changes are ignored.
        if (e.Category is not (UserPreferenceCategory.Color or UserPreferenceCategory.General
            or UserPreferenceCategory.VisualStyle))
        {
            return;
        }

        // An explicit light or dark choice ignores the system switch, and a disposed window does
        // nothing.
        if (AppSettings.Theme != "auto" || IsDisposed)
        {
            return;
        }

        // The event can arrive off the UI thread, so the theme update is marshalled onto it.
        if (InvokeRequired)
        {
            BeginInvoke(ApplyTheme);
            return;
        }

        ApplyTheme();
    }

    private void OnSettingsChanged()
    {
        // A settings change can touch any of these areas, so each is re-applied instead of
        // tracking which setting changed.
        ApplyTheme();
        ApplyAuthorAsync();
        ApplyDefaultScale();
        ApplyDefaultDepth();
        ApplySnap();
        PushAutosave();
        ApplyPresenceVisibility();
        ApplyFormHighlight();
        ApplyInvertDrawing();
        ApplyLinkVisibility();
        UpdateInspector();
    }

    /// <summary>
    /// Edition changed (license key applied or reverted).
    /// </summary>
    private void OnEditionChanged()
    {
        var pro = Edition.IsPro;

        ToolPalette.Sync();
        ApplyReadOnly();
        PushAutosave();

        // A tool the edition no longer allows: back to select.
        if (!EditionRules.ToolAllowed(_tool, pro))
        {
            // The tool is reset before the UI refreshes below, so the buttons and style panel show
            // "select" instead of a tool that is no longer allowed.
            SelectTool("select", false);
        }

        ApplyEditionUi();
        UpdateTitle();
        UpdateToolButtons();
        UpdateCommands();
        UpdateStatusBar();

        // With nothing selected, the style panel shows the current tool's style, which may differ
        // under the new edition.
        if (_selection.Count == 0)
        {
            ShowStyle(ToolStyleView(_tool));
        }

        UpdateInspector();
    }

    // MARK: - Document

    private string DisplayName => _path is null ? "" : Path.GetFileName(_path);

    private void UpdateTitle()
    {
        // For example, an unsaved "plan.pdf" reads "*plan.pdf — " followed by the edition name.
        // Without a path, only the edition name is shown.
        Text = (_dirty ? "*" : "") + (_path != null ? DisplayName + " — " : "") + Edition.DisplayName;
        _group?.Refresh();
    }

    private void SetDirty(bool dirty)
    {
        // A repeat of the same state skips the title and group refresh.
        if (_dirty == dirty)
        {
            return;
        }

        _dirty = dirty;
        UpdateTitle();
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // When the group takes over the close, this window does no saving or teardown of its own.
        if (InterceptGroupClose(e))
        {
            return;
        }

        // Declining or failing the save prompt cancels the close.
        if (!ConfirmSaveChanges())
        {
            e.Cancel = true;
            return;
        }

        _closeConfirmed = true;

        // Finish any slide still in flight.
        foreach (var slide in new[] { _sidebarSlide, _columnSlide,
            _inspectorSectionSlide, _listSectionSlide })
        {
            slide.Finish();
        }

        FinishLayoutSlides();   // its SplitContainers are disposing with the window
        RememberFileState();
        _context.WindowClosing(this, e.CloseReason);

        // The second argument is true only when the user closed this one window, not when the
        // whole app is closing all windows.
        _group.Leave(this,
            !_context.ClosingAll && e.CloseReason == CloseReason.UserClosing);

        // Restored geometry, so a maximized or full-screen window saves its normal size.
        var bounds = WindowState is FormWindowState.Normal && _preFullScreen is null
            ? Bounds
            : RestoreBounds;

        // The frame is subtracted to store a client size, which is then converted to logical
        // pixels. For example, bounds 1216 wide with a 16-pixel frame give 1200 device pixels,
        // which at 120 dpi store as 960.
        AppSettings.WindowWidth = Logical(bounds.Width - (Width - ClientSize.Width));
        AppSettings.WindowHeight = Logical(bounds.Height - (Height - ClientSize.Height));
    }

    private bool ConfirmSaveChanges()
    {
        // Nothing needs a prompt when the markups are unchanged, when there is no file, or when
        // the page isn't ready to save.
        if (!_dirty || _path is null || !_ready)
        {
            return true;
        }

        if (!Allowed(Command.Save))
        {
            var discard = MessageBox.Show(this,
                $"The markups you changed in \"{DisplayName}\" can't be saved: your free trial has ended. Close it and discard them?\n\nBuy Allelin PDF (Help ▸ Buy Allelin PDF…) or enter a license key to save them.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);

            // When saving isn't allowed, OK means discard and close; Cancel keeps the window open.
            return discard == DialogResult.OK;
        }

        var answer = MessageBox.Show(this,
            $"Do you want to save the markups you changed in \"{DisplayName}\"?",
            Edition.DisplayName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

        if (answer == DialogResult.No)
        {
            return true;
        }

        // Yes closes only if the save finished and cleared the unsaved mark. Cancel, or a failed
        // save, keeps the window open.
        return answer == DialogResult.Yes && SaveAndWait() && !_dirty;
    }

    protected override void WndProc(ref Message m)
    {
        // On WM_CLOSE, the shared palette and panels are detached from this window before the base
        // close handling runs.
        if (m.Msg == WmClose)
        {
            ToolPalette.Detach(this);
            DetachedPanels.Detach(this);
        }

        base.WndProc(ref m);
    }

    // MARK: - External links

    private static void OpenExternal(string url)
    {
        try
        {
            // The shell opens the address with the user's default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            // No handler registered for the URL: nothing to do.
        }
    }

    /// <summary>
    /// Adds the Digital Signature commands to the given Document Tools menu.
    /// </summary>
    private ToolStripMenuItem AddDigitalSignatureItems(ToolStripMenuItem document)
    {
        _signDigitallyItem = Item("Sign &Digitally…", Keys.None, (_, _) => SignDigitallyAsync());
        _signaturesItem = Item("Si&gnatures…", Keys.None, (_, _) => ShowDigitalSignaturesAsync());

        document.DropDownItems.AddRange(new ToolStripItem[]
        {
            new ToolStripSeparator(),
            _signDigitallyItem,
            _signaturesItem,
        });

        // The same menu is returned, so calls can be chained while building menus.
        return document;
    }

    /// <summary>Enables the Digital Signature ▸ commands of the open document.</summary>
    private void UpdateDigitalSignatureCommands()
    {
        // This does nothing until AddDigitalSignatureItems has created the items.
        if (_signDigitallyItem is null) return;

        var pro = Edition.IsPro;
        var inReview = _ready && _docId is not null;

        // Both commands stay disabled while a signing is in progress, so a second request can't
        // start.
        _signDigitallyItem.Enabled = DigitalSignMenu.SignEnabled(pro, inReview,
            _path is not null, PageTotal) && !_signing;
        _signDigitallyItem.ToolTipText = DigitalSignMenu.SignTooltip(pro);
        _signaturesItem!.Enabled = DigitalSignMenu.ListEnabled(inReview,
            _path is not null, PageTotal) && !_signing;
    }

    /// <summary>
    /// Answers the page's signing request with the pending signer's result.
    /// </summary>
    private CoreWebView2WebResourceResponse SignFromPage(CoreWebView2Environment env, Stream? body)
    {
        byte[]? request = null;
        if (body is not null)
        {
            using var ms = new MemoryStream();
            // The request body is copied in full and disposed. A missing body is passed on as a
            // null request.
            using (body) { body.CopyTo(ms); }
            request = ms.ToArray();
        }

        // When no signing is in progress, _signer is null, and DigitalSign.Answer receives that
        // null.
        var answer = DigitalSign.Answer(request, _signer);
        // Content-Length is the byte length of the answer body, and the Cors header text follows
        // it.
        var headers = $"Content-Type: {answer.ContentType}\r\n" + $"Content-Length: {answer.Body.Length}\r\n{Cors}";

        return env.CreateWebResourceResponse(new MemoryStream(answer.Body, writable: false), answer.Status, answer.Reason, headers);
    }

    /// <summary>
    /// File ▸ Document Tools ▸ Sign Digitally… — asks for the identity and options, lets the page
    /// sign, then reopens the signed file.
    /// </summary>
    private async Task SignDigitallyAsync()
    {
        // Signing needs the paid edition, a ready page, an open review, a file on disk and no
        // signing already running.
        if (!RequirePro() || !_ready || _docId is null || _path is null || _signing) return;

        var document = Path.GetFileName(_path);

        // The script returns a two-item array, a readiness report and the selected picture. When
        // the page has no signing support, it reports a reason instead of failing.
        var preparing = await PageAsync(
            "const d = window.allelin.digitalSignatures; if (!d) return [JSON.stringify({ ok: false, reason: \"This drawing view can't sign documents.\" }), null]; return [d.canSign(), d.selectedPicture(ids)];",
            DigitalSignPage.PrepareArgs(_selection));
        if (IsDisposed) return;

        // A failed page call becomes a report whose reason is the call's error, so the same
        // message path handles both cases.
        var (board, prepared) = preparing.Ok ? DigitalSignPage.ParsePrepare(preparing.Value)
                : (new JsonObject { ["reason"] = preparing.Error }, null);
        if (!DigitalSignPage.Ok(board))
        {
            MessageBox.Show(this, DigitalSignText.CantSignTitle(document) + "\n\n"
                + DigitalSignPage.Reason(board, "The document isn't ready."),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The saved tool chest entries are turned into name and picture pairs offered to the
        // dialog; entries without a preset get no picture.
        var chest = Signatures.Saved(AppSettings.ToolChestEntries)
            .Select(e => (e.Item2.Name, e.Item2.Preset is { } preset ? Markup.Text(preset, "picture") : null))
            .ToList();

        SigningIdentity identity;
        SignOptions options;
        // The dialog is told whether the document is already signed, read from the report's
        // "signed" flag. A missing or non-boolean flag counts as unsigned.
        using (var form = new SignDigitallyForm(DigitalSign.Identities(SavedDigitalIds.Listed()), prepared,
            board["signed"] is JsonValue v && v.TryGetValue<bool>(out var signed) && signed,
            AppSettings.DigitalSignOptions, chest, _pageIndex))
        {
            if (form.ShowDialog(this) != DialogResult.OK || form.Identity is not { } chosen) return;

            identity = chosen;
            options = form.Options;
            // Options are remembered only when the dialog is accepted with an identity.
            AppSettings.DigitalSignOptions = form.Remembered;
        }

        if (IsDisposed) return;

        _signing = true;
        UpdateCommands(); // holds the commands back while the page signs

        (bool Ok, string? Reason) signing;
        try
        {
            // The signer is live only for the page call, which calls back through SignFromPage.
            // The finally block clears it and _signing even if the call throws.
            _signer = data => DigitalSign.CreateCms(data, identity.Certificate);
            signing = DigitalSignPage.ParseSign(
                await PageAsync("return await window.allelin.digitalSignatures.sign(options);",
                DigitalSignPage.SignArgs(options, identity.Name),
                DigitalSignPage.SignTimeout));
        }
        finally
        {
            _signer = null;
            _signing = false;
            if (!IsDisposed) UpdateCommands();
        }

        if (IsDisposed) return;

        if (!signing.Ok)
        {
            MessageBox.Show(this, DigitalSignText.FailedTitle(document) + "\n\n" + signing.Reason
                + "\n\nThe file on disk has not been changed.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_path is null) return;

        // The unsaved mark is cleared and the file state saved before the signed bytes are
        // reopened in place.
        SetDirty(false);
        RememberFileState();
        LoadDocument(_path, true); // reopen the revised bytes in the same window
    }

    /// <summary>
    /// File ▸ Document Tools ▸ Signatures… - verified against the saved file on disk.
    /// </summary>
    private async Task ShowDigitalSignaturesAsync()
    {
        if (!_ready || _docId is null || _path is null) return;

        // The path is copied before any await, so the file verified is the one open when the
        // command started.
        var path = _path;

        var report = await PageAsync(
            "const d = window.allelin.digitalSignatures; return d ? d.list() : JSON.stringify({ signatures: [], docMDP: null });",
            new JsonObject());
        if (IsDisposed) return;

        JsonObject result;
        if (!report.Ok)
        {
            // A failed page call still opens the dialog, with an empty list and the error.
            result = new JsonObject { ["signatures"] = new JsonArray(), ["error"] = report.Error };
        }
        else
        {
            var panel = DigitalSign.Parse(report.Value);

            // The file read and verification run on the thread pool. A read failure becomes an
            // error result instead of an exception.
            result = await Task.Run(() =>
            {
                byte[] bytes;
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    return new JsonObject { ["signatures"] = new JsonArray(), ["error"] = e.Message };
                }

                return DigitalSign.VerifyAll(bytes, panel);
            });
        }

        if (IsDisposed) return;
        using var form = new SignaturesForm(result);
        form.ShowDialog(this);
    }

    /// <summary>File ▸ Document Tools ▸ Combine Files…/Reduce File Size….</summary>
    private void AddDocToolsFileItems(ToolStripMenuItem file)
    {
        _combineItem = Item("Com&bine Files…", Keys.None, (_, _) => CombineFilesAsync());
        _reduceItem = Item("Reduce File Si&ze…", Keys.None, (_, _) => ReduceFileSizeAsync());

        // The two items are added in order, followed by a separator after them.
        file.DropDownItems.Add(_combineItem);
        file.DropDownItems.Add(_reduceItem);
        file.DropDownItems.Add(new ToolStripSeparator());
    }
}
