/*
 * Builds and runs the Keyboard Shortcuts sheet as a single dialog instance over one
 * ShortcutsEditor session, and writes the edited map back to AppSettings only when OK finds it
 * differs from the stored overrides. Widget signals (key-cell click, captured key presses and
 * releases, focus leaving a key cell, search text, the row buttons) turn into editor calls, and
 * each edit is followed by Refresh, which repaints every row from the editor's current state. The
 * shared state is _recording, the id of the armed command, and _held, the modifier text shown
 * while a chord is incomplete. CancelRecording has to run before Refresh when an edit finishes, or
 * the cell keeps its recording placeholder and highlight.
 */
namespace Allelin;

/// <summary>The editable Keyboard Shortcuts sheet: every command grouped by menu, with a
/// key cell that arms a recorder and a restore button that shows while off default.
/// Widget only; the rules are <see cref="ShortcutsEditor"/> and the catalog.</summary>
internal sealed class ShortcutsDialog
{
    /// <summary>
    /// The one open sheet; Show reuses it, and the close handler clears it.
    /// </summary>
    private static ShortcutsDialog? _open;
    /// <summary>
    /// Process-wide, because the CSS provider is added to the whole display and not to this dialog.
    /// </summary>
    private static bool _cssAdded;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Gtk.SearchEntry _search = Gtk.SearchEntry.New();
    private readonly Gtk.ListBox _list = Gtk.ListBox.New();
    private readonly Gtk.Label _count = Gtk.Label.New("");
    /// <summary>
    /// Row widgets keyed by command id, filled once by BuildRows; Refresh and ApplyFilter skip ids
    /// that have no entry here.
    /// </summary>
    private readonly Dictionary<string, RowView> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Header rows with their group names, so the filter can hide a header whose group has no
    /// visible commands.
    /// </summary>
    private readonly List<(Gtk.ListBoxRow Row, string Group)> _headers = [];
    private readonly ShortcutsEditor _editor;
    /// <summary>
    /// Id of the command whose key cell is waiting for a chord, or null when nothing is armed.
    /// </summary>
    private string? _recording;
    /// <summary>
    /// Live modifier prefix such as "Ctrl+Shift+" for the armed cell; empty shows "Type shortcut".
    /// </summary>
    private string _held = "";

    /// <summary>Opens the sheet for the session's edits to the real key map (active
    /// window's), and raises an open sheet instead of stacking a second.</summary>
    public static void Show(Gtk.Window owner)
    {
        // A second Show only presents the existing sheet, so two sessions never edit the same
        // overrides at once.
        if(_open is not null)
        {
            A11y.Present(_open._dialog, owner);
            return;
        }
        IReadOnlyList<string>? hidden = null;
        Func<KeySpec, string>? glyph = null;
        // Falls back to the last listed window when none is active; with no windows at all, hidden
        // and glyph stay null and go to the editor as null.
        if((App.Current.ActiveWindow ?? App.Current.Windows.LastOrDefault()) is { } main)
        {
            (hidden, glyph) = main.ShortcutSheetInfo();
        }
        _open = new ShortcutsDialog(new ShortcutsEditor(
            KeyCatalog.Shared, AppSettings.ShortcutOverrides, hidden, glyph));
        A11y.Present(_open._dialog, owner);
    }

    private ShortcutsDialog(ShortcutsEditor editor)
    {
        _editor = editor;
        AddStyle();
        Build();
        // Build has to come first: Refresh only paints commands that already have a view in _rows.
        Refresh();
        _dialog.OnClosed += (_, _) =>
        {
            // Clears the static only when it still points at this instance, so a close arriving
            // late cannot drop a newer sheet.
            if(ReferenceEquals(_open, this))
            {
                _open = null;
            }
        };
    }

