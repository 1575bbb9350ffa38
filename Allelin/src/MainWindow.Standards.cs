using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow
{
    private bool _standardsInstalled;
    private static DateTime _firmCheckedAt;

    /// Wires the standards engine to this window: the Pro check it relies on,
    /// the change event, and the firm check each time the window turns active.
    /// Runs once.
    void InstallStandards()
    {
        // Set before any wiring, so a second call adds no second handler to the engine or to the
        // window.
        if (_standardsInstalled) return;
        _standardsInstalled = true;
        // A delegate rather than a value, so the engine reads the edition each time it asks, not
        // once at install.
        Standards.IsPro = () => Edition.IsPro;
        Standards.Changed += OnStandardsChanged;
        // The engine's event is reached through the type, not this window; unhooking on close
        // keeps it from holding or calling a closed window.
        Closed += () => Standards.Changed -= OnStandardsChanged;
        Window.OnNotify += (_, e) =>
        {
            if (_closed) return;
            // Only the change to active triggers the check; losing focus does nothing.
            if (e.Pspec.GetName() == "is-active" && Window.IsActive) StandardsFirmCheck();
        };
    }

    /// The engine's event: push the page, the windows and what a standard locks out.
    void OnStandardsChanged()
    {
        if (_closed) return;
        PushStandards();
        OnProfileSettingsChanged();
        UpdateInspector();
        UpdateOptions();
    }

    /// Pushes the resolved standard into the page's dialogs, both the main page and
    /// a compare, if one is open.
    void PushStandards()
    {
        if (_pageReady) RunScriptAsync(Standards.PageScript());
        if (_split.IsOpen && _split.SecondReady) ExecOn(_web2, Standards.PageScript());
    }

    /// A firm profile's optional machine check on activate. Runs at most every
    /// two seconds, so switching windows doesn't repeat it each time.
    static void StandardsFirmCheck()
    {
        // The timestamp is static, so the two-second spacing holds across all windows, not per
        // window.
        if (!Edition.IsPro || (DateTime.UtcNow - _firmCheckedAt).TotalSeconds < 2) return;
        // Stamped before the check runs, so a check that throws also waits out the two seconds.
        _firmCheckedAt = DateTime.UtcNow;
        // Only read, access and JSON failures are logged and swallowed; any other exception
        // propagates to the caller.
        try
        {
            var result = ProfileService.Default.LaunchCheck("auto");
            // Menus refresh only when the firm profile was actually applied.
            if (result.Outcome != FirmOutcome.Applied) return;
            Console.Error.WriteLine("[profile] firm profile applied: " + result.Text);
            App.Current.RefreshMenus();
        }
        catch (Exception ex) when (ex is IOException or System.UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine("[profile] " + ex.Message);
        }
    }

    // What the standard applies per type: the selected markups' types when there
    // are some, else the type about to be drawn.
    List<string> StandardsTypes()
    {
        if (_selection.Length == 0) return new List<string> { _tool };
        var types = _selected.Select(Markup.Type).Where(t => t.Length > 0).Distinct().ToList();
        // Selected markups that report no type fall back to the type the summary shows.
        return types.Count > 0 ? types : new List<string> { SummaryText("type") };
    }

    // The inspector's partial after the active standard has filtered it: the
    // engine owns which properties a standard locks.
    JsonObject StandardsFilter(JsonObject partial)
    {
        return Standards.Current == null ? partial : Standards.Filter(partial, StandardsTypes());
    }

    /// The toolbar's opts the active standard locks for these markups.
    internal IReadOnlySet<Opt> StandardsLockedOpts()
    {
        var locked = new HashSet<Opt>();
        if (Standards.Current == null) return locked;
        // Names that match no Opt, ignoring case, are dropped rather than failing.
        foreach (var name in Standards.LockedOptions(StandardsTypes()))
            if (Enum.TryParse(name, ignoreCase: true, out Opt opt)) locked.Add(opt);
        return locked;
    }

    // The inspector's rows after the active standard has locked its keys: greyed
    // (not hidden, not removed) with the standard's lock tip as the tooltip on
    // each. The hot colours lock both colour rows.
    void ApplyStandardsInspectorLocks(bool editable)
    {
        // When not editable the set is empty, so the loop below re-enables every row it had
        // locked.
        var locked = editable ? Standards.LockedKeys(StandardsTypes()) : new SortedSet<string>();
        // The hot colours item locks stroke and fill even when the per-type keys don't.
        if (editable && Standards.IsLocked(StandardItem.HotColours)) { locked.Add("stroke"); locked.Add("fill"); }
        var rows = new (Widget Widget, string[] Keys)[]
        {
            (_inspStroke, new[] { "stroke", "color" }),
            (_inspFill, new[] { "fill" }),
            (_inspFillOn, new[] { "fill" }),
            (_inspHatch.Root, new[] { "hatch" }), (_inspHatchScale.Root, new[] { "hatchScale" }),
            (_inspHatchAngle.Root, new[] { "hatchAngle" }), (_inspHatchColour, new[] { "hatchColor" }),
            (_inspHatchWidth.Root, new[] { "hatchWidth" }), (_inspWidth.Root, new[] { "width" }),
            (_inspOpacity.Root, new[] { "opacity" }), (_inspFontSize.Root, new[] { "fontSize" }),
            (_inspAlign.Root, new[] { "align" }), (_inspValign.Root, new[] { "valign" }),
            (_inspMargin.Root, new[] { "margin" }), (_inspDash.Root, new[] { "dash" }),
            (_inspStart.Root, new[] { "lineStart" }), (_inspEnd.Root, new[] { "lineEnd" }),
            (_inspCloud.Root, new[] { "cloud" }), (_inspBorder.Root, new[] { "border" })
        };
        // _standardsLocked holds only rows greyed here, so the else branch re-enables those and
        // leaves rows greyed for other reasons alone.
        foreach (var (row, keys) in rows)
            if (keys.Any(locked.Contains))
            {
                row.SetSensitive(false);
                row.SetTooltipText(Standards.LockTip);
                _standardsLocked.Add(row);
            }
            else if (_standardsLocked.Remove(row))
            {
                row.SetSensitive(true);
                row.SetTooltipText(null);
            }
        // With fill switched off, the fill colour row stays greyed.
        if (!locked.Contains("fill") && !_inspFillOn.GetActive()) _inspFill.SetSensitive(false);
        var subjects = Standards.SubjectValues;
        // A control-character subject no one types probes whether the standard refuses values
        // outside its list; the result goes to the tip.
        _inspSubject.Root.SetTooltipText(subjects.Count == 0 ? null
            : StandardsText.SubjectsTip(subjects, !Standards.SubjectAllowed("\u0001"), Standards.SourceName));
    }

    /// The inspector subject gate: true to commit. A standard that names its
    /// subjects takes only those; any other value beeps and the field springs back.
    bool StandardsSubjectAllowed(string text)
    {
        if (Standards.SubjectAllowed(text)) return true;
        Window.GetDisplay().Beep();
        // Springs back to the first selected markup's subject, or to empty with nothing selected.
        _inspSubject.SetText(_selected.Count > 0 ? Markup.Subject(_selected[0]) : "");
        return false;
    }

    /// Stamp territory is locked while a standard counts its numbers; the modal
    /// tells why once, and the caller stops rather than popping an empty picker.
    async Task<bool> StandardsStampsLockedAsync()
    {
        if (!Standards.IsLocked(StandardItem.Stamps)) return false;
        await Dialogs.InfoAsync(Window, "The firm's stamps are locked", StandardsText.StampsLockedInfo(Standards.SourceName));
        return true;
    }

    /// What applying the active standard to the open drawing does, and its message
    /// (null when the standard says nothing about the document). The model walk is
    /// the pure StandardRules.DocumentPlan; its columns and scales go to the page.
    internal async Task<string> ApplyStandardsToDocumentAsync(JsonObject standard, IEnumerable<JsonObject> profileColumns)
    {
        // Null, as for a standard with nothing to say, when no drawing is loaded.
        if (!_loaded) return null;
        // Only pages still on the default scale are passed to the plan as candidates for its
        // scale.
        var defaults = Enumerable.Range(0, _model.PageCount).Where(_model.UsesDefaultScale).ToList();
        var plan = StandardRules.DocumentPlan(standard, DocumentProfileColumns(), profileColumns, defaults);
        // Columns are sent only when the page supports setColumns; otherwise they are skipped.
        if (plan.Columns is { } columns && _hasSetColumns)
            await Call($"setColumns([{string.Join(",", columns.Select(c => c.ToJsonString()))}])");
        // Pages are set one at a time, each awaited, in the plan's order.
        if (plan.Scale is { } scale)
            foreach (var p in plan.Pages) await Call($"setScale({p}, {scale.ToJsonString()})");
        return plan.Message;
    }

    /// Markup subjects already in the document, each once.
    internal IReadOnlyList<string> StandardsDocumentSubjects() =>
        _model.Markups.Select(Markup.Subject).Where(s => s.Length > 0).Distinct().ToList();
}
