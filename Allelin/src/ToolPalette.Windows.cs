using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Windows program's Tool Palette: the tools and their options popped out of the toolbar into
/// one small floating window, shared by every main window and following the one used last. It
/// shows what that window shows (<see cref="MainForm.PaletteState"/>, its options state) and hands
/// a chosen tool or style change back to it. Whether it is out is a setting, so it stays out
/// across windows and runs.
/// </summary>
internal static class ToolPalette
{
    private static PaletteForm? _form;
    private static MainForm? _window;

    /// <summary>The palette went out or came back in.</summary>
    public static event Action? Changed;

    public static bool IsOut => AppSettings.ToolPaletteVisible;

    /// <summary>Pops the palette out over <paramref name="window"/>, or puts it back.</summary>
    public static void Toggle(MainForm window)
    {
        AppSettings.ToolPaletteVisible = !IsOut;
        _window = window;
        Place();
        Changed?.Invoke();
    }

    /// <summary>The palette follows the window activated last.</summary>
    public static void Attach(MainForm window)
    {
        if (ReferenceEquals(_window, window) && _form is { Visible: true }) return;
        _window = window;
        Place();
    }

    /// <summary>A closing window lets the palette go; it hides until another window takes it.</summary>
    public static void Detach(MainForm window)
    {
        if (!ReferenceEquals(_window, window)) return;
        _window = null;
        if (_form is { IsDisposed: false }) { _form.Owner = null; _form.Hide(); }
    }

    /// <summary>Shows what the window now shows, when the palette is its.</summary>
    public static void Mirror(MainForm window)
    {
        if (ReferenceEquals(_window, window) && _form is { Visible: true }) _form.ShowState(window);
    }

    /// <summary>The edition changed: what the tools allow changed with it.</summary>
    public static void Sync()
    {
        if (_window is { } window) Mirror(window);
    }

    public static void ApplyTheme() => _form?.ApplyTheme();

    private static void Place()
    {
        if (!IsOut || _window is not { IsDisposed: false } window)
        {
            _form?.Hide();
            return;
        }
        if (_form is not { IsDisposed: false }) _form = new PaletteForm();
        if (!_form.Visible) _form.Show(window);
        _form.Owner = window;
        _form.ShowState(window);
    }

    private sealed class PaletteForm : SlimPanelForm
    {
        private readonly FlowLayoutPanel _tools = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
        private readonly OptionsPanel _options = new(OptionsPanel.PanelMode.Row) { Dock = DockStyle.Fill, WrapContents = true };
        private readonly ToolTip _tips = Chrome.NewToolTip();
        private readonly Dictionary<string, CheckBox> _buttons = new();
        private MainForm? _shown;

        public PaletteForm() : base("Tools", false)
        {
            Size = new Size(LogicalToDeviceUnits(260), LogicalToDeviceUnits(360));
            Location = AppSettings.ToolPaletteLocation is { } at ? new Point(at.X, at.Y)
                : new Point(Screen.PrimaryScreen.WorkingArea.Right - Width - 40, Screen.PrimaryScreen.WorkingArea.Top + 120);
            foreach (var tool in Tools.Listed)
            {
                var button = new CheckBox
                {
                    Appearance = Appearance.Button, Text = tool.Glyph, AccessibleName = tool.Title,
                    Size = new Size(LogicalToDeviceUnits(32), LogicalToDeviceUnits(32)), TextAlign = ContentAlignment.MiddleCenter,
                    Margin = new Padding(1), AutoCheck = false,
                };
                _tips.SetToolTip(button, tool.Title);
                button.Click += (_, _) => _shown?.PaletteSelectTool(tool.Name, false);
                _buttons[tool.Name] = button;
                _tools.Controls.Add(button);
            }
            _options.PatchRequested += patch => _shown?.PaletteApplyStyle(patch);
            _options.GapRequested += gap => AppSettings.FillGap = gap;
            _options.PickColour = fill => _shown?.PaletteChooseColour(fill);
            Controls.Add(_options);
            Controls.Add(_tools);
            CloseRequested += () => { if (_shown is { } window) ToolPalette.Toggle(window); };
            LocationChanged += (_, _) => { if (Visible) AppSettings.ToolPaletteLocation = (Left, Top); };
            ApplyTheme();
        }

        /// <summary>The tools and options as <paramref name="window"/> has them.</summary>
        public void ShowState(MainForm window)
        {
            _shown = window;
            var (tool, style, canEdit) = window.PaletteState;
            foreach (var pair in _buttons)
            {
                pair.Value.Checked = pair.Key == tool;
                pair.Value.Enabled = canEdit && EditionRules.ToolAllowed(pair.Key, Edition.IsPro);
            }
            _options.SetState(window.PaletteOptions);
            _options.SetStyle(style, window.PaletteLastFill);
            _options.SetGap(AppSettings.FillGap);
            _options.SetEnabledControls(canEdit);
        }

        public void ApplyTheme()
        {
            ApplyColors();
            _options.ApplyColours();
            foreach (var button in _buttons.Values) { button.BackColor = Chrome.Surface; button.ForeColor = Chrome.Text; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _tips.Dispose();
            base.Dispose(disposing);
        }
    }
}