    private static void AddStyle()
    {
        if(_cssAdded)
        {
            return;
        }
        // Set before loading, so a failure part way through is not retried on the next open.
        _cssAdded = true;
        var css = Gtk.CssProvider.New();
        css.LoadFromString(
            ".rs-key-warning { color: #c25e00; }" +
            " button.rs-key-changed label { font-weight: 700; color: @accent_color; }" +
            " button.rs-key-warning label { color: #c25e00; }" +
            " button.rs-key-recording { box-shadow: inset 0 0 0 2px @accent_color;" +
            " background-color: alpha(@accent_bg_color, 0.2); }");
        // 600 is GTK's application priority, so these rules win over the theme's button colours.
        Gtk.StyleContext.AddProviderForDisplay(
            Gdk.Display.GetDefault(), css, 600);
    }

    private void Build()
    {
        var lead = Gtk.Label.New("Click a key, then type the new shortcut. Esc cancels; " +
            "Delete leaves the command without one. A key another command has waits for " +
            "Reassign. The desktop keeps Alt+F4, Alt+Tab, Ctrl+Esc and its other system " +
            "keys; Ctrl+Tab and Ctrl+Shift+Tab cycle the panes; Ctrl+Q, Ctrl+W and Ctrl+, " +
            "are fixed. Nothing changes until OK.");
        lead.SetWrap(true);
        lead.SetXalign(0);
        lead.AddCssClass("rs-form-lead");
        lead.SetMaxWidthChars(80);

        _search.SetPlaceholderText("Search commands or keys");
        A11y.Label(_search, "Search shortcuts", null);
        // Filtering only hides rows and never rebuilds them, so row widgets and recording state
        // survive a search.
        _search.OnSearchChanged += (_, _) => ApplyFilter();

        _list.SetSelectionMode(Gtk.SelectionMode.None);
        _list.AddCssClass("boxed-list");
        BuildRows();
        var scroller = Gtk.ScrolledWindow.New();
        scroller.SetChild(_list);
        scroller.SetVexpand(true);
        scroller.SetMinContentHeight(320);
        scroller.AddCssClass("card");

        var restoreAll = Gtk.Button.NewWithLabel("Restore All Defaults");
        restoreAll.SetTooltipText("Every command back to its default keys (applies on OK)");
        // Only changes the session; nothing is stored until OK.
        restoreAll.OnClicked += (_, _) =>
        {
            CancelRecording();
            _editor.RestoreAll();
            Refresh();
        };
        _count.AddCssClass("rs-dim");
        _count.SetHexpand(true);
        _count.SetXalign(0);
        _count.SetValign(Gtk.Align.BaselineFill);
        restoreAll.SetValign(Gtk.Align.BaselineFill);
        var footerRow = FormGrid.Line(FormStyle.Sheet.PairGap, restoreAll, _count);
        footerRow.SetMarginTop(FormStyle.Sheet.SectionSpacing);

        var content = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        content.AddCssClass(FormStyle.Sheet.CssClass);
        content.SetMarginTop(FormStyle.Sheet.MarginTop);
        content.SetMarginBottom(FormStyle.Sheet.MarginBottom);
        content.SetMarginStart(FormStyle.Sheet.MarginStart);
        content.SetMarginEnd(FormStyle.Sheet.MarginEnd);
        _search.SetMarginTop(16);
        scroller.SetMarginTop(FormStyle.Sheet.RowSpacing);
        content.Append(lead);
        content.Append(_search);
        content.Append(scroller);
        content.Append(footerRow);

        // Capture phase runs OnKey before the focused key button sees the press, so Space or Enter
        // while recording become the new shortcut instead of clicking the button.
        var recorder = Gtk.EventControllerKey.New();
        recorder.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        recorder.OnKeyPressed += (_, e) => OnKey(e.Keyval, e.State);
        recorder.OnKeyReleased += (_, e) =>
        {
            if(_recording is null)
            {
                return;
            }
            // The release event's state still includes the key being released. For example, with
            // Ctrl+Shift held and Shift let go, the state has both bits, the Shift bit is masked
            // off, and the cell shows "Ctrl+…".
            _held = Modifiers(e.State & ~ReleasedMask(e.Keyval));
            ShowRecording();
        };
        content.AddController(recorder);

        var cancel = Gtk.Button.NewWithLabel("Cancel");
        cancel.OnClicked += (_, _) => _dialog.Close();
        var ok = Gtk.Button.NewWithLabel("OK");
        ok.AddCssClass("suggested-action");
        ok.OnClicked += (_, _) =>
        {
            CancelRecording();
            // Writes only on a real difference: a different count, or any key missing from the
            // stored map or bound differently. OK with no edits leaves the settings and their
            // change event untouched.
            if(AppSettings.ShortcutOverrides is var now &&
               (_editor.Map.Count != now.Count || _editor.Map.Any(kv =>
                    !now.TryGetValue(kv.Key, out var prior) || prior != kv.Value)))
            {
                AppSettings.SetShortcuts(_editor.Map, null);
            }
            _dialog.Close();
        };
        var titleBar = Adw.HeaderBar.New();
        titleBar.SetShowEndTitleButtons(false);
        titleBar.SetShowStartTitleButtons(false);
        titleBar.SetTitleWidget(Adw.WindowTitle.New("Keyboard Shortcuts", ""));
        titleBar.PackStart(cancel);
        titleBar.PackEnd(ok);
        var toolbar = Adw.ToolbarView.New();
        toolbar.AddTopBar(titleBar);
        toolbar.SetContent(content);
        _dialog.SetTitle("Keyboard Shortcuts");
        _dialog.SetChild(toolbar);
        _dialog.SetContentWidth(800);
        _dialog.SetContentHeight(660);
        _dialog.SetDefaultWidget(ok);
        _dialog.SetFocus(_search);
    }

