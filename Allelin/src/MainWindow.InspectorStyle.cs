/*
 * Fills the main window's inspector from one of two sources: the active tool's merged default
 * style when nothing is selected, or the selected markups' JSON. Both paths show and hide rows by
 * markup type and set their values while _inspLoading is true, so the rows' handlers write nothing
 * back. ApplyInspectorEditable runs last in both paths. Edits go back through PatchSelection,
 * PatchMarkups and AddReply, which run a script over the page model's getModel and applyEdits or
 * applyOps, then ask for a delayed UpdateInspector. The file also builds the text-style toggles,
 * the appearance actions and submenu, and the moon button on the status bar.
 */
namespace Allelin;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GLib;
using Gtk;
using Gdk;
using Array = System.Array;

internal sealed partial class MainWindow
{
    // True while the inspector puts values into its rows, so their handlers write nothing back.
    private bool _inspLoading;
    /// <summary>
    /// Set by BuildInvertBandButton to the button it puts on the status bar.
    /// </summary>
    private Button _moonButton;
    /// <summary>Shows the active tool's defaults while nothing is selected.</summary>
    private void ShowToolDefaults()
    {
        // The tool is null when the inspector isn't editable in this edition. Basic with nothing
        // selected then takes the "Nothing selected" branch even while a tool is active.
        var tool = EditionRules.InspectorEditable(Edition.IsPro) ? Tools.Find(_tool) : null;
        // Set before any row changes; the finally block clears it even if a fill throws.
        _inspLoading = true;
        try
        {
            // These groups only describe a selection, so they are hidden before either branch
            // decides what to show.
            _measureGroup.SetVisible(false);
            HideCutoutRows();
            _markupGroup.SetVisible(false);
            _photosGroup.SetVisible(false);
            _columnsGroup.SetVisible(false);
            _stampGroup.SetVisible(false);
            _legendGroup.SetVisible(false);
            _revisionGroup.SetVisible(false);

            if (tool is not null && tool.Creates)
            {
                _inspTitle.SetLabel(tool.Title);
                _inspHint.SetLabel("Default style for new markups made with this tool.");
                // The same merge is built again as a JsonObject for FillPenType and for
                // ShowSequenceRows, because those take the raw style object rather than a
                // StyleView.
                var defaults = StyleView.From(Styles.Merge(
                    Styles.ToolBase(tool.Name), AppSettings.ToolStyle(tool.Name), PresetStyle));
                // A tool default has no dash, no arrowheads and no cloud, so those arguments are
                // fixed. The stroke falls back to red when the merged style has none.
                FillStyle(tool.Name, defaults.Stroke ?? "#E00000", defaults.Fill,
                    defaults.Width, defaults.Opacity, null, "none", "none", false, defaults.FontSize,
                    defaults.Align, defaults.Valign, defaults.Margin, defaults.Border,
                    cloudCallout: tool.Name == "cloudCallout", cloudIntensity: defaults.CloudIntensity);
                FillTextStyle(tool.Name, defaults, false);
                FillHatch(Hatches.Applies(tool.Name), defaults);
                // Dash, ends and cloud only exist on a selected markup.
                _inspDash.SetVisible(false);
                _inspStart.SetVisible(false);
                _inspEnd.SetVisible(false);
                _inspCloud.SetVisible(false);
                // With selected false the pen type row shows even for a multiply-blended default.
                FillPenType(tool.Name, Styles.Merge(Styles.ToolBase(tool.Name), AppSettings.ToolStyle(tool.Name), PresetStyle), false);
                // FillStyle shows the size for every text type. For a tool's defaults, only text
                // box types keep it.
                if (!TextBoxTypes.Contains(tool.Name)) _inspFontSize.SetVisible(false);
                ShowToolDefaultsRow([], tool.Name);
                _styleGroup.SetVisible(true);
                if (tool.Name == "stamp" && Allowed(Command.Stamps))
                {
                    _stampGroup.SetVisible(true);
                    // A stamp tool with nothing selected shows only the stamp pick row of its
                    // group.
                    foreach (var row in new FormRowBase[] { _inspStampTitle, _inspStampSubtitle, _inspStampShape,
                        _inspRestamp, _inspStencilSize, _inspStencilHand }) row.SetVisible(false);
                    ShowStampPickRow(true);
                }
                // A measure tool with nothing selected previews what its next one'll look like.
                var preview = ShowMeasureLooks(tool.Name, MeasureLooksStyle(), null, toolDefaults: true);
                // Nothing has been measured yet, so the value, scale, depth and slope rows are
                // hidden first.
                _inspValue.SetVisible(false);
                _inspScale.SetVisible(false);
                _inspDepthRow.SetVisible(false);
                _inspSlope.SetVisible(false);
                _inspSlopeSegments.SetVisible(false);
                if (tool.Name == "measureVolume")
                {
                    _inspDepthRow.SetVisible(true);
                    // A null list makes FillDepth show the saved default depth and unit for the
                    // next volume.
                    FillDepth(null);
                }
                _measureGroup.SetVisible(preview || tool.Name == "measureVolume");
            }
            else
            {
                // _loaded tells an empty document apart from no document at all; with no document
                // the hint is blank.
                _inspTitle.SetLabel(_loaded ? "Nothing selected" : "No document");
                _inspHint.SetLabel(!_loaded ? "" : EditionRules.InspectorEditable(Edition.IsPro)
                    ? "Select a markup to see and change its properties, or pick a tool to set its default style."
                    : "Select a markup to see its properties.");
                _styleGroup.SetVisible(false);
            }
            ShowRedactionRows(null);
            ShowSequenceRows([], tool is not null && tool.Creates
                ? StyleView.From(Styles.Merge(Styles.ToolBase(tool.Name), AppSettings.ToolStyle(tool.Name), PresetStyle))
                : null, tool?.Name ?? "");
            // Runs after every fill so edition-based sensitivity wins over what the fills set.
            ApplyInspectorEditable();
        }
        finally { _inspLoading = false; }
    }

