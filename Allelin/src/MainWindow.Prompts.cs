using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;

namespace Allelin;

sealed partial class MainWindow
{
    /// <summary>
    /// Asks for a scale preset for a page and, when asked for, the pages it applies to. The answer
    /// is the button pressed ("ok", "calibrate" or "cancel"), the chosen preset when OK was pressed,
    /// and the chosen scope.
    /// </summary>
    internal async Task<(string Choice, ScalePreset? Preset, ScaleScope Scope)> ShowScaleAsync(int page, bool withScope, string title, string prompt)
    {
        var presets = Measure.PresetNames.ToArray();
        var presetPicker = DropDown.NewFromStrings(presets);
        // A page beyond the page count has no current preset, so the default preset is used.
        var current = page < _model.PageCount ? _model.ScaleOrDefault(page, AppSettings.DefaultScaleValue).Name : null;
        var selected = Array.IndexOf(presets, current);
        if (selected < 0)
            selected = Array.IndexOf(presets, AppSettings.DefaultScale);
        // When neither preset is in the list, the first one is selected.
        presetPicker.SetSelected((uint)Math.Max(0, selected));
        var choices = withScope ? await ScopeChoicesAsync(page) : ScaleScopes.Choices(1, 1);
        var scopePicker = ScopeDropDown(choices, out var scopes);
        var body = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        body.AddCssClass(FormStyle.Sheet.CssClass);
        body.Append(presetPicker);
        if (scopePicker is not null)
            body.Append(scopePicker);
        var answer = await Dialogs.ChooseAsync(Window, title, prompt, new (string, string)[]
        {
            ("cancel", "Cancel"),
            ("calibrate", "Calibrate Instead…"),
            ("ok", "Set Scale"),
        }, "ok", null, body);
        var preset = answer == "ok"
            ? Measure.FindPreset(presets[Math.Min((int)presetPicker.GetSelected(), presets.Length - 1)])
            : null;
        return (answer, preset, SelectedScope(scopePicker, scopes));
    }