    private void BuildRows()
    {
        // Built once with an empty filter, so every command gets a widget; searching later only
        // toggles visibility.
        foreach(var group in _editor.Rows(""))
        {
            var header = Chrome.Caption(group.Name);
            header.SetMarginTop(9);
            var headerRow = Gtk.ListBoxRow.New();
            headerRow.SetChild(header);
            headerRow.SetSelectable(false);
            headerRow.SetActivatable(false);
            _headers.Add((headerRow, group.Name));
            _list.Append(headerRow);
            foreach(var row in group.Rows)
            {
                _list.Append(MakeRow(row));
            }
        }
    }

    private Gtk.ListBoxRow MakeRow(ShortcutRow r)
    {
        var id = r.Command.Id;

        var name = Gtk.Label.New(r.Command.RowTitle);
        name.SetXalign(1);
        name.SetWidthChars(30);
        name.SetMaxWidthChars(30);
        name.SetEllipsize(Pango.EllipsizeMode.End);
        name.SetTooltipText(r.Command.IsTool
            ? "Tool ▸ " + r.Command.DisplayTitle
            : r.Command.Menu + " ▸ " + r.Command.Title);
        name.SetValign(Gtk.Align.BaselineFill);

        var keyLabel = Gtk.Label.New("");
        var key = Gtk.Button.New();
        key.SetChild(keyLabel);
        key.SetSizeRequest(170, -1);
        key.AddCssClass("flat");
        key.AddCssClass("text-button");
        key.SetValign(Gtk.Align.BaselineFill);
        A11y.Label(key, r.Command.DisplayTitle + " shortcut", null);
        // Captures id and not the row, so the handler always asks the editor for that command's
        // current state.
        key.OnClicked += (_, _) => Begin(id);
        var focus = Gtk.EventControllerFocus.New();
        // Moving focus off an armed cell disarms it; the repaint puts the command's key text back.
        focus.OnLeave += (_, _) =>
        {
            if(_recording == id)
            {
                CancelRecording();
                Refresh();
            }
        };
        key.AddController(focus);

        var note = Gtk.Label.New("");
        note.SetXalign(0);
        note.SetHexpand(true);
        note.SetEllipsize(Pango.EllipsizeMode.End);
        note.AddCssClass("rs-dim");
        note.SetValign(Gtk.Align.BaselineFill);

        var reassign = Gtk.Button.NewWithLabel("Reassign");
        reassign.SetValign(Gtk.Align.BaselineFill);
        reassign.SetVisible(false);
        // The editor moves the pending key to this command; Refresh then hides the button again
        // once nothing is pending.
        reassign.OnClicked += (_, _) => { _editor.Reassign(id); Refresh(); };

        var reset = Gtk.Button.NewWithLabel("↺");
        reset.AddCssClass("flat");
        reset.SetValign(Gtk.Align.BaselineFill);
        reset.SetVisible(false);
        reset.SetTooltipText("Restore the default (" +
            (r.Command.DefaultKey?.Display ?? "none") + ")");
        A11y.Label(reset, "Restore the default for " + r.Command.DisplayTitle + ", " +
            (r.Command.DefaultKey?.Spoken ?? "none"), null);
        reset.OnClicked += (_, _) =>
        {
            CancelRecording();
            _editor.Reset(id);
            Refresh();
        };

        var box = Gtk.Box.New(Gtk.Orientation.Horizontal, FormStyle.Sheet.Gutter);
        box.SetBaselinePosition(Gtk.BaselinePosition.Center);
        box.SetMarginTop(3);
        box.SetMarginBottom(3);
        box.SetMarginStart(6);
        box.SetMarginEnd(6);
        box.Append(name);
        box.Append(key);
        box.Append(note);
        box.Append(reassign);
        box.Append(reset);
        var row = Gtk.ListBoxRow.New();
        row.SetChild(box);
        row.SetSelectable(false);
        row.SetActivatable(false);
        // The indexer overwrites, so a repeated id keeps only the last row's view.
        _rows[id] = new RowView { Id = id, Row = row, Key = key, KeyLabel = keyLabel,
            Note = note, Reassign = reassign, Reset = reset };
        return row;
    }

