namespace Allelin;

/// <summary>
/// A section floated out into its own window — Properties or the Queue. It hosts
/// the main form's existing section panel: the same instance, moved between parents
/// rather than rebuilt. Closing the window docks the panel back into the main form.
/// </summary>
internal sealed class DetachedPanelForm : SlimPanelForm
{
    readonly ColumnSection _section;
    MainForm _owner;
    Control _content;
    bool _placed;
    readonly GlyphButton _dock = new(GlyphButton.Glyph.PopOut) { Size = new Size(22, 22) };
    readonly ToolTip _dockTip = Chrome.NewToolTip();

    public DetachedPanelForm(ColumnSection section) : base(DetachedPanelRules.Title(section), true)
    {
        _section = section;
        MinimumSize = new Size(LogicalToDeviceUnits(220), LogicalToDeviceUnits(200));
        // A height of zero leaves the height unbounded; only the width is capped.
        MaximumSize = new Size(LogicalToDeviceUnits(640), 0);
        int fresh = LogicalToDeviceUnits(DetachedPanelRules.ClampWidth(AppSettings.PropertiesWidth));
        int freshH = LogicalToDeviceUnits(section == ColumnSection.Properties ? 520 : 460);
        // A remembered frame is used only when it lands on screen.
        if (AppSettings.PanelFrame(section) is { } f && DetachedPanelRules.OnScreen((f.X, f.Y),
            Screen.AllScreens.Select(s => (s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height))))
        {
            // The remembered size is raised to the minimum, so a frame saved under a smaller DPI
            // or older limits still fits the content.
            Size = new Size(Math.Max(MinimumSize.Width, f.Width), Math.Max(MinimumSize.Height, f.Height));
            Location = new Point(f.X, f.Y);
            _placed = true;
        }
        else Size = new Size(fresh, freshH);

        // Closing re-docks the panel rather than destroying it.
        CloseRequested += () => DetachedPanels.SetDetached(_section, false);

        // A user close (native button, Alt+F4) is cancelled and re-docks the panel instead.
        FormClosing += (_, e) =>
        {
            // Only user closes are cancelled; closes from application exit, Windows shutdown or
            // the owner must go through or the app could not exit.
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            DetachedPanels.SetDetached(_section, false);
        };
        ResizeEnd += (_, _) => Remember();
        ApplyColors();
    }

    /// <summary>The header's right-aligned stack, one button: dock back.</summary>
    protected override void LayoutHeaderExtras()
    {
        if (_dock.Parent is null)
        {
            _dock.Backdrop = () => PanelBack;
            _dock.Click += (_, _) => DetachedPanels.SetDetached(_section, false);
            Controls.Add(_dock);
        }
        _dock.Bounds = HeaderRight(LogicalToDeviceUnits(22));
        _dock.AccessibleName = PopOutRules.ButtonName(_section, true);
        RefreshTip();
        _dock.Invalidate();
    }

    /// <summary>Sets the dock button's current tooltip; MainForm calls it when that
    /// state changes.</summary>
    public void RefreshTip() => _dockTip.SetToolTip(
        _dock, PopOutRules.CurrentTooltip(_section, true));

    protected override Color PanelBack => Chrome.Canvas;

    /// <summary>Takes the panel from the main window and lays it over the client area.</summary>
    public void Host(MainForm owner)
    {
        var panel = owner.SectionControl(_section);
        // Hosting the panel already held is a no-op, so repeated calls do not release and re-add
        // it.
        if (ReferenceEquals(_content, panel)) return;
        ReleaseContent();
        // The panel is the main form's own instance, so it must leave its old parent first;
        // docking is dropped because bounds are set by hand in OnLayout.
        panel.Parent?.Controls.Remove(panel);
        panel.Dock = DockStyle.None;
        Controls.Add(panel);
        panel.Bounds = ContentBounds;
        panel.Visible = true;
        panel.BringToFront();
        _owner = owner;
        _content = panel;
    }

    /// <summary>Hands the panel back to its owner, or disposes it when the owner is gone.
    /// A second call releases nothing.</summary>
    public void ReleaseContent()
    {
        if (_content is null) return;
        var panel = _content;
        var owner = _owner;
        // Fields are cleared before handing the panel on, so a re-entrant call from ReturnSection
        // or Dispose finds nothing to release.
        _content = null;
        _owner = null;
        Controls.Remove(panel);
        // A disposed owner cannot take the panel back, and leaving it unparented would leak it, so
        // it is disposed here instead.
        if (owner is { IsDisposed: false }) owner.ReturnSection(_section, panel);
        else panel.Dispose();
    }

    // The content is this form's child while hosted, so release it before disposing
    // so that it is not disposed with the form.
    protected override void Dispose(bool disposing)
    {
        if (disposing) ReleaseContent();
        base.Dispose(disposing);
    }

    /// <summary>Releases the panel only when it belongs to the given main window.</summary>
    public void ReleaseContentOf(MainForm form)
    {
        if (ReferenceEquals(_owner, form)) ReleaseContent();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (_content is not null) _content.Bounds = ContentBounds;
    }

    /// <summary>Where the pop-out first appears, computed by DetachedPanelRules from
    /// the main window and the working area of its monitor.</summary>
    public void PlaceFirst(MainForm window, int propertiesHeight)
    {
        // Runs once per window, and not at all when a remembered frame was restored, so a later
        // call never moves a window the user placed.
        if (_placed) return;
        _placed = true;
        var wa = Screen.FromControl(window).WorkingArea;
        var (x, y) = DetachedPanelRules.FirstPlace(_section,
            (window.Left, window.Top, window.Width, window.Height),
            (wa.X, wa.Y, wa.Width, wa.Height),
            (Width, Height),
            propertiesHeight > 0 ? propertiesHeight : LogicalToDeviceUnits(520));
        Location = new Point(x, y);
    }

    /// <summary>Remembers the frame and hides the window rather than closing it.</summary>
    public void HidePanel()
    {
        // The frame is saved before Hide, since Remember skips invisible windows.
        Remember();
        Hide();
    }

    void Remember()
    {
        // Minimized or maximized bounds are not a restorable frame, and a hidden window's bounds
        // may be stale, so neither is saved.
        if (Visible && WindowState == FormWindowState.Normal)
            AppSettings.SetPanelFrame(_section, (Left, Top, Width, Height));
    }

    // Keys on this window still reach the main window's shortcuts, except the
    // editing shortcuts (Ctrl+A/C/V/X/Y/Z) while a text box or combo box has focus.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        var a = ActiveControl;
        // Editing chords go straight to the focused text control, so Ctrl+C copies its text
        // instead of triggering a main-window command.
        if (a is not null && Innermost(a) is TextBoxBase or ComboBox
            && keyData is (Keys.Control | Keys.A) or (Keys.Control | Keys.C) or (Keys.Control | Keys.V)
                or (Keys.Control | Keys.X) or (Keys.Control | Keys.Y) or (Keys.Control | Keys.Z))
            return base.ProcessCmdKey(ref msg, keyData);
        // Only Ctrl or Alt chords are offered to the main window's palette, so plain typing stays
        // in this window; a key the palette declines falls through to normal handling.
        if ((keyData & (Keys.Control | Keys.Alt)) != 0 && _owner is { IsDisposed: false } owner && owner.PaletteKey(keyData))
            return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ContainerControl.ActiveControl may be a container rather than the focused
    // control itself, so walk down to the innermost active control.
    static Control Innermost(Control c)
    {
        while (c is ContainerControl { ActiveControl: { } inner }) c = inner;
        return c;
    }
}