    /// <summary>The selected markups' style and markup rows (number in the title).</summary>
    private void ShowSelection()
    {
        // Needs a non-empty _selected. The first markup decides the type, the style rows and every
        // single-markup row.
        var m = _selected[0];
        var type = S(m, "type");
        var single = _selected.Count == 1;
        _inspLoading = true;
        try
        {
            var tag = Revisions.Tag(_selected);
            // A revision set titles itself as a set.
            _inspTitle.SetLabel(tag != null ? Revisions.InspectorTitle(tag, _selected.Count)
                : !single ? $"{_selected.Count} markups"
                : type == "legend" ? Legends.InspectorTitle(m)
                : S(m, "subject") is { Length: > 0 } subject ? subject : type);
            _inspHint.SetLabel(type == "unknown"
                ? "Allelin PDF keeps this kind of annotation as it is, but can't edit it." : "");
            var style = m["style"] as JsonObject ?? new();
            // Null when the style has no dash array. A non-numeric entry becomes 0.
            double[]? dash = (style["dash"] as JsonArray)?.Select(d =>
                d is JsonValue v && v.TryGetValue<double>(out var n) ? n : 0).ToArray();
            var picked = StyleView.From(style);
            // Fallbacks for missing or invalid values: red stroke, no fill, width 1.5, opacity 1,
            // font size 12.
            FillStyle(type, S(style, "stroke") is { Length: > 0 } stroke ? stroke : "#E00000",
                S(style, "fill") is { Length: > 0 } fill ? fill : null, D(style, "width", 1.5), D(style, "opacity", 1),
                dash, S(style, "lineStart"), S(style, "lineEnd"), B(style, "cloud"), D(style, "fontSize", 12),
                picked.Align, picked.Valign, picked.Margin, picked.Border,
                cloudCallout: single && CloudCallouts.Has(m), cloudIntensity: picked.CloudIntensity);
            // A stamp counts as a text stamp only when every selected markup carries a stamp
            // object.
            FillTextStyle(type, picked, type == "stamp" && _selected.All(m2 => m2["stamp"] is JsonObject));
            FillPenType(type, style, selected: true);
            // Hatch rows appear when no revision set is tagged and at least one selected markup is
            // of a hatchable type.
            FillHatch(tag == null && _selected.Any(m2 => Hatches.Types.Contains(S(m2, "type"))), picked);
            _styleGroup.SetVisible(type != "unknown");
            ShowToolDefaultsRow(_selected, null);

            _markupGroup.SetVisible(true);
            _inspSubject.SetText(single ? S(m, "subject") : "");
            _inspSubject.SetVisible(single);
            var status = S(m, "status");
            // An empty status selects "None". A status missing from StatusNames gives -1, which
            // Math.Max turns into row 0.
            _inspStatus.SetSelected((uint)Math.Max(0, Array.IndexOf(StatusNames, status.Length > 0 ? status : "None")));
            // Comments are only shown for one plain markup: not a measurement, not a legend, not
            // part of a revision set.
            _inspComments.SetVisible(single && !Measure.IsMeasureType(type) && type != "legend" && tag == null);
            _inspComments.SetText(single ? S(m, "contents") : "");
            _inspLayer.SetText(S(m, "layer"));
            _inspSpace.SetText(S(m, "space"));
            _inspLabel.SetText(S(m, "label"));
            _inspLocked.SetActive(B(m, "locked"));
            // Who, when, and the thread.
            foreach (var row in new FormAction[] { _inspAuthor, _inspCreated, _inspModified, _inspReplies })
                row.SetVisible(single);
            _inspAuthor.SetSubtitle(S(m, "author"));
            _inspCreated.SetSubtitle(MarkupTable.FormatDate(Markup.Created(m), CultureInfo.CurrentCulture));
            _inspModified.SetSubtitle(MarkupTable.FormatDate(Markup.Modified(m), CultureInfo.CurrentCulture));
            // Reply text is escaped as GLib markup, so characters such as < and & show literally
            // in the subtitle.
            _inspReplies.SetSubtitle(GLib.Markup.EscapeText(Replies.Text(m, CultureInfo.CurrentCulture)));
            // ApplyInspectorEditable sets this row's visibility again at the end, adding the
            // editable check.
            _inspReplyEntry.SetVisible(single && EditionRules.Allowed(Command.Reply, Edition.IsPro));
            _inspReplyEntry.SetText("");
            ShowStampRows(single ? Stamps.Template(m) : null);
            ShowStencilRows(single ? m : null);
            ShowLegendRows(single ? Legends.Definition(m) : null);
            ShowRevisionRows(tag);

            ShowColumnRows(_selected, show: type != "unknown" && type != "legend");
            // Depth only when every selected markup is a volume.
            ShowMeasurement(single && Measure.IsMeasureType(type) ? m : null,
                _selected.All(Markup.IsVolume) ? _selected : null);
            // Several selected markups are passed as the type "multiple" with no markup.
            if (ShowMeasureLooks(single ? type : "multiple", style, single ? m : null))
                _measureGroup.SetVisible(true);
            ShowCutoutRows(single && Cutouts.Applies(type) ? m : null);
            if (ShowSlopeRow(_selected)) _measureGroup.SetVisible(true);
            ShowPosition(PositionFields.Applies(type));
            ShowHistory(single && type != "unknown" ? m : null);
            ShowPhotoRows(single ? m : null);
            ShowRedactionRows(_selected);
            ShowSequenceRows(_selected, picked, type);
            ApplyInspectorEditable();
        }
        finally { _inspLoading = false; }
    }