    /// <summary>Reads the session and shows it: the recording cell's live text, styles,
    /// notes, and which buttons have something to offer.</summary>
    private void Refresh()
    {
        // Walks the full, unfiltered list, so rows hidden by the search stay current too.
        foreach(var row in _editor.Rows(""))
        {
            foreach(var r in row.Rows)
            {
                if(!_rows.TryGetValue(r.Command.Id, out var view))
                {
                    continue;
                }
                var recording = _recording == view.Id;
                // Counts as a problem for either a warning note or a key still waiting for
                // Reassign.
                var problem = r.Note is { Warning: true } || r.Pending is not null;
                view.KeyLabel.SetLabel(recording
                    ? (_held.Length > 0 ? _held + "…" : "Type shortcut")
                    : r.KeyText);
                // Fixed commands cannot be armed, and Begin refuses them as well.
                view.Key.SetSensitive(!r.Fixed);
                // All three classes are cleared first because they stay on the widget between
                // refreshes; at most one is added back, with recording taking precedence over
                // problem, and problem over changed.
                foreach(var css in "rs-key-changed rs-key-warning rs-key-recording".Split(' '))
                {
                    view.Key.RemoveCssClass(css);
                }
                if(recording)
                {
                    view.Key.AddCssClass("rs-key-recording");
                }
                else if(problem)
                {
                    view.Key.AddCssClass("rs-key-warning");
                }
                else if(r.Changed)
                {
                    view.Key.AddCssClass("rs-key-changed");
                }
                A11y.Label(view.Key, r.Command.DisplayTitle + " shortcut", r.Key?.Spoken ?? "none");
                view.Note.SetLabel(r.Note?.Text ?? "");
                // No tooltip when the note is empty; a non-empty note goes in the tooltip too
                // because the label ellipsizes.
                view.Note.SetTooltipText(string.IsNullOrEmpty(r.Note?.Text) ? null : r.Note!.Text);
                if(problem)
                {
                    view.Note.AddCssClass("rs-key-warning");
                }
                else
                {
                    view.Note.RemoveCssClass("rs-key-warning");
                }
                view.Reassign.SetVisible(r.Pending is not null);
                if(r.Pending is not null)
                {
                    view.Reassign.SetTooltipText("Take the key from " +
                        (_editor.Catalog.Command(r.Pending.OtherId)?.DisplayTitle ?? "the other command"));
                }
                // Restore shows only when there is something to undo: a key that differs from the
                // default or a pending conflict.
                view.Reset.SetVisible(!r.Fixed && (r.Changed || r.Pending is not null));
            }
        }
        _count.SetLabel(_editor.Summary());
    }

