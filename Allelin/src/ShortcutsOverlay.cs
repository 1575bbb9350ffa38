using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Gtk;
using ModifierType = Gdk.ModifierType;
using Pango;

namespace Allelin;

/// <summary>The Keyboard Shortcuts overlay: a centred card over a scrim with a live filter, the
/// catalog set in two balanced columns, a clipped help line, and a footer hint. Built from the
/// <see cref="ShortcutCatalog"/> view-model; the catalog is captured when the overlay opens.</summary>
internal sealed class ShortcutsOverlay
{
    private readonly Overlay _host;
    private readonly Action _focusDrawing;
    private uint _hideSource;
    private readonly Action? _customise;
    private const int CardChrome = 30;
    private const int RowHeight = 22;
    private const int RowSpacing = 1;
    private const int CaptionHeight = 30;
    private const int GroupGap = 16;

    /// <summary>The overlay's stylesheet (the card, its head, the columns, the rows and the hint).</summary>
    public const string Css =
        ".rs-shortcuts-card { padding: 16px 6px 12px 22px; }\n" +
        ".rs-shortcuts-head { margin: 0 10px 4px 0; min-height: 22px; }\n" +
        ".rs-shortcuts-head button.text-button { font-weight: 400; }\n" +
        ".rs-shortcuts-head button.circular { min-width: 22px; min-height: 22px; padding: 0; }\n" +
        ".rs-shortcuts-columns { padding: 0 16px 16px 0; }\n" +
        "box.rs-shortcut-row { min-height: 22px; font-size: 12px; }\n" +
        "box.rs-shortcuts-caption-row { min-height: 30px; }\n" +
        "label.rs-shortcuts-caption { margin: 0; }\n" +
        ".rs-shortcuts-hint { margin: 8px 16px 0 0; }";

    public bool IsShown { get; private set; }

    // The overlay over the drawing's overlay; hidden by default.
    private readonly Overlay _layer = Overlay.New();
    private readonly Box _card = Box.New(Orientation.Vertical, 0);
    private readonly SearchEntry _filter = SearchEntry.New();
    private readonly Box _columns = Box.New(Orientation.Horizontal, 28);
    private readonly Label _empty = Label.New("No shortcuts match");
    private IReadOnlyList<ShortcutGroup> _catalog = System.Array.Empty<ShortcutGroup>();

    public ShortcutsOverlay(Overlay host, Action focusDrawing, Action? customise = null)
    {
        _host = host;
        _focusDrawing = focusDrawing;
        _customise = customise;
        Build();
        _layer.SetVisible(false);
        _host.AddOverlay(_layer);
    }