    /// <summary>
    /// One rule for every group that edits: in Allelin Basic the Inspector is read-only
    /// (EditionRules.InspectorEditable).
    /// </summary>
    private void ApplyInspectorEditable()
    {
        // Basic turns these groups insensitive and the text entries read-only, without the apply
        // button, while their values stay visible.
        var editable = EditionRules.InspectorEditable(Edition.IsPro);
        _styleGroup.SetSensitive(editable);
        _stampGroup.SetSensitive(editable);
        _legendGroup.SetSensitive(editable);
        _revisionGroup.SetSensitive(editable);
        _seqGroup.SetSensitive(editable);
        _countGroup.SetSensitive(editable);
        foreach (var e in new FormEntry[] { _inspSubject, _inspComments, _inspLayer, _inspSpace, _inspLabel })
        {
            e.SetEditable(editable);
            e.SetShowApplyButton(editable);
        }
        _inspStatus.SetSensitive(editable);
        _inspDepth.SetEditable(editable);
        _inspDepthUnit.SetSensitive(editable);
        _inspLocked.SetSensitive(editable);
        // Overrides the visibility set in ShowSelection: the reply entry needs editability and
        // exactly one selected markup.
        _inspReplyEntry.SetVisible(editable && _selected.Count == 1);
        // Calibration follows its own command permission, not the inspector's editability.
        _inspCalibrateButton.SetVisible(EditionRules.Allowed(Command.Calibrate, Edition.IsPro));
        ApplyMeasureLooksEditable(editable);
        // The standards categories follow the edition.
        ApplyStandardsInspectorLocks(editable);
    }