    /// <summary>Groups stay whole through the filter: a matching row shows its group's
    /// header even when the header itself doesn't match.</summary>
    private void ApplyFilter()
    {
        // The editor does the matching; this method only maps its result onto the existing rows
        // and headers.
        var visible = _editor.Rows(_search.GetText());
        var shown = visible.SelectMany(g => g.Rows).Select(r => r.Command.Id)
            .ToHashSet(StringComparer.Ordinal);
        // A header stays visible exactly when the editor returned its group, however the match was
        // made.
        var groups = visible.Select(g => g.Name).ToHashSet(StringComparer.Ordinal);
        foreach(var (id, view) in _rows)
        {
            view.Row.SetVisible(shown.Contains(id));
        }
        foreach(var (row, group) in _headers)
        {
            row.SetVisible(groups.Contains(group));
        }
    }

    private void Begin(string id)
    {
        // Ignores fixed commands, so clicking one never arms a recording.
        if(_editor.Row(id).Fixed)
        {
            return;
        }
        var previous = _recording;
        _recording = id;
        _held = "";
        // Arming a cell discards any key that was waiting for Reassign on it.
        _editor.DropPending(id);
        Refresh();
        // Focus goes to the armed cell, so its focus-leave handler can disarm it when the user
        // moves away.
        _rows[id].Key.GrabFocus();
        if(previous is not null && previous != id)
        {
            Refresh();
        }
    }

    private void CancelRecording()
    {
        _recording = null;
        _held = "";
    }

    private void ShowRecording()
    {
        if(_recording is not null && _rows.TryGetValue(_recording, out var view))
        {
            view.KeyLabel.SetLabel(_held.Length > 0 ? _held + "…" : "Type shortcut");
        }
    }

    /// <summary>The modifier chords of a <see cref="KeySpec"/>, in its own order, for the
    /// "waiting for a key" cell.</summary>
    private static string Modifiers(Gdk.ModifierType state)
    {
        // Always in Ctrl, Shift, Alt order: a Ctrl|Alt state gives "Ctrl+Alt+".
        return ((state & Gdk.ModifierType.ControlMask) != 0 ? "Ctrl+" : "") +
            ((state & Gdk.ModifierType.ShiftMask) != 0 ? "Shift+" : "") +
            ((state & Gdk.ModifierType.AltMask) != 0 ? "Alt+" : "");
    }

    /// <summary>The state bit a modifier key's own release should drop (both sides of
    /// each kind share a bit).</summary>
    private static Gdk.ModifierType ReleasedMask(uint keyval) => keyval switch
    {
        Gdk.Constants.KEY_Control_L or Gdk.Constants.KEY_Control_R => Gdk.ModifierType.ControlMask,
        Gdk.Constants.KEY_Shift_L or Gdk.Constants.KEY_Shift_R => Gdk.ModifierType.ShiftMask,
        Gdk.Constants.KEY_Alt_L or Gdk.Constants.KEY_Alt_R or
            Gdk.Constants.KEY_Meta_L or Gdk.Constants.KEY_Meta_R => Gdk.ModifierType.AltMask,
        _ => Gdk.ModifierType.NoModifierMask
    };