    /// <summary>
    /// Asks from when markups are to be shown: a typed date and time, or the last revision when
    /// there is one. Null when cancelled.
    /// </summary>
    internal async Task<DateTimeOffset?> AskChangesSinceAsync(string title, DateTimeOffset? previous, DateTimeOffset? lastRevision)
    {
        var culture = CultureInfo.CurrentCulture;
        var start = ChangesSince.Start(previous, lastRevision, DateTime.Now);
        var choice = A11y.Named(DropDown.NewFromStrings(new[]
        {
            "Since a date and time",
            ChangesSince.RevisionChoice(lastRevision, culture),
        }), "Changes since");
        var date = Entry.New();
        // Invariant formatting keeps the text in the exact form the parse below expects, whatever
        // the user's culture.
        date.SetText(start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        date.SetPlaceholderText("yyyy-mm-dd");
        date.SetWidthChars(11);
        var time = A11y.Named(Entry.New(), "Time");
        time.SetText(start.ToString("HH:mm", CultureInfo.InvariantCulture));
        time.SetPlaceholderText("hh:mm");
        time.SetWidthChars(6);
        var fields = FormGrid.Line(FormStyle.Sheet.PairGap, new Widget[] { date, time });
        fields.SetHalign(Align.Start);
        choice.SetHalign(Align.Start);
        var body = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        body.Append(choice);
        body.Append(fields);
        // The fields stay editable when there is no last revision, since that choice then falls
        // back to the typed time.
        choice.OnNotify += (_, _) => fields.SetSensitive(choice.GetSelected() != 1 || lastRevision is null);
        while (true)
        {
            (body.GetParent() as Box)?.Remove(body);
            if (!await new ReviewSheet(title, "Markups created or modified at or after this time.", "Show", "Cancel", 60)
                    .AskAsync(Window, new Widget[] { body }))
                return null;
            if (choice.GetSelected() == 1 && lastRevision is { } revision)
                return revision;
            if (DateTime.TryParseExact($"{date.GetText().Trim()} {time.GetText().Trim()}", "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
                return new DateTimeOffset(when);
            await Dialogs.InfoAsync(Window, title, "Enter the date as yyyy-mm-dd and the time as hh:mm (24 hours).");
        }
    }

    /// <summary>
    /// Pastes a trace sheet of this window into the target window, removing it here afterwards
    /// when it is moved.
    /// </summary>
    internal async Task PasteTraceSheetAsync(string id, MainWindow target, JsonObject options, bool move)
    {
        var text = await TraceSheetTextAsync(id);
        if (text.Length == 0 || target._closed)
        {
            Window.ErrorBell();
            return;
        }
        var call = await target.TracePageCallAsync("return JSON.parse(window.allelin.trace.pasteSheet(text, o));",
            TraceSheets.PasteArgs(text, options));
        // A failed call becomes a failed result carrying its error, so both failures are shown the
        // same way.
        var result = call.Ok ? TraceSheetResult.Parse(call.Value) : TraceSheetResult.None with { Reason = call.Error };
        if (!result.Ok)
        {
            ShowTraceResult(result);
            return;
        }
        // The source sheet is removed only after the target reported success, so a failed move
        // keeps it here.
        if (move)
            await RunScriptAsync(TraceSheets.RemoveAfterMove(id));
        if (result.Note is { } note)
            target.TraceNote(note);
        // The target may have closed during the awaits above.
        if (!target._closed)
            target.Present();
    }

    /// <summary>
    /// Loads the history events of the current document from the page; an answer that arrives
    /// after another load started, or for another document, is dropped.
    /// </summary>
    async Task LoadHistoryAsync()
    {
        var id = _historyId;
        if (id is null || !_pageReady || _closed)
            return;
        // Each load takes a new generation before awaiting, so a later load makes this one's
        // answer be dropped.
        var generation = ++_historyGeneration;
        var answer = HistoryEvents.Parse(await PageAsync(
            "return window.allelin.history ? await window.allelin.history.events(id) : null;", HistoryEvents.Args(id), null));
        // The document may have changed or the window closed while the page answered.
        if (_closed || generation != _historyGeneration || id != _historyId)
            return;
        // A page without a history API answers null, which gives an empty list.
        _historyEvents = answer?.Events.ToList() ?? new List<HistoryEvent>();
        _historyNote = answer?.Error is { Length: > 0 } error ? HistoryText.ServerUnavailable(error) : null;
        _historyLoading = false;
        RenderHistory();
    }

    /// <summary>
    /// Seeds a split pane from the tab's page. Null when the tab has no document, went stale or
    /// gave no data; false when the tab has unsaved sheets; otherwise whether the pane took the seed.
    /// </summary>
    async Task<bool?> SeedFromTab(MainWindow tab, WebKit.WebView pane2, Func<bool> stale)
    {
        if (!tab.DocumentUp)
            return null;
        var data = await tab.PageAsyncOn(tab._web, "return window.allelin.viewsync.seedData()", new JsonObject(), null);
        // The tab may have gone stale or closed while its page answered.
        if (stale() || tab._closed)
            return null;
        if (!data.Ok || data.Value.ValueKind != JsonValueKind.String)
            return null;
        // The script answers -1 when the pane's page count differs from the seed's; seeding may
        // take up to five minutes.
        var seeded = await PageAsyncOn(pane2,
            "const d = typeof data === 'string' ? JSON.parse(data) : data; if (d && d.pageCount != null && d.pageCount !== window.allelin.state.pageCount) return -1; const n = window.allelin.viewsync.seed(d); window.allelin.viewsync.enableMirror(false); return n",
            SplitScripts.SeedArgs(data.Value.GetString()), TimeSpan.FromMinutes(5));
        if (stale())
            return null;
        // Unsaved sheets give false even though the pane was seeded.
        if (tab._split.SheetsUnsaved)
            return false;
        // Only a negative number, the page-count mismatch, yields false; a failed call or a
        // non-numeric answer still yields true.
        return !seeded.Ok || seeded.Value.ValueKind != JsonValueKind.Number
            || !seeded.Value.TryGetInt32(out var count) || count >= 0;
    }
}