    /// <summary>
    /// A toggle row for <see cref="TextStyles.Items"/>: bold, italic, underline and
    /// strikethrough for a text box.
    /// </summary>
    private void BuildTextStyleRow()
    {
        // The icons are matched by position to TextStyles.Items, so both must keep the same order.
        string[] icons = ["format-text-bold-symbolic", "format-text-italic-symbolic",
            "format-text-underline-symbolic", "format-text-strikethrough-symbolic"];
        for (var i = 0; i < TextStyles.Items.Count; i++)
        {
            var (key, title, _, _) = TextStyles.Items[i];
            var button = ToggleButton.New();
            button.SetIconName(icons[i]);
            button.AddCssClass("flat");
            button.AddCssClass("rs-text-style-toggle");
            button.SetFocusOnClick(false);
            button.SetTooltipText(TextStyles.Tip(key));
            A11y.Label(button, title);
            // Each handler captures its own key and button. Toggles made while the row is being
            // filled are ignored.
            button.OnToggled += (_, _) =>
                { if (!_inspLoading) ApplyStyle(TextStyles.Patch(key, button.GetActive())); };
            _inspTextStyle.AddSuffix(button);
            // Kept so FillTextStyle can set each button's state by key.
            _inspTextStyleButtons.Add((key, button));
        }
    }

    /// <summary>
    /// Shows the row only for a text box or a text stamp; a stamp gets bold and italic only.
    /// </summary>
    private void FillTextStyle(string type, StyleView style, bool textStamp)
    {
        var shown = TextBoxTypes.Contains(type) || textStamp;
        _inspTextStyle.SetVisible(shown);
        foreach (var (key, button) in _inspTextStyleButtons)
        {
            // A text stamp hides underline and strikethrough.
            button.SetVisible(!textStamp || key is "bold" or "italic");
            // Bold goes through OptionsBarRules.BoldShown, which also gets whether bold was given
            // at all. Any key other than bold, italic or underline reads Strike.
            button.SetActive(key switch
            {
                "bold" => OptionsBarRules.BoldShown(style.BoldGiven, style.Bold, textStamp),
                "italic" => style.Italic,
                "underline" => style.Underline,
                _ => style.Strike
            });
        }
    }

    // The pen type row: shown for a pen, but not for a selected pen drawn with multiply blending.
    private void FillPenType(string type, JsonObject style, bool selected)
    {
        // Tool defaults always show the row for a pen. A selected pen hides it when its blend is
        // multiply.
        var visible = type == "pen" && (!selected || S(style, "blend") != "multiply");
        _inspPenType.SetVisible(visible);
        // Keeps the style object the row was filled from.
        _inspPenStyle = style;
        if (visible) _inspPenType.SetSelected((uint)PenRules.TypeIndex(style));
    }

