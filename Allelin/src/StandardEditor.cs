/*
 * Builds and runs a modal form for editing one item of a standards document, and returns an
 * updated copy of that document. AskAsync deep-clones the incoming document, then fills a FormGrid
 * with widgets chosen by the StandardItem kind. Each branch replaces the `read` closure with one
 * that turns the widget state into the item's JSON, and `read` is only called after Save is
 * pressed. A shared "Locked" check box with its explanatory note is added below every form. Tool
 * styles are written back into the cloned document tool by tool as the picker moves, and their
 * result replaces the whole toolStyles entry; every other kind goes through StandardRules.WithItem
 * together with the lock flag.
 */
using System.Text.Json.Nodes;

namespace Allelin;

internal static class StandardEditor
{
    /// <summary>
    /// A negative index selects the first entry, so a failed FindIndex or IndexOf (-1) shows item 0
    /// instead of being cast to a wrapped uint.
    /// </summary>
    private static Gtk.DropDown Drop(IEnumerable<string> items, int index)
    {
        var d = Gtk.DropDown.NewFromStrings(items.ToArray());
        d.SetSelected((uint)Math.Max(0, index));
        return d;
    }

    /// <summary>
    /// GTK reports "no selection" as the largest uint; clamping keeps the cast non-negative (it
    /// becomes int.MaxValue), and callers then clamp it to their last valid index.
    /// </summary>
    private static int Sel(Gtk.DropDown d) => (int)Math.Min(d.GetSelected(), int.MaxValue);

    /// <summary>
    /// Scales each 0–1 channel to 0–255 with Math.Round's to-even rounding, so Red 0.5 gives 127.5,
    /// which rounds to 128 and prints "80"; alpha is dropped.
    /// </summary>
    private static string Hex(Gdk.RGBA c) => $"#{(int)Math.Round(c.Red * 255):X2}{(int)Math.Round(c.Green * 255):X2}{(int)Math.Round(c.Blue * 255):X2}";

