/*
 * Builds a modal form that edits one item of a standards document and returns the whole edited
 * document. The constructor deep-clones the given document into _s and, by item kind, calls one
 * form builder that adds its rows and replaces _read with a closure turning the controls into that
 * item's JSON. The Locked checkbox and its note always come last. Ask must call EndRows before
 * showing. Only after OK does Result run _read and write the item back into the copy, through
 * StandardRules.WithItem or, for tool styles, through the per-tool Store.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The Windows editor for one standards item (the twin of the Linux
/// <see cref="StandardEditor"/>): a type-specific form plus “Locked.” The result is the new
/// standards document, or <c>null</c> if cancelled; a tool style is keyed by tool.</summary>
internal sealed class StandardEditDialog : AskSheet
{
    /// <summary>
    /// Chooses both the form that is built and how Result writes the answer back.
    /// </summary>
    private readonly StandardItem _kind;
    private readonly CheckBox _locked;
    // All edits go to this copy, so the caller's document is untouched when the dialog is cancelled.
    private JsonObject? _s;
    /// <summary>
    /// Every form builder replaces this; the default only makes Result write an empty object.
    /// </summary>
    private Func<JsonObject?> _read = () => new JsonObject();

    private StandardEditDialog(StandardItem kind, string? tool, JsonObject? std, string profile)
        : base(StandardsText.EditTitle(kind), StandardsText.EditSubtitle(profile), "Save")
    {
        _kind = kind;
        // DeepClone returns a JsonNode, so it is cast back; a null document stays null, and the
        // StandardRules helpers receive null _s.
        _s = (JsonObject?)std?.DeepClone();
        // For tool styles the box starts checked only when the requested tool already has locked
        // keys, and unchecked when no tool is given; other kinds use the item's own lock.
        _locked = new CheckBox
        {
            Text = "Locked",
            AutoSize = true,
            Checked = kind == StandardItem.ToolStyles
                ? tool != null && StandardRules.LockedKeys(std, tool).Count > 0
                : StandardRules.IsLocked(std, kind),
        };
        // A MaximumSize height of 0 lets the label wrap at 340 logical units and grow downwards.
        var note = new Label { AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(340), 0), ForeColor = SystemColors.GrayText };
        void ShowNote() => note.Text = _locked.Checked
            ? "Locked: every seat gets this value and can't change it."
            : "Not locked: a default each seat may change.";
        // ShowTool also sets Checked when the tool changes, and that fires this handler, so the
        // note keeps up.
        _locked.CheckedChanged += (_, _) => ShowNote();
        ShowNote();

        // A clone of the stored item, or an empty object; only the Author, MeasureFormats, Headers
        // and Legends forms read it.
        JsonObject item = StandardRules.Item(_s, kind) is { } i0 ? (JsonObject)i0.DeepClone() : new JsonObject();

        switch (kind)
        {
            case StandardItem.ToolStyles: ToolStyles(tool); break;
            case StandardItem.Subjects:
            case StandardItem.Statuses: Values(kind); break;
            case StandardItem.HotColours: HotColours(); break;
            case StandardItem.Scale: Scale(); break;
            case StandardItem.MeasureFormats: Formats(item); break;
            case StandardItem.Author:
            {
                // A stored rule of "initials" preselects row 1; any other value, or none,
                // preselects Full name, and saving then writes "fullName".
                ComboBox rule = Row("Author shown as:", Choice(["Full name", "Initials"], Markup.Text(item, "rule") == "initials" ? 1 : 0));
                _read = () => new JsonObject { ["rule"] = rule.SelectedIndex == 1 ? "initials" : "fullName" };
                break;
            }
            case StandardItem.Headers:
            case StandardItem.Legends: Presets(kind, item); break;
            case StandardItem.Stamps: Stamps(); break;
        }

        // Top-down flow puts the note under the checkbox, and the top margin of 10 logical units
        // sets it apart from the rows above.
        var lockRow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(0, LogicalToDeviceUnits(10), 0, 0) };
        lockRow.Controls.Add(_locked);
        lockRow.Controls.Add(note);
        Row(null, lockRow);
    }

    /// <summary>The new standards document; null when cancelled.</summary>
    public static JsonObject? Ask(IWin32Window? owner, StandardItem kind, string? tool, JsonObject? std, string profile)
    {
        using var dialog = new StandardEditDialog(kind, tool, std, profile);
        dialog.EndRows();
        // Without an owner the form is shown as a plain modal dialog; with one, AskOver places it
        // over that window.
        bool ok = owner is null ? dialog.ShowDialog() == DialogResult.OK : dialog.AskOver(owner);
        return ok ? dialog.Result() : null;
    }

    private JsonObject? Result()
    {
        // This runs only after OK, so each _read closure sees the controls in their final state.
        JsonObject? result = _read();
        // Tool style locks were already recorded per tool, so only the merged styles are written
        // back. An empty result drops the key.
        if (_kind == StandardItem.ToolStyles)
        {
            // Here result is the merged toolStyles object that the tool-style _read returns after
            // its last Store, and it is set on a further copy of _s.
            var root = (JsonObject?)_s?.DeepClone() ?? new JsonObject();
            if (result != null && result.Count > 0) root["toolStyles"] = result;
            else root.Remove("toolStyles");
            return root;
        }
        // Other kinds hand the result, null included, and the checkbox state to WithItem, which
        // builds the returned document.
        return StandardRules.WithItem(_s, _kind, result, _locked.Checked);
    }

    private static FlowLayoutPanel Line(params Control[] controls)
    {
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        line.Controls.AddRange(controls);
        return line;
    }

    /// <summary>
    /// Shared by the Presets and Stamps forms; the label wraps at 300 logical units.
    /// </summary>
    private Label Names() => new() { AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(300), 0), Anchor = AnchorStyles.Left };

    private static Button Push(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Maps a SelectedIndex of −1 to 0 and caps it at count − 1; with count 0 it still returns 0.
    /// </summary>
    private static int Clamp(ComboBox box, int count) => Math.Clamp(box.SelectedIndex, 0, Math.Max(0, count - 1));

    private void ToolStyles(string? tool)
    {
        // Only tools that OptionsModel gives at least one option are offered.
        List<ToolInfo> tools = Tools.All.Where(t => OptionsModel.For(t.Name).Count > 0).ToList();
        // Falls back from the requested tool to the first listed tool, then to "cloud" when the
        // list is empty.
        string toolName = tool ?? tools.FirstOrDefault()?.Name ?? "cloud";
        JsonObject toolStyle = new();
        // A "● " prefix marks tools that already have an entry in the standard, computed from _s
        // when the form opens.
        ComboBox picker = Row("Tool:", Choice(tools.Select(t => (StandardRules.ToolEntry(_s, t.Name) != null ? "● " : "") + t.Title).ToList(),
            tools.FindIndex(t => t.Name == toolName)));
        var panel = new OptionsPanel(OptionsPanel.PanelMode.Row) { AutoSize = true, WrapContents = true, MaximumSize = new Size(LogicalToDeviceUnits(420), 0) };
        // Each patch is merged into the tool's standard style, then drawn over the built-in and
        // local styles.
        void Draw() => panel.SetStyle(StyleView.From(Styles.Merge(Styles.ToolBase(toolName), AppSettings.ToolStyle(toolName), toolStyle)), null);
        panel.PatchRequested += patch =>
        {
            // Values are deep-cloned because a System.Text.Json node can have only one parent, and
            // the patch still owns them.
            foreach ((var key, var val) in patch) toolStyle[key] = val?.DeepClone();
            Draw();
        };
        panel.PickColour = fill =>
        {
            var shown = StyleView.From(Styles.Merge(Styles.ToolBase(toolName), AppSettings.ToolStyle(toolName), toolStyle));
            using var dialog = new ColorDialog { FullOpen = true, AnyColor = true };
            // The colour dialog starts at the shown fill or stroke when Styles.Rgb can parse it;
            // cancelling returns null, so nothing is patched.
            if (Styles.Rgb(fill ? shown.Fill : shown.Stroke) is var (r, g, b)) dialog.Color = Color.FromArgb(r, g, b);
            return dialog.ShowDialog(this) == DialogResult.OK ? Styles.Hex(dialog.Color.R, dialog.Color.G, dialog.Color.B) : null;
        };
        void ShowTool()
        {
            // Reloads the newly shown tool's stored style as a clone, so edits reach _s only
            // through Store.
            toolStyle = (StandardRules.ToolEntry(_s, toolName)?["style"] as JsonObject) is { } te ? (JsonObject)te.DeepClone() : new JsonObject();
            // The lock is kept per tool, so switching tools resets the box to that tool's state.
            _locked.Checked = StandardRules.LockedKeys(_s, toolName).Count > 0;
            OptionsState state = OptionsBarRules.StateFor(toolName, Array.Empty<(string, string)>(), false);
            // The fill gap is a setting of this computer, not part of a style.
            panel.SetState(state with { Groups = state.Groups.Where(g => g != OptionGroup.Gap).ToList() });
            Draw();
        }
        // Replaces _s with a copy holding this tool's style and lock; an empty style is passed as
        // null.
        void Store() => _s = StandardRules.WithToolStyle(_s, toolName, toolStyle.Count == 0 ? null : toolStyle, _locked.Checked);
        // Store runs before toolName changes, or the edits would be filed under the newly picked tool.
        picker.SelectedIndexChanged += (_, _) =>
        {
            // With no tools listed there is nothing to store or show.
            if (tools.Count == 0) return;
            Store();
            toolName = tools[Clamp(picker, tools.Count)].Name;
            ShowTool();
        };
        Row(null, panel);
        Row(null, Push("Remove Tool", () =>
        {
            // Clearing the style and storing it passes null for this tool; ShowTool then reloads
            // whatever the standard now has.
            toolStyle = new JsonObject();
            Store();
            ShowTool();
        }));
        ShowTool();
        _read = () =>
        {
            // Stores the tool still on screen first, or its last edits would be lost from the
            // merged item.
            Store();
            return StandardRules.Item(_s, StandardItem.ToolStyles) is { } merged ? (JsonObject)merged.DeepClone() : null;
        };
    }

    private void Values(StandardItem kind)
    {
        // A pair of the stored values and the free flag, or null when the standard has no list.
        var list = StandardRules.List(_s, kind);
        var text = Row("Values:", new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
            Size = new Size(LogicalToDeviceUnits(240), LogicalToDeviceUnits(150)),
            Text = string.Join(Environment.NewLine, list?.list ?? []),
        });
        // With no stored list, free entry is allowed by default.
        var free = Row(null, new CheckBox { Text = "Allow values not in the list", AutoSize = true, Checked = list?.free ?? true });
        // Blank text yields null; CRLF line ends become LF before ListItem, so "A\r\nB" is passed
        // as "A\nB".
        _read = () => text.Text.Trim().Length == 0 ? null : StandardRules.ListItem(text.Text.Replace("\r\n", "\n"), free.Checked);
    }

    private void HotColours()
    {
        // Starts from the stored hot colours or the built-in set; the names stay fixed and only
        // the hex values are edited.
        var colours = (StandardRules.HotColours(_s) ?? Theme.BuiltInHot).ToList();
        var wells = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(LogicalToDeviceUnits(300), 0) };
        var tips = new ToolTip();
        var buttons = new List<Button>();
        void Rebuild()
        {
            wells.Controls.Clear();
            buttons.Clear();
            foreach (var (name, hex) in colours)
            {
                // Each button's BackColor holds its current pick, and its dialog opens on that
                // colour.
                var b = new Button { Size = new Size(LogicalToDeviceUnits(26), LogicalToDeviceUnits(26)), BackColor = Chrome.Hex(hex), FlatStyle = FlatStyle.Flat, AccessibleName = name };
                tips.SetToolTip(b, name);
                b.Click += (_, _) =>
                {
                    using var dialog = new ColorDialog { FullOpen = true, AnyColor = true, Color = b.BackColor };
                    if (dialog.ShowDialog(this) == DialogResult.OK) b.BackColor = dialog.Color;
                };
                buttons.Add(b);
                wells.Controls.Add(b);
            }
        }
        Rebuild();
        // The ToolTip is not owned by any control, so it is disposed with the form.
        Disposed += (_, _) => tips.Dispose();
        Row("Colours:", wells);
        // Replaces the list with the built-in colours and rebuilds the wells, discarding picks
        // made so far.
        Row(null, Push("Allelin PDF's Colours", () =>
        {
            colours = Theme.BuiltInHot.ToList();
            Rebuild();
        }));
        // Pairs colours[at]'s name with buttons[at]'s colour; Rebuild fills both in the same
        // order, so their indices match.
        _read = () => new JsonObject
        {
            ["colours"] = new JsonArray(colours.Select((c, at) => (JsonNode)new JsonObject
            {
                ["name"] = c.name,
                ["hex"] = Styles.Hex(buttons[at].BackColor.R, buttons[at].BackColor.G, buttons[at].BackColor.B),
            }).ToArray()),
        };
    }

    private void Scale()
    {
        // The preset matching the stored default scale, or null when none is stored.
        ScalePreset? cur = StandardRules.DefaultScale(_s) is { } sc ? Standards.PresetFor(sc) : null;
        // With no stored scale, preset index 4 is preselected; an unknown preset falls back to the first.
        int at0 = cur is null ? 4 : Measure.Presets.ToList().IndexOf(cur);
        ComboBox scale = Row("Default scale:", Choice(Measure.PresetNames.ToList(), at0));
        ComboBox depth = Row("Depth unit:", Choice(Measure.DepthUnits.ToList(), Measure.DepthUnits.ToList().IndexOf(StandardRules.DepthUnit(_s) ?? "ft")));
        _read = () =>
        {
            ScalePreset preset = Measure.Presets[Clamp(scale, Measure.Presets.Count)];
            // Metric presets get precision 0, engineering 2 and all others 16.
            int precision = preset.Kind == "metric" ? 0 : preset.Kind == "engineering" ? 2 : 16;
            return new JsonObject
            {
                ["scale"] = preset.ToScale(precision).ToJson(),
                ["volumeDepthUnit"] = Measure.DepthUnits[Clamp(depth, Measure.DepthUnits.Count)],
            };
        };
    }

    private void Formats(JsonObject item)
    {
        string Display(string side, string fallback)
        {
            JsonObject cell = item[side] as JsonObject ?? new JsonObject();
            string? display = Markup.Text(cell, "display");
            return string.IsNullOrEmpty(display) ? fallback : display;
        }
        // Reads the side's "precision" number, using the fallback when it is missing.
        int Precision(string side, int fallback) => (int)(Styles.Number((item[side] as JsonObject)?["precision"]) ?? fallback);
        var imperial = MeasureFormats.Displays.Where(d => d.imperial).ToList();
        var metric = MeasureFormats.Displays.Where(d => !d.imperial).ToList();
        // One list holds the fractions followed by the decimals.
        var cells = MeasureFormats.Fractions.Select(f => $"1/{f}\"").Concat(MeasureFormats.Decimals.Select(d => $"{d} decimals")).ToList();
        // Preselects the stored imperial display, defaulting to the "ftin" key.
        ComboBox iDisplay = Row("Imperial:", Choice(imperial.Select(d => d.label).ToList(), imperial.FindIndex(d => d.key == Display("imperial", "ftin"))));
        // For "ftin" the stored precision selects a fraction row; otherwise its decimal row is
        // offset by the fraction count, so with four fractions, decimals stored at Decimals index
        // 2 select row 6.
        ComboBox iPrecision = Row(null, Choice(cells, Display("imperial", "ftin") == "ftin"
            ? MeasureFormats.Fractions.ToList().IndexOf(Precision("imperial", 16))
            : MeasureFormats.Fractions.Count + Math.Max(0, MeasureFormats.Decimals.ToList().IndexOf(Precision("imperial", 2)))));
        iPrecision.AccessibleName = "Imperial precision";
        ComboBox mDisplay = Row("Metric:", Choice(metric.Select(d => d.label).ToList(), metric.FindIndex(d => d.key == Display("metric", "mm"))));
        ComboBox mPrecision = Row(null, Choice(MeasureFormats.Decimals.Select(d => $"{d} decimals").ToList(), MeasureFormats.Decimals.ToList().IndexOf(Precision("metric", 0))));
        mPrecision.AccessibleName = "Metric precision";
        _read = () =>
        {
            // No selection counts as the first row.
            int at = Math.Max(0, iPrecision.SelectedIndex);
            // Decodes the combined index back into either a fraction or a decimal count.
            int precision = at < MeasureFormats.Fractions.Count
                ? MeasureFormats.Fractions[at]
                : MeasureFormats.Decimals[Math.Min(at - MeasureFormats.Fractions.Count, MeasureFormats.Decimals.Count - 1)];
            return new JsonObject
            {
                ["imperial"] = new JsonObject
                {
                    ["display"] = imperial[Clamp(iDisplay, imperial.Count)].key,
                    ["precision"] = precision,
                },
                ["metric"] = new JsonObject
                {
                    ["display"] = metric[Clamp(mDisplay, metric.Count)].key,
                    ["precision"] = MeasureFormats.Decimals[Clamp(mPrecision, MeasureFormats.Decimals.Count)],
                },
            };
        };
    }

    private void Presets(StandardItem kind, JsonObject item)
    {
        // Headers and legends differ only in the list key and in where "Last used" comes from.
        bool headers = kind == StandardItem.Headers;
        string listKey = headers ? "presets" : "templates";
        // Copies, so removing entries doesn't touch the stored item until the dialog is confirmed.
        List<JsonObject> list = (item[listKey] as JsonArray)?.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList() ?? [];
        Label names = Row(headers ? "Presets:" : "Templates:", Names());
        void Show() => names.Text = list.Count == 0 ? (headers ? "No presets" : "No templates")
            : string.Join(", ", list.Select(p => Markup.Text(p, "name")));
        Show();
        Row(null, Line(
            Push("Add Last Used", () =>
            {
                // A header preset is added only when the shared header settings are not empty;
                // otherwise the button leaves the list as it is.
                if (headers && !DocToolsSettings.Shared.Headers.IsEmpty)
                {
                    list.Add(new JsonObject { ["name"] = "Last used", ["spec"] = DocToolsSettings.Shared.Headers.ToStored() });
                }
                else if (!headers)
                {
                    var legend = AppSettings.LegendOptions.ToOptions();
                    legend["name"] = "Last used";
                    list.Add(legend);
                }
                Show();
            }),
            Push("Remove", () =>
            {
                // Removes only the last entry in the list.
                if (list.Count > 0) list.RemoveAt(list.Count - 1);
                Show();
            })));
        // An empty list yields null.
        _read = () => list.Count == 0 ? null : new JsonObject { [listKey] = new JsonArray(list.Select(p => (JsonNode?)p).ToArray()) };
    }

    private void Stamps()
    {
        // Starts from the stamps the standard already holds.
        List<JsonObject> items = StandardRules.Stamps(_s);
        Label names = Row("Stamps:", Names());
        void Show() => names.Text = items.Count == 0 ? "None" : string.Join(", ", items.Select(x => Markup.Text(x, "name")));
        Show();
        Row(null, Line(
            Push("Use This Computer's Stamps", () =>
            {
                // Replaces the list with the stamp entries in this computer's Tool Chest.
                items = new AppSettingsStandardsTarget().ToolChest.Where(ProfileFile.IsStamp).ToList();
                Show();
            }),
            Push("Clear", () =>
            {
                items = [];
                Show();
            })));
        // Each entry is cloned, because the node may still belong to another parent.
        _read = () => items.Count == 0 ? null : new JsonObject { ["items"] = new JsonArray(items.Select(x => (JsonNode?)x.DeepClone()).ToArray()) };
    }
}