    // The hatch rows, in the Style group.
    private void FillHatch(bool hatchable, StyleView style)
    {
        // The scale, angle, colour and width rows only appear once a hatch is set; the picker
        // itself shows for any hatchable type.
        var shown = hatchable && style.Hatch != null;
        _inspHatch.SetVisible(hatchable);
        foreach (var row in new FormRowBase[] { _inspHatchScale, _inspHatchAngle, _inspHatchColourRow, _inspHatchWidth })
            row.SetVisible(shown);
        // A hatch not among the known titles gets an extra last entry titled by its pattern. The
        // model is rebuilt when the count changes or for any unknown pattern, so each unknown one
        // shows its own title. With 5 titles, an unknown pattern gives count 6 and selects row 5.
        // A known hatch at index 2 afterwards gives count 5, which differs from 6, so the model is
        // rebuilt and row 2 is selected.
        var hatchIndex = Hatches.Index(style.Hatch);
        var count = hatchIndex < 0 ? Hatches.Titles.Count + 1 : Hatches.Titles.Count;
        if (count != _inspHatchCount || hatchIndex < 0)
        {
            _inspHatch.SetModel(StringList.New(hatchIndex < 0
                ? [.. Hatches.Titles, Hatches.PatternTitle(style.Hatch)] : [.. Hatches.Titles]));
            _inspHatchCount = count;
        }
        _inspHatch.SetSelected((uint)(hatchIndex < 0 ? count - 1 : hatchIndex));
        _inspHatchScale.SetSelected((uint)Hatches.ScaleIndex(style.HatchScale));
        _inspHatchAngle.SetValue(Hatches.ClampAngle(style.HatchAngle));
        _inspHatchWidth.SetValue(Hatches.ClampWidth(style.HatchWidth));
        // The hatch colour falls back to the stroke, then to black.
        _inspHatchColour.SetRgba(Rgba(style.HatchColor ?? style.Stroke ?? "#000000"));
    }

    /// <summary>
    /// Shows a style: the stroke always, the fill and cloud only for types that draw them,
    /// the dash for all but highlights, the arrowheads only for lines, the size only for
    /// texts and stamps, and the text placement only for box-shaped ones.
    /// </summary>
    private void FillStyle(string type, string stroke, string? fill, double width, double opacity,
        double[]? dash, string lineStart, string lineEnd, bool cloud, double fontSize, string align, string valign,
        double margin, bool border = true, bool cloudCallout = false, double cloudIntensity = 1)
    {
        _inspCloudSize.SetVisible(cloudCallout);
        _inspCloudSize.SetSelected((uint)CloudCallouts.IntensityIndex(cloudIntensity));
        _inspStroke.SetRgba(Rgba(stroke));
        // The fill colour button stays insensitive while there is no fill, and keeps its last
        // colour.
        _inspFillOn.SetActive(fill != null);
        _inspFill.SetSensitive(fill != null);
        if (fill != null) _inspFill.SetRgba(Rgba(fill));
        // Opacity is stored from 0 to 1 and shown as a percentage: 0.5 shows as 50.
        _inspOpacity.SetValue(Math.Round(opacity * 100));
        _inspWidth.SetValue(width);
        _inspDash.SetVisible(type != "highlight");
        // The dash index is 0 for no dash and 2 for a first dash no longer than 1.5. Any
        // other dash, including an empty array, gives 1.
        _inspDash.SetSelected((uint)(dash is null ? 0 : dash.Length > 0 && dash[0] <= 1.5 ? 2 : 1));
        var line = LineTypes.Contains(type);
        _inspStart.SetVisible(line);
        _inspEnd.SetVisible(line);
        // An empty end reads "none". A value missing from LineEndValues selects row 0.
        _inspStart.SetSelected((uint)Math.Max(0, Array.IndexOf(LineEndValues, lineStart.Length > 0 ? lineStart : "none")));
        _inspEnd.SetSelected((uint)Math.Max(0, Array.IndexOf(LineEndValues, lineEnd.Length > 0 ? lineEnd : "none")));
        _inspCloud.SetVisible(CloudTypes.Contains(type));
        _inspCloud.SetActive(cloud);
        // Here text means a stamp: size 4 to 400 with one decimal. Other text types get 4 to 96 in
        // whole numbers.
        var text = type == "stamp";
        _inspFontSize.SetVisible(TextTypes.Contains(type) || text);
        _inspFontSize.Spin.SetRange(4, text ? 400 : 96);
        _inspFontSize.SetDigits((uint)(text ? 1 : 0));
        _inspFontSize.SetValue(fontSize);
        var placed = TextBoxTypes.Contains(type);
        foreach (var row in new FormRowBase[] { _inspAlign, _inspValign, _inspMargin, _inspBorder })
            row.SetVisible(placed);
        // A callout without a cloud always keeps its border. The width shades with the
        // border: it is the frame's.
        var calloutFrame = type == "callout" && !cloudCallout;
        _inspBorder.SetActive(border || calloutFrame);
        _inspBorder.Check.SetSensitive(!calloutFrame);
        _inspBorder.Check.SetTooltipText(calloutFrame
            ? "A callout always has its border, as other PDF apps draw it. For text without a box, use a text box and an arrow."
            : null);
        // A plain text markup with no border has no frame, so its width row is shaded.
        _inspWidth.Root.SetSensitive(type != "text" || border);
        _inspAlign.SetSelected((uint)Math.Max(0, Array.IndexOf(Styles.Aligns, align)));
        _inspValign.SetSelected((uint)Math.Max(0, Array.IndexOf(Styles.Valigns, valign)));
        // Margin is shown clamped to 0 to 72.
        _inspMargin.SetValue(Math.Clamp(margin, 0, 72));
    }