    /// <summary>Modifier keys, including the ISO lock and level-shift keys: pressed
    /// alone they only change the held chord.</summary>
    private static bool IsModifierKey(uint keyval) =>
        keyval is >= Gdk.Constants.KEY_Shift_L and <= Gdk.Constants.KEY_Hyper_R or
            >= Gdk.Constants.KEY_ISO_Lock and <= Gdk.Constants.KEY_ISO_Level5_Lock;

    /// <summary>The capture handler: modifier chords wait for a key, Esc cancels,
    /// Delete leaves the command unbound, Tab is refused without modifiers (focus
    /// still moves when the record is refused), and anything
    /// else becomes the command's key.</summary>
    private bool OnKey(uint keyval, Gdk.ModifierType state)
    {
        // Copied because CancelRecording clears the field before the id is passed to the editor.
        var recording = _recording;
        if(recording is null)
        {
            // Returning false lets keys pass through normally when no cell is armed.
            return false;
        }
        var ctrl = (state & Gdk.ModifierType.ControlMask) != 0;
        var alt = (state & Gdk.ModifierType.AltMask) != 0;
        var shift = (state & Gdk.ModifierType.ShiftMask) != 0;
        // A lone modifier only updates the prefix and keeps the cell armed, waiting for the real
        // key.
        if(IsModifierKey(keyval))
        {
            _held = Modifiers(state);
            ShowRecording();
            return true;
        }
        if(keyval == Gdk.Constants.KEY_Escape)
        {
            CancelRecording();
            Refresh();
            return true;
        }
        // Backspace or Delete clears the key only when pressed bare; with a modifier they can be
        // recorded as shortcuts.
        if(!ctrl && !alt && !shift && (keyval == Gdk.Constants.KEY_BackSpace ||
            keyval == Gdk.Constants.KEY_Delete))
        {
            CancelRecording();
            _editor.Clear(recording);
            Refresh();
            return true;
        }
        // Shift is allowed because Shift+Tab arrives as ISO_Left_Tab. Returning false lets Tab
        // move focus, and since recording is cancelled first, the focus-leave handler finds
        // nothing to undo.
        if((keyval == Gdk.Constants.KEY_ISO_Left_Tab || keyval == Gdk.Constants.KEY_Tab) &&
            !ctrl && !alt)
        {
            CancelRecording();
            Refresh();
            return false;
        }
        // Keys that KeySpec cannot express only beep; the cell stays armed for another try.
        if(KeySpec.FromGtk(Gdk.Functions.KeyvalName(keyval) ?? "", ctrl, alt, shift) is not { } key)
        {
            Gdk.Display.GetDefault()?.Beep();
            return true;
        }
        // Disarms before Refresh so the cell shows the recorded result and not the placeholder.
        CancelRecording();
        var result = _editor.Record(recording, key);
        if(result is EditResult.Refused or EditResult.Fixed)
        {
            Gdk.Display.GetDefault()?.Beep();
        }
        Refresh();
        // Waiting means the key belongs to another command; Refresh has just made Reassign
        // visible, which is why focus moves to it only after the repaint.
        if(result == EditResult.Waiting && _rows.TryGetValue(recording, out var view))
        {
            view.Reassign.GrabFocus();
        }
        return true;
    }

    /// <summary>One row's widgets, looked up by refresh and filter.</summary>
    private sealed class RowView
    {
        /// <summary>
        /// The command id this row belongs to, the same key it is stored under in _rows.
        /// </summary>
        public required string Id;
        public required Gtk.ListBoxRow Row;
        public required Gtk.Button Key;
        public required Gtk.Label KeyLabel;
        public required Gtk.Label Note;
        public required Gtk.Button Reassign;
        public required Gtk.Button Reset;
    }
}
