/*
 * Handles the find-and-replace side of the main form: jumping to a search hit in another file,
 * replacing text in markups, and drawing the owner-drawn search results list. Replace is a
 * two-pass exchange with the page: a dry run counts the changes for a confirmation dialog, then
 * the same call runs for real and the results list is refreshed. The rest of the file covers
 * sequences. It probes the page for the sequence functions it offers and records them in
 * _pageFunctions, which gates the sequence menu item and refresh. It also builds presets from the
 * sequence dialog, offers to renumber when a gap is reported, and adds the sequence and count rows
 * to the inspector.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form {
    /// <summary>
    /// Saves first when dirty; a failed or declined save stops before anything opens. The hits for
    /// the target file are gathered before the switch, and the follow-up script is parked in
    /// _afterOpen under that file's key. If the open fails it is cleared so it is not left pending.
    /// </summary>
    async Task OpenHitInOtherFileAsync(TextHit hit) {
        List<TextHit> same = _search.HitsOf(hit.Key);
        if (_dirty && !await SaveAsync()) return;   // keep our unsaved markups
        _afterOpen = (hit.Key, () => _ = ExecAsync(SearchScripts.ShowAfterOpen(same, hit)));
        if (!await OpenSetFileAsync(hit.Key)) _afterOpen = null;
    }

    async Task ReplaceInMarkupsAsync() {
        // Silently does nothing unless the page is ready, a document is loaded and RequirePro
        // passes.
        if (!_ready || _docId == null || !RequirePro()) return;
        string query = _searchBox.Text.Trim();
        if (query.Length == 0) {
            ShowSearch();
            MessageBox.Show(this, "Type the text to replace in the search field first.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!HasPageFunction("replaceInMarkups")) {
            MessageBox.Show(this, "This version of the document layer can't replace text in markups yet.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Captured once so the dry run and the real run use identical options even if
        // _searchOptions changes during the awaits.
        SearchOptions options = _searchOptions;
        string? with = InputDialog.Ask(this, SearchText.ReplaceTitle(query),
            SearchText.ReplaceInfo(DisplayName, options.Regex) + "\n\nReplace with:", def: "");
        // Null means the prompt was cancelled; an empty answer is allowed and passed on as the
        // replacement. IsDisposed covers the form closing while the prompt was open.
        if (with == null || IsDisposed) return;

        // The dry run's counts feed the confirmation heading, so nothing changes until the user
        // agrees.
        ReplaceResult preview = await ReplaceCallAsync(query, with, options, dryRun: true);
        if (IsDisposed) return;
        if (preview.Error.Length > 0) {
            MessageBox.Show(this, "Couldn't replace\n\n" + preview.Error, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (preview.Replacements == 0) {
            MessageBox.Show(this, SearchText.ReplaceNoneTitle(query)
                + "\n\nReplace changes subjects, comments and replies (not the drawing's text, measurements or stamps).",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        TaskDialogButton replace = new("Replace", enabled: true, allowCloseDialog: true);
        // Only an explicit click on Replace continues; Cancel, Escape (AllowCancel) and closing
        // the dialog all return something else.
        if (TaskDialog.ShowDialog(this, new TaskDialogPage {
                Caption = Edition.DisplayName,
                Heading = SearchText.ReplaceConfirmTitle(preview.Replacements, preview.Markups),
                Text = SearchText.ReplaceConfirmBody(query, with),
                Icon = TaskDialogIcon.Information,
                Buttons = { replace, TaskDialogButton.Cancel },
                DefaultButton = replace,
                AllowCancel = true
            }, TaskDialogStartupLocation.CenterOwner) != replace || IsDisposed) return;

        // Same query, replacement and options as the preview, with only the dry-run flag changed.
        ReplaceResult done = await ReplaceCallAsync(query, with, options, dryRun: false);
        if (IsDisposed) return;
        if (done.Error.Length > 0) {
            MessageBox.Show(this, "Couldn't replace\n\n" + done.Error, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Runs even after an error, so the list reflects whatever the page did change.
        if (_search.Shown) RunSearch();   // refresh the results
    }

    /// <summary>
    /// Failures become a zero-count result carrying the page's error text, so callers only need to
    /// test Error.Length.
    /// </summary>
    async Task<ReplaceResult> ReplaceCallAsync(string query, string with, SearchOptions options, bool dryRun) {
        PageCallResult result = await PageAsync("return window.allelin.replaceInMarkups(q, w, o)",
            SearchScripts.ReplaceArgs(query, with, options, dryRun));
        return result.Ok ? ReplaceResult.Parse(result.Value) : new ReplaceResult(0, 0, result.Error!);
    }

    /// <summary>
    /// Heights are logical pixels scaled to the DPI: 36 for markup hits (match line plus detail
    /// line), 24 for other hits and model hits, 22 for headers. At 144 DPI a markup hit becomes 54
    /// device pixels.
    /// </summary>
    void MeasureSearchItem(object? _, MeasureItemEventArgs e) {
        // Out-of-range indexes, such as -1 on an empty list, keep the default height.
        if (e.Index < 0 || e.Index >= _searchItems.Count) return;
        SearchListItem item = _searchItems[e.Index];
        e.ItemHeight = LogicalToDeviceUnits(item.Kind is SearchItemKind.Hit && item.IsMarkup ? 36
            : item.Kind is SearchItemKind.Hit or SearchItemKind.ModelHit ? 24
            : 22);
    }

    void DrawSearchItem(object? _, DrawItemEventArgs e) {
        const TextFormatFlags noPad = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        const TextFormatFlags endEllipsis = noPad | TextFormatFlags.EndEllipsis;
        const TextFormatFlags pathEllipsis = noPad | TextFormatFlags.PathEllipsis;
        int dp(int dy) => LogicalToDeviceUnits(dy);
        Graphics g = e.Graphics;
        // The background is painted before the index check so even an invalid row leaves no stale
        // pixels.
        using (SolidBrush backing = new(_searchResults.BackColor)) g.FillRectangle(backing, e.Bounds);
        if (e.Index < 0 || e.Index >= _searchItems.Count) return;
        SearchListItem item = _searchItems[e.Index];
        Rectangle b = e.Bounds;
        // The right edge leaves the outer pad plus 8 logical pixels for the header counts and hit
        // text.
        int pad = dp(6), right = b.Right - pad - dp(8);

        // Non-selectable rows are headers: the count is measured and drawn ending at the right
        // edge, and the title fills the space left of it.
        if (!item.Selectable) {
            bool file = item.Kind == SearchItemKind.FileHeader;
            string count = item.Count.ToString(CultureInfo.InvariantCulture);
            Size cs = TextRenderer.MeasureText(g, count, _searchSmall!, Size.Empty, noPad);
            TextRenderer.DrawText(g, count, _searchSmall!, new Rectangle(right - cs.Width, b.Y, cs.Width, b.Height), Chrome.TextFaint, noPad);
            // File headers start 14 logical pixels in; sheet and model headers sit 4 further in,
            // under their file.
            int headerX = b.X + pad + dp(8 + (file ? 0 : 4));
            string title = item.Kind is SearchItemKind.SheetHeader or SearchItemKind.ModelHeader ? Theme.Caption(item.Title) : item.Title + (item.Open ? " (open)" : "");
            // Width is clamped at zero so a very narrow list never produces a negative rectangle.
            Rectangle label = new(headerX, b.Y, Math.Max(0, right - cs.Width - dp(6) - headerX), b.Height);
            if (file) TextRenderer.DrawText(g, title, _searchBold!, label, Chrome.Text, pathEllipsis);
            else TextRenderer.DrawText(g, title, Chrome.CaptionFont, label, Chrome.TextMuted, endEllipsis);
            return;
        }

        bool selected = e.Index == _searchResults.SelectedIndex;
        int rowY = dp(1);
        if (selected) {
            // The highlight is inset by the pad on each side and 1 logical pixel top and bottom.
            RectangleF row = new(b.X + pad, b.Y + rowY, b.Width - 2 * pad, b.Height - 2 * rowY);
            Chrome.FillRounded(g, Chrome.AccentTint, row, Chrome.Radius(DeviceDpi, 6));
            Chrome.FillSelectionBar(g, row, DeviceDpi);
        }
        int x = b.X + pad + dp(12);
        if (item.Kind == SearchItemKind.ModelHit) {
            TextRenderer.DrawText(g, item.Title, _searchResults.Font,
                new Rectangle(x, b.Y, Math.Max(0, right - x), b.Height),
                selected ? Chrome.Accent : Chrome.Text,
                endEllipsis);
            return;
        }
        // Every remaining selectable row is treated as a text hit with Hit set.
        TextHit hit = item.Hit!;
        bool markup = hit.IsMarkup;
        // Markup hits put the match in an 18-pixel band starting 3 pixels down, leaving room for
        // the detail line at 19; other hits use the full row.
        int lineY = markup ? b.Y + dp(3) : b.Y;
        int hitH = markup ? dp(18) : b.Height;
        // Icons are centred in the band: with an 18-pixel band and a 10-pixel bubble the offset is
        // 4. Text then shifts 19 pixels right.
        if (markup) { DrawBubble(g, new Rectangle(x, lineY + (hitH - dp(10)) / 2, dp(13), dp(10)), selected ? Chrome.Accent : Chrome.TextFaint); x += dp(19); }
        else if (hit.IsVisual)   { DrawViewfinder(g, new Rectangle(x, lineY + (hitH - dp(12)) / 2, dp(12), dp(12)), selected ? Chrome.Accent : Chrome.TextFaint); x += dp(19); }
        (string pre, string mid, string post) = SearchText.Split(hit);
        // Line breaks become spaces so multi-line text stays on one row.
        pre = pre.ReplaceLineEndings(" ");
        mid = mid.ReplaceLineEndings(" ");
        post = post.ReplaceLineEndings(" ");
        Rectangle hitLine = new(x, lineY, Math.Max(0, right - x), hitH);
        // Clipping to the hit line stops a long prefix or match drawn at its measured width from
        // spilling past the right edge; the previous clip is restored afterwards.
        Region? previous = g.Clip;
        g.SetClip(hitLine, CombineMode.Intersect);
        Color dim = selected ? Chrome.Accent : Chrome.TextMuted;
        Color bright = selected ? Chrome.Accent : Chrome.Text;
        int cx = hitLine.X;
        // The prefix and the bold match are drawn left to right at their measured widths. The
        // remainder gets whatever space is left, ending in an ellipsis.
        foreach ((string text, Font font, Color colour) in new (string, Font, Color)[] { (pre, _searchResults.Font, dim), (mid, _searchBold!, bright) }) {
            if (text.Length == 0) continue;
            Size textSize = TextRenderer.MeasureText(g, text, font, Size.Empty, noPad);
            TextRenderer.DrawText(g, text, font, new Rectangle(cx, hitLine.Y, textSize.Width, hitLine.Height), colour, noPad);
            cx += textSize.Width;
        }
        // Skipped when the prefix and match already reach the right edge.
        if (post.Length > 0 && cx < hitLine.Right) TextRenderer.DrawText(g, post, _searchResults.Font, new Rectangle(cx, hitLine.Y, hitLine.Right - cx, hitLine.Height), dim, endEllipsis);
        g.Clip = previous;
        if (markup) {
            string detail = SearchText.Detail(hit);
            TextRenderer.DrawText(g, detail, _searchSmall!, new Rectangle(x, b.Y + dp(19), Math.Max(0, right - x), dp(14)), selected ? Chrome.Alpha(Chrome.Accent, 0.8) : Chrome.TextFaint, endEllipsis);
        }
    }

    /// <summary>
    /// Draws four corner brackets and a centre dot, with the stroke scaled from the width. At 12
    /// pixels wide the stroke is 1 and each bracket arm 4. Half-pixel offsets centre lines on
    /// pixels, and the caller's smoothing mode is restored.
    /// </summary>
    static void DrawViewfinder(Graphics g, Rectangle r, Color colour) {
        SmoothingMode s = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        float stroke = Math.Max(1f, r.Width / 12f);
        float corner = 4f * stroke;
        float left = r.X + 0.5f, top = r.Y + 0.5f;
        float right = r.Right - 0.5f, bottom = r.Bottom - 0.5f;
        using (Pen pen = new(colour, 1.2f * stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
            g.DrawLines(pen, [new PointF(left, top + corner), new PointF(left, top), new PointF(left + corner, top)]);
            g.DrawLines(pen, [new PointF(right - corner, top), new PointF(right, top), new PointF(right, top + corner)]);
            g.DrawLines(pen, [new PointF(left, bottom - corner), new PointF(left, bottom), new PointF(left + corner, bottom)]);
            g.DrawLines(pen, [new PointF(right - corner, bottom), new PointF(right, bottom), new PointF(right, bottom - corner)]);
            using SolidBrush fill = new(colour);
            g.FillEllipse(fill, (left + right) / 2 - 1.2f * stroke, (top + bottom) / 2 - 1.2f * stroke, 2.4f * stroke, 2.4f * stroke);
            g.SmoothingMode = s;
        }
    }

    /// <summary>
    /// The rounded box is shortened by three strokes to leave room for the tail, a small V hanging
    /// from its bottom-left edge. At 13 pixels wide the stroke is 1.
    /// </summary>
    static void DrawBubble(Graphics g, Rectangle r, Color colour) {
        SmoothingMode s = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        float stroke = Math.Max(1f, r.Width / 13f);
        RectangleF box = new(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 3f * stroke);
        using (Pen pen = new(colour, 1.1f * stroke) { LineJoin = LineJoin.Round })
        using (GraphicsPath bubble = Chrome.RoundedRect(box, 2.5f * stroke)) {
            g.DrawPath(pen, bubble);
            g.DrawLines(pen, [new PointF(box.X + 2.5f * stroke, box.Bottom), new PointF(box.X + 2f * stroke, box.Bottom + 2.5f * stroke), new PointF(box.X + 5.5f * stroke, box.Bottom)]);
            g.SmoothingMode = s;
        }
    }

    /// <summary>
    /// One script returns a JSON array of seven booleans: six object/function pairs followed by the
    /// renumber check. ParseDetect reduces these to three flags; each set flag is recorded by name,
    /// and commands are refreshed so gated items update.
    /// </summary>
    async Task DetectSequenceFeaturesAsync() {
        (bool sequences, bool countSelectAll, bool renumber) = Sequences.ParseDetect(Js.DecodeString(await ExecAsync(
            "JSON.stringify([['sequence', 'attach'], ['sequence', 'detach'], ['sequence', 'list'], ['sequence', 'set'], ['sequence', 'members'], ['count', 'selectAll']]" +
            ".map(function (p) { return !!(window.allelin && window.allelin[p[0]] && typeof window.allelin[p[0]][p[1]] === 'function'); })" +
            ".concat([!!(window.allelin && typeof window.allelin.renumber === 'function')]))"))!);
        if (sequences) _pageFunctions.Add("sequence.attach");
        if (countSelectAll) _pageFunctions.Add("count.selectAll");
        if (renumber) _pageFunctions.Add("renumber");
        UpdateCommands();
    }

    /// <summary>
    /// The menu item is keyed to the same "sequence.attach" name that DetectSequenceFeaturesAsync
    /// records.
    /// </summary>
    void AddSequenceItem(ToolStripMenuItem tools) => tools.DropDownItems.Add(
        Gate(Doc(Feature(Item("Se&quence…", Keys.None, (_, _) => CreateSequence(), null), "sequence.attach")), Command.Sequences));

    /// <summary>
    /// Stops when the dialog is cancelled or no preset can be built. The preset is saved to the
    /// tool chest only when the request asks to keep it, and is used either way.
    /// </summary>
    void CreateSequence() {
        if (!_ready || !RequirePro()) return;
        SequenceRequest? r = SequenceDialog.Ask(this);
        if (r == null) return;
        ToolPreset? preset = Sequences.NewEntry(r, ToolStyle(r.Type));
        if (preset == null) return;
        if (r.Keep) AppSettings.AddToolChestEntry(preset.Json);
        UsePreset(preset);
    }

    // --- Sequences ------------------------------------------------------------

    void OnSequenceGap(SequenceGap gap) {
        if (!gap.Offer || !Allowed(Command.Sequences)) return;   // We don't nag about a level you don't have

        // Queued with BeginInvoke so the modal dialog runs later on the form's thread rather than
        // inside this handler.
        BeginInvoke(() => {
            TaskDialogButton renumber = new("Renumber", enabled: true, allowCloseDialog: true);
            TaskDialogButton keep = new("Leave the Gap", enabled: true, allowCloseDialog: true);
            TaskDialogPage page = new() {
                Caption = Edition.DisplayName,
                Heading = Sequences.GapTitle(gap),
                Text = Sequences.GapBody(gap),
                Icon = TaskDialogIcon.Information,
                Buttons = { renumber, keep },
                DefaultButton = renumber,
                AllowCancel = true
            };
            // Renumbers only on an explicit choice and only if the page is still ready after the
            // dialog closes; the script result is not awaited.
            if (TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner) == renumber && _ready)
                _ = ExecAsync(Sequences.GapRenumberScript(gap));
        });
    }

    async Task RefreshSequencesAsync() {
        if (!_ready || !HasPageFunction("sequence.attach")) return;
        // Each call takes a new ticket. If calls 1 and 2 overlap and call 1 answers last, its
        // ticket 1 no longer matches 2 and the answer is dropped.
        int ask = ++_sequenceAsk;
        string? json = Js.DecodeString(await ExecAsync("window.allelin.sequence.list()"));
        if (IsDisposed || ask != _sequenceAsk || json == null) return;  // a newer ask has landed
        // The inspector is rebuilt only when SetSequences reports a change.
        if (_model.SetSequences(json)) UpdateInspector();
    }

    /// <summary>
    /// Rows appear in the inspector in this order; an empty label gives a full-width control such
    /// as a checkbox or button.
    /// </summary>
    void AddSequenceRows() {
        AddRow("Spacing:", _spacingBox);
        AddRow("", _numberedBox);
        AddRow("Prefix:", _seqPrefixBox);
        AddRow("Suffix:", _seqSuffixBox);
        AddRow("Format:", _seqFormatBox);
        AddRow("Next:", new PillHost(_seqNextBox, 64));
        AddRow("Step:", _seqStepRow!);
        AddRow("", _renumberButton);
    }

    /// <summary>
    /// Count rows follow the same pattern: the size box is wrapped in a 64-wide pill, and the total
    /// row must already exist.
    /// </summary>
    void AddCountRows() {
        AddRow("Symbol:", _countShapeBox);
        AddRow("Size:", new PillHost(_countSizeBox, 64));
        AddRow("", _countNumbersBox);
        AddRow("Total:", _countTotalRow!);
    }
}
