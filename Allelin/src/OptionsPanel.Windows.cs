using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Windows program's tool options row under the toolbar: for the current tool or selection
/// (<see cref="OptionsState"/>), its groups of controls (colour, fill, width, border, opacity, line
/// ends, cloud, font, size, emphasis, alignment, fill gap) in one row. A change goes out as a
/// style patch (<see cref="PatchRequested"/>); the fill gap goes to the setting. The choices are
/// <see cref="OptionsModel"/>'s.
/// </summary>
internal sealed class OptionsPanel : FlowLayoutPanel
{
    public enum PanelMode { Row }

    private static readonly string[] AlignValues = ["left", "center", "right"];
    private readonly Dictionary<OptionGroup, Control[]> _groups = new();
    private readonly ToolTip _tips = Chrome.NewToolTip();
    private readonly Button _colour, _fill;
    private readonly CheckBox _border, _cloud, _bold, _italic, _underline, _strike;
    private readonly ComboBox _width, _opacity, _start, _end, _font, _size, _align, _gap;
    /// <summary>
    /// Starts empty, so the first SetState with any groups always shows them.
    /// </summary>
    private IReadOnlyList<OptionGroup> _shown = Array.Empty<OptionGroup>();
    private HashSet<OptionGroup> _locked = new();
    private bool _updating, _enabled = true;
    private string _stroke = "#000000";

    public OptionsPanel(PanelMode mode)
    {
        WrapContents = false;
        AutoScroll = false;
        Padding = new Padding(LogicalToDeviceUnits(8), LogicalToDeviceUnits(3), 0, 0);
        // The patch is built on each click. A cancelled pick, or no PickColour set, gives null,
        // which sends nothing.
        _colour = Swatch("Colour", () => PickColour?.Invoke(false) is { } c ? new JsonObject { ["color"] = c } : null);
        _fill = Swatch("Fill", () => PickColour?.Invoke(true) is { } c ? new JsonObject { ["fill"] = c } : null);
        _width = Choice("Width", OptionsModel.Widths.Select(OptionsModel.WidthTitle), i => new JsonObject { ["width"] = OptionsModel.Widths[i] });
        _border = Check("Border", on => OptionsBarRules.BorderPatch(on, _stroke));
        _opacity = Choice("Opacity", OptionsModel.Opacities.Select(OptionsModel.OpacityTitle), i => new JsonObject { ["opacity"] = OptionsModel.Opacities[i] / 100d });
        // A name past the last line-end value maps to that last value.
        _start = Choice("Line start", OptionsModel.LineEndNames, i => new JsonObject { ["lineStart"] = OptionsModel.LineEndValues[Math.Min(i, OptionsModel.LineEndValues.Length - 1)] });
        _end = Choice("Line end", OptionsModel.LineEndNames, i => new JsonObject { ["lineEnd"] = OptionsModel.LineEndValues[Math.Min(i, OptionsModel.LineEndValues.Length - 1)] });
        _cloud = Check("Cloud", on => new JsonObject { ["cloud"] = on });
        _font = Choice("Font", OptionsModel.StandardFonts.Select(f => f.Name), i => new JsonObject { ["font"] = OptionsModel.StandardFonts[i].Family });
        _size = Choice("Size", OptionsModel.Sizes.Select(OptionsModel.SizeTitle), i => new JsonObject { ["fontSize"] = OptionsModel.Sizes[i] });
        _bold = Check("B", on => new JsonObject { ["bold"] = on });
        _italic = Check("I", on => new JsonObject { ["italic"] = on });
        _underline = Check("U", on => TextStyles.Patch("underline", on));
        _strike = Check("S", on => TextStyles.Patch("strike", on));
        // The titles run in AlignValues' order, so one index picks both.
        _align = Choice("Align", new[] { "Left", "Centre", "Right" }, i => new JsonObject { ["align"] = AlignValues[i] });
        _gap = Choice("Fill gap", Enumerable.Range(0, DynamicFillRules.Steps + 1).Select(s => DynamicFillRules.Title(DynamicFillRules.FromStep(s))), null);
        // The gap bypasses Send, so it checks _updating itself; a cleared selection of −1 sends
        // nothing.
        _gap.SelectedIndexChanged += (_, _) => { if (!_updating && _gap.SelectedIndex >= 0) GapRequested?.Invoke(DynamicFillRules.FromStep(_gap.SelectedIndex)); };
        _tips.SetToolTip(_gap, DynamicFillRules.Tip);

        _groups[OptionGroup.Colour] = [_colour];
        _groups[OptionGroup.Fill] = [_fill];
        _groups[OptionGroup.Width] = [_width];
        _groups[OptionGroup.Border] = [_border];
        _groups[OptionGroup.Opacity] = [_opacity];
        _groups[OptionGroup.Ends] = [_start, _end];
        _groups[OptionGroup.Cloud] = [_cloud];
        _groups[OptionGroup.Font] = [_font];
        _groups[OptionGroup.Size] = [_size];
        _groups[OptionGroup.Emphasis] = [_bold, _italic, _underline, _strike];
        _groups[OptionGroup.Align] = [_align];
        _groups[OptionGroup.Gap] = [_gap];
        // Every control starts hidden until SetState names its group.
        foreach (var control in _groups.Values.SelectMany(c => c))
        {
            control.Visible = false;
            control.Margin = new Padding(0, 0, LogicalToDeviceUnits(6), 0);
            Controls.Add(control);
        }
    }