    /// <summary>
    /// The measurement value and scale, and the depth rows for a selection of volumes.
    /// </summary>
    private void ShowMeasurement(JsonObject? markup, IReadOnlyList<JsonObject>? volumes)
    {
        // With no markup, the value row needs a "measure" property in _summary. A given markup
        // always counts as measured.
        var has = markup == null
            ? _summary is { } s && s.TryGetProperty("measure", out _)
            : true;
        var angle = markup != null && S(markup, "type") == "measureAngle";
        _inspValue.SetVisible(has);
        _inspScale.SetVisible(has && !angle);
        _inspDepthRow.SetVisible(volumes != null);
        if (volumes != null) FillDepth(volumes);
        _measureGroup.SetVisible(has || volumes != null);
        // A "measure" string in _summary is preferred even when a markup is given; otherwise the
        // markup's contents are used.
        var value = _summary is { } sm && sm.TryGetProperty("measure", out var mv) && mv.ValueKind == JsonValueKind.String
            ? mv.GetString() ?? "" : markup == null ? "" : S(markup, "contents");
        _inspValue.SetSubtitle(value);
        var page = markup is null ? _pageIndex : Markup.Page(markup);
        // The scale is left blank for a page index at or beyond the model's page count.
        _inspScale.SetSubtitle(page < _model.PageCount ? ScaleText(page) : "");
    }

    /// <summary>The depth entry: the selection's shared depth, blank when they differ,
    /// or with no selection what a new volume takes (AppSettings.VolumeDepth).</summary>
    private void FillDepth(IReadOnlyList<JsonObject>? volumes)
    {
        // Depths are compared as formatted text. One distinct text is shown, several give a blank
        // entry, and no list shows the saved default.
        var numbers = volumes?.Select(m => Measure.DepthText(Markup.Depth(m))).Distinct().ToList();
        _depthShown = numbers == null
            ? Measure.DepthText(AppSettings.VolumeDepth)
            : numbers.Count == 1 ? numbers[0] : "";
        _inspDepth.SetText(_depthShown);
        // A volume without a unit counts as the default unit. Mixed units also show the default.
        var units = volumes?.Select(m => Markup.DepthUnit(m) ?? AppSettings.VolumeDepthUnit).Distinct().ToList();
        var unit = units is { Count: 1 } ? units[0] : AppSettings.VolumeDepthUnit;
        // A unit missing from DepthUnits selects row 0.
        _inspDepthUnit.SetSelected((uint)Math.Max(0, Measure.DepthUnits.ToList().IndexOf(unit)));
    }

    /// <summary>Writes the depth entry to the selected volumes and keeps it for new ones.</summary>
    private void CommitDepth()
    {
        if (_inspLoading || !EditionRules.InspectorEditable(Edition.IsPro)) return;
        // The picker's index is clamped into DepthUnits, so an out-of-range selection still yields
        // a unit.
        var unit = Measure.DepthUnits[Math.Clamp((int)_inspDepthUnit.GetSelected(), 0, Measure.DepthUnits.Count - 1)];
        // The typed text is kept even when it fails to parse below.
        _depthShown = _inspDepth.GetText();
        // ParseDepth may change the unit through ref, and its null result stops any write.
        if (Measure.ParseDepth(_inspDepth.GetText(), ref unit) is not double depth) return;
        if (_selection.Length != 0)
            PatchSelection(new JsonObject { ["depth"] = depth, ["depthUnit"] = unit });
        // Only a positive depth becomes the default for new volumes.
        if (depth > 0) AppSettings.SetVolumeDepth(depth, unit);
        // With nothing selected the inspector is refilled to show the new default.
        if (_selection.Length == 0) ShowToolDefaults();
    }