    private void Build()
    {
        _layer.AddCssClass("rs-shortcuts");
        A11y.Role(_layer, AccessibleRole.Dialog);
        A11y.Label(_layer, "Keyboard Shortcuts", "Type to filter, Escape to close.");
        var scrim = Box.New(Orientation.Vertical, 0);
        scrim.AddCssClass("rs-shortcuts-scrim");
        scrim.SetHexpand(true); scrim.SetVexpand(true);
        var dismiss = GestureClick.New();
        // The press is claimed so the click that dismisses the overlay isn't also handled beneath
        // it.
        dismiss.OnPressed += (g, _) => { g.SetState(EventSequenceState.Claimed); Close(); };
        scrim.AddController(dismiss);
        _layer.SetChild(scrim);

        _card.AddCssClass("rs-shortcuts-card");
        _card.SetHalign(Align.Center); _card.SetValign(Align.Center);

        // the head: title (hexpand) · customise · filter · close
        var head = Box.New(Orientation.Horizontal, 10);
        head.AddCssClass("rs-shortcuts-head");
        head.AddCssClass(FormStyle.Pane.CssClass);
        var title = Label.New("Keyboard Shortcuts"); title.AddCssClass("rs-shortcuts-title"); title.SetXalign(0); title.SetHexpand(true); head.Append(title);
        if (_customise is not null)
        {
            var customise = Button.NewWithLabel("Customise…");
            customise.SetTooltipText("Change the shortcuts (also Settings ▸ Shortcuts…)");
            // Buttons don't take focus on click, so typing still goes to the filter.
            customise.SetFocusOnClick(false);
            customise.SetValign(Align.Center);
            A11y.Label(customise, "Customise…",
                "Change the shortcuts (also Settings ▸ Shortcuts…)");
            // Close runs first, so its focus hand-back to the drawing comes before the customise
            // action.
            customise.OnClicked += (_, _) => { Close(); _customise(); };
            head.Append(customise);
            // hold the title on the customise button's baseline
            CapLine.Hold(title, () => customise.GetChild() is Label a
                && CapLine.Baseline(a, head) is { } b
                && CapLine.Baseline(title, head) is { } t ? b - t : null, customise);
        }
        _filter.SetPlaceholderText("Filter shortcuts");
        _filter.SetSizeRequest(220, -1);
        _filter.SetValign(Align.Center);
        A11y.Label(_filter, "Filter shortcuts");
        _filter.OnSearchChanged += (_, _) => Rebuild();
        head.Append(_filter);
        var close = Button.NewFromIconName("window-close-symbolic");
        close.AddCssClass("flat"); close.AddCssClass("circular");
        close.SetTooltipText("Close (Esc)");
        close.SetFocusOnClick(false);
        close.SetValign(Align.Center);
        A11y.Label(close, AccessibleText.Button("Close", "Esc"));
        close.OnClicked += (_, _) => Close();
        head.Append(close);
        _card.Append(head);

        // the columns, scrolled vertically
        _columns.SetHomogeneous(true);
        _columns.SetValign(Align.Start);   // columns at their natural heights, top-aligned
        _columns.AddCssClass("rs-shortcuts-columns");
        _empty.AddCssClass("rs-dim"); _empty.SetXalign(0); _empty.SetVisible(false);
        var holder = Box.New(Orientation.Vertical, 0);
        holder.Append(_empty);
        holder.Append(_columns);
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetVexpand(true);
        scroll.SetChild(holder);
        _card.Append(scroll);

        // the footer hint, clipped to its one line
        var hint = Label.New("Single-key tool shortcuts work while the drawing has the keyboard.  Ctrl+Tab moves between panes.  Esc closes.");
        hint.AddCssClass("rs-shortcuts-hint");
        hint.SetXalign(0);
        hint.SetEllipsize(EllipsizeMode.End);
        _card.Append(hint);

        _layer.AddOverlay(_card);

        // keys: escape clears the filter (else closes), Ctrl+/ or Ctrl+? closes, Ctrl+Tab is swallowed.
        var keys = EventControllerKey.New();
        // Capture phase sees the keys before the focused filter entry does, so Escape and Ctrl+Tab
        // are decided here first.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            bool mod = (e.State & ModifierType.ControlMask) != 0;
            if (e.Keyval == Gdk.Constants.KEY_Escape)
            {
                // The first Escape only clears a non-empty filter; a second Escape closes.
                if (_filter.GetText().Length > 0) _filter.SetText("");
                else Close();
                return true;
            }
            if (mod && e.Keyval is Gdk.Constants.KEY_slash or Gdk.Constants.KEY_question) { Close(); return true; } // / and ? close too
            if (mod && e.Keyval is Gdk.Constants.KEY_ISO_Left_Tab or Gdk.Constants.KEY_Tab) return true;          // Ctrl+Tab stays in the overlay
            return false;
        };
        _layer.AddController(keys);
    }

    /// <summary>Open (if not already) showing the captured catalog over the drawing.</summary>
    public void Show(IReadOnlyList<ShortcutGroup> catalog, int width, int height)
    {
        _catalog = catalog;
        // Reopening during the close delay cancels the pending hide, so the layer is not hidden
        // under the new session.
        if (_hideSource != 0) { GLib.Functions.SourceRemove(_hideSource); _hideSource = 0; }
        _filter.SetText("");
        // Rebuild is called directly so the columns exist before the Measure below; it does not
        // wait for the entry's search-changed signal.
        Rebuild();
        // the columns' natural width sets the card width (clamped to the window):
        _columns.Measure(Orientation.Horizontal, -1, out _, out var widest, out _, out _);
        // Example: a widest of 700 gives 730, raised to the 760 floor. On a 700-wide window the
        // card gets min(760, 652) = 652, never below 320. A 300-high window gives min(600, 192) =
        // 192, raised to 240.
        int itemWidth = System.Math.Clamp(widest + CardChrome, 760, 960);
        _card.SetSizeRequest(System.Math.Max(320, System.Math.Min(itemWidth, width - 48)),
            System.Math.Max(240, System.Math.Min(600, height - 48 - 60)));
        IsShown = true;
        _layer.SetVisible(true);
        _filter.GrabFocus();
        // The shown class is added on a later idle pass rather than together with SetVisible, and
        // only if the overlay is still open. A Close in between leaves it off.
        GLib.Functions.IdleAdd(200, () => { if (IsShown) _layer.AddCssClass("rs-shown"); return false; });
        try { _layer.Announce("Keyboard Shortcuts. Type to filter, Escape to close.", AccessibleAnnouncementPriority.Medium); }
        catch (System.EntryPointNotFoundException) { }   // no announce in older libraries
    }

    /// <summary>Set the filter (the tests' entry point for the live filter).</summary>
    public void SetFilter(string text) => _filter.SetText(text);

    /// <summary>Close (Escape or close), handing the keyboard back to the drawing.</summary>
    public void Close()
    {
        // A second Close is a no-op, so the drawing gets focus and a hide timer only once.
        if (!IsShown) return;
        IsShown = false;
        _layer.RemoveCssClass("rs-shown");
        _focusDrawing();
        uint ms = Chrome.AnimationsEnabled ? 140u : 1u;
        // The callback clears _hideSource so Show never removes a finished source. The IsShown
        // check keeps a Show that lands before the timeout from being hidden again.
        _hideSource = GLib.Functions.TimeoutAdd(0, ms, () => { _hideSource = 0; if (!IsShown) _layer.SetVisible(false); return false; });
    }

    private void Rebuild()
    {
        // Children are copied before removal because the loop changes _columns. Their descendants
        // are forgotten by A11y before they leave the tree.
        foreach (var child in A11y.Children(_columns).ToList()) { foreach (var d in A11y.Descendants(child)) A11y.Forget(d); _columns.Remove(child); }
        var filtered = ShortcutCatalog.Filter(_catalog, _filter.GetText());
        // With no match the two columns are still appended, only empty, under the message.
        _empty.SetVisible(filtered.Count == 0);
        var (left, right) = ShortcutCatalog.Columns(filtered);
        _columns.Append(Column(left));
        _columns.Append(Column(right));
    }

    /// <summary>One column of sections with a gap between them.</summary>
    private static Widget Column(IReadOnlyList<ShortcutGroup> groups)
    {
        var col = Box.New(Orientation.Vertical, GroupGap);
        foreach (var g in groups) col.Append(Section(g));
        return col;
    }

    /// <summary>A section with its caption + rows; each section reads as one accessible
    /// group.</summary>
    private static Widget Section(ShortcutGroup group)
    {
        var section = Box.New(Orientation.Vertical, RowSpacing);
        A11y.Role(section, AccessibleRole.Group);
        A11y.Label(section, group.Name);
        var label = Chrome.Caption(group.Name);
        label.AddCssClass("rs-shortcuts-caption");
        var head = Box.New(Orientation.Horizontal, 0);
        head.AddCssClass("rs-shortcuts-caption-row");
        head.Append(label);
        section.Append(head);
        // Stays null for a group with no items; the caption row is then laid out without a first
        // row.
        Label? firstRow = null;
        foreach (var item in group.Items)
        {
            var row = Box.New(Orientation.Horizontal, 12);
            row.AddCssClass("rs-shortcut-row");
            var title = Label.New(item.Title); title.SetXalign(0); title.SetHexpand(true);
            title.SetEllipsize(EllipsizeMode.End);
            title.SetTooltipText($"{item.Title}: {item.Keys}");
            var keys = Label.New(item.Keys); keys.AddCssClass("rs-shortcut-keys"); keys.SetXalign(1);
            A11y.Label(title, $"{item.Title}, {item.Spoken}");
            row.Append(title);
            row.Append(keys);
            // a row's title sets its baseline; its keys ride that line
            new RowLine(row, RowHeight, title).Add(keys);
            firstRow ??= title;
            section.Append(row);
        }
        // The caption row is set up after the loop because it needs the first row's title.
        new RowLine(head, CaptionHeight, label, firstRow, RowHeight);
        return section;
    }
}