    /// <summary>The editor for one standards item; a type-specific form plus “Locked.” The result is
    /// the new standards document, or <c>null</c> if cancelled; a tool style is keyed by tool.</summary>
    public static async Task<JsonObject?> AskAsync(Gtk.Widget parent, StandardItem kind, string? tool, JsonObject? std, string profile)
    {
        // Edits go into this clone, never into `std`, so the caller's document stays unchanged
        // until the returned copy is used; the tool-style branch reassigns `s` as it stores.
        JsonObject? s = (JsonObject?)std?.DeepClone();
        FormGrid g = new(FormStyle.Sheet);

        Gtk.CheckButton locked = Gtk.CheckButton.NewWithLabel("Locked");
        // For tool styles the box starts checked only when a tool was given and it has locked keys
        // in the original document; ShowTool later re-syncs it from `s`.
        locked.SetActive(kind == StandardItem.ToolStyles
            ? tool != null && StandardRules.LockedKeys(std, tool).Count > 0
            : StandardRules.IsLocked(std, kind));
        Gtk.Label note = Gtk.Label.New("");
        note.AddCssClass("rs-form-note");
        note.SetWrap(true);
        note.SetMaxWidthChars(48);
        note.SetXalign(0);
        note.SetMarginTop(2);
        void ShowNote() => note.SetLabel(locked.GetActive()
            ? "Locked: every seat gets this value and can't change it."
            : "Not locked: a default each seat may change.");
        locked.OnToggled += (_, _) => ShowNote();
        ShowNote();

        // A detached copy of the current item, or an empty object, used only to seed the widgets
        // of the measure-format, author and header/legend forms.
        JsonObject item = StandardRules.Item(s, kind) is { } i0 ? (JsonObject)i0.DeepClone() : new JsonObject();
        // Placeholder returning an empty object; each handled kind below replaces it with a reader
        // for its own widgets.
        var read = () => new JsonObject();
        string toolName = "";
        JsonObject toolStyle = new();

        switch (kind)
        {
            case StandardItem.ToolStyles:
            {
                // Only tools that have editable options are offered; if none qualify, the name
                // falls back to "cloud".
                List<ToolInfo> tools = Tools.All.Where(t => OptionsModel.For(t.Name).Count > 0).ToList();
                toolName = tool ?? tools.FirstOrDefault()?.Name ?? "cloud";
                // The bullet marks tools that already had an entry in `s` when the form opened;
                // the labels are not refreshed after later edits.
                Gtk.DropDown picker = Drop(tools.Select(t => (StandardRules.ToolEntry(s, t.Name) != null ? "● " : "") + t.Title),
                    tools.FindIndex(t => t.Name == toolName));
                OptionsPanel? panel = null;
                // `panel` is declared first so this callback can refer to it. Each patch key is
                // copied into the working style, and the panel is redrawn from base, this
                // computer's setting and the working style merged together, so it shows the
                // effective value.
                panel = new OptionsPanel(OptionsPanel.Mode.Column, patch =>
                {
                    foreach ((var key, var val) in patch)
                    {
                        toolStyle[key] = val?.DeepClone();
                    }
                    panel?.Show(new OptionsView(toolName,
                        OptionsModel.For(toolName, false), Styles.Merge(Styles.ToolBase(toolName), AppSettings.ToolStyle(toolName), toolStyle), false, toolName == "stamp"));
                });
                void ShowTool()
                {
                    // Loads the current tool's style from `s`, not from `std`, so returning to a
                    // tool shows edits already stored for it, and re-syncs the lock box to that
                    // tool.
                    toolStyle = (StandardRules.ToolEntry(s, toolName)?["style"] as JsonObject) is { } te
                        ? (JsonObject)te.DeepClone() : new JsonObject();
                    locked.SetActive(StandardRules.LockedKeys(s, toolName).Count > 0);
                    panel.Show(new OptionsView(Tools.Find(toolName)?.Title ?? toolName,
                        OptionsModel.For(toolName, false), Styles.Merge(Styles.ToolBase(toolName), AppSettings.ToolStyle(toolName), toolStyle), false, toolName == "stamp"));
                }
                // An empty style is passed as null; the lock flag is recorded for this tool only.
                void Store() => s = StandardRules.WithToolStyle(s, toolName, toolStyle.Count == 0 ? null : toolStyle, locked.GetActive());
                // Order matters: Store runs before toolName changes, so pending edits are filed
                // under the tool they were made for, and only then is the newly picked tool
                // loaded.
                picker.OnNotify += (_, e) =>
                {
                    if (e.Pspec.GetName() != "selected") { return; }
                    Store();
                    toolName = tools[Math.Clamp(Sel(picker), 0, tools.Count - 1)].Name;
                    ShowTool();
                };
                // Clears the working style and stores it at once, so the current tool's entry is
                // emptied rather than just hidden.
                Gtk.Button drop = Gtk.Button.NewWithLabel("Remove Tool");
                drop.OnClicked += (_, _) =>
                {
                    toolStyle = new JsonObject();
                    Store();
                    ShowTool();
                };
                g.Row("Tool:", picker);
                g.Value(panel.Widget);
                g.Value(drop);
                // The first load runs after the panel and the rows exist, which is why `panel` is
                // non-null inside ShowTool.
                ShowTool();
                // Stores the tool still on screen first, so its edits reach the result even if the
                // picker never moved afterwards.
                read = () =>
                {
                    Store();
                    return StandardRules.Item(s, StandardItem.ToolStyles) is { } merged ? (JsonObject)merged.DeepClone() : (JsonObject?)null;
                };
                break;
            }
            case StandardItem.Subjects:
            case StandardItem.Statuses:
            {
                var list = StandardRules.List(s, kind);
                Gtk.TextView text = A11y.Named(Gtk.TextView.New(), "Values");
                // Values are shown one per line; with no list present the box starts empty.
                text.GetBuffer().SetText(string.Join("\n", list?.list ?? []), -1);
                text.SetTopMargin(4);
                text.SetLeftMargin(6);
                Gtk.ScrolledWindow box = Gtk.ScrolledWindow.New();
                box.SetChild(text);
                box.SetSizeRequest(240, 150);
                Gtk.CheckButton free = Gtk.CheckButton.NewWithLabel("Allow values not in the list");
                // With no stored list, free entry defaults to allowed.
                free.SetActive(list?.free ?? true);
                g.Row("Values:", box);
                g.Value(free);
                read = () =>
                {
                    var b = text.GetBuffer();
                    b.GetBounds(out var start, out var end);
                    var raw = b.GetText(start, end, false);
                    // Whitespace-only text gives null, which clears the item; otherwise the raw
                    // text and the free flag are handed to ListItem.
                    return raw.Trim().Length == 0 ? null : StandardRules.ListItem(raw, free.GetActive());
                };
                break;
            }
            case StandardItem.HotColours:
            {
                // Pairs of name and hex, taken from the standard or from the built-in hot colours.
                var colours = (StandardRules.HotColours(s) ?? Theme.BuiltInHot).ToList();
                Gtk.FlowBox wells = Gtk.FlowBox.New();
                wells.SetSelectionMode(Gtk.SelectionMode.None);
                wells.SetMaxChildrenPerLine(9);
                var buttons = new List<Gtk.ColorDialogButton>();
                // Clears the flow box and recreates one colour button per entry, so `buttons`
                // stays index-aligned with `colours`, which `read` relies on.
                void Rebuild()
                {
                    while (wells.GetFirstChild() is { } c)
                    {
                        wells.Remove(c);
                    }
                    buttons.Clear();
                    foreach (var (name, hex) in colours)
                    {
                        Gtk.ColorDialogButton b = SheetRows.Colour(Gtk.ColorDialogButton.New(Gtk.ColorDialog.New()));
                        b.SetRgba(MainWindow.Rgba(hex));
                        b.SetTooltipText(name);
                        buttons.Add(b);
                        wells.Append(b);
                    }
                }
                Rebuild();
                // Resets to the built-in colours, discarding any colours picked in the wells.
                Gtk.Button def = Gtk.Button.NewWithLabel("Allelin PDF's Colours");
                def.OnClicked += (_, _) =>
                {
                    colours = Theme.BuiltInHot.ToList();
                    Rebuild();
                };
                g.Row("Colours:", wells);
                g.Value(def);
                // Each colour keeps its name and takes its hex from the button at the same index,
                // so picks made in the wells are read here.
                read = () => new JsonObject { ["colours"] = new JsonArray(colours.Select((c, at) => (JsonNode)new JsonObject
                {
                    ["name"] = c.name,
                    ["hex"] = Hex(buttons[at].GetRgba()),
                }).ToArray()) };
                break;
            }
            case StandardItem.Scale:
            {
                ScalePreset? cur = StandardRules.DefaultScale(s) is { } sc ? Standards.PresetFor(sc) : null;
                // With no default scale, entry 4 is preselected; a scale that matches no preset
                // gives -1, which Drop turns into 0.
                int at0 = cur is null ? 4 : Measure.Presets.ToList().IndexOf(cur);
                Gtk.DropDown scale = Drop(Measure.PresetNames, at0);
                // The depth unit defaults to "ft" when the standard names none.
                Gtk.DropDown depth = Drop(Measure.DepthUnits, Measure.DepthUnits.ToList().IndexOf(StandardRules.DepthUnit(s) ?? "ft"));
                g.Row("Default scale:", scale);
                g.Row("Depth unit:", depth);
                read = () =>
                {
                    ScalePreset preset = Measure.Presets[Math.Clamp(Sel(scale), 0, Measure.Presets.Count - 1)];
                    // Metric presets get precision 0, engineering presets 2, and any other kind
                    // 16.
                    int precision = preset.Kind == "metric" ? 0 : preset.Kind == "engineering" ? 2 : 16;
                    return new JsonObject
                    {
                        ["scale"] = preset.ToScale(precision).ToJson(),
                        ["volumeDepthUnit"] = Measure.DepthUnits[Math.Clamp(Sel(depth), 0, Measure.DepthUnits.Count - 1)],
                    };
                };
                break;
            }
            case StandardItem.MeasureFormats:
            {
                // Returns the side's stored display key, or the fallback when the key is missing
                // or empty.
                string Display(string side, string fallback)
                {
                    JsonObject cell = item[side] as JsonObject ?? new JsonObject();
                    string? display = Markup.Text(cell, "display");
                    return string.IsNullOrEmpty(display) ? fallback : display;
                }
                int Precision(string side, int fallback) => (int)(Styles.Number((item[side] as JsonObject)?["precision"]) ?? fallback);
                var imperial = MeasureFormats.Displays.Where(d => d.imperial).ToList();
                var metric = MeasureFormats.Displays.Where(d => !d.imperial).ToList();
                // One drop-down holds the fractions first and then the decimal places, so with k
                // fractions the decimal at position j sits at index k + j.
                var cells = MeasureFormats.Fractions.Select(f => $"1/{f}\"").Concat(MeasureFormats.Decimals.Select(d => $"{d} decimals")).ToList();
                Gtk.DropDown iDisplay = Drop(imperial.Select(d => d.label), imperial.FindIndex(d => d.key == Display("imperial", "ftin")));
                // For "ftin" the stored precision is looked up among the fractions; for any other
                // display it is looked up among the decimals and offset by the fraction count,
                // with a missing value falling back to the first decimal.
                Gtk.DropDown iPrecision = Drop(cells, Display("imperial", "ftin") == "ftin"
                    ? MeasureFormats.Fractions.ToList().IndexOf(Precision("imperial", 16))
                    : MeasureFormats.Fractions.Count + Math.Max(0, MeasureFormats.Decimals.ToList().IndexOf(Precision("imperial", 2))));
                Gtk.DropDown mDisplay = Drop(metric.Select(d => d.label), metric.FindIndex(d => d.key == Display("metric", "mm")));
                Gtk.DropDown mPrecision = Drop(MeasureFormats.Decimals.Select(d => $"{d} decimals"), MeasureFormats.Decimals.ToList().IndexOf(Precision("metric", 0)));
                g.Row("Imperial:", iDisplay);
                g.Value(iPrecision);
                g.Row("Metric:", mDisplay);
                g.Value(mPrecision);
                read = () =>
                {
                    // Inverts that mapping: an index below the fraction count is a denominator,
                    // anything past it is a decimal count, capped at the last decimal entry.
                    int at = Sel(iPrecision);
                    int precision = at < MeasureFormats.Fractions.Count
                        ? MeasureFormats.Fractions[at]
                        : MeasureFormats.Decimals[Math.Min(at - MeasureFormats.Fractions.Count, MeasureFormats.Decimals.Count - 1)];
                    return new JsonObject
                    {
                        ["imperial"] = new JsonObject
                        {
                            ["display"] = imperial[Math.Clamp(Sel(iDisplay), 0, imperial.Count - 1)].key,
                            ["precision"] = precision,
                        },
                        ["metric"] = new JsonObject
                        {
                            ["display"] = metric[Math.Clamp(Sel(mDisplay), 0, metric.Count - 1)].key,
                            ["precision"] = MeasureFormats.Decimals[Math.Clamp(Sel(mPrecision), 0, MeasureFormats.Decimals.Count - 1)],
                        },
                    };
                };
                break;
            }
            case StandardItem.Author:
            {
                // Any rule other than "initials", including a missing one, shows as Full name and
                // is saved back as "fullName".
                Gtk.DropDown rule = Drop(["Full name", "Initials"], Markup.Text(item, "rule") == "initials" ? 1 : 0);
                g.Row("Author shown as:", rule);
                read = () => new JsonObject { ["rule"] = Sel(rule) == 1 ? "initials" : "fullName" };
                break;
            }
            case StandardItem.Headers:
            case StandardItem.Legends:
            {
                bool headers = kind == StandardItem.Headers;
                // Headers keep their entries under "presets" and legends under "templates".
                string listKey = headers ? "presets" : "templates";
                // Non-object entries are dropped, and the rest are cloned so that edits stay out
                // of `item`.
                List<JsonObject> list = (item[listKey] as JsonArray)?.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList() ?? [];
                Gtk.Label names = Gtk.Label.New("");
                names.SetWrap(true);
                names.SetXalign(0);
                void Show() => names.SetLabel(list.Count == 0 ? (headers ? "No presets" : "No templates")
                    : string.Join(", ", list.Select(p => Markup.Text(p, "name"))));
                Show();
                Gtk.Button add = Gtk.Button.NewWithLabel("Add Last Used");
                add.OnClicked += (_, _) =>
                {
                    // A header preset is added only when the shared header settings are not empty;
                    // a legend template is always added from the current legend options.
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
                };
                Gtk.Button remove = Gtk.Button.NewWithLabel("Remove");
                remove.OnClicked += (_, _) =>
                {
                    if (list.Count > 0)
                    {
                        // Remove takes off the most recent entry and does nothing on an empty
                        // list.
                        list.RemoveAt(list.Count - 1);
                    }
                    Show();
                };
                Gtk.Box buttons = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
                buttons.Append(add);
                buttons.Append(remove);
                g.Row(headers ? "Presets:" : "Templates:", names);
                g.Value(buttons);
                // An empty list saves as null instead of an empty array.
                read = () => list.Count == 0 ? null : new JsonObject { [listKey] = new JsonArray(list.Select(p => (JsonNode?)p).ToArray()) };
                break;
            }
            case StandardItem.Stamps:
            {
                List<JsonObject> items = StandardRules.Stamps(s);
                Gtk.Label names = Gtk.Label.New("");
                names.SetWrap(true);
                names.SetXalign(0);
                void Show() => names.SetLabel(items.Count == 0 ? "None" : string.Join(", ", items.Select(x => Markup.Text(x, "name"))));
                Show();
                Gtk.Button collect = Gtk.Button.NewWithLabel("Use This Computer's Stamps");
                collect.OnClicked += (_, _) =>
                {
                    // Replaces the whole list with the stamp entries from this computer's tool
                    // chest, rather than merging with it.
                    items = new AppSettingsStandardsTarget().ToolChest.Where(ProfileFile.IsStamp).ToList();
                    Show();
                };
                Gtk.Button clear = Gtk.Button.NewWithLabel("Clear");
                clear.OnClicked += (_, _) =>
                {
                    items = [];
                    Show();
                };
                Gtk.Box buttons = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
                buttons.Append(collect);
                buttons.Append(clear);
                g.Row("Stamps:", names);
                g.Value(buttons);
                // Entries are cloned into the array, and an empty list gives null.
                read = () => items.Count == 0 ? null : new JsonObject { ["items"] = new JsonArray(items.Select(x => (JsonNode?)x.DeepClone()).ToArray()) };
                break;
            }
        }

        // The lock box and its note are placed after a section break, below every kind of form.
        Gtk.Box lockRow = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        lockRow.Append(locked);
        lockRow.Append(note);
        g.Section();
        g.Value(lockRow);

        // Cancelling returns null, and all edits made to `s` are discarded.
        if (!await FormSheet.AskAsync(parent, StandardsText.EditTitle(kind), StandardsText.EditSubtitle(profile), g.Grid, "Save"))
        {
            return null;
        }
        // For tool styles this call also stores the tool currently on screen.
        JsonObject? result = read();
        if (kind == StandardItem.ToolStyles)
        {
            // The lock flag is not passed here because Store has already recorded it per tool; an
            // empty or null result removes the toolStyles key.
            var root = (JsonObject?)s?.DeepClone() ?? new JsonObject();
            if (result != null && result.Count > 0)
            {
                root["toolStyles"] = result;
            }
            else
            {
                root.Remove("toolStyles");
            }
            return root;
        }
        // Every other kind is merged into the clone with the lock flag, and a null result stands
        // for the emptied item.
        return StandardRules.WithItem(s, kind, result, locked.GetActive());
    }
}