    /// <summary>
    /// Does nothing without a selection, a loaded document, or the EditProperties permission.
    /// </summary>
    private void PatchSelection(JsonObject patch, string? into = null)
    {
        if (_selection.Length == 0 || !_loaded || !EditionRules.Allowed(Command.EditProperties, Edition.IsPro)) return;
        PatchMarkups(_selection, patch, into);
    }

    /// <summary>Merges the patch into each markup (or into its <paramref name="into"/> object) as one edit.</summary>
    private void PatchMarkups(IReadOnlyList<string> ids, JsonObject patch, string? into = null)
    {
        // The script reads the model, drops the derived text fields, and copies each patch key
        // onto the markup or onto a fresh copy of its into object. It stamps modified and sends
        // every changed markup in one applyEdits call, using applyOps when applyEdits is absent.
        RunScriptAsync($$"""
            (function (ids, patch, into) {
              var d = JSON.parse(window.allelin.getModel()), now = new Date().toISOString(), ops = [];
              d.markups.forEach(function (m) {
                if (ids.indexOf(m.id) < 0) return;
                delete m.measureText; delete m.columnText; delete m.length3dText; delete m.slopeText; delete m.slopeSegments;   // derived by getModel, never stored (CONTRACTS §3)
                var target = into ? (m[into] = Object.assign({}, m[into] || {})) : m;
                Object.keys(patch).forEach(function (k) { target[k] = patch[k]; });
                m.modified = now;
                ops.push({ op: 'put', markup: m });
              });
              if (ops.length) { var r = window.allelin; if (r.applyEdits) r.applyEdits(ops); else r.applyOps(ops); }
            })({{Js(ids)}}, {{patch.ToJsonString()}}, {{Js(into)}}); 0
            """);
        // Refreshes the inspector after the script has had time to change the model.
        UpdateInspectorSoon();
    }

    private void SetStatus(string status)
        => PatchSelection(new JsonObject { ["status"] = status == "None" ? null : status });

    private async Task ReplyAsync()
    {
        // A cancelled dialog gives null or blank text, which AddReply ignores.
        if (_selection.Length == 0 || !EditionRules.Allowed(Command.Reply, Edition.IsPro)) return;
        AddReply(await Dialogs.AskTextAsync(Window, "Reply", "Your reply is added under the selected markup.", "", "Reply"));
    }

    private void AddReply(string? text, string? id = null)
    {
        // A given id targets that markup; otherwise the first selected id is used. Blank text, no
        // document or no Reply permission writes nothing.
        if (string.IsNullOrWhiteSpace(text) || id == null && _selection.Length == 0 || !_loaded
            || !EditionRules.Allowed(Command.Reply, Edition.IsPro)) return;
        // The script takes the markup's modified time from this reply's created field.
        var reply = Replies.New(Standards.Author(AppSettings.Author), DateTimeOffset.UtcNow, text);
        RunScriptAsync($$"""
            (function (id, reply) {
              var m = JSON.parse(window.allelin.getModel()).markups.filter(function (x) { return x.id === id; })[0];
              if (!m) return;
              delete m.measureText; delete m.columnText; delete m.length3dText; delete m.slopeText; delete m.slopeSegments;
              m.replies = (m.replies || []).concat([reply]);
              m.modified = reply.created;
              var r = window.allelin, ops = [{ op: 'put', markup: m }];
              if (r.applyEdits) r.applyEdits(ops); else r.applyOps(ops);
            })({{Js(id ?? _selection[0])}}, {{reply.ToJsonString()}}); 0
            """);
        UpdateInspectorSoon();
    }

    private void UpdateInspectorSoon()
    {
        // Default priority with a 150 ms delay. Returning false runs the refresh once, and the
        // script gets that time before the inspector rereads.
        GLib.Functions.TimeoutAdd(0, 150, () =>
        {
            UpdateInspector();
            return false;
        });
    }

    private string ScaleText(int page)
        => _model.UsesDefaultScale(page) ? "No scale" : _model.ScaleFor(page).Label;