    /// <summary>A style change the user made: the patch to apply.</summary>
    public event Action<JsonObject>? PatchRequested;
    /// <summary>A new fill gap chosen.</summary>
    public event Action<double>? GapRequested;
    /// <summary>Asks for a colour: true for the fill, false for the stroke; null when cancelled.</summary>
    public Func<bool, string?>? PickColour { get; set; }

    /// <summary>The groups showing now, by name.</summary>
    public IEnumerable<string> Showing => _shown.Where(_groups.ContainsKey).Select(g => g.ToString());

    /// <summary>Where the first control starts, in pixels.</summary>
    public int AnchorX => Controls.Cast<Control>().FirstOrDefault(c => c.Visible)?.Left ?? Padding.Left;

    /// <summary>How many times the row has changed what it shows.</summary>
    public int RevealCount { get; private set; }

    public void SetState(OptionsState state)
    {
        // The same groups in the same order change nothing: RevealCount stays and the enabled
        // state is not reapplied.
        if (state.Groups.SequenceEqual(_shown)) return;
        _shown = state.Groups;
        RevealCount++;
        SuspendLayout();
        foreach (var pair in _groups)
            foreach (var control in pair.Value) control.Visible = _shown.Contains(pair.Key);
        ResumeLayout();
        ApplyEnabled();
    }

    /// <summary>Shows a style's values without sending them back.</summary>
    public void SetStyle(StyleView style, string? lastFill)
    {
        _updating = true;
        try
        {
            // Keeps the last stroke when the style has none, so turning the border on still has a
            // colour to use.
            _stroke = style.Stroke ?? _stroke;
            _colour.BackColor = Chrome.Hex(style.Stroke ?? "#000000");
            _fill.BackColor = style.Fill is { } fill ? Chrome.Hex(fill) : Chrome.Surface;
            // With no fill and a last fill of #FF0000 the tip reads "No fill (last: #FF0000)".
            _tips.SetToolTip(_fill, style.Fill == null ? "No fill" + (lastFill is { } last ? " (last: " + last + ")" : "") : "Fill " + style.Fill);
            Select(_width, Array.IndexOf(OptionsModel.Widths, style.Width));
            // Opacity is stored 0 to 1 and listed in percent, so 0.5 looks up 50. A rounded
            // percent that is not itself a preset matches nothing.
            Select(_opacity, Array.IndexOf(OptionsModel.Opacities, Math.Round(style.Opacity * 100)));
            Select(_size, Array.IndexOf(OptionsModel.Sizes, style.FontSize));
            Select(_align, Array.IndexOf(AlignValues, style.Align));
            _border.Checked = style.Border;
            _bold.Checked = style.Bold;
            _italic.Checked = style.Italic;
            _underline.Checked = style.Underline;
            _strike.Checked = style.Strike;
        }
        finally { _updating = false; }
    }

    public void SetGap(double gap)
    {
        _updating = true;
        try { Select(_gap, DynamicFillRules.ToStep(gap)); }
        finally { _updating = false; }
    }

    /// <summary>Groups a house standard fixes: shown, not changeable, with the standard's tip.</summary>
    public void SetLocked(IReadOnlySet<OptionGroup> locked, string tip)
    {
        _locked = new HashSet<OptionGroup>(locked);
        foreach (var pair in _groups)
            foreach (var control in pair.Value) _tips.SetToolTip(control, _locked.Contains(pair.Key) ? tip : control.AccessibleName);
        ApplyEnabled();
    }

    /// <summary>Whether the controls take changes at all (the edition allows editing).</summary>
    public void SetEnabledControls(bool enabled)
    {
        _enabled = enabled;
        ApplyEnabled();
    }

    private void ApplyEnabled()
    {
        foreach (var pair in _groups)
            foreach (var control in pair.Value) control.Enabled = _enabled && !_locked.Contains(pair.Key);
    }

    /// <summary>The row takes the window's colours.</summary>
    public void ApplyColours()
    {
        BackColor = Chrome.Surface;
        foreach (var control in Controls.Cast<Control>())
        {
            control.ForeColor = Chrome.Text;
            if (control is ComboBox or CheckBox) control.BackColor = Chrome.Surface;
        }
    }

    private static void Select(ComboBox box, int index)
    {
        // An index of −1, meaning the value is no preset, leaves the box on whatever it showed
        // before.
        if (index >= 0 && index < box.Items.Count) box.SelectedIndex = index;
    }

    private void Send(JsonObject? patch)
    {
        // Every control's change funnels through here. While SetStyle or SetGap fills the
        // controls, _updating drops the patch, so showing a style never comes back as an edit.
        if (!_updating && patch != null) PatchRequested?.Invoke(patch);
    }

    private Button Swatch(string name, Func<JsonObject?> patch)
    {
        var button = new Button { Width = LogicalToDeviceUnits(24), Height = LogicalToDeviceUnits(22), FlatStyle = FlatStyle.Flat, AccessibleName = name };
        button.Click += (_, _) => Send(patch());
        return button;
    }

    private ComboBox Choice(string name, IEnumerable<string> titles, Func<int, JsonObject>? patch)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name, Width = LogicalToDeviceUnits(84) };
        box.Items.AddRange(titles.Cast<object>().ToArray());
        // A box built with no patch, like the fill gap, wires its own handler.
        if (patch != null) box.SelectedIndexChanged += (_, _) => { if (box.SelectedIndex >= 0) Send(patch(box.SelectedIndex)); };
        return box;
    }

    private CheckBox Check(string text, Func<bool, JsonObject> patch)
    {
        var box = new CheckBox { Text = text, AutoSize = true, AccessibleName = text };
        box.CheckedChanged += (_, _) => Send(patch(box.Checked));
        return box;
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip component is released only on a disposing call.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }
}