    private static string S(JsonObject o, string name)
        => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static bool B(JsonObject o, string name)
        => o[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static double D(JsonObject o, string name, double fallback)
        => o[name] is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) ? d : fallback;

    /// <summary>
    /// The actions behind the View ▸ Appearance menu, shared by the menu and the band
    /// button so the choice can't drift between the two: the invert colours, and the
    /// interface's own look, which is a stateful setting whose menu rows mark themselves.
    /// </summary>
    private void BuildInvertActions()
    {
        Toggle("invert-drawing", () => AppSettings.InvertDrawing = !AppSettings.InvertDrawing,
            ["<Control><Alt>i"]);
        // A string-parameter action whose state marks the current look in the submenu.
        var theme = Gio.SimpleAction.NewStateful("appearance", VariantType.New("s"), Variant.NewString(AppearanceKey));
        theme.OnActivate += (_, args) =>
        {
            // Only the setting changes here; QueueBandGlyphs sets the action's state from
            // AppSettings.Theme.
            if (args.Parameter?.GetString(out var _) is { } key) AppSettings.Theme = key;
        };
        Register(theme, false, []);
        // Custom-drawn glyphs redraw when the look's CSS is reapplied.
        Chrome.Restyled += QueueBandGlyphs;
        // Drops the handler when the window closes.
        Closed += () => Chrome.Restyled -= QueueBandGlyphs;
    }

    private static string AppearanceKey
        => AppearanceChoice.KeyAt(AppearanceChoice.IndexOf(AppSettings.Theme));

    /// <summary>
    /// View ▸ Appearance's submenu: the ways of choosing the interface's look.
    /// </summary>
    private static Gio.Menu AppearanceMenu()
    {
        var menu = Gio.Menu.New();
        foreach (var (key, title) in AppearanceChoice.Choices)
            menu.AppendItem(Item(Mnemonic(title, key == "auto" ? 's' : title[0]), $"appearance::{key}"));
        return menu;
    }

    /// <summary>
    /// Redraws the band's custom-drawn glyphs after a look's CSS reapply, and marks
    /// the current choice in View ▸ Appearance's submenu.
    /// </summary>
    private void QueueBandGlyphs()
    {
        // Walks the widget tree recursively and queues a redraw for every DrawingArea in it.
        static void QueueDrawn(Widget w)
        {
            if (w is DrawingArea) w.QueueDraw();
            for (var c = w.GetFirstChild(); c != null; c = c.GetNextSibling()) QueueDrawn(c);
        }

        if (_actions.TryGetValue("appearance", out var theme))
            theme.SetState(Variant.NewString(AppearanceKey));
        // Only widgets under the status bar are redrawn.
        for (var c = _statusBar.GetFirstChild(); c != null; c = c.GetNextSibling()) QueueDrawn(c);
    }

    /// <summary>The moon button on the band, just before the help.</summary>
    private void BuildInvertBandButton()
    {
        // Sized by the DrawingArea.
        _moon.SetContentWidth(22);
        // The drawing area sets the button's size at 22 by 20.
        _moon.SetContentHeight(20);
        _moon.SetDrawFunc((_, cr, w, h) => DrawMoon(cr, w, h));
        var button = Button.New();
        button.SetChild(_moon);
        button.AddCssClass("flat");
        button.AddCssClass("rs-band-moon");
        button.SetValign(Align.Center);
        button.SetMarginStart(4);
        button.SetFocusOnClick(false);
        button.SetTooltipText("Invert Drawing (Ctrl+Alt+I): dark paper, light lines. For a dark interface, View ▸ Appearance");
        A11y.Label(button, AccessibleText.Button("Invert Drawing", "Ctrl+Alt+I"),
            "Show the sheet inverted for night work; markups keep their colours and the interface stays as it is");
        // Flips the same setting as the invert-drawing action.
        button.OnClicked += (_, _) => AppSettings.InvertDrawing = !AppSettings.InvertDrawing;
        // Inserted after the sibling before _bandHelp, which puts it directly before the help
        // button.
        _statusBar.InsertChildAfter(button, _bandHelp.GetPrevSibling());
        _moonButton = button;
    }
}
